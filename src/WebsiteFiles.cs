/*
 * Loads a site folder's code and config files into memory with \n line ends and marks the ones
 * that look private. LinesWith, Has and Excerpts search only the other files. Edits replace a find
 * text that must stand exactly once. Build runs Apply per touched file, and WriteOutput turns
 * Build's result into upload and undo zips plus a read-me in a new folder beside Root. Apply also
 * sets LastFound, which describes the edit that just failed.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace WebsiteManager;

/// <summary>
/// A copy of the website's files on this computer. Finds where a text is written, applies the accepted
/// changes and writes the zips to upload. The folder that the user chose is only read.
/// </summary>
public sealed class WebsiteFiles
{
    /// <summary>
    /// Only these extensions, .htaccess and .env files are read; every other file is skipped.
    /// </summary>
    private static readonly string[] CodeExtensions = [".php", ".phtml", ".inc", ".html", ".htm", ".tpl", ".twig"];
    private static readonly string[] PrivateNames = ["wp-config.php", "config.php", "configuration.php", "settings.php"];
    /// <summary>
    /// Matches a name containing password, passwd, secret or key that is given a quoted non-empty
    /// value by =&gt;, = (but not ==) or a comma, e.g. define('AUTH_KEY', 'abc').
    /// </summary>
    private static readonly Regex SecretAssigned = new(
        @"\w*(password|passwd|secret|key)['""]?\s*(=>|=(?!=)|,)\s*['""][^'""]+['""]", RegexOptions.IgnoreCase);
    /// <summary>
    /// Lines shown before and after each hit.
    /// </summary>
    private const int ExcerptContext = 3;
    private const int MaxExcerpts = 10;

    /// <summary>Each file's text with \n line ends, by Rel.</summary>
    private readonly Dictionary<string, string> texts = [];
    /// <summary>
    /// Files that had \r\n, so WriteOutput can write them back that way.
    /// </summary>
    private readonly HashSet<string> windowsLineEnds = [];

    public WebsiteFiles(string root)
    {
        Root = Path.GetFullPath(root);
        // AttributesToSkip = 0 also reads hidden and system files; ordinal order keeps Files in
        // the same order on every run.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
        foreach (var path in Directory.EnumerateFiles(Root, "*", options).Order(StringComparer.Ordinal))
        {
            var name = Path.GetFileName(path).ToLowerInvariant();
            // Both ".env" and ".env.local" count, but ".envrc" does not.
            var env = name == ".env" || name.StartsWith(".env.");
            if (!env && name != ".htaccess" && !CodeExtensions.Contains(Path.GetExtension(name)))
            {
                continue;
            }
            var raw = File.ReadAllText(path);
            // If the text got shorter, at least one \r\n was found; a lone \r is kept.
            var text = raw.Replace("\r\n", "\n");
            var rel = Path.GetRelativePath(Root, path).Replace('\\', '/');
            if (text.Length != raw.Length)
            {
                windowsLineEnds.Add(rel);
            }
            texts[rel] = text;
            Files.Add(new SiteFile(rel, env || PrivateNames.Contains(name) || SecretAssigned.IsMatch(text)));
        }
    }

    public sealed record SiteFile(string Rel, bool Private);

    /// <summary>One change to one file. Find "" adds Replace at the top of the file.</summary>
    public sealed class Edit
    {
        public string File { get; set; } = "";
        /// <summary>
        /// Matched case-sensitively against the \n text and must stand exactly once.
        /// </summary>
        public string Find { get; set; } = "";
        public string Replace { get; set; } = "";
        public string Why { get; set; } = "";
        public string Job { get; set; } = "";
        public bool Use { get; set; } = true;
    }

    public string Root { get; }

    public List<SiteFile> Files { get; } = [];

    public int PrivateCount => Files.Count(f => f.Private);

    /// <summary>
    /// Checks the disk, not the loaded texts.
    /// </summary>
    public bool LooksLikeSiteRoot => new[] { "index.php", "index.html", "index.htm" }.Any(n => File.Exists(Path.Combine(Root, n)));

    /// <summary>How many times the find text of the last failed edit stood in its file.</summary>
    public int LastFound { get; private set; }

    /// <summary>
    /// Private files are left out of every search and excerpt so their contents are not shown.
    /// </summary>
    private IEnumerable<SiteFile> Public => Files.Where(f => !f.Private);

    public bool Has(string text) => LinesWith(text).Any();

    public IEnumerable<string> LinesWith(string text) =>
        Public.SelectMany(f => texts[f.Rel].Split('\n')).Where(l => l.Contains(text, StringComparison.OrdinalIgnoreCase));

    /// <summary>The lines around each place where a wanted text stands, numbered "N: ".</summary>
    public List<(string, int, string)> Excerpts(IEnumerable<string> wanted, Func<SiteFile, string> textOf)
    {
        // textOf lets the caller supply each file's text, for example with edits applied; each
        // file is split only once.
        var current = Public.Select(f => (f.Rel, Lines: textOf(f).Split('\n'))).ToList();
        var shown = new HashSet<(string, int)>();
        var list = new List<(string, int, string)>();
        foreach (var text in wanted)
        {
            foreach (var (rel, lines) in current)
            {
                for (var i = 0; i < lines.Length; i++)
                {
                    // Hits already inside an earlier excerpt are skipped, e.g. a hit at index 10
                    // covers 7 to 13, so a later hit at 12 adds nothing.
                    if (!lines[i].Contains(text, StringComparison.OrdinalIgnoreCase) || shown.Contains((rel, i)))
                    {
                        continue;
                    }
                    var first = Math.Max(0, i - ExcerptContext);
                    var last = Math.Min(lines.Length - 1, i + ExcerptContext);
                    for (var n = first; n <= last; n++)
                    {
                        shown.Add((rel, n));
                    }
                    list.Add((rel, first + 1, string.Join("\n", Enumerable.Range(first, last - first + 1).Select(n => $"{n + 1}: {lines[n]}"))));
                    // The cap counts excerpts across all wanted texts together.
                    if (list.Count == MaxExcerpts)
                    {
                        return list;
                    }
                }
            }
        }
        return list;
    }

    /// <summary>The file's text with its edits applied in order, or the first edit whose find text does not stand exactly once.</summary>
    public (string, Edit?) Apply(string rel, IEnumerable<Edit> edits)
    {
        // An unknown file starts empty, so Find "" edits can create it.
        var text = texts.GetValueOrDefault(rel, "");
        foreach (var edit in edits.Where(e => e.File == rel))
        {
            if (edit.Find == "")
            {
                // Prepends a new line holding Replace.
                text = edit.Replace + "\n" + text;
                continue;
            }
            // Regex.Escape makes the search literal; matches do not overlap, so "aa" stands once
            // in "aaa".
            var found = Regex.Matches(text, Regex.Escape(edit.Find));
            LastFound = found.Count;
            if (LastFound != 1)
            {
                // Returns the text so far with the failing edit; LastFound is 0 when the text is
                // missing and 2 or more when it is ambiguous.
                return (text, edit);
            }
            // Splices Replace over the single match.
            text = text[..found[0].Index] + edit.Replace + text[(found[0].Index + edit.Find.Length)..];
        }
        return (text, null);
    }

    /// <summary>The edit that adds to the .htaccess in Root the lines that it does not hold yet.</summary>
    public Edit? HeaderEdit(IEnumerable<string> lines, string job)
    {
        // Trimmed lines are compared, so indentation does not make a line count as missing.
        var held = texts.GetValueOrDefault(".htaccess", "").Split('\n').Select(l => l.Trim()).ToHashSet();
        var missing = lines.Where(l => !held.Contains(l.Trim())).ToList();
        // An empty Find makes Apply put the lines at the top of .htaccess.
        return missing.Count == 0 ? null : new Edit
        {
            File = ".htaccess",
            Replace = string.Join("\n", missing),
            Why = "Adds the security lines that your .htaccess does not have yet.",
            Job = job,
        };
    }

    /// <summary>The new text of each file that the chosen edits touch; failed lists the edits that could not apply.</summary>
    public Dictionary<string, string> Build(List<Edit> chosen, out List<Edit> failed)
    {
        failed = [];
        var changed = new Dictionary<string, string>();
        // Each file is handled once; Apply itself picks that file's edits.
        foreach (var rel in chosen.Select(e => e.File).Distinct())
        {
            var (text, bad) = Apply(rel, chosen);
            if (bad is null)
            {
                changed[rel] = text;
            }
            else
            {
                // A file with a failing edit is left out of changed, so none of its edits apply.
                failed.Add(bad);
            }
        }
        return changed;
    }

    /// <summary>Writes upload-this.zip, undo.zip and READ-ME.txt into a new folder beside Root, and returns its path.</summary>
    public string WriteOutput(Dictionary<string, string> changed, List<Edit> chosen)
    {
        // If Root is a drive root there is no parent, and the folder goes in Documents.
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Root))
            ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // The time down to the second gives each run its own folder.
        var dir = Path.Combine(parent, $"{Path.GetFileName(Path.TrimEndingDirectorySeparator(Root))} fixed {DateTime.Now:yyyy-MM-dd HHmmss}");
        Directory.CreateDirectory(dir);

        using (var upload = ZipFile.Open(Path.Combine(dir, "upload-this.zip"), ZipArchiveMode.Create))
        using (var undo = ZipFile.Open(Path.Combine(dir, "undo.zip"), ZipArchiveMode.Create))
        {
            foreach (var (rel, text) in changed)
            {
                using (var writer = new StreamWriter(upload.CreateEntry(rel).Open()))
                {
                    // Files read with \r\n get them back.
                    writer.Write(windowsLineEnds.Contains(rel) ? text.Replace("\n", "\r\n") : text);
                }
                var old = Path.Combine(Root, rel);
                // A file that did not exist before, e.g. a new .htaccess, has no undo entry.
                if (File.Exists(old))
                {
                    undo.CreateEntryFromFile(old, rel);
                }
            }
        }

        var readMe = new StringBuilder();
        readMe.AppendLine($"Changes for the website in {Root}, made {DateTime.Now:yyyy-MM-dd HH:mm}.").AppendLine();
        readMe.AppendLine("To upload: in your hosting's File Manager, open the main folder of your website (where index.php is),");
        readMe.AppendLine("upload upload-this.zip there and press Extract. Allow it to replace the old files. Then open your website and check that it works.");
        readMe.AppendLine("To undo: upload undo.zip the same way: your old files come back.").AppendLine();
        // Each edit in chosen is listed with its before and after text.
        foreach (var edit in chosen)
        {
            readMe.AppendLine($"File: {edit.File}").AppendLine($"Job: {edit.Job}").AppendLine($"Why: {edit.Why}");
            readMe.AppendLine(edit.Find == "" ? "Added at the top of the file:" : "Before:\n" + edit.Find + "\nAfter:");
            readMe.AppendLine(edit.Replace).AppendLine();
        }
        File.WriteAllText(Path.Combine(dir, "READ-ME.txt"), readMe.ToString());
        return dir;
    }
}
