/*
 * Shows one website with its latest score, a form to start a free check and its list of past
 * checks, all built from two requests made in Build. Starting a check, opening a running one or
 * clicking a past row each opens an AuditPage for that audit's id. Removing the website deletes it
 * and returns to the previous page. StatusPill is public and maps an audit status to a coloured
 * label.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace WebsiteManager;

public sealed class WebsitePage : PageBase
{
    /// <summary>
    /// Each code goes into the picker item's Tag and is sent as the audit type; the name is only
    /// what the user sees.
    /// </summary>
    static readonly (string code, string name)[] Checks =
    {
        ("website", "Complete website audit"), ("seo", "Complete SEO audit"), ("broken_links", "Broken links check"),
        ("security", "Security check"), ("images", "Image and ALT check"), ("performance", "Performance (Google PageSpeed)"),
        ("article_index", "Build article index"), ("new_articles", "New articles check"), ("updated_articles", "Updated articles check"),
        ("similarity", "Content similarity check"),
    };
    readonly string id;
    public WebsitePage(string id) => this.id = id;

    protected override async Task<UIElement> Build()
    {
        var site = (await App.Api.Get("/websites/" + id))["website"]!;
        var audits = (await App.Api.Get("/websites/" + id + "/audits"))["audits"]!.AsArray();
        var remove = Ui.Btn("Remove website", false, async () =>
        {
            // Nothing is sent unless the user answers Yes.
            if (System.Windows.MessageBox.Show("Remove this website from your account? Nothing is changed on the website itself.",
                "Remove website", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                await App.Api.Delete("/websites/" + id);
                // After going back, the previous page is reloaded if it is a PageBase, so it can
                // reflect the removal.
                MainWindow.Instance.Back();
                if (MainWindow.Instance.Host.Content is PageBase back) await back.Reload();
            }
            catch (ApiException e) { System.Windows.MessageBox.Show(e.Display); }
        });
        var (scroll, page) = Ui.Page(Fmt.S(site, "name"), action: remove);
        // The first queued or running audit, if any, replaces the picker with a button that opens
        // it, so no second check can be started from this card.
        var running = audits.FirstOrDefault(a => Fmt.S(a, "status") is "queued" or "running");

        var pick = new ComboBox { Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var (code, name) in Checks) pick.Items.Add(new ComboBoxItem { Content = name, Tag = code });
        pick.SelectedIndex = 0;
        var msg = new ContentControl();
        var free = Ui.Btn("Run free check", true, async () =>
        {
            try
            {
                // Sends the Tag of the selected item; SelectedIndex is set to 0 above, so an item
                // is selected from the start.
                var r = await App.Api.Post("/websites/" + id + "/audits", new { type = (string)((ComboBoxItem)pick.SelectedItem).Tag! });
                MainWindow.Instance.Open(new AuditPage(Fmt.S(r["audit"], "id")));
            }
            catch (ApiException e) { msg.Content = Ui.Error(e.Display); }
        });
        // Latest is the first completed audit in the order the server returned them; with none,
        // the score is null and the hero invites a first check.
        var latest = audits.FirstOrDefault(a => Fmt.S(a, "status") == "completed");
        var score = latest == null ? null : Fmt.I(latest, "score");
        page.Children.Add(Ui.Hero(Ui.Score(score, 130, score.HasValue ? "latest score" : "no check yet"),
            score.HasValue ? Fmt.ScoreLabel(score) : "Ready for its first check",
            Fmt.S(site, "url"), "Platform: " + Fmt.S(site, "platform").Replace('_', ' ') +
            (latest != null ? " · last check " + Fmt.Date(Fmt.S(latest, "created_at")) : "")));

        page.Children.Add(Ui.Card(Ui.Row(Ui.H2("Run a check"), WebsitesPage.ConnectionPill(Fmt.S(site["connection"], "status"))),
            Ui.Muted("These checks do not use AI, so no credits are used."),
            running != null
                ? Ui.Btn("View the running check", true, () => MainWindow.Instance.Open(new AuditPage(Fmt.S(running, "id"))))
                : Ui.Wrap(pick, free),
            msg));

        page.Children.Add(Ui.H2("Recent checks"));
        if (audits.Count == 0) page.Children.Add(Ui.Muted("No checks yet."));
        foreach (var a in audits)
        {
            var row = new DockPanel();
            var g = Ui.Score(Fmt.I(a, "score"), 46, "");
            DockPanel.SetDock(g, Dock.Left);
            row.Children.Add(g);
            var pill = StatusPill(Fmt.S(a, "status"));
            DockPanel.SetDock(pill, Dock.Right);
            row.Children.Add(pill);
            row.Children.Add(Ui.Stack(Ui.Text(Fmt.S(a, "type_name"), true), Ui.Muted(Fmt.Date(Fmt.S(a, "created_at")))));
            // Each row opens its AuditPage, which decides for itself between progress, a notice
            // card and the report.
            page.Children.Add(Ui.ClickCard(() => MainWindow.Instance.Open(new AuditPage(Fmt.S(a, "id"))), row));
        }
        return scroll;
    }

    /// <summary>
    /// Any status other than completed, failed or cancelled, such as queued or running, shows as
    /// Running.
    /// </summary>
    public static Border StatusPill(string s) => s switch
    {
        "completed" => Ui.Pill("Done", Tone.Good),
        "failed" => Ui.Pill("Failed", Tone.Bad),
        "cancelled" => Ui.Pill("Cancelled", Tone.Neutral),
        _ => Ui.Pill("Running", Tone.Brand),
    };
}
