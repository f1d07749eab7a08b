/*
 * Walks the user through fixing audit problems in a local copy of a website: a chosen folder is
 * read into a WebsiteFiles object, the server returns a plan of jobs, and the jobs run one after
 * another. Header jobs turn a list of lines into one edit. Code jobs send excerpts to the fixer,
 * check each proposed edit locally (kept variables, the anchor line, predicted title or
 * description length, a unique find text, PHP lint) and retry up to three times with the problems
 * fed back. Accepted edits collect in a shared list; later jobs see them applied, and the review
 * screen lets the user untick them before the zips are built. The files, session, edits and
 * results fields are filled by the start and job steps, which the review and done screens rely on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace WebsiteManager;

/// <summary>Fixes the text that is written in the website's own files, using a local copy of those files.</summary>
public sealed class FileFixPage : UserControl
{
    private readonly string auditId;
    private readonly string siteUrl;
    private readonly string auditType;
    private readonly string websiteId;
    private readonly StackPanel body;
    /// <summary>
    /// Null until a folder passes the checks in ShowStart; RunJobs, CodeJob and the review screen
    /// all read it without a null check.
    /// </summary>
    private WebsiteFiles files;
    /// <summary>
    /// Session id from the files-fixer plan, sent with every files-step and lint request.
    /// </summary>
    private string session;
    /// <summary>
    /// Edits accepted so far, across all jobs, in the order they were accepted. An edit with an
    /// empty Find adds text at the top of its file, and it is left out when earlier edits are
    /// replayed onto a file.
    /// </summary>
    private readonly List<WebsiteFiles.Edit> edits = [];
    /// <summary>
    /// One (job title, result message) pair per job that ran; ShowReview sorts successes from the
    /// rest by matching the wording of these messages.
    /// </summary>
    private readonly List<(string, string)> results = [];

    public FileFixPage(string auditId, string websiteId, string auditType, string siteUrl)
    {
        this.auditId = auditId;
        this.websiteId = websiteId;
        this.auditType = auditType;
        this.siteUrl = siteUrl;

        // Each screen clears and refills only body, so the page header and scroll viewer built
        // here stay in place.
        var (scroll, stack) = Ui.Page("Fix my website files", back: true);
        body = new StackPanel();
        stack.Children.Add(body);
        Content = scroll;
        ShowStart();
    }

    private void ShowStart()
    {
        body.Children.Clear();
        body.Children.Add(Ui.Card(
            Ui.H2("How it works"),
            Ui.Text("1. In your hosting's File Manager, select all files of your website, press Compress (zip), download the zip and extract it into a folder on this computer.", false),
            Ui.Text("2. Choose that folder below. The app reads it and finds which file makes each problem.", false),
            Ui.Text("3. The AI suggests small changes. You see every change (before and after) and choose which ones to use.", false),
            Ui.Text("4. The app makes upload-this.zip with only the changed files, and undo.zip with their old versions. You upload it yourself.", false),
            Ui.Muted("Your hosting is never opened by the app, and your folder is never changed. Files that contain passwords or keys (like config.php or .env) are never sent anywhere. Only a few lines around each problem are sent to the AI.")));

        // budget is read only when the button is clicked, so the value the user typed by then is
        // the one sent.
        var (budgetBox, budget) = Ui.Field("Spending limit for this session (USD)", "0.50");
        var msg = new ContentControl();
        body.Children.Add(Ui.Card(budgetBox, msg,
            Ui.Btn("Choose my website folder", primary: true, onClick: async () =>
            {
                var dlg = new OpenFolderDialog
                {
                    Title = "Choose the main folder of your website (where index.php is)",
                };
                // ShowDialog returns a nullable bool, so cancelling or closing the dialog leaves
                // the page as it was.
                if (dlg.ShowDialog() != true)
                {
                    return;
                }
                msg.Content = Ui.Muted("Reading the files…");
                // Reading the folder runs on a pool thread so the window keeps responding; the
                // await returns to the UI thread before msg or files are touched.
                var loaded = await Task.Run(() => new WebsiteFiles(dlg.FolderName));
                // Only files not marked Private count, so a folder that holds nothing but private
                // files is rejected like an empty one.
                if (loaded.Files.Count(x => !x.Private) == 0)
                {
                    msg.Content = Ui.Error("No website code files (.php, .html) were found in this folder.");
                    return;
                }
                // The question is asked only when no index file was found; any answer but Yes
                // clears the message and keeps the earlier files value.
                if (!loaded.LooksLikeSiteRoot
                    && MessageBox.Show("This folder has no index.php or index.html. Is it really the main folder of your website?",
                        "Website folder", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    msg.Content = null;
                    return;
                }
                files = loaded;

                try
                {
                    // If the plan request fails, files stays set but session is unchanged, and the
                    // user can choose a folder again.
                    var plan = await App.Api.Post($"/audits/{auditId}/files-fixer", new { budget = budget() });
                    session = Fmt.S(plan, "session");
                    // A plan without jobs becomes an empty array, which RunJobs reports as nothing
                    // to fix.
                    await RunJobs(plan["jobs"]?.AsArray() ?? [], Fmt.S(plan, "budget"));
                }
                catch (ApiException err)
                {
                    msg.Content = Ui.Error(err.Display);
                }
            })));
    }

    /// <summary>
    /// Jobs are awaited one at a time, so each job sees the edits that earlier jobs added to the
    /// shared list.
    /// </summary>
    private async Task RunJobs(JsonArray jobs, string budget)
    {
        body.Children.Clear();
        var status = Ui.Text("", true);
        var money = Ui.Muted("Limit " + Fmt.Usd(budget));
        var log = Ui.Stack();
        body.Children.Add(Ui.Card(Ui.H2("Working on your files"),
            Ui.Muted($"{files.Files.Count} files read from {files.Root}. {files.PrivateCount} contain passwords or keys and are never sent."),
            status, money));
        body.Children.Add(log);

        // Returns without calling ShowReview, so the page stays on this screen.
        if (jobs.Count == 0)
        {
            status.Text = "This report has nothing that is fixed in the website files.";
            return;
        }

        foreach (var job in jobs)
        {
            var title = Fmt.S(job, "title");
            status.Text = $"Job {Fmt.I(job, "n")} of {jobs.Count}: {title}";

            string result;
            if (Fmt.S(job, "kind") == "headers")
            {
                // A null edit is treated as nothing to add, and the message then says the lines
                // are already present.
                var headerEdit = files.HeaderEdit(job["lines"]?.AsArray().Select(l => l!.ToString()) ?? [], title);
                if (headerEdit is not null)
                {
                    edits.Add(headerEdit);
                }
                result = headerEdit is null ? "Your .htaccess already has these lines." : "Security lines prepared for .htaccess.";
            }
            else
            {
                result = await CodeJob(job, title, money);
            }

            results.Add((title, result));
            Trace($"job {Fmt.I(job, "n")} {title} | {result}");
            // Inserted at index 0 so the newest job result shows first.
            log.Children.Insert(0, Ui.Card(Ui.Text(title, true), Ui.Muted(result)));

            // Only Failed produces the "Stopped" prefix (budget or session errors); the remaining
            // jobs are skipped, but the review still shows the edits made so far.
            if (result.StartsWith("Stopped"))
            {
                break;
            }
        }

        ShowReview();
    }

    /// <summary>Finds the text in the files, asks the AI, and checks the answer. Returns what happened.</summary>
    private async Task<string> CodeJob(JsonNode job, string title, TextBlock money)
    {
        // The search strings locate excerpts; mustFind holds anchor phrases that an edit's find
        // text has to contain.
        var wanted = job["search"]?.AsArray().Select(w => w!.ToString()).ToList() ?? [];
        var metaJob = title.StartsWith("Title / description of");
        var mustFind = job["must_find"]?.AsArray().Select(w => w!.ToString()).ToList() ?? [];
        // For title or description jobs without anchors, the search strings serve as anchors,
        // minus the bare "<title" tag.
        if (mustFind.Count == 0 && metaJob)
        {
            mustFind = wanted.Where(w => w != "<title").ToList();
        }
        // Only phrases of three or more words are kept, so "My Shop" is dropped while "Best
        // running shoes online" stays as an anchor.
        mustFind = mustFind.Where(p => p.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 3).ToList();

        // Returns before any AI request when no anchor phrase appears in any file.
        if (metaJob && (mustFind.Count == 0 || !mustFind.Any(files.Has)))
        {
            return "Not in your files: this page's text comes from the database or the admin panel. Change it with \"Fix with AI in my admin panel\".";
        }

        // Excerpts come from each file as it will be after the earlier edits that have a find
        // text, so a later job does not see text an earlier job already replaced.
        var excerpts = files.Excerpts(wanted, f => files.Apply(f.Rel, edits.Where(e => e.Find != "")).Item1);
        Trace("job " + title + ": excerpts from " + string.Join(", ", excerpts.Select(x => x.Item1).Distinct()));
        if (excerpts.Count == 0)
        {
            return "Not found in your files. It probably comes from the database: change it in your admin panel (\"Fix with AI\").";
        }

        // Each visible title or description gets the longest string literal from the anchor lines
        // that it contains, or null when none fits.
        var live = LiveTexts(Fmt.S(job, "goal"))
            .Select(l => l with { Literal = CodeLiteral(l.Now, mustFind) })
            .ToList();
        // A note is made only when the code's literal is part of the visible text. Example: the
        // title has 45 characters and the literal 30, so Extra is 15, and with a maximum of 60 the
        // new literal may have at most 45.
        var notes = live
            .Where(l => l.Literal is not null && l.Literal != l.Now)
            .Select(l => $"Visitors now see the {l.Kind} \"{l.Now}\" ({l.Now.Length} characters). " +
                $"Only \"{l.Literal}\" ({l.Literal!.Length} characters) is fixed text in the code; the website adds the other {l.Extra} characters itself. " +
                $"So the new fixed text must have at most {l.Max - l.Extra} characters, so that the whole {l.Kind} has {l.Min} to {l.Max}.")
            .ToList();
        foreach (var note in notes)
        {
            Trace("  note: " + note);
        }

        // For a title or description job, when no visible text has a matching literal in the code,
        // the job ends before any AI request.
        if (metaJob && live.Count > 0 && live.All(l => l.Literal is null))
        {
            return "Not in your files: what visitors see on this page is not written in the code (it comes from a setting or the database). Change it with \"Fix with AI in my admin panel\".";
        }

        // Each rejected answer adds a note listing its problems, and notes is sent as the problems
        // of the next request.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            JsonNode plan;
            try
            {
                plan = await App.Api.Post("/fixer/files-step", new
                {
                    session,
                    job = new { goal = Fmt.S(job, "goal"), pages = job["pages"] },
                    excerpts = excerpts.Select(x => new { file = x.Item1, line = x.Item2, text = x.Item3 }),
                    problems = notes,
                });
            }
            catch (ApiException err)
            {
                return Failed(err);
            }

            // Each response carries the running total spent and the limit, so the display follows
            // the server after every request.
            money.Text = "Used " + Fmt.Usd(Fmt.S(plan, "spent")) + " of " + Fmt.Usd(Fmt.S(plan, "budget"));

            // NoLineNumbers strips excerpt numbering that the AI may have copied into find or
            // replace, which would otherwise make the find text fail to match.
            var proposed = (plan["edits"]?.AsArray() ?? [])
                .Select(e => new WebsiteFiles.Edit
                {
                    File = Fmt.S(e, "file"),
                    Find = NoLineNumbers(Fmt.S(e, "find")),
                    Replace = NoLineNumbers(Fmt.S(e, "replace")),
                    Why = Fmt.S(e, "why"),
                    Job = title,
                })
                .ToList();

            // An empty answer ends the job with the AI's "cannot" reason and is not retried.
            if (proposed.Count == 0)
            {
                return "Not changed: " + Fmt.S(plan, "cannot");
            }

            // Check every change before accepting it.
            List<string> problems = [];
            foreach (var edit in proposed)
            {
                // An edit that fails this check skips the other per-edit checks, but it is still
                // applied and linted with its file below.
                var shared = DropsShared(edit.Find, edit.Replace);
                if (shared is not null)
                {
                    problems.Add("the change in " + edit.File + " " + shared);
                    continue;
                }

                // The change must be on the line with the page's text, not anywhere nearby.
                if (mustFind.Count > 0 && !mustFind.Any(p => edit.Find.Contains(p, StringComparison.OrdinalIgnoreCase)))
                {
                    problems.Add($"the change in {edit.File} is not on the line with this page's text (\"{mustFind[0]}\"); change only that line");
                    continue;
                }

                // If the change adds short visitor text, the page's own length rule must still hold.
                var predicted = Predict(edit, live);
                if (predicted is not null)
                {
                    var (item, content) = predicted.Value;
                    // Example: content has 64 characters, Max is 60 and Extra is 15, so ownSize is
                    // 49, the allowed size is 45, and the message asks to remove 4.
                    var ownSize = content.Length - item.Extra;
                    if (content.Length > item.Max)
                    {
                        problems.Add($"visitors would see the {item.Kind} \"{content}\" ({content.Length} characters, the limit is {item.Max}). " +
                            $"Your fixed text has {ownSize} characters and may have at most {item.Max - item.Extra}: " +
                            $"remove at least {content.Length - item.Max} characters (use shorter words), and count again");
                    }
                    else if (content.Length < item.Min)
                    {
                        problems.Add($"visitors would see the {item.Kind} \"{content}\" ({content.Length} characters, at least {item.Min}): add at least {item.Min - content.Length} characters");
                    }
                    else
                    {
                        // Within the range, the reason shown at review is extended with the text
                        // visitors will see.
                        edit.Why = $"{edit.Why} Visitors will see: “{content}” ({content.Length} characters).".Trim();
                    }
                }
            }

            // Per file, all earlier edits with a find text are replayed before this answer's
            // edits, so the new find texts must match the file as it will be after them.
            foreach (var group in proposed.GroupBy(e => e.File))
            {
                var previous = edits.Where(e => e.File == group.Key && e.Find != "").ToList();
                var (result, failed) = files.Apply(group.Key, previous.Concat(group));
                if (failed is not null)
                {
                    // LastFound picks the message: a non-zero value is reported as that many
                    // matches, zero as a find text that is absent.
                    problems.Add(files.LastFound != 0
                        ? $"in {group.Key} the find text \"{Short(failed.Find)}\" appears {files.LastFound} times; add the line before or after it so it appears only once"
                        : $"in {group.Key} the find text \"{Short(failed.Find)}\" does not exist; copy it exactly from the excerpt");
                    continue;
                }

                if (group.Key.EndsWith(".php", StringComparison.OrdinalIgnoreCase))
                {
                    JsonNode lint;
                    try
                    {
                        // The whole file text after all its edits is linted, not just the changed
                        // lines.
                        lint = await App.Api.Post("/fixer/files-lint", new { session, code = result });
                    }
                    catch (ApiException err)
                    {
                        return Failed(err);
                    }
                    if (!Fmt.B(lint, "ok"))
                    {
                        problems.Add($"{group.Key} would have a code error on line {Fmt.I(lint, "line")}: {Fmt.S(lint, "error")}");
                    }
                }
            }

            foreach (var edit in proposed)
            {
                Trace($"  edit {edit.File}: “{edit.Find}” → “{edit.Replace}” ({edit.Why})");
            }
            if (problems.Count > 0)
            {
                Trace("  refused: " + string.Join("; ", problems));
            }

            // All or nothing: one problem in any edit rejects the whole answer, and nothing from
            // it is added to edits.
            if (problems.Count == 0)
            {
                edits.AddRange(proposed);
                return $"{proposed.Count} change(s) suggested in {string.Join(", ", proposed.Select(e => e.File).Distinct())}.";
            }

            // Tell the AI what was wrong.
            notes.Add("Your last answer could not be used: " + string.Join("; ", problems) +
                ". Copy the find text exactly from the excerpt (without line numbers) and keep the code valid.");
        }

        // Reached only when all three answers were rejected.
        return "Not changed: the suggested change did not fit your files safely.";
    }

    private void ShowReview()
    {
        body.Children.Clear();
        body.Children.Add(Ui.Card(Ui.H2("Check the changes"),
            Ui.Muted(edits.Count == 0
                ? "No change was needed or possible in the files. The list below says why for each problem."
                : "Untick any change you do not want. Nothing is written into your folder: the app makes a new folder with the zips.")));

        // Handlers are attached after IsChecked is set, so the initial tick does not write Use;
        // only later clicks change it.
        foreach (var edit in edits)
        {
            var tick = new CheckBox { Content = Ui.Text(edit.File + " — " + edit.Job, true), IsChecked = true };
            tick.Checked += (_, _) => edit.Use = true;
            tick.Unchecked += (_, _) => edit.Use = false;
            body.Children.Add(Ui.Card(tick, Ui.Muted(edit.Why),
                Ui.Muted(edit.Find == "" ? "Added at the top of the file:" : "Before:"),
                edit.Find == "" ? new TextBlock() : Code(edit.Find),
                Ui.Muted("After:"),
                Code(edit.Replace)));
        }

        // Successes are told apart only by these two phrases, which must match the messages built
        // in RunJobs and CodeJob.
        var notChanged = results.Where(r => !r.Item2.Contains("change(s) suggested in") && !r.Item2.Contains("lines prepared for")).ToList();
        if (notChanged.Count > 0)
        {
            var details = Ui.Stack();
            foreach (var (ruleTitle, why) in notChanged)
            {
                details.Children.Add(Ui.Card(Ui.Text(ruleTitle, true), Ui.Muted(why)));
            }
            body.Children.Add(new Expander
            {
                Header = Ui.Text($"Not changed in the files ({notChanged.Count})", true),
                Content = details,
                Margin = new Thickness(0, 8, 0, 0),
            });
        }

        var msg = new ContentControl();
        body.Children.Add(msg);
        if (edits.Count > 0)
        {
            body.Children.Add(Ui.Btn("Create the upload files", primary: true, onClick: async () =>
            {
                var chosen = edits.Where(e => e.Use).ToList();
                if (chosen.Count == 0)
                {
                    msg.Content = Ui.Error("Tick at least one change.");
                    return;
                }

                // Build returns the new text of each changed file, keyed by relative path, and
                // lists in failed the chosen edits it could not apply.
                var changed = files.Build(chosen, out var failed);
                // The chosen subset is linted again, since unticking one edit of a file can leave
                // the others in a state that does not parse.
                foreach (var (rel, text) in changed.Where(c => c.Key.EndsWith(".php", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    JsonNode lint;
                    try
                    {
                        lint = await App.Api.Post("/fixer/files-lint", new { session, code = text });
                    }
                    catch (ApiException err)
                    {
                        msg.Content = Ui.Error(err.Display);
                        return;
                    }
                    if (!Fmt.B(lint, "ok"))
                    {
                        msg.Content = Ui.Error($"{rel} would have a code error with this choice (line {Fmt.I(lint, "line")}). Tick the changes of this file together, or untick them all.");
                        return;
                    }
                }
                // Checked only after every changed PHP file passed lint, so a lint error is
                // reported first.
                if (failed.Count > 0)
                {
                    msg.Content = Ui.Error("Some changes depend on a change you unticked: " +
                        string.Join(", ", failed.Select(f => f.File)));
                    return;
                }

                // WriteOutput returns the folder it wrote to, which the done screen shows and
                // opens.
                var dir = files.WriteOutput(changed, chosen);
                ShowDone(dir, changed.Count);
            }));
        }
    }

    private void ShowDone(string dir, int count)
    {
        body.Children.Clear();
        body.Children.Add(Ui.Card(Ui.H2("Your upload files are ready"),
            Ui.Good($"{count} changed file(s) are in upload-this.zip."),
            Ui.Text(dir, true),
            Ui.Text("1. In your hosting's File Manager, open the main folder of your website (where index.php is).", false),
            Ui.Text("2. Upload upload-this.zip there and press Extract. Allow it to replace the old files.", false),
            Ui.Text("3. Open your website and check that it works.", false),
            Ui.Text("4. If anything is wrong, upload undo.zip the same way: your old files come back.", false),
            Ui.Muted("Keep both zips. Details of every change are in READ-ME.txt."),
            Ui.Wrap(
                Ui.Btn("Open the folder", primary: true, onClick: () => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true })),
                Ui.Btn("Run the check again", primary: false, onClick: async () =>
                {
                    try
                    {
                        // Starts a new audit of the same type for the same website and opens its
                        // page.
                        var res = await App.Api.Post($"/websites/{websiteId}/audits", new { type = auditType });
                        MainWindow.Instance.Open(new AuditPage(Fmt.S(res["audit"], "id")));
                    }
                    catch (ApiException err)
                    {
                        MessageBox.Show(err.Display);
                    }
                }))));
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>A budget or session error stops the run; any other error skips the job.</summary>
    private static string Failed(ApiException err) =>
        err.Code is "fixer_budget" or "insufficient_balance" or "invalid_session"
            ? "Stopped: " + err.Display
            : "Skipped: " + err.Display;

    /// <returns>A problem description, or null when the change is safe.</returns>
    private static string? DropsShared(string find, string replace)
    {
        // Every $variable named in the find text must still appear in the replacement. Example:
        // find "<title><?= $pageTitle ?></title>" with replace "<title>Shoes</title>" yields
        // "removes $pageTitle".
        foreach (var name in System.Text.RegularExpressions.Regex.Matches(find, @"\$[A-Za-z_]\w*").Select(m => m.Value).Distinct())
        {
            if (!replace.Contains(name))
            {
                return "removes " + name + ", which the code uses for many pages";
            }
        }
        // Also refuses a title or meta line that contains "$" in the find text when the
        // replacement has no "$" at all.
        if (System.Text.RegularExpressions.Regex.IsMatch(find, @"<title|<meta", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            && find.Contains('$') && !replace.Contains('$'))
        {
            return "puts fixed text into the line that builds the title of every page";
        }
        return null;
    }

    /// <summary>A title or description as the audit reports it, with its allowed length.</summary>
    private sealed record LiveText(string Kind, string Now, int Min, int Max, string? Literal = null)
    {
        /// <summary>Characters the website adds around Literal that the owner's fixed text will not repeat.</summary>
        public int Extra => Literal is null ? 0 : Now.Length - Literal.Length;
    }

    /// <summary>Where the audit says the title and the description now are.</summary>
    private static List<LiveText> LiveTexts(string goal)
    {
        // Parses the goal text; the title is allowed 30 to 60 characters and the description 100
        // to 160. Each item is added only when its phrasing matches, so the list can be empty.
        var list = new List<LiveText>();
        var title = System.Text.RegularExpressions.Regex.Match(goal, @"title now ""(.+?)"" \(\d+ characters\)");
        if (title.Success)
        {
            list.Add(new LiveText("title", title.Groups[1].Value, 30, 60));
        }
        var desc = System.Text.RegularExpressions.Regex.Match(goal, @"meta description now ""(.+?)"": make");
        if (desc.Success)
        {
            list.Add(new LiveText("description", desc.Groups[1].Value, 100, 160));
        }
        return list;
    }

    /// <summary>The part of 'now' that the code writes itself; the website adds the rest in PHP.</summary>
    private string? CodeLiteral(string now, List<string> mustFind)
    {
        // Takes every line holding an anchor phrase, pulls out its quoted literals, keeps those of
        // at least 10 characters that appear unchanged in the visible text, and returns the
        // longest, or null when none qualifies.
        return mustFind.SelectMany(p => files.LinesWith(p)).SelectMany(Literals)
            .Where(l => l.Length >= 10 && now.Contains(l, StringComparison.Ordinal))
            .OrderByDescending(l => l.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// Matches single- or double-quoted strings with backslash escapes and undoes escaped quotes;
    /// for example, the code echo 'It\'s here' . $x; gives It's here.
    /// </summary>
    private static List<string> Literals(string code) =>
        System.Text.RegularExpressions.Regex.Matches(code, "'((?:[^'\\\\]|\\\\.)*)'|\"((?:[^\"\\\\]|\\\\.)*)\"")
            .Select(m => (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Replace("\\'", "'").Replace("\\\"", "\""))
            .ToList();

    /// <summary>
    /// Predicts the visible text only when the replacement drops the literal and adds exactly one
    /// new literal. Example: Now is "Shoes for all seasons | My Shop" with literal "Shoes for all
    /// seasons"; a new literal "Warm winter boots" predicts "Warm winter boots | My Shop".
    /// </summary>
    private static (LiveText, string)? Predict(WebsiteFiles.Edit edit, List<LiveText> lives)
    {
        // One string is replaced by one different string, and PHP adds nothing in between.
        foreach (var item in lives.Where(l => l.Literal is not null && edit.Find.Contains(l.Literal, StringComparison.Ordinal)))
        {
            var before = Literals(edit.Find);
            var after = Literals(edit.Replace);
            var added = after.Except(before).ToList();
            if (!after.Contains(item.Literal!) && added.Count == 1)
            {
                return (item, item.Now.Replace(item.Literal!, added[0]));
            }
        }
        return null;
    }

    /// <summary>Removes line numbers if the AI copied them from the excerpt instead of the file.</summary>
    private static string NoLineNumbers(string s)
    {
        // Strips numbers only when every non-blank line starts with digits, a colon and a space;
        // for example, "12: <h1>" becomes "<h1>". Text with even one unnumbered line is returned
        // unchanged.
        var lines = s.Split('\n');
        return lines.Where(l => l.Trim().Length > 0).All(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\d+: "))
            ? string.Join('\n', lines.Select(l => System.Text.RegularExpressions.Regex.Replace(l, @"^\d+: ", "")))
            : s;
    }

    /// <summary>
    /// Cut to 70 characters with an ellipsis, and line breaks turned into spaces so the message
    /// stays on one line.
    /// </summary>
    private static string Short(string s) => (s.Length > 70 ? s[..70] + "…" : s).Replace('\n', ' ');

    /// <summary>
    /// Shows at most 3000 characters; this shortens only the display, not the edit.
    /// </summary>
    private static Border Code(string text)
    {
        return new Border
        {
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Surface"],
            Padding = new Thickness(8),
            Margin = new Thickness(0, 2, 0, 6),
            CornerRadius = new CornerRadius(6),
            Child = new TextBlock
            {
                Text = text.Length > 3000 ? text[..3000] + " …" : text,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 12,
            },
        };
    }

    /// <summary>Keeps a record of every suggestion, so a problem can be understood afterwards.</summary>
    private static void Trace(string line)
    {
        // The log file sits under the local application data folder. Line breaks become ¶ so each
        // entry stays on one line, and an IOException is swallowed so a logging failure does not
        // end a job.
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebsiteManager");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "files-fix-log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line.Replace('\n', '¶') + Environment.NewLine);
        }
        catch (IOException)
        {
        }
    }
}
