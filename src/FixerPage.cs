/*
 * Hosts an embedded browser on the left and a guidance panel on the right, so the owner signs in
 * to their own admin panel and an AI assistant, driven by a server, then edits page fields for
 * them. After Continue, the server returns a session and a list of page tasks. RunTasks runs
 * RunOneTask for each page. Each step takes a snapshot of the browser page, posts it with the step
 * history to the server, and carries out the returned action, but only within host, link and
 * admin-folder checks. Typed values become Change records. The owner presses Save in the panel.
 * The page is then reloaded and the live HTML fetched to confirm the title and description, and
 * each page ends as an Outcome shown on the finish screen. The aiActing flag, set only inside
 * Navigate, tells the browser events whether a navigation came from the assistant or from the
 * owner.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WebsiteManager;

/// <summary>
/// Walks the admin panel the way a person would: read the page, click a link,
/// type into boxes, never click save or delete.
/// </summary>
public sealed class FixerPage : UserControl
{
    /// <summary>
    /// Cap on AI steps per page. RunOneTask stops with a skip once the step counter passes it, and
    /// the trace line reuses it to limit how many fields it lists.
    /// </summary>
    private const int MaxStepsPerTask = 12;
    /// <summary>
    /// Built once from FixerScripts.Forbidden and matched case-insensitively. It cancels
    /// navigations while the assistant acts and refuses navigate actions whose address matches.
    /// </summary>
    private static readonly Regex Forbidden = new(FixerScripts.Forbidden, RegexOptions.IgnoreCase);
    /// <summary>
    /// Per-user folder that holds the browser profile, the saved admin addresses, the per-site
    /// title facts and the trace log.
    /// </summary>
    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebsiteManager");

    /// <summary>
    /// Used in the URL that starts the fixer session, and passed on to the file-fix page.
    /// </summary>
    private readonly string auditId;
    /// <summary>
    /// Key for this site's entries in fixer.json and fixer-sites.json, and part of the SEO layer
    /// URLs.
    /// </summary>
    private readonly string websiteId;
    /// <summary>
    /// Sent again when the owner runs the check a second time.
    /// </summary>
    private readonly string auditType;
    /// <summary>
    /// Public site address, used to build the default admin address and shown in the plan.
    /// </summary>
    private readonly string siteUrl;
    /// <summary>
    /// Left column; every assistant action runs inside this browser through CoreWebView2.
    /// </summary>
    private readonly WebView2 web = new();
    /// <summary>
    /// Right column. ShowSetup, ShowPlan, ShowWork, ShowStopped and ShowFinish each clear and
    /// rebuild it. Waiting cards are inserted at index 5 at most, so they appear just under the
    /// meters.
    /// </summary>
    private readonly StackPanel side = new() { Margin = new Thickness(16) };
    /// <summary>
    /// One log panel kept for the whole run, with the newest entry on top. ShowWork and
    /// AddFinishButtons re-add it only after clearing side, because a WPF element can have one
    /// parent at a time.
    /// </summary>
    private readonly StackPanel log = new();
    /// <summary>
    /// Shared status line that each phase overwrites with what it is waiting for.
    /// </summary>
    private readonly TextBlock status = Ui.Muted("");
    /// <summary>
    /// Spending line, refreshed from every step and layer-text response.
    /// </summary>
    private readonly TextBlock money = Ui.Muted("");
    /// <summary>
    /// Recreated by ShowWork for each page.
    /// </summary>
    private Gauge? pagesMeter;
    /// <summary>
    /// Also recreated per page, starting from the last known budgetUsed.
    /// </summary>
    private Gauge? budgetMeter;
    /// <summary>
    /// Session token from the server; sent with every step and layer-text request.
    /// </summary>
    private string session = "";
    /// <summary>
    /// Server tasks. Each task is read for "page", "goals" and "kinds".
    /// </summary>
    private JsonArray tasks = new();
    /// <summary>
    /// Keys of the form "browser address#field id" already proposed on the current page. A second
    /// proposal of the same key is refused. Cleared per page.
    /// </summary>
    private readonly HashSet<string> handled = new();
    /// <summary>
    /// Every absolute, non-blocked link address seen in any snapshot so far. It is never cleared,
    /// and a navigate action may only go to these or to the admin start address.
    /// </summary>
    private readonly HashSet<string> seenLinks = new();
    /// <summary>
    /// Last path segment of the task page, unescaped and lowercased. It is handed to the field
    /// probe script.
    /// </summary>
    private string taskSlug = "";
    /// <summary>
    /// Host the owner signed in on. Navigate actions to any other host are refused.
    /// </summary>
    private string adminHost = "";
    /// <summary>
    /// Exists only while AskSave waits. NavigationCompleted completes it for any navigation the
    /// assistant did not cause, which is how a Save press is noticed.
    /// </summary>
    private TaskCompletionSource<bool>? ownerSaved;
    /// <summary>
    /// Full address, including the query, of the page shown when Continue was pressed. It is the
    /// reference for InAdmin.
    /// </summary>
    private string adminStart = "";
    /// <summary>
    /// Latest snapshot; the click case finds the clicked link's href in it by id.
    /// </summary>
    private JsonNode? lastPage;
    /// <summary>
    /// Steps of the current page only, sent to the server on each step so the AI sees its own
    /// earlier results and refusals.
    /// </summary>
    private readonly List<JsonObject> history = new();
    /// <summary>
    /// Index into tasks. It only advances after a page ends with a result other than "stopped.", so
    /// Continue fixing resumes the same page.
    /// </summary>
    private int taskIndex;
    private int stepCount;
    /// <summary>
    /// Count of repeated proposals of an already handled field. The second repeat forces the save
    /// prompt.
    /// </summary>
    private int repeats;
    /// <summary>
    /// Number of consecutive snapshots with the same URL.
    /// </summary>
    private int sameUrl;
    private string? lastUrl;
    /// <summary>
    /// Percent from 0 to 100, kept across pages so the new page's meter starts where the last one
    /// ended.
    /// </summary>
    private double budgetUsed;
    /// <summary>
    /// Cleared by Stop, by Unloaded, by fatal server errors and by ShowFinish. The loops check it
    /// after each await.
    /// </summary>
    private bool running;
    /// <summary>
    /// True only while Navigate runs an assistant action. It switches the browser handlers between
    /// guarding the assistant and serving the owner.
    /// </summary>
    private bool aiActing;
    /// <summary>
    /// Set by NavigationStarting, so Navigate knows whether its action started a page load at all.
    /// </summary>
    private bool navStarted;
    /// <summary>
    /// Completed by NavigationCompleted. Navigate waits on it with a timeout.
    /// </summary>
    private TaskCompletionSource<bool>? navDone;
    /// <summary>
    /// Every value typed during the run. AskSave marks the ones confirmed, Undo reads the old text,
    /// and ShowFinish counts them.
    /// </summary>
    private readonly List<Change> changes = new();
    /// <summary>
    /// One entry per finished page, grouped on the finish screen.
    /// </summary>
    private readonly List<Outcome> outcomes = new();
    /// <summary>
    /// Items the server says need to be done outside the admin panel; their "kind" value of
    /// "server" marks jobs for the header action.
    /// </summary>
    private JsonArray manualItems = new();
    /// <summary>
    /// Static client shared by every live-page check. It decompresses all supported encodings, so
    /// the HTML regexes see plain text.
    /// </summary>
    private static readonly HttpClient LiveHttp = new(new HttpClientHandler
    {
        AutomaticDecompression = DecompressionMethods.All
    })
    {
        // A timeout surfaces as TaskCanceledException, which FetchLive turns into null.
        Timeout = TimeSpan.FromSeconds(20),
        DefaultRequestHeaders = { { "User-Agent", "Mozilla/5.0 (compatible; NorvaZa/1.0; +https://norvaza.com)" } }
    };

    /// <summary>
    /// Only stores the values and builds the layout; the browser starts later in Init, when the
    /// control loads.
    /// </summary>
    public FixerPage(string auditId, string websiteId, string auditType, string siteUrl)
    {
        this.auditId = auditId;
        this.websiteId = websiteId;
        this.auditType = auditType;
        this.siteUrl = siteUrl;

        // Two columns: the browser takes the remaining width and the panel a fixed 400 pixels.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });
        grid.Children.Add(web);
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = (Brush)Application.Current.Resources["Surface"],
            Content = side
        };
        Grid.SetColumn(scroll, 1);
        grid.Children.Add(scroll);
        Content = grid;

        // Runs on every Loaded event; the guard at the top of Init makes later loads do nothing.
        Loaded += async (_, _) => await Init();
        // Leaving the page stops the loops at their next check of running.
        Unloaded += (_, _) => running = false;
    }

    private async Task Init()
    {
        // Already set up, so the browser session and the current panel are kept as they are.
        if (web.CoreWebView2 != null) return;
        // The setup panel is shown before the browser exists. Its buttons reach CoreWebView2
        // through ?. and so tolerate that.
        ShowSetup();
        try
        {
            // A fixed profile folder keeps cookies between app runs, so a sign-in can last.
            var env = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(DataDir, "AdminBrowser"), options: null);
            await web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or System.Runtime.InteropServices.COMException)
        {
            // Index 1 puts the message right under the heading, and returning leaves the page
            // without a browser.
            side.Children.Insert(1, Ui.Error(
                "The browser part of Windows (Microsoft Edge WebView2) is missing. Install it from " +
                "microsoft.com/edge/webview2, then open this page again."));
            return;
        }

        var core = web.CoreWebView2;
        // With the built-in dialogs off, every alert and confirm goes through ScriptDialogOpening
        // below.
        core.Settings.AreDefaultScriptDialogsEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        // Records that a load began, for Navigate. Forbidden addresses are cancelled only while
        // the assistant acts; the owner can still open anything.
        core.NavigationStarting += (_, e) =>
        {
            navStarted = true;
            if (aiActing && Forbidden.IsMatch(e.Uri)) e.Cancel = true;
        };
        // Wakes Navigate. A load the assistant did not cause is taken as the owner's Save, which
        // releases AskSave.
        core.NavigationCompleted += (_, _) =>
        {
            navDone?.TrySetResult(true);
            if (!aiActing) ownerSaved?.TrySetResult(true);
        };
        // Pop-ups open in the same view instead, so every page stays visible and reachable by
        // snapshot.
        core.NewWindowRequested += (_, e) => { e.Handled = true; core.Navigate(e.Uri); };
        // Dialogs raised during an assistant action return without Accept, so a confirm it
        // triggers is not accepted. Dialogs raised by the owner are shown as message boxes.
        core.ScriptDialogOpening += (_, e) =>
        {
            if (aiActing) return;
            // The deferral holds the page's script until the modal box is answered.
            var deferral = e.GetDeferral();
            var ok = e.Kind == CoreWebView2ScriptDialogKind.Alert
                ? MessageBox.Show(e.Message, "Website", MessageBoxButton.OK) == MessageBoxResult.OK
                : MessageBox.Show(e.Message, "Website", MessageBoxButton.OKCancel) == MessageBoxResult.OK;
            if (ok) e.Accept();
            deferral.Complete();
        };
        // The last confirmed admin address for this site wins over the guessed default.
        core.Navigate(SavedAdminUrl() ?? DefaultAdminUrl);
    }

    private string DefaultAdminUrl => siteUrl.TrimEnd('/') + "/admin/";
    private string FixerFile => Path.Combine(DataDir, "fixer.json");
    private string SiteFile => Path.Combine(DataDir, "fixer-sites.json");

    /// <summary>True when the address lies in the folder of the admin panel's start page.</summary>
    private bool InAdmin(string url)
    {
        // When either address cannot be parsed, including while adminStart is still empty, the
        // address is treated as inside.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var target) || !Uri.TryCreate(adminStart, UriKind.Absolute, out var start))
            return true;
        if (target.Host != start.Host) return false;
        var path = start.AbsolutePath;
        // Folder of the start page. "/wp-admin/index.php" gives "/wp-admin/", and "/admin/" stays
        // as it is. Then "/wp-admin/post.php" is inside and "/blog/" is not. A start path of "/"
        // admits every path on the host.
        var folder = path.EndsWith('/') ? path : path[..(path.LastIndexOf('/') + 1)];
        return target.AbsolutePath.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
    }

    private void LoadSiteFacts()
    {
        try
        {
            // Reads this site's entry: how many characters the site appends to titles, and the
            // appended text.
            var node = JsonNode.Parse(File.ReadAllText(SiteFile))?[websiteId];
            // A missing file, bad JSON or a non-integer value lands in the catch and resets the
            // count to 0.
            titleAdds = node?["title_adds"]?.GetValue<int>() ?? 0;
            titleAddsText = node?["title_adds_text"]?.ToString() ?? "";
        }
        catch { titleAdds = 0; }
    }

    private void SaveSiteFacts()
    {
        try
        {
            JsonObject all;
            // Read-modify-write, so other sites' entries are kept. An unreadable file starts a
            // fresh object.
            try { all = JsonNode.Parse(File.ReadAllText(SiteFile))?.AsObject() ?? new JsonObject(); }
            catch { all = new JsonObject(); }
            // Stored after CheckLive learns the suffix, so later runs start the title goal with
            // the shorter limit.
            all[websiteId] = new JsonObject { ["title_adds"] = titleAdds, ["title_adds_text"] = titleAddsText };
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(SiteFile, all.ToJsonString());
        }
        catch (IOException) { }
    }

    /// <summary>Remember the address of the admin panel. Just a web address, never a password.</summary>
    private string? SavedAdminUrl()
    {
        try
        {
            // Reads the address stored under this website id. Any read or parse failure returns
            // null, and the caller falls back to the default.
            var address = JsonNode.Parse(File.ReadAllText(FixerFile))?[websiteId]?.GetValue<string>();
            return address != null && Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.AbsolutePath.Trim('/').Length > 0
                ? address : null;
        }
        catch { return null; }
    }

    private void SaveAdminUrl(string url)
    {
        try
        {
            JsonObject all;
            // Same merge as SaveSiteFacts: only this site's entry changes.
            try { all = JsonNode.Parse(File.ReadAllText(FixerFile))?.AsObject() ?? new JsonObject(); }
            catch { all = new JsonObject(); }
            all[websiteId] = url;
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(FixerFile, all.ToJsonString());
        }
        catch (IOException) { }
    }

    //  1. Setup

    private void ShowSetup()
    {
        side.Children.Clear();
        side.Children.Add(Ui.H2("Fix with AI"));
        side.Children.Add(Ui.Muted(
            "1. Open your admin panel on the left and sign in yourself. Your password stays in this window; " +
            "NorvaZa never sees it."));

        // Pre-filled with the saved or default admin address.
        var adminBox = Ui.Field("Admin panel address", SavedAdminUrl() ?? DefaultAdminUrl);
        // Sent to the server exactly as typed; the server reports the budget back in the plan.
        var budgetBox = Ui.Field("Spending limit for this session (USD)", "1.00");
        var msg = new ContentControl();
        side.Children.Add(adminBox.Box);
        side.Children.Add(Ui.Btn("Open admin panel", false, () =>
        {
            // Only absolute http or https addresses are opened; anything else shows the example
            // message.
            if (Uri.TryCreate(adminBox.Value(), UriKind.Absolute, out var u) && u.Scheme is "http" or "https")
                web.CoreWebView2?.Navigate(u.AbsoluteUri);
            else
                msg.Content = Ui.Error("Enter the full address, for example https://example.com/admin");
        }));
        side.Children.Add(Ui.Muted("2. When you are signed in and see your admin panel, press Continue."));
        side.Children.Add(budgetBox.Box);
        side.Children.Add(msg);
        side.Children.Add(Ui.Btn("Continue", true, async () =>
        {
            // Prefers the address the browser really shows and falls back to the typed box only
            // while the browser is not ready.
            if (!Uri.TryCreate(web.CoreWebView2?.Source ?? adminBox.Value(), UriKind.Absolute, out var adminUri)
                || adminUri.Scheme is not ("http" or "https"))
            {
                msg.Content = Ui.Error("Open your admin panel first.");
                return;
            }
            // Taken as signed in when any link on the page has sign-out wording in its text or
            // href.
            var signedIn = (await Snapshot())["links"]?.AsArray() is { } snapshotLinks
                && snapshotLinks.Any(l => Regex.IsMatch(
                    Fmt.S(l, "text") + " " + Fmt.S(l, "href"), "log ?out|sign ?out|logoff",
                    RegexOptions.IgnoreCase));
            // Checks path and query for common admin words.
            var looksLikeAdmin = Regex.IsMatch(
                adminUri.AbsolutePath + adminUri.Query,
                "admin|dashboard|panel|backend|manage|cpanel",
                RegexOptions.IgnoreCase);
            if (!signedIn || !looksLikeAdmin && adminUri.AbsolutePath.Trim('/').Length == 0)
            {
                msg.Content = Ui.Error(signedIn
                    ? "This looks like your public website, not your admin panel. Press \"Open admin panel\", sign in, and press Continue when you see your admin dashboard."
                    : "You are not signed in to your admin panel yet. Press \"Open admin panel\", sign in on the left, then press Continue.");
                return;
            }
            try
            {
                // Starts the server session. The response holds session, tasks, manual, budget and
                // step, and ShowPlan reads them.
                var d = await App.Api.Post("/audits/" + auditId + "/fixer", new
                {
                    admin_url = adminUri.GetLeftPart(UriPartial.Path),
                    budget = budgetBox.Value()
                });
                // Saved only after the server accepted, so a refused start does not change the
                // remembered address.
                SaveAdminUrl(adminUri.GetLeftPart(UriPartial.Path));
                adminHost = adminUri.Host;
                // The full address, query included, becomes the reference for InAdmin and the one
                // navigate target allowed without a seen link.
                adminStart = adminUri.AbsoluteUri;
                ShowPlan(d);
            }
            catch (ApiException e) { msg.Content = Ui.Error(e.Display); }
        }));
    }

    private void ShowPlan(JsonNode d)
    {
        session = Fmt.S(d, "session");
        tasks = d["tasks"]?.AsArray() ?? new JsonArray();
        manualItems = d["manual"]?.AsArray() ?? new JsonArray();
        // Loaded before any Goals call, so even the first page gets the known title-length hint.
        LoadSiteFacts();

        side.Children.Clear();
        side.Children.Add(Ui.H2("Ready to fix"));
        side.Children.Add(Ui.Text($"{tasks.Count} pages to improve on {siteUrl}.", wrap: true));
        side.Children.Add(Ui.Muted($"Each AI step costs at most {Fmt.Usd(Fmt.S(d["step"], "max_charge"))} " +
            $"({Fmt.S(d["step"], "model")}). This session stops at {Fmt.Usd(Fmt.S(d, "budget"))}. " +
            $"Wallet: {Fmt.Usd(Fmt.S(d["step"], "wallet_available"))}."));
        side.Children.Add(Ui.Muted(
            "You approve every change before it is typed, and you press Save yourself. The assistant can never delete anything."));
        // Items for the owner are listed up front as read-only text with a copy button; they are
        // shown again on the finish screen.
        foreach (var m in manualItems)
        {
            var draftText = Fmt.S(m, "text");
            var draftBox = new TextBox { Text = draftText, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Consolas"), FontSize = 12 };
            side.Children.Add(new Expander { Header = Ui.Text("Do yourself: " + Fmt.S(m, "title"), wrap: true),
                Content = Ui.Stack(draftBox, Ui.Btn("Copy", false, () => Clipboard.SetText(draftText))),
                Margin = new Thickness(0, 6, 0, 0) });
        }
        // Starting always begins at the first task; Continue fixing later resumes from taskIndex
        // instead.
        if (tasks.Count == 0)
            side.Children.Add(Ui.Good("Nothing on this report can be fixed in an admin panel."));
        else
            side.Children.Add(Ui.Btn("Start fixing", true, async () => { taskIndex = 0; await RunTasks(); }));
    }

    //  2. The working loop

    private async Task RunTasks()
    {
        running = true;
        var retried = false;
        // Stop or unload ends the loop after the current page returns.
        while (running && taskIndex < tasks.Count)
        {
            var task = tasks[taskIndex];
            // Per-page state is reset here. seenLinks, changes and budgetUsed carry over between
            // pages.
            history.Clear();
            handled.Clear();
            stepCount = repeats = sameUrl = 0;
            lastUrl = null;
            pageOutcome = null;
            retryPage = false;
            ShowWork(task);
            Trace($"=== page {taskIndex + 1}: {Fmt.S(task, "page")} | goals: {string.Join(" / ", Goals(task))}");
            // Returns one of the fixed result strings, which FromResult later maps by prefix.
            var result = await RunOneTask(task);
            Trace($"=== page {taskIndex + 1} result: {result}");
            // CheckLive sets retryPage when the site's own title suffix pushed the title over the
            // limit. The same page then runs once more, with the extra goal from Goals, and no
            // outcome is kept for the first try.
            if (retryPage && !retried && running)
            {
                retried = true;
                AddLog($"Page {taskIndex + 1}: your website adds “{titleAddsText}” to the title by itself, so it is still too long. Writing a shorter title once more…");
                continue;
            }
            // Reset so the next page may retry once as well.
            retried = false;
            AddLog($"Page {taskIndex + 1}: {result}");
            // A stopped page gets no outcome and taskIndex stays, so Continue fixing starts that
            // page again.
            if (result != "stopped.")
            {
                // The live-check outcome from CheckLive wins; otherwise one is derived from the
                // result text. The task is attached so LayerCandidates can read its kinds.
                outcomes.Add((pageOutcome ?? FromResult(Fmt.S(task, "page"), result)) with { Task = task });
                taskIndex++;
            }
        }
        // Stop already showed the finish screen and a fatal error showed ShowStopped, so only a
        // loop that ran out of tasks shows it here.
        if (running) ShowFinish();
        running = false;
    }

    /// <summary>What the owner sees for each page when the run is over.</summary>
    private enum Group { Fixed, Owner, NotDone }
    /// <summary>
    /// Page, group and owner-facing text. Task lets the SEO layer see which kinds were wanted, and
    /// LayerFixed is set once the layer fixed the page.
    /// </summary>
    private sealed record Outcome(string Page, Group Group, string Text)
    {
        public JsonNode? Task { get; init; }
        public bool LayerFixed { get; set; }
    }
    /// <summary>
    /// Filled by CheckLive for the current page; null means FromResult decides.
    /// </summary>
    private Outcome? pageOutcome;
    /// <summary>
    /// Set by CheckLive to ask RunTasks for one more try of this page.
    /// </summary>
    private bool retryPage;
    /// <summary>
    /// Characters the site appends to every title. 0 means unknown.
    /// </summary>
    private int titleAdds;
    private string titleAddsText = "";

    private void ShowWork(JsonNode task)
    {
        side.Children.Clear();
        // Stop clears running and shows the finish screen at once; the loop sees the flag at its
        // next check.
        var stop = Ui.Btn("Stop", false, () => { running = false; ShowFinish(); });
        side.Children.Add(Ui.Row(Ui.H2($"Page {taskIndex + 1} of {tasks.Count}"), stop));
        // For example, page index 2 of 8 gives 25% with the label "2/8"; Math.Max avoids dividing
        // by zero.
        pagesMeter = new Gauge(84, taskIndex * 100.0 / Math.Max(1, tasks.Count), $"{taskIndex}/{tasks.Count}", "",
            (Palette.Violet, Palette.Cyan));
        budgetMeter = new Gauge(84, budgetUsed, $"{(int)budgetUsed}%", "", (Palette.Lime, Palette.Cyan));
        side.Children.Add(Ui.Tiles(Ui.MeterTile(pagesMeter, "Pages done"), Ui.MeterTile(budgetMeter, "Budget used")));
        side.Children.Add(Ui.Text(Fmt.S(task, "page"), wrap: true));
        foreach (var g in Goals(task))
            side.Children.Add(Ui.Muted("• " + g));
        side.Children.Add(status);
        side.Children.Add(money);
        side.Children.Add(Ui.H2("Done so far"));
        side.Children.Add(log);
    }

    private List<string> Goals(JsonNode task)
    {
        // Goals from the task, with nulls as empty text.
        var goals = (task["goals"]?.AsArray() ?? new JsonArray()).Select(g => g?.ToString() ?? "").ToList();
        // The hint is added only for a title goal when the site suffix is known, and only once.
        if (titleAdds > 0 && goals.Any(g => g.StartsWith("Page title"))
            && !goals.Any(g => g.Contains("title box text of")))
        {
            // Still too long after one try: tell the AI how much room is left.
            goals.Add($"Your website adds “{titleAddsText}” after every title by itself ({titleAdds} characters). " +
                      $"Write a new title box text of 30 to {Math.Max(30, 60 - titleAdds)} characters, without the website name.");
        }
        // Worked example: a 15-character suffix gives "30 to 45". A 40-character suffix gives
        // Math.Max(30, 20), so "30 to 30".
        return goals;
    }

    private async Task<string> RunOneTask(JsonNode task)
    {
        taskSlug = Uri.TryCreate(Fmt.S(task, "page"), UriKind.Absolute, out var pageUri)
            ? Uri.UnescapeDataString(pageUri.AbsolutePath.Trim('/').Split('/').Last()).ToLowerInvariant() : "";
        while (running)
        {
            // Counted before acting, so a page gets 12 steps, and retries after errors count too.
            if (++stepCount > MaxStepsPerTask)
                return "skipped — the assistant could not find the right place.";
            status.Text = "Thinking…";
            JsonNode decision;
            try
            {
                // A fresh snapshot every step, since any action may have changed the page.
                lastPage = await Snapshot();
                foreach (var l in lastPage["links"]?.AsArray() ?? new JsonArray())
                    if (!Fmt.B(l, "blocked") && Uri.TryCreate(Fmt.S(l, "href"), UriKind.Absolute, out var linkUri))
                        seenLinks.Add(linkUri.AbsoluteUri);
                var pageUrl = Fmt.S(lastPage, "url");
                // Counts repeats of the same URL. Example: the fifth snapshot in a row on one URL
                // has sameUrl 4, and if nothing was proposed yet the page is skipped.
                sameUrl = pageUrl == lastUrl ? sameUrl + 1 : 0;
                lastUrl = pageUrl;
                if (sameUrl >= 4 && !history.Any(h => Fmt.S(h, "action") == "propose"))
                    return "skipped — the assistant could not find the right place.";
                Trace($"page {taskIndex + 1} step {stepCount} | sees {pageUrl} \"{Fmt.S(lastPage, "title")}\" | {lastPage["fields"]?.AsArray().Count} boxes, {lastPage["links"]?.AsArray().Count} links, {lastPage["buttons"]?.AsArray().Count} buttons | fields: " +
                    string.Join("; ", (lastPage["fields"]?.AsArray() ?? new JsonArray()).Take(MaxStepsPerTask).Select(f => Fmt.S(f, "name") + "=" + Fmt.S(f, "label"))));
                // The server gets the goals as rebuilt by Goals, so the title hint travels with
                // each step.
                decision = await App.Api.Post("/fixer/step", new
                {
                    session,
                    task = new { page = Fmt.S(task, "page"), goals = Goals(task) },
                    page = lastPage,
                    history
                });
                Trace($"page {taskIndex + 1} step {stepCount} | AI says {decision["action"]?.ToJsonString()}");
            }
            catch (ApiException e)
            {
                Trace($"page {taskIndex + 1} step {stepCount} | error {e.Code}: {e.Display}");
                // These errors end the whole run, not just the page. Other errors ask the owner
                // whether to retry, which uses up a step.
                if (e.Code is "fixer_budget" or "insufficient_balance" or "session_expired" or "invalid_session")
                {
                    running = false;
                    ShowStopped(e.Display);
                    return "stopped.";
                }
                if (!await AskRetry(e.Display)) return "skipped after an error.";
                continue;
            }
            // Stop may have been pressed while the request was out.
            if (!running) return "stopped.";

            var action = decision["action"];
            money.Text = $"Used {Fmt.Usd(Fmt.S(decision, "spent"))} of {Fmt.Usd(Fmt.S(decision, "budget"))}";
            // Parsed with the invariant culture. Example: spent 0.25 of 1.00 gives 25%; the result
            // is capped at 100, and a limit of 0 is skipped.
            if (double.TryParse(Fmt.S(decision, "spent"), NumberStyles.Any, CultureInfo.InvariantCulture, out var used)
                && double.TryParse(Fmt.S(decision, "budget"), NumberStyles.Any, CultureInfo.InvariantCulture, out var limit) && limit > 0)
            {
                budgetUsed = Math.Min(100, used / limit * 100);
                budgetMeter?.Set(budgetUsed, $"{(int)budgetUsed}%");
            }
            // An unknown action matches no case, so the loop simply takes another step.
            switch (Fmt.S(action, "action"))
            {
                case "navigate":
                    var address = Fmt.S(action, "url");
                    // The refusals are checked in order: wrong host or forbidden wording, then an
                    // address never seen as a link, then outside the admin folder. Each refusal
                    // goes into the history so the AI learns why.
                    if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)
                        || uri.Host != adminHost || Forbidden.IsMatch(address))
                        Remember("navigate", address, "refused: only pages of the admin website, never delete or sign-out addresses");
                    else if (!seenLinks.Contains(uri.AbsoluteUri)
                        && uri.AbsoluteUri.TrimEnd('/') != adminStart.TrimEnd('/'))
                        Remember("navigate", address, "refused: this address is not a link on the page; never guess addresses — click a link from the page instead");
                    else if (!InAdmin(uri.AbsoluteUri))
                        Remember("navigate", address, "refused: this address is outside the admin panel; use the admin menus (for the home page or list pages look for SEO, Settings or General)");
                    else
                    {
                        status.Text = "Opening " + address;
                        // Goes through Navigate, so NavigationStarting also applies the forbidden
                        // check and the step waits for the load.
                        await Navigate(() => web.CoreWebView2.Navigate(uri.AbsoluteUri));
                        Remember("navigate", address, "opened");
                    }
                    break;
                case "click":
                    // The chosen id is looked up among the snapshot's links. If it is not a link,
                    // linkAddress is empty and the click goes ahead.
                    var lastLink = (lastPage?["links"]?.AsArray() ?? new JsonArray())
                        .FirstOrDefault(l => Fmt.I(l, "id") == Fmt.I(action, "id"));
                    var linkAddress = Fmt.S(lastLink, "href");
                    if (linkAddress.Length > 0 && !InAdmin(linkAddress))
                        Remember("click", $"#{Fmt.I(action, "id")} {linkAddress}",
                            "refused: this link leaves the admin panel; the public website has nothing to edit. Use the admin menus (for the home page or list pages look for SEO, Settings or General)");
                    else
                    {
                        status.Text = "Opening: " + Fmt.S(action, "why");
                        // The id is substituted into the click script; a missing id becomes "0".
                        // The script's return text is what the AI is told.
                        var r = await ActAndWait(FixerScripts.With(FixerScripts.Click, ("__ID__", Fmt.I(action, "id")?.ToString() ?? "0")));
                        Remember("click", "#" + Fmt.I(action, "id") + " " + Fmt.S(action, "why"), r);
                    }
                    break;
                case "search":
                    status.Text = "Searching for " + Fmt.S(action, "text");
                    // The search text is JSON-serialized, so it enters the script as a quoted
                    // string literal.
                    var found = await ActAndWait(FixerScripts.With(FixerScripts.Search, ("__ID__", Fmt.I(action, "id")?.ToString() ?? "0"),
                        ("__TEXT__", JsonSerializer.Serialize(Fmt.S(action, "text")))));
                    Remember("search", Fmt.S(action, "text"), found);
                    break;
                case "propose":
                    // Key is the current address plus field id. Add returns false for a field
                    // already handled on this page.
                    var boxKey = web.CoreWebView2.Source + "#" + (Fmt.I(action, "id") ?? 0);
                    if (!handled.Add(boxKey))
                    {
                        Remember("propose", Fmt.S(action, "field"),
                            "already finished — do not propose this field again; if every goal is finished answer ready_to_save");
                        // On the second repeated proposal the AI is taken to be stuck, so the
                        // owner is asked to save.
                        if (++repeats >= 2)
                        {
                            var choice = await AskSave("");
                            // AskSave's success text starts with "saved"; any other text, such as
                            // "nothing was typed…", becomes a "NOT saved" result.
                            return choice == null ? "skipped by you (not saved)." :
                                choice.StartsWith("saved") ? "saved ✓ and checked on the page." : "NOT saved: " + choice;
                        }
                        break;
                    }
                    var outcome = await Propose(action);
                    Remember("propose", Fmt.S(action, "field") + " = " + Fmt.S(action, "new_value"), outcome);
                    break;
                case "ready_to_save":
                    // null means the owner chose Skip.
                    var result = await AskSave(Fmt.S(action, "message"));
                    if (result == null) return "skipped by you (not saved).";
                    // History is cleared for the next page, so this record mainly reaches the
                    // trace log.
                    Remember("ready_to_save", "", result);
                    return result.StartsWith("saved") ? "saved ✓ and checked on the page." : "NOT saved: " + result;
                case "done":
                    return "done. " + Fmt.S(action, "message");
                case "cannot":
                    return "not possible here: " + Fmt.S(action, "message");
            }
        }
        // Reached only when running was cleared outside the switch cases.
        return "stopped.";
    }

    private void Remember(string action, string detail, string result)
    {
        // Detail is cut to 300 characters to keep the history sent each step small.
        history.Add(new JsonObject { ["step"] = stepCount, ["action"] = action,
            ["detail"] = detail.Length > 300 ? detail[..300] : detail, ["result"] = result });
        Trace($"page {taskIndex + 1} step {stepCount} | {action} | {detail} | {result}");
    }

    private static void Trace(string line)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            // Local time plus the line with newlines turned into spaces, so each entry stays on
            // one line; file errors are ignored.
            File.AppendAllText(Path.Combine(DataDir, "fixer-log.txt"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line.Replace('\n', ' ') + Environment.NewLine);
        }
        catch (IOException) { }
    }

    //  3. Looking at the page

    /// <summary>Everything the assistant is allowed to know about the screen, plus tags for clicking.</summary>
    private async Task<JsonNode> Snapshot()
    {
        // ExecuteScriptAsync returns the script result as JSON. The snapshot comes back as a JSON
        // string, so it is parsed once to get the string and again to get the object; a null
        // result becomes "{}".
        return JsonNode.Parse(JsonNode.Parse(await web.CoreWebView2.ExecuteScriptAsync(FixerScripts.With(FixerScripts.Snapshot)))
            ?.GetValue<string>() ?? "{}") ?? new JsonObject();
    }

    /// <summary>Run an in-page action. Whatever it returns is what the assistant is told.</summary>
    private async Task<string> Exec(string script)
    {
        var raw = await web.CoreWebView2.ExecuteScriptAsync(script);
        // A JSON string is unwrapped. A JSON null gives "". Any other JSON value makes GetValue
        // throw, and the raw text is returned.
        try { return JsonNode.Parse(raw)?.GetValue<string>() ?? ""; }
        catch { return raw; }
    }

    /// <summary>Act, then wait for the page it leads to.</summary>
    private async Task<string> ActAndWait(string script)
    {
        var result = "";
        // The lambda stores the script's reply while Navigate handles the waiting.
        await Navigate(async () => result = await Exec(script));
        return result;
    }

    private async Task Navigate(Func<Task> act)
    {
        // The flags are reset before acting, so only events caused by this action count.
        navStarted = false;
        navDone = new TaskCompletionSource<bool>();
        aiActing = true;
        try
        {
            await act();
            // A click needs a moment to start a load. Without this pause navStarted would still be
            // false and the load would be missed.
            await Task.Delay(900);
            // Waits for the load only if one began, and for at most 25 seconds. An in-page action
            // returns after about 1.3 seconds in all.
            if (navStarted) await Task.WhenAny(navDone.Task, Task.Delay(25000));
            // Gives page scripts time to settle before the next snapshot.
            await Task.Delay(400);
        }
        finally { aiActing = false; }
    }

    /// <summary>
    /// Adapter so synchronous calls such as Navigate or Reload use the same waiting logic.
    /// </summary>
    private Task Navigate(Action act) => Navigate(() => { act(); return Task.CompletedTask; });

    //  4. Approval

    private sealed record Change(string Url, int FieldId, string Field, string Name, string Old, string New)
    {
        /// <summary>
        /// Set by AskSave once the reloaded page shows the typed value. Name is the field's name
        /// from the probe and is used to find the box again after a reload.
        /// </summary>
        public bool Saved { get; set; }
    }

    /// <summary>
    /// Sets one box to the new text, or refuses and says why.
    /// Returns what the assistant is told: accepted, or the reason for refusing.
    /// </summary>
    private async Task<string> Propose(JsonNode action)
    {
        // A missing id becomes 0. The probe script gets the page slug and answers ok with the
        // field's name and current value, or why to refuse.
        var id = Fmt.I(action, "id") ?? 0;
        var probeJs = FixerScripts.With(FixerScripts.Field, ("__ID__", id.ToString()), ("__PAGESLUG__", JsonSerializer.Serialize(taskSlug)));
        var info = JsonNode.Parse(await Exec(probeJs));
        // The script's reason is passed to the AI unchanged.
        if (!Fmt.B(info, "ok"))
            return "refused: " + Fmt.S(info, "why");

        // Renaming the page changes its address, and every old link to it begins
        // to fail, so the owner decides.
        var field = Fmt.S(action, "field");
        var old = Fmt.S(info, "value");
        var value = Fmt.S(action, "new_value");
        // The AI's field label and the real field name are both checked. For example, a field
        // named "post_name" labelled "Slug" matches.
        if (Regex.IsMatch(field + " " + Fmt.S(info, "name"), "slug|url|permalink|address",
            RegexOptions.IgnoreCase))
        {
            // The owner may edit the proposed address before agreeing.
            var edit = new TextBox { Text = value, TextWrapping = TextWrapping.Wrap, MinHeight = 40 };
            var tcs = new TaskCompletionSource<bool>();
            var card = Ui.Card(
                Ui.Text("Change the page address?", wrap: true),
                Ui.Error("Old links and Google results may break. Say Yes only if you are sure."),
                Ui.Muted("Now: " + (old.Length > 0 ? old : "(empty)")),
                Ui.Muted("New:"), edit,
                Ui.Wrap(Ui.Btn("Yes, change it", true, () => tcs.TrySetResult(true)),
                        Ui.Btn("No, keep it", false, () => tcs.TrySetResult(false))));
            side.Children.Insert(Math.Min(side.Children.Count, 5), card);
            status.Text = "Waiting for your answer…";
            // Waits for as long as it takes; nothing is typed until the owner answers.
            var renameYes = await tcs.Task;
            side.Children.Remove(card);
            if (!renameYes) return "declined by the owner";
            // The owner's edited text replaces the AI's value.
            value = edit.Text;
        }

        // The value is JSON-serialized so it enters the script as a string literal; any reply
        // other than "ok" counts as failure.
        var wrote = await Exec(FixerScripts.With(FixerScripts.Fill, ("__ID__", id.ToString()), ("__VALUE__", JsonSerializer.Serialize(value))));
        if (wrote != "ok")
            return "could not type: the field disappeared";

        // Records the page address, field id and name, the old and new text for Undo, save checks
        // and the finish counts.
        var change = new Change(web.CoreWebView2.Source, id, field, Fmt.S(info, "name"), old, value);
        changes.Add(change);
        AddLog(field + ": typed “" + value + "” (press Save in your admin panel to keep it).", change);
        return "accepted and typed";
    }

    //  5. Saving, policed

    /// <summary>
    /// The assistant is never the one who saves. The owner presses the save button on
    /// their own admin panel; then the page is opened again to check that the panel
    /// really did store what was typed. Returns null when the owner skipped,
    /// "saved" when it was confirmed, anything else for a warning.
    /// </summary>
    private async Task<string?> AskSave(string message)
    {
        // Only unsaved changes typed on the page now shown are checked.
        var pending = changes.Where(c => !c.Saved && c.Url == web.CoreWebView2.Source).ToList();
        if (pending.Count == 0) return "nothing was typed on this page, so nothing to save";

        var skip = new TaskCompletionSource<bool>();
        // Armed just before waiting, so the next page load the owner causes is read as the Save
        // press.
        ownerSaved = new TaskCompletionSource<bool>();
        var card = Ui.Card(
            Ui.Text("Now press Save in your admin panel", wrap: true),
            Ui.Muted($"{pending.Count} box(es) are filled and marked green on the left. Check them (you can still change the text there), then press your admin panel's own Save / Update button. The app will notice, check that it was kept, and go on to the next page."),
            Ui.Muted("The button below does NOT save. Use it only if you do not want these changes."),
            Ui.Wrap(Ui.Btn("Skip this page (nothing is saved)", false, () => skip.TrySetResult(true))));
        side.Children.Insert(Math.Min(side.Children.Count, 5), card);
        status.Text = "Waiting for you to press Save on the left…";

        // Whichever comes first wins: the owner's page load or the Skip button.
        var first = await Task.WhenAny(ownerSaved.Task, skip.Task);
        side.Children.Remove(card);
        // Cleared so later owner navigations complete nothing.
        ownerSaved = null;
        if (first == skip.Task) return null;

        // The owner pressed Save. Give the panel a moment and check, from this side,
        // that it kept what was typed. Nothing here writes anything.
        await Task.Delay(500);
        status.Text = "Checking that it was saved…";
        // All pending changes share the same address. If the save moved elsewhere, that page is
        // opened again; otherwise it is reloaded so the check reads stored values, not typed ones.
        if (web.CoreWebView2.Source != pending[0].Url)
            await Navigate(() => web.CoreWebView2.Navigate(pending[0].Url));
        else
            await Navigate(() => web.CoreWebView2.Reload());

        var kept = new List<string>();
        var lost = new List<string>();
        foreach (var c in pending)
        {
            // The box is found again by its name, since ids from the old page need not fit the
            // reloaded one. Values are compared trimmed.
            var probe = JsonNode.Parse(await Exec(FixerScripts.With(FixerScripts.ValueByName, ("__NAME__", JsonSerializer.Serialize(c.Name)))));
            if (Fmt.B(probe, "found") && Fmt.S(probe, "value").Trim() == c.New.Trim())
            {
                c.Saved = true;
                kept.Add(c.Field);
            }
            else
                lost.Add(c.Field);
        }
        Trace($"page {taskIndex + 1} check after owner's save: kept [{string.Join(", ", kept)}] lost [{string.Join(", ", lost)}]");
        // Only when every box kept its value does the live page get checked.
        if (lost.Count == 0)
        {
            AddLog("Saved ✓ " + string.Join(", ", kept) + " — checked in your admin panel.");
            await CheckLive(pending);
            return "saved and checked: the new values are on the page";
        }
        AddLog("Not saved: " + string.Join(", ", lost) + ". The page was left without saving, or the admin panel showed an error.");
        // The names of the lost fields are passed back to the AI.
        return "the admin panel did not keep " + string.Join(", ", lost);
    }

    /// <summary>
    /// Requests the live page the way Google would — our own HTTP request, never the
    /// connector — and checks that each saved change is really in the HTML. A cached
    /// copy gets one second try with a fresh address so an old version cannot mark a
    /// page as failed. A change that is there is confirmed even when the site added
    /// text of its own around it, as long as it stays within the limit.
    /// </summary>
    private async Task CheckLive(List<Change> saved)
    {
        // Only title and description fields can be checked on the live page; other changes are
        // ignored here.
        var checks = saved.Select(c => (Change: c, Kind: KindOf(c.Field) ?? "")).Where(x => x.Kind != "").ToList();
        if (checks.Count == 0) return;
        // The live address is the task page, not the admin page where the text was typed.
        var page = tasks[taskIndex]?["page"]?.ToString() ?? "";

        status.Text = "Checking your live page, the way Google sees it…";
        var html = await FetchLive(page, fresh: false);
        // An unreachable live page still counts as fixed, with a note.
        if (html == null)
        {
            pageOutcome = new Outcome(page, Group.Fixed, "Saved in your admin panel. The live page could not be opened to double-check it.");
            return;
        }

        var problems = new List<string>();
        var notes = new List<string>();
        var hadStale = false;
        // Two passes at most: the second runs only if the first seems to show a cached old copy.
        for (var pass = 0; pass < 2; pass++)
        {
            problems = [];
            notes = [];
            var staleSeen = false;
            foreach (var (c, kind) in checks)
            {
                var now = kind == "title" ? LiveTitle(html) : LiveDescription(html);
                // Both sides go through Norm, so entities and spacing do not cause false
                // mismatches.
                var wanted = Norm(c.New);
                // Length limits: 60 for titles, 160 for descriptions.
                var limit = kind == "title" ? 60 : 160;
                Trace($"page {taskIndex + 1} live {kind}: typed “{wanted}” | live “{now}”");
                if (now == wanted) continue;
                // The typed text is there, surrounded by site text.
                if (now.Contains(wanted, StringComparison.OrdinalIgnoreCase))
                {
                    // The site put its own text with it. Within the limit the page is fine.
                    var extra = now.Replace(wanted, "", StringComparison.OrdinalIgnoreCase).Trim();
                    // Example: typed "Blue Shoes" with live "Blue Shoes | Shop" gives extra "|
                    // Shop" and length 17, well within 60, so only a note is added.
                    if (now.Length <= limit)
                    {
                        notes.Add("your website adds “" + extra + "” by itself");
                        continue;
                    }
                    // Too long: the first time, remember what the site adds and write a shorter title once more.
                    if (kind == "title" && titleAdds == 0)
                    {
                        // Example: 70 live characters against 55 typed gives 15. This is saved for
                        // this site, and the page is retried with a shorter title.
                        titleAdds = now.Length - wanted.Length;
                        titleAddsText = extra;
                        SaveSiteFacts();
                        retryPage = true;
                        // Returns without setting pageOutcome, so RunTasks retries instead of
                        // recording.
                        return;
                    }
                    // Reached for descriptions, or for titles once the suffix is already known and
                    // the text is still too long.
                    problems.Add($"Your website adds “{extra}” to the {KindName(kind)} by itself, so Google sees {now.Length} characters (the limit is {limit}). Shorten or switch off this added text in your website's title settings (theme, template or SEO plugin), or ask your developer.");
                    continue;
                }
                // The old text is still live, which may be a cached copy; this allows one fresh
                // fetch.
                if (now.Length > 0 && Norm(c.Old).Length > 0 && now.Contains(Norm(c.Old), StringComparison.OrdinalIgnoreCase))
                    staleSeen = true;
                problems.Add(now.Length == 0
                    ? "Your live page has no " + KindName(kind) + " at all, even after saving. Your website's theme or template does not print it; ask your developer."
                    : $"Your website does not use the “{c.Field}” box for this page. Google still sees: “{now}”. This {KindName(kind)} is made automatically by your website (theme, template or SEO plugin settings), so the app cannot change it here. Change it there, or ask your developer.");
            }
            if (!staleSeen || pass == 1) break;
            hadStale = true;
            // If the fresh fetch fails, the old HTML is kept and the second pass repeats the first
            // result.
            html = await FetchLive(page, fresh: true) ?? html; // the first copy may have been a cache
        }
        // The note about cache is kept only if the fresh copy resolved everything.
        if (hadStale && problems.Count == 0)
            notes.Add("your website showed an old copy at first (cache); clear the cache if visitors still see the old text");

        // No problems gives Fixed; any problem sends the page to the owner's list with all the
        // reasons joined.
        pageOutcome = problems.Count == 0
            ? new Outcome(page, Group.Fixed, "Saved and checked on your live page" + (notes.Count > 0 ? " (" + string.Join("; ", notes.Distinct()) + ")." : "."))
            : new Outcome(page, Group.Owner, string.Join(" ", problems));
        AddLog(problems.Count == 0
            ? "Live page checked ✓ — Google will see the new text."
            : "Live page: " + string.Join(" ", problems));
    }

    /// <summary>Our own request for the page. Fresh tries a new address.</summary>
    private static async Task<string?> FetchLive(string url, bool fresh)
    {
        // An unparsable page address gives null, which callers treat as "could not open".
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        if (fresh)
        {
            // The parameter name plus the tick count makes the address unique each time, and it is
            // appended with "&" or "?" depending on the existing query.
            var cacheBuster = "norvaza=" + DateTime.UtcNow.Ticks;
            uri = new Uri(uri.AbsoluteUri + (uri.Query.Length > 0 ? "&" : "?") + cacheBuster);
        }
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            // A no-cache request header, on top of the unique address.
            req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using var res = await LiveHttp.SendAsync(req);
            // A non-success status gives null, the same as a failed request.
            return res.IsSuccessStatusCode ? await res.Content.ReadAsStringAsync() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Decodes entities, then folds whitespace. "A&amp;amp;B\n  C" becomes "A&amp;B C".
    /// </summary>
    private static string Norm(string s) => Regex.Replace(WebUtility.HtmlDecode(s), @"\s+", " ").Trim();
    private static string LiveTitle(string html)
    {
        // The first title element, matched lazily; Singleline lets a title span several lines.
        var m = Regex.Match(html, @"<title\b[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return m.Success ? Norm(m.Groups[1].Value) : "";
    }
    private static string LiveDescription(string html)
    {
        // Attribute order does not matter. The first meta tag named description wins, quoted or
        // not.
        foreach (Match meta in Regex.Matches(html, @"<meta\b[^>]*>", RegexOptions.IgnoreCase))
        {
            if (!Regex.IsMatch(meta.Value, @"\bname\s*=\s*[""']?description[""'\s/>]", RegexOptions.IgnoreCase)) continue;
            // Only double- or single-quoted content is read; group 2 or 3 holds whichever matched.
            var content = Regex.Match(meta.Value, @"\bcontent\s*=\s*(""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
            if (content.Success) return Norm(content.Groups[2].Success ? content.Groups[2].Value : content.Groups[3].Value);
        }
        return "";
    }
    private static string? KindOf(string field)
    {
        var f = field.ToLowerInvariant();
        // Image alt text is excluded first, so "Image alt title" is null, "Meta description" is
        // description and "SEO title" is title.
        return f.Contains("alt") ? null : f.Contains("description") ? "description" : f.Contains("title") ? "title" : null;
    }
    private static string KindName(string kind) => kind == "title" ? "title" : "description";

    /// <summary>What the owner sees for one page when the run is over.</summary>
    private static Outcome FromResult(string page, string result)
    {
        // Maps RunOneTask's fixed texts by prefix: "saved" and "done" count as fixed.
        if (result.StartsWith("saved")) return new Outcome(page, Group.Fixed, "Saved and checked.");
        if (result.StartsWith("done")) return new Outcome(page, Group.Fixed, "Nothing needed changing.");
        // Pages the AI could not place in the panel go to the owner's list, and a "not possible
        // here" reason is appended as a note.
        if (result.StartsWith("not possible here") || result.StartsWith("skipped — the assistant"))
            return new Outcome(page, Group.Owner,
                "Your admin panel has no box for this. It is usually made automatically by your website " +
                "(theme, template or SEO plugin settings). Change it there, or ask your developer."
                + (result.StartsWith("not possible here: ") ? " Note: " + result["not possible here: ".Length..] : ""));
        if (result.StartsWith("skipped by you"))
            return new Outcome(page, Group.NotDone, "You skipped this page, so nothing was saved.");
        // Anything else, such as "NOT saved: …" or "skipped after an error.", is listed as not
        // finished with its raw text.
        return new Outcome(page, Group.NotDone, result);
    }

    private async Task<bool> AskRetry(string error)
    {
        var tcs = new TaskCompletionSource<bool>();
        var card = Ui.Card(Ui.Error(error), Ui.Wrap(Ui.Btn("Try again", true, () => tcs.TrySetResult(true)),
                                                     Ui.Btn("Skip this page", false, () => tcs.TrySetResult(false))));
        side.Children.Insert(Math.Min(side.Children.Count, 5), card);
        // Waits for the owner's choice; true retries the step.
        var yes = await tcs.Task;
        side.Children.Remove(card);
        return yes;
    }

    private void AddLog(string text, Change? change = null)
    {
        var line = Ui.Text(text);
        if (change == null)
        {
            // Plain entries have no Undo.
            log.Children.Insert(0, Ui.Card(line));
            return;
        }
        var undo = Ui.Btn("Undo", false, async () =>
        {
            // Undo opens the page where the value was typed if the browser is elsewhere.
            if (web.CoreWebView2.Source != change.Url)
                await Navigate(() => web.CoreWebView2.Navigate(change.Url));
            // The snapshot script runs again first, as it does before every AI step, so the box id
            // from the run can be used on this page.
            await Exec(FixerScripts.With(FixerScripts.Snapshot));
            var r = await Exec(FixerScripts.With(FixerScripts.Fill, ("__ID__", change.FieldId.ToString()), ("__VALUE__", JsonSerializer.Serialize(change.Old))));
            // Undo only types the old text; it stays unsaved until the owner presses Save again.
            MessageBox.Show(r == "ok"
                ? "The old text is back in the box. Press Save in your admin panel to keep it."
                : "The box was not found. Open the page and paste the old text:\n\n" + change.Old,
                "Undo");
        });
        // Log entries for typed values show the old text and the Undo button.
        log.Children.Insert(0, Ui.Card(line, Ui.Muted("Old: " + (change.Old.Length > 0 ? change.Old : "(empty)")), undo));
    }

    private void ShowStopped(string why)
    {
        side.Children.Clear();
        side.Children.Add(Ui.H2("Stopped"));
        side.Children.Add(Ui.Error(why));
        // A stopped run still gets the rerun, continue and log controls.
        AddFinishButtons();
    }

    private void ShowFinish()
    {
        running = false;
        side.Children.Clear();
        side.Children.Add(Ui.H2("Finished"));
        // Example: 3 typed and 2 saved gives 66.7%, shown as "2" of 3; with nothing typed the
        // meter is 0.
        var saved = changes.Count(c => c.Saved);
        side.Children.Add(Ui.Tiles(
            Ui.MeterTile(new Gauge(84, changes.Count == 0 ? 0 : saved * 100.0 / changes.Count, $"{saved}",
                "", (Palette.Lime, Palette.Green)), "Changes saved", $"of {changes.Count} typed"),
            Ui.MeterTile(new Gauge(84, Math.Min(taskIndex, tasks.Count) * 100.0 / Math.Max(1, tasks.Count),
                $"{Math.Min(taskIndex, tasks.Count)}", "", (Palette.Violet, Palette.Cyan)),
                "Pages worked on", $"of {tasks.Count}")));
        // Values typed but never confirmed are warned about.
        if (changes.Count > saved)
            side.Children.Add(Ui.Error($"{changes.Count - saved} typed changes were not saved. They are lost when another page opens."));
        ShowOutcomes();
        side.Children.Add(Ui.Muted("Run the check again to see the new score. Problems in the lists above will stay until they are fixed where it says."));
        AddFinishButtons();
    }

    /// <summary>
    /// What the owner actually needs to see: what is done, what THEY have to fix and
    /// why, and the things that were not done.
    /// </summary>
    private void ShowOutcomes()
    {
        // Local helper that adds one collapsible group and skips empty groups.
        void Section(string title, string intro, IEnumerable<Outcome> items, bool good)
        {
            var list = items.ToList();
            if (list.Count == 0) return;
            var body = Ui.Stack(Ui.Muted(intro));
            foreach (var o in list)
            {
                body.Children.Add(Ui.Card(Ui.Text(o.Page, true),
                    good ? Ui.Good(o.Text) : Ui.Muted(o.Text)));
            }
            // The fixed pages start closed, the rest open.
            side.Children.Add(new Expander { Header = Ui.Text($"{title} ({list.Count})", true), Content = body,
                IsExpanded = !good, Margin = new Thickness(0, 8, 0, 0) });
        }
        // The order is fixed, then the owner's list, then developer items, then unfinished pages.
        Section("Fixed by the app", "Saved and checked on your live website, the way Google sees it.", outcomes.Where(o => o.Group == Group.Fixed), true);
        Section("Fix these yourself", "The app cannot change these from your admin panel. Each one says why and where to change it.", outcomes.Where(o => o.Group == Group.Owner), false);
        if (manualItems.Count > 0)
        {
            var manual = Ui.Stack(Ui.Muted("These are in your website's files or hosting, not in the admin panel. Send the text to your developer, or add it yourself."));
            foreach (var m in manualItems)
            {
                var mText = Fmt.S(m, "text");
                manual.Children.Add(Ui.Card(Ui.Text(Fmt.S(m, "title"), true),
                    new TextBox { Text = mText, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                        FontFamily = new FontFamily("Consolas"), FontSize = 12 },
                    Ui.Btn("Copy", false, () => Clipboard.SetText(mText))));
            }
            side.Children.Add(new Expander { Header = Ui.Text($"For your developer or hosting ({manualItems.Count})", true),
                Content = manual, Margin = new Thickness(0, 8, 0, 0) });
        }
        Section("Not finished", "Press \"Continue fixing\" to do these, and press your admin panel's own Save button when asked.",
            outcomes.Where(o => o.Group == Group.NotDone), false);
        // Not awaited. The SEO layer box appears later, inserted near the top of the finish
        // screen.
        _ = LayerOffer();
    }

    /// <summary>Pages that are still on "Fix it yourself" and the SEO layer could set.</summary>
    private List<Outcome> LayerCandidates() => outcomes.Where(o =>
        o.Group == Group.Owner && !o.LayerFixed
        && (o.Task?["kinds"]?.AsArray() ?? new JsonArray()).Any(k => k?.ToString() is "title" or "description" or "focus"))
        .ToList();

    /// <summary>Are there header-only jobs for the connector?</summary>
    private bool HeaderJobs => manualItems.Any(m => Fmt.S(m, "kind") == "server");

    /// <summary>
    /// Offer the SEO layer for the pages left to the owner and for the server settings.
    /// </summary>
    private async Task LayerOffer()
    {
        var pages = LayerCandidates();
        // Nothing to offer when no owner page has a layer kind and there are no server items.
        if (pages.Count == 0 && !HeaderJobs) return;
        var box = Ui.Stack();
        // Inserted at index 4 at most, under the finish meters, while the server is asked about
        // the layer.
        side.Children.Insert(Math.Min(side.Children.Count, 4), box);
        JsonNode info;
        try { info = await App.Api.Get("/websites/" + websiteId + "/seo-layer"); }
        catch (ApiException e) { box.Children.Add(Ui.Card(Ui.Text("SEO layer", true), Ui.Muted(e.Display))); return; }

        // Without a connector the owner is sent to the file-fix page instead.
        if (!Fmt.B(info, "available"))
        {
            box.Children.Add(Ui.Card(
                Ui.Text("The app can fix these too", true),
                Ui.Muted("These come from your website's code, not from the admin panel. Go back to the report and press \"Fix my website files\": you choose a downloaded copy of your website on this computer, and the app gives you a zip with the fixed files to upload. Your hosting is never opened."),
                Ui.Btn("Fix my website files", true, () => MainWindow.Instance.Open(new FileFixPage(auditId, websiteId, auditType, siteUrl)))));
            return;
        }
        // A connector whose layer is off gets switch-on and check buttons.
        if (!Fmt.B(info["status"], "layer_active"))
        {
            var msg = Ui.Muted("");
            box.Children.Add(Ui.Card(Ui.Text("Switch on the SEO layer", true),
                Ui.Muted($"Your connector can fix {pages.Count} page(s){(HeaderJobs ? " and the security lines" : "")}, but its SEO layer is off. " +
                         "Switching on adds one line to the .user.ini file of your website (a copy of the old file is kept)."),
                msg,
                Ui.Wrap(Ui.Btn("Switch on", true, async () =>
                {
                    try
                    {
                        await App.Api.Post("/websites/" + websiteId + "/seo-layer/switch", new { confirm = true });
                        msg.Text = "Switched on. Your hosting can take up to 5 minutes; then press \"Check again\".";
                    }
                    catch (ApiException e)
                    {
                        // If switching on fails, the include line from the server is shown so the
                        // owner can add it by hand.
                        msg.Text = e.Display + " Line to add at the top of index.php: " + Fmt.S(info, "include_line");
                    }
                }),
                Ui.Btn("Check again", false, async () =>
                {
                    try
                    {
                        var d = await App.Api.Post("/websites/" + websiteId + "/seo-layer/check", null);
                        if (Fmt.B(d, "active"))
                        {
                            // Once active, the box is rebuilt by calling LayerOffer again, which
                            // then shows the fix buttons.
                            side.Children.Remove(box);
                            await LayerOffer();
                        }
                        else msg.Text = Fmt.S(d, "message");
                    }
                    catch (ApiException e) { msg.Text = e.Display; }
                }))));
            return;
        }
        // Local status line shown in the layer card.
        var status = Ui.Muted("");
        var buttons = Ui.Wrap();
        if (pages.Count > 0)
        {
            buttons.Children.Add(Ui.Btn($"Fix {pages.Count} page(s) with the SEO layer", true, async () =>
            {
                // The buttons are disabled while a job runs, so it cannot be started twice at
                // once.
                buttons.IsEnabled = false;
                await LayerFixPages(status);
                buttons.IsEnabled = true;
            }));
        }
        if (HeaderJobs)
        {
            buttons.Children.Add(Ui.Btn("Add the security lines", false, async () =>
            {
                buttons.IsEnabled = false;
                await LayerHeaders(status);
                buttons.IsEnabled = true;
            }));
        }
        box.Children.Add(Ui.Card(
            Ui.Text("Your SEO layer is on", true),
            Ui.Muted("It can set what your admin panel cannot: the AI writes each title and description, the connector puts it into the page, and the app checks your live page. Undo is in your NorvaZa dashboard (Website → SEO layer)."),
            status, buttons));
    }

    private async Task LayerFixPages(TextBlock status)
    {
        // One AI call per page; each result is checked on the live page.
        var done = 0;
        // Candidates are read again each time, so pages already fixed by the layer are left out.
        var pages = LayerCandidates();
        foreach (var o in pages)
        {
            // Only the kinds the layer can set are sent.
            var kinds = (o.Task?["kinds"]?.AsArray() ?? new JsonArray()).Select(k => k?.ToString())
                .Where(k => k is "title" or "description" or "focus").Cast<string>().ToArray();
            status.Text = $"Writing {done + 1} of {pages.Count}: {o.Page}";
            try
            {
                var d = await App.Api.Post("/fixer/layer-text", new { session, page = o.Page, kinds });
                money.Text = "Used " + Fmt.Usd(Fmt.S(d, "spent")) + " of " + Fmt.Usd(Fmt.S(d, "budget"));
                var title = Fmt.S(d, "title");
                var description = Fmt.S(d, "description");
                // Stores the texts in the layer, then fetches a fresh live copy to confirm them.
                await App.Api.Put("/websites/" + websiteId + "/seo-layer/page", new { page = o.Page, title, description });
                var html = await FetchLive(o.Page, fresh: true);
                // An empty title or description is not checked; the others must match the live
                // page exactly after Norm.
                var ok = html != null
                    && (title == "" || LiveTitle(html) == Norm(title))
                    && (description == "" || LiveDescription(html) == Norm(description));
                Trace($"layer page {o.Page}: title “{title}” description “{description}” | live ok: {ok}");
                AddLog(!ok
                    ? "SEO layer: saved for " + o.Page + ", but the live page does not show it yet (cache or the layer is not running on this page)."
                    : $"SEO layer ✓ {o.Page}: {(title != "" ? "“" + title + "”" : "new description")} — checked on your live page.");
                // Only pages confirmed live count as done and leave the candidate list.
                if (ok) { o.LayerFixed = true; done++; }
            }
            catch (ApiException e)
            {
                AddLog("SEO layer: " + o.Page + " — " + e.Display);
                // Budget and session errors end the loop; other errors move on to the next page.
                if (e.Code is "fixer_budget" or "insufficient_balance" or "invalid_session") break;
            }
        }
        status.Text = done + " of " + pages.Count + " page(s) fixed with the SEO layer and checked on your live website.";
    }

    private async Task LayerHeaders(TextBlock status)
    {
        try
        {
            // The same six header items are requested every time, then the layer is checked.
            await App.Api.Put("/websites/" + websiteId + "/seo-layer/headers", new { items = new[] { "hsts", "nosniff", "frame", "referrer", "upgrade", "hide_php" } });
            var d = await App.Api.Post("/websites/" + websiteId + "/seo-layer/check", null);
            status.Text = Fmt.B(d, "active") ? "Security lines added. Run the check again to see them counted." : Fmt.S(d, "message");
            AddLog("SEO layer: security lines added (HSTS, nosniff, frame, referrer, upgrade-insecure-requests, PHP version hidden).");
        }
        catch (ApiException e) { status.Text = e.Display; }
    }

    private void AddFinishButtons()
    {
        side.Children.Add(Ui.Wrap(
            Ui.Btn("Run the check again", true, async () =>
            {
                try
                {
                    // Starts a new audit of the same type and opens its page.
                    var d = await App.Api.Post("/websites/" + websiteId + "/audits", new { type = auditType });
                    MainWindow.Instance.Open(new AuditPage(Fmt.S(d["audit"], "id")));
                }
                catch (ApiException e) { MessageBox.Show(e.Display); }
            }),
            Ui.Btn("Continue fixing", false, async () =>
            {
                // Resumes at the current taskIndex; nothing happens once every task is done.
                if (taskIndex < tasks.Count) await RunTasks();
            })));
        side.Children.Add(Ui.H2("Changes"));
        // The same log panel reappears under a Changes heading.
        side.Children.Add(log);
    }
}
