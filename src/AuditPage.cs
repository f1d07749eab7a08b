/*
 * Shows one website check. While the check is queued or running, the page draws an overall gauge,
 * one small gauge per phase and counters for pages and links. It refreshes them from the audit
 * endpoint on a 1.5-second timer. Once the check has completed it shows the report, and a failed
 * or cancelled check gets a short card instead. Build chooses among these views from the audit's
 * status, and Poll passes each fresh audit snapshot to Show, handing over to Reload when the
 * status becomes final. Report builds per-area score tiles, a paid fix section and the findings,
 * each rendered by Finding.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace WebsiteManager;

public sealed class AuditPage : PageBase
{
    /// <summary>
    /// Order matters: Show compares each phase's position with the index of the current phase, so
    /// earlier entries are drawn full and later ones empty.
    /// </summary>
    static readonly (string area, string label)[] Phases =
    {
        ("site", "Website basics"), ("crawl", "Reading pages"), ("links", "Testing links"), ("analyze", "Analysing"),
    };
    /// <summary>
    /// Display names for finding categories; a category missing here is shown with its underscores
    /// replaced by spaces.
    /// </summary>
    static readonly Dictionary<string, string> Areas = new()
    {
        ["availability"] = "Availability", ["https"] = "HTTPS & SSL", ["redirects"] = "Redirects", ["indexability"] = "Indexing",
        ["metadata"] = "Titles & meta", ["headings"] = "Headings", ["content"] = "Content", ["links"] = "Links", ["images"] = "Images",
        ["performance"] = "Speed", ["security"] = "Security", ["structured_data"] = "Structured data", ["mobile"] = "Mobile",
        ["seo"] = "Site structure", ["articles"] = "Articles",
    };
    /// <summary>
    /// Audit id, used in every request path this page builds.
    /// </summary>
    readonly string id;
    /// <summary>
    /// These controls are only created in the live-progress view and stay null in the report and
    /// final-state views, so Show checks them before use.
    /// </summary>
    Gauge? overall;
    readonly Dictionary<string, Gauge> phaseMeters = new();
    TextBlock? phaseText, pagesText, linksText;
    /// <summary>
    /// Each tick stops the timer, and Poll starts it again only after its request has finished, so
    /// polls never overlap.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1.5) };

    public AuditPage(string id)
    {
        this.id = id;
        // The IsLoaded check skips polling once the page is no longer loaded.
        timer.Tick += async (_, _) => { timer.Stop(); if (IsLoaded) await Poll(); };
        // Stopping on Unloaded ends polling when the page is taken out of view.
        Unloaded += (_, _) => timer.Stop();
    }

    protected override async Task<UIElement> Build()
    {
        // The first fetch decides the view: completed goes to the report, failed or cancelled to a
        // notice card, and anything else to live progress.
        var first = (await App.Api.Get("/audits/" + id))["audit"]!;
        var status = Fmt.S(first, "status");
        if (status == "completed") return Report(await App.Api.Get("/audits/" + id + "/report"));

        var (scroll, page) = Ui.Page(Fmt.S(first, "type_name"));
        if (status is "failed" or "cancelled")
        {
            // A failed check shows the server's error text, or a generic message when that field
            // is empty.
            page.Children.Add(Ui.Card(Ui.Text(Fmt.S(first, "url"), true),
                status == "failed" ? Ui.Error(Fmt.S(first, "error") is { Length: > 0 } e ? e : "The check could not finish.") : Ui.Muted("This check was cancelled.")));
            return scroll;
        }
        // Progress is treated as a 0–100 percentage; a missing value starts the gauge at 0.
        overall = new Gauge(150, Fmt.I(first, "progress") ?? 0, $"{Fmt.I(first, "progress") ?? 0}%", "done");
        phaseText = new TextBlock();
        page.Children.Add(Ui.Hero(overall, "Checking your website…", Fmt.S(first, "url"),
            "Keep this window open to finish sooner. The check also continues on the server."));

        // Cleared before refilling so the dictionary only holds gauges from this build, one per
        // entry of Phases.
        phaseMeters.Clear();
        var tiles = new List<UIElement>();
        foreach (var (area, label) in Phases)
        {
            var m = new Gauge(84, 0, "", "", (Palette.Violet, Palette.Cyan));
            phaseMeters[area] = m;
            tiles.Add(Ui.MeterTile(m, label, ""));
        }
        pagesText = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Palette.TextBrush };
        linksText = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Palette.TextBrush };
        page.Children.Add(Ui.Tiles(tiles.ToArray()));
        page.Children.Add(Ui.Tiles(Counter(pagesText, "pages read"), Counter(linksText, "links tested"),
            Ui.Card(Ui.Muted("Now"), phaseText, Ui.Btn("Cancel check", false, async () =>
            {
                // A failed cancel request is ignored; Reload then shows whatever state the server
                // reports.
                try { await App.Api.Post("/audits/" + id + "/cancel", null); } catch (ApiException) { }
                await Reload();
            }))));
        // Fills the gauges once right away, before the first timer tick.
        Show(first);
        timer.Start();
        return scroll;
    }

    static Border Counter(TextBlock number, string label)
    {
        var b = Ui.Card(number, Ui.Muted(label));
        b.Width = 170; b.Margin = new Thickness(0, 0, 12, 12);
        return b;
    }

    async Task Poll()
    {
        try
        {
            var a = (await App.Api.Get("/audits/" + id))["audit"]!;
            var status = Fmt.S(a, "status");
            // A final status ends polling: the timer is not restarted and Reload builds the
            // matching view.
            if (status is "completed" or "failed" or "cancelled") { await Reload(); return; }
            Show(a);
        }
        catch (ApiException) { }
        // Also reached after an ApiException, so a failed request just waits for the next tick.
        timer.Start();
    }

    void Show(JsonNode a)
    {
        var p = Fmt.I(a, "progress") ?? 0;
        var phase = Fmt.S(a, "phase");
        overall?.Set(p, $"{p}%");
        // This is -1 when the phase is not one of the four; then every gauge reads 0 unless the
        // phase is done or pagespeed.
        var idx = Array.FindIndex(Phases, x => x.area == phase);
        for (var i = 0; i < Phases.Length; i++)
        {
            var meter = phaseMeters[Phases[i].area];
            // Earlier phases read 100 and later ones 0. The current phase maps its slice of
            // overall progress: crawl covers 5–75, so progress 40 gives (40-5)/70*100 = 50, and
            // links covers 75–95, so 85 gives 50. Site and analyze show a fixed 50, and done and
            // pagespeed mark all four full.
            var pct = i < idx || phase is "done" or "pagespeed"
                ? 100
                : i > idx ? 0
                : phase switch { "crawl" => (p - 5) / 70.0 * 100, "links" => (p - 75) / 20.0 * 100, _ => 50.0 };
            // The label is a check mark at 100 or more, empty at 0 or less, and otherwise the
            // whole percent.
            meter.Set(pct, pct >= 100 ? "✓" : pct <= 0 ? "" : $"{(int)pct}%");
        }
        if (phaseText != null) phaseText.Text = Phase(phase);
        // Missing counter objects or fields show 0.
        if (pagesText != null) pagesText.Text = (Fmt.I(a["pages"], "crawled") ?? 0).ToString();
        if (linksText != null) linksText.Text = (Fmt.I(a["links"], "checked") ?? 0).ToString();
    }

    static string Phase(string p) => p switch
    {
        "site" => "Checking the website", "crawl" => "Reading pages", "links" => "Checking links", "analyze" => "Analysing",
        "pagespeed" => "Asking Google PageSpeed", _ => "Working",
    };

    UIElement Report(JsonNode r)
    {
        var a = r["audit"]!;
        var (scroll, page) = Ui.Page(Fmt.S(a, "type_name"));
        var score = Fmt.I(a, "score");
        var counts = a["summary"]?["counts"];
        var summary = a["summary"];
        // Problems count criticals and warnings only; notices are reported separately as
        // suggestions.
        int problems = (Fmt.I(counts, "critical") ?? 0) + (Fmt.I(counts, "warning") ?? 0);
        page.Children.Add(Ui.Hero(Ui.Score(score, 150, "of 100"), Fmt.ScoreLabel(score),
            Fmt.S(a, "url") + " · " + Fmt.Date(Fmt.S(a, "finished_at")),
            $"{problems} problems to fix · {Fmt.I(counts, "notice") ?? 0} suggestions · {Fmt.I(counts, "pass") ?? 0} checks passed",
            (Fmt.I(summary, "pages_crawled") is int pc ? (pc == 1 ? "1 page checked" : $"{pc} pages checked") : "") +
            (Fmt.I(summary, "links_checked") is int lc and > 0 ? (lc == 1 ? " · 1 link tested" : $" · {lc} links tested") : "")));

        var findings = r["findings"]?.AsArray() ?? new JsonArray();

        // An at-a-glance score per area, so it is easy to see how well each
        // part of the check came out.
        var areas = new List<UIElement>();
        // Info findings and findings of kind not_accessible are left out of the area tiles; the
        // rest are grouped by category.
        foreach (var group in findings.Where(f => Fmt.S(f, "severity") != "info" && Fmt.S(f, "kind") != "not_accessible").GroupBy(f => Fmt.S(f, "category")))
        {
            int bad = group.Count(f => Fmt.S(f, "severity") == "critical");
            int warn = group.Count(f => Fmt.S(f, "severity") == "warning");
            int tips = group.Count(f => Fmt.S(f, "severity") == "notice");
            // Each critical costs 40, each warning 18 and each notice 6, with a floor of 8. One
            // critical and two warnings give 100-40-36 = 24, while three criticals give 8 rather
            // than -20.
            int areaScore = Math.Max(8, 100 - bad * 40 - warn * 18 - tips * 6);
            // Other severities count toward neither the score nor this total, so a category
            // holding only those reads All good.
            int issues = bad + warn + tips;
            areas.Add(Ui.MeterTile(new Gauge(84, areaScore, areaScore.ToString(), "", Palette.ForScore(areaScore)),
                Areas.GetValueOrDefault(group.Key, group.Key.Replace('_', ' ')),
                issues == 0 ? "All good" : issues == 1 ? "1 thing to fix" : issues + " things to fix"));
        }
        if (areas.Count > 0) { page.Children.Add(Ui.H2("What we checked")); page.Children.Add(Ui.Tiles(areas.ToArray())); }

        // Unlike problems above, this also counts notices, so the fix section appears even when
        // only suggestions remain.
        var fixable = (Fmt.I(counts, "critical") ?? 0) + (Fmt.I(counts, "warning") ?? 0) + (Fmt.I(counts, "notice") ?? 0);
        if (fixable > 0)
        {
            page.Children.Add(Ui.Card(Ui.Row(Ui.H2("Fix with AI"), Ui.Pill("🔒 PAID · uses credits", Tone.Warn)),
                Ui.Muted("Open your admin panel inside this app and sign in yourself. The AI finds each page, shows you the new title or description, types it only after you say Yes, and you press Save. It never deletes anything."),
                Ui.Wrap(
                    Ui.Btn("Fix with AI in my admin panel", true, async () =>
                    {
                        // The fixer page opens only when CreditCheck.Ensure returns true; the same
                        // gate guards the file-fix button below.
                        if (await CreditCheck.Ensure()) MainWindow.Instance.Open(new FixerPage(id, Fmt.S(a, "website_id"), Fmt.S(a, "type"), Fmt.S(a, "url")));
                    }),
                    Ui.Btn("Fix my website files", false, async () =>
                    {
                        if (await CreditCheck.Ensure()) MainWindow.Instance.Open(new FileFixPage(id, Fmt.S(a, "website_id"), Fmt.S(a, "type"), Fmt.S(a, "url")));
                    })),
                Ui.Muted("Before anything is charged you see the most it can cost. A fix that fails costs nothing."),
                Ui.Muted("\"Fix my website files\": for problems that come from your website's code. You choose a downloaded copy of your website on this computer; the app gives you a zip to upload. Your hosting is never opened.")));
        }

        // Findings are listed in the order of Fmt.SeverityOrder; a severity outside that order is
        // not listed, and empty groups get no heading.
        foreach (var sev in Fmt.SeverityOrder)
        {
            var group = findings.Where(f => Fmt.S(f, "severity") == sev).ToList();
            if (group.Count == 0) continue;
            page.Children.Add(Ui.H2($"{Fmt.Severity(sev)} ({group.Count})"));
            foreach (var f in group) page.Children.Add(Finding(f));
        }
        return scroll;
    }

    static UIElement Finding(JsonNode f)
    {
        var body = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        if (Fmt.S(f, "detail") is { Length: > 0 } d) body.Children.Add(Ui.Text(d, false));
        if (Fmt.S(f, "possible_causes") is { Length: > 0 } causes) body.Children.Add(Ui.Muted("Possible causes (not confirmed): " + causes));
        var evidence = f["evidence"]?.AsArray() ?? new JsonArray();
        // At most 30 evidence lines are drawn; the remainder is summed up in one line below.
        foreach (var e in evidence.Take(30))
        {
            var url = Fmt.S(e, "url");
            var value = Fmt.S(e, "value");
            var line = new TextBlock { FontSize = 13, Margin = new Thickness(0, 3, 0, 0) };
            if (url.Length > 0)
            {
                // A URL that is not absolute gets no NavigateUri, so its text is shown but cannot
                // be followed.
                var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(url))
                {
                    NavigateUri = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u : null,
                };
                // Opens the link with UseShellExecute, which hands it to the system's default
                // handler.
                link.RequestNavigate += (_, args) => System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(args.Uri.AbsoluteUri) { UseShellExecute = true });
                line.Inlines.Add(link);
            }
            // The value follows the link after a dash, or stands alone when there is no URL.
            if (value.Length > 0) line.Inlines.Add((url.Length > 0 ? " — " : "") + value);
            body.Children.Add(line);
        }
        if (evidence.Count > 30) body.Children.Add(Ui.Muted($"…and {evidence.Count - 30} more."));
        // Details stay collapsed under the finding's title until the user expands it.
        var expander = new Expander
        {
            Header = new TextBlock { Text = Fmt.S(f, "title"), FontWeight = FontWeights.SemiBold },
            Content = body,
        };
        return Ui.Card(expander);
    }
}
