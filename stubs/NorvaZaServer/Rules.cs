// Stand-in for the NorvaZa server (see Program.cs): the plain rules that take the place of the audit engine and the AI.
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NorvaZaServer;

public static class Rules
{
    public static readonly (string Code, string Name)[] Checks =
    [
        ("website", "Complete website audit"), ("seo", "Complete SEO audit"), ("broken_links", "Broken links check"),
        ("security", "Security check"), ("images", "Image and ALT check"), ("performance", "Performance (Google PageSpeed)"),
        ("article_index", "Build article index"), ("new_articles", "New articles check"), ("updated_articles", "Updated articles check"),
        ("similarity", "Content similarity check"),
    ];

    public static readonly (string Header, string Line)[] SecurityHeaders =
    [
        ("Strict-Transport-Security", "Header always set Strict-Transport-Security \"max-age=31536000\""),
        ("X-Content-Type-Options", "Header always set X-Content-Type-Options \"nosniff\""),
        ("X-Frame-Options", "Header always set X-Frame-Options \"SAMEORIGIN\""),
        ("Referrer-Policy", "Header always set Referrer-Policy \"strict-origin-when-cross-origin\""),
    ];

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    // ---------------------------------------------------------------- the check

    public static async Task<HomePage> Fetch(string url)
    {
        try
        {
            using var response = await Http.GetAsync(url);
            var html = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return new HomePage(url, "", "", false, [], $"The home page answered {(int)response.StatusCode} {response.ReasonPhrase}.");
            }
            var final = response.RequestMessage?.RequestUri ?? new Uri(url);
            var missing = SecurityHeaders.Where(h => !response.Headers.Contains(h.Header)).Select(h => h.Header).ToArray();
            return new HomePage(final.AbsoluteUri, Title(html), Description(html), final.Scheme == "https", missing, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new HomePage(url, "", "", false, [], ex is TaskCanceledException
                ? "The home page did not answer within 10 seconds."
                : "The home page could not be opened: " + ex.Message);
        }
    }

    private static string Norm(string s) => Regex.Replace(WebUtility.HtmlDecode(s), @"\s+", " ").Trim();

    private static string Title(string html)
    {
        var m = Regex.Match(html, @"<title\b[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return m.Success ? Norm(m.Groups[1].Value) : "";
    }

    private static string Description(string html)
    {
        foreach (Match meta in Regex.Matches(html, @"<meta\b[^>]*>", RegexOptions.IgnoreCase))
        {
            var content = Regex.Match(meta.Value, @"\bcontent\s*=\s*(""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
            if (Regex.IsMatch(meta.Value, @"\bname\s*=\s*[""']?description[""'\s/>]", RegexOptions.IgnoreCase) && content.Success)
            {
                return Norm(content.Groups[2].Success ? content.Groups[2].Value : content.Groups[3].Value);
            }
        }
        return "";
    }

    public static JsonArray Findings(HomePage page)
    {
        var list = new JsonArray();
        void Add(string severity, string category, string kind, string title, string detail, string value = "") =>
            list.Add(new JsonObject
            {
                ["severity"] = severity, ["category"] = category, ["kind"] = kind, ["title"] = title, ["detail"] = detail,
                ["evidence"] = new JsonArray(new JsonObject { ["url"] = page.Url, ["value"] = value }),
            });

        if (page.Title.Length == 0)
            Add("critical", "metadata", "title_missing", "The page has no title", "Search engines show the title as the link to your page.");
        else if (page.Title.Length is < 30 or > 60)
            Add("warning", "metadata", "title_length", "The title is not 30 to 60 characters long", "A title of 30 to 60 characters is shown in full in search results.", $"\"{page.Title}\" ({page.Title.Length} characters)");
        else
            Add("pass", "metadata", "pass", "The title has a good length", "", $"\"{page.Title}\" ({page.Title.Length} characters)");

        if (page.Description.Length == 0)
            Add("warning", "metadata", "description_missing", "The page has no meta description", "Search engines show the description under the link to your page.");
        else if (page.Description.Length is < 100 or > 160)
            Add("notice", "metadata", "description_length", "The meta description is not 100 to 160 characters long", "A description of 100 to 160 characters is shown in full in search results.", $"\"{page.Description}\" ({page.Description.Length} characters)");
        else
            Add("pass", "metadata", "pass", "The meta description has a good length", "", $"{page.Description.Length} characters");

        if (page.Https)
            Add("pass", "https", "pass", "The website uses HTTPS", "");
        else
            Add("critical", "https", "no_https", "The website is served over http, not https", "Browsers mark pages without HTTPS as not secure.");

        foreach (var (header, _) in SecurityHeaders)
        {
            if (page.MissingHeaders.Contains(header))
                Add("notice", "security", "header_missing", "The security header " + header + " is missing", "Add it in the server settings or in .htaccess.", header);
            else
                Add("pass", "security", "pass", "The security header " + header + " is set", "", header);
        }
        return list;
    }

    public static int Score(Audit a) => Math.Max(0, 100 - a.Count("critical") * 40 - a.Count("warning") * 18 - a.Count("notice") * 6);

    // ---------------------------------------------------------------- what the fixers are asked to do

    public static List<string> Goals(HomePage page)
    {
        var goals = new List<string>();
        if (page.Title.Length is < 30 or > 60)
            goals.Add(page.Title.Length == 0
                ? "Page title: the page has no title: write one of 30 to 60 characters"
                : $"Page title: title now \"{page.Title}\" ({page.Title.Length} characters): make it 30 to 60 characters");
        if (page.Description.Length is < 100 or > 160)
            goals.Add(page.Description.Length == 0
                ? "Page description: the page has no meta description: write one of 100 to 160 characters"
                : $"Page description: meta description now \"{page.Description}\": make it 100 to 160 characters");
        return goals;
    }

    public static IEnumerable<string> MissingLines(HomePage page) =>
        SecurityHeaders.Where(h => page.MissingHeaders.Contains(h.Header)).Select(h => h.Line);

    // ---------------------------------------------------------------- new texts

    private static string PageName(string page)
    {
        var slug = Uri.TryCreate(page, UriKind.Absolute, out var uri) ? uri.AbsolutePath.Trim('/').Split('/')[^1] : "";
        slug = Regex.Replace(Path.GetFileNameWithoutExtension(slug), @"[-_]+", " ").Trim();
        return slug.Length == 0 || slug == "index" ? "Home" : char.ToUpperInvariant(slug[0]) + slug[1..];
    }

    public static string NewTitle(string page, string site, int max = 60) =>
        Fit(max < 60 ? PageName(page) : $"{PageName(page)} | {site}", 30, max, " – information and contact");

    public static string NewDescription(string page, string site) =>
        Fit($"{PageName(page)} of {site}: what {site} offers, explained on one page.", 100, 160,
            " Read the details, see what is new and find how to get in touch.");

    private static string Fit(string text, int min, int max, string more)
    {
        while (text.Length < min)
        {
            text += more;
        }
        if (text.Length <= max)
        {
            return text;
        }
        var cut = text[..Math.Max(0, text.LastIndexOf(' ', max))].TrimEnd(' ', '|', '–', ',', ':');
        return cut.Length >= min ? cut : text[..max];
    }

    // ---------------------------------------------------------------- the admin-panel fixer

    /// <summary>The next step in the admin panel: propose a text, ask the owner to save, click on, or give up.</summary>
    public static JsonObject Step(JsonNode? task, JsonNode? page, JsonNode? history, string site)
    {
        var taskPage = task?["page"]?.ToString() ?? "";
        var goals = task?["goals"]?.AsArray().Select(g => g?.ToString() ?? "").ToList() ?? [];
        var steps = history?.AsArray().Select(h => (Action: h?["action"]?.ToString() ?? "", Detail: h?["detail"]?.ToString() ?? "", Result: h?["result"]?.ToString() ?? "")).ToList() ?? [];
        var proposed = steps.Where(h => h.Action == "propose").ToList();
        var accepted = proposed.Where(h => h.Result.StartsWith("accepted")).ToList();

        var shorter = goals.Select(g => Regex.Match(g, @"title box text of 30 to (\d+) characters")).FirstOrDefault(m => m.Success);
        var wanted = new List<(string Kind, string Text)>();
        if (goals.Any(g => g.StartsWith("Page title")))
            wanted.Add(("title", shorter is null ? NewTitle(taskPage, site) : NewTitle(taskPage, site, int.Parse(shorter.Groups[1].Value))));
        if (goals.Any(g => g.StartsWith("Page description")))
            wanted.Add(("description", NewDescription(taskPage, site)));

        foreach (var (kind, text) in wanted)
        {
            var tried = proposed.Where(h => KindOf(h.Detail.Split(" = ")[0]) == kind).ToList();
            if (tried.Count > 0 && (tried[^1].Result.StartsWith("accepted") || tried.Count >= 2))
                continue;
            var field = (page?["fields"]?.AsArray() ?? []).FirstOrDefault(f =>
                f?["tag"]?.ToString() is "input" or "textarea"
                && KindOf($"{f["label"]} {f["name"]}") == kind);
            if (field is not null)
            {
                var label = field["label"]?.ToString() is { Length: > 0 } l ? l : field["name"]?.ToString() ?? kind;
                return new JsonObject
                {
                    ["action"] = "propose", ["id"] = field["id"]?.DeepClone(), ["field"] = label, ["new_value"] = text,
                    ["why"] = $"A {kind} of {text.Length} characters, made from the page's address and the site's name.",
                };
            }
        }

        if (accepted.Count > 0)
            return new JsonObject { ["action"] = "ready_to_save", ["message"] = "The new text is typed. Check it and press Save." };

        var here = page?["url"]?.ToString() ?? "";
        var name = PageName(taskPage).ToLowerInvariant();
        var link = (page?["links"]?.AsArray() ?? []).FirstOrDefault(l =>
        {
            var text = (l?["text"]?.ToString() ?? "").ToLowerInvariant();
            var href = l?["href"]?.ToString() ?? "";
            return l?["blocked"]?.GetValue<bool>() != true && href != here
                && !steps.Any(h => h.Action == "click" && h.Detail.EndsWith(" " + href))
                && (text.Contains(name) || Regex.IsMatch(text + " " + href, @"\bedit\b", RegexOptions.IgnoreCase));
        });
        if (link is not null)
            return new JsonObject { ["action"] = "click", ["id"] = link["id"]?.DeepClone(), ["why"] = "open " + link["href"] };

        return new JsonObject
        {
            ["action"] = "cannot",
            ["message"] = "This screen has no box for the page's title or description, and no link that names the page or says edit.",
        };
    }

    private static string? KindOf(string text) =>
        Regex.IsMatch(text, "description", RegexOptions.IgnoreCase) ? "description"
        : Regex.IsMatch(text, "title", RegexOptions.IgnoreCase) ? "title" : null;

    // ---------------------------------------------------------------- the files fixer

    /// <summary>Puts a new title in place of the current one, on the excerpt line that holds it.</summary>
    public static JsonObject FilesStep(string goal, JsonNode? excerpts, string page, string site)
    {
        var now = Regex.Match(goal, @"title now ""(.+?)"" \(\d+ characters\)");
        if (!now.Success)
            return new JsonObject { ["edits"] = new JsonArray(), ["cannot"] = "The stand-in only rewrites a title that the page already has." };
        var title = now.Groups[1].Value;
        foreach (var excerpt in excerpts?.AsArray() ?? [])
        {
            var line = (excerpt?["text"]?.ToString() ?? "").Split('\n').Select(l => Regex.Replace(l, @"^\d+: ", ""))
                .FirstOrDefault(l => l.Contains(title, StringComparison.Ordinal));
            if (line is null)
                continue;
            var newTitle = NewTitle(page, site);
            var at = line.IndexOf(title, StringComparison.Ordinal);
            return new JsonObject
            {
                ["edits"] = new JsonArray(new JsonObject
                {
                    ["file"] = excerpt?["file"]?.ToString(), ["find"] = line,
                    ["replace"] = line[..at] + newTitle + line[(at + title.Length)..],
                    ["why"] = $"A title of {newTitle.Length} characters instead of {title.Length}.",
                }),
            };
        }
        return new JsonObject { ["edits"] = new JsonArray(), ["cannot"] = $"No line of these excerpts holds the title \"{title}\"." };
    }

    /// <summary>Null when the brackets of the PHP code balance, else the line where they stop balancing.</summary>
    public static int? Unbalanced(string code)
    {
        var open = new Stack<(char Bracket, int Line)>();
        var line = 1;
        var php = false;
        for (var i = 0; i < code.Length; i++)
        {
            var c = code[i];
            if (c == '\n')
                line++;
            else if (!php)
                php = string.CompareOrdinal(code, i, "<?", 0, 2) == 0;
            else if (string.CompareOrdinal(code, i, "?>", 0, 2) == 0)
                php = false;
            else if (c == '#' || string.CompareOrdinal(code, i, "//", 0, 2) == 0)
            {
                while (i + 1 < code.Length && code[i + 1] != '\n' && string.CompareOrdinal(code, i + 1, "?>", 0, 2) != 0) i++;
            }
            else if (string.CompareOrdinal(code, i, "/*", 0, 2) == 0)
            {
                var end = code.IndexOf("*/", i + 2, StringComparison.Ordinal);
                end = end < 0 ? code.Length : end + 1;
                line += code[i..end].Count(x => x == '\n');
                i = end;
            }
            else if (c is '\'' or '"')
            {
                for (i++; i < code.Length && code[i] != c; i++)
                {
                    if (code[i] == '\\') i++;
                    else if (code[i] == '\n') line++;
                }
            }
            else if (c is '(' or '[' or '{')
                open.Push((c, line));
            else if (c is ')' or ']' or '}')
            {
                if (open.Count == 0 || "([{".IndexOf(open.Pop().Bracket) != ")]}".IndexOf(c))
                    return line;
            }
        }
        return open.Count > 0 ? open.Peek().Line : null;
    }
}
