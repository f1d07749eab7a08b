/*
 * Tests WebsiteFiles on a small site built in a temporary folder. The folder holds a PHP index
 * page with CRLF line endings, two PHP files holding a comment and a key, an .htaccess with one
 * header line, and a non-code image. The tests cover which files are listed and kept private, the
 * excerpts, how Apply, Build and HeaderEdit treat find-and-replace edits, and the zips that
 * WriteOutput writes. The site lives in a "site" subfolder so that the output folder, which is
 * written beside it, is also removed by Dispose.
 */
using System.IO.Compression;
using Xunit;
using Edit = WebsiteManager.WebsiteFiles.Edit;

namespace WebsiteManager.Tests;

public sealed class WebsiteFilesTests : IDisposable
{
    /// <summary>
    /// CRLF endings on purpose: Apply hands back the text with "\n", while the upload zip and the
    /// undo zip are expected to keep the CRLF endings.
    /// </summary>
    private const string Index = "<?php include 'header.php'; ?>\r\n<html>\r\n<head>\r\n<title>Welcome home</title>\r\n</head>\r\n<body>\r\n<h1>Welcome home</h1>\r\n</body>\r\n</html>\r\n";
    private const string FrameLine = "Header always set X-Frame-Options \"SAMEORIGIN\"";
    private const string ReferrerLine = "Header always set Referrer-Policy \"strict-origin-when-cross-origin\"";

    private readonly string parent = Directory.CreateTempSubdirectory().FullName;
    private readonly string root;
    private readonly WebsiteFiles files;

    public WebsiteFilesTests()
    {
        root = Path.Combine(parent, "site");
        Directory.CreateDirectory(Path.Combine(root, "lib"));
        File.WriteAllText(Path.Combine(root, "index.php"), Index);
        File.WriteAllText(Path.Combine(root, "config.php"), "<?php\n// Welcome home\n$db = 'site';\n");
        // The key value "abc123" is used below to check that Has does not find it.
        File.WriteAllText(Path.Combine(root, "lib", "mail.php"), "<?php\n$mail = ['api_key' => 'abc123', 'subject' => 'Welcome home'];\n");
        File.WriteAllText(Path.Combine(root, ".htaccess"), FrameLine + "\n");
        // This file is not code and is expected to be left out of Files.
        File.WriteAllText(Path.Combine(root, "logo.png"), "not code");
        files = new WebsiteFiles(root);
    }

    public void Dispose() => Directory.Delete(parent, true);

    private static Edit Change(string find, string replace, string file = "index.php") => new() { File = file, Find = find, Replace = replace };

    [Fact]
    public void ExcerptsComeFromTheFilesWithoutPasswordsOrKeys()
    {
        Assert.True(files.LooksLikeSiteRoot);
        // The list is sorted, uses "/" in the relative path of lib/mail.php and leaves out
        // logo.png.
        Assert.Equal([".htaccess", "config.php", "index.php", "lib/mail.php"], files.Files.Select(f => f.Rel));
        Assert.Equal(2, files.PrivateCount);
        Assert.False(files.Has("abc123"));
        // The search ignores case, and only two of the four lines that hold "Welcome home" are
        // returned.
        Assert.Equal(2, files.LinesWith("welcome HOME").Count());

        var excerpts = files.Excerpts(["<title", "Welcome home"], f => files.Apply(f.Rel, []).Item1);

        Assert.Equal(
            [("index.php", 1, "1: <?php include 'header.php'; ?>\n2: <html>\n3: <head>\n4: <title>Welcome home</title>\n5: </head>\n6: <body>\n7: <h1>Welcome home</h1>")],
            excerpts);
    }

    [Fact]
    public void AFindTextMustStandExactlyOnce()
    {
        // Apply on index.php ignores the edit aimed at about.php, and a null second item means no
        // edit failed.
        var (text, failed) = files.Apply("index.php", [Change("<title>Welcome home</title>", "<title>Welcome back</title>"), Change("x", "y", "about.php")]);
        Assert.Null(failed);
        Assert.Equal(Index.Replace("\r\n", "\n").Replace("<title>Welcome home", "<title>Welcome back"), text);

        var missing = Change("<title>Gone</title>", "");
        // The failed edit is handed back as the same object. LastFound holds how often its find
        // text occurred: 0 here and 2 for the next case, and both counts fail the edit.
        Assert.Same(missing, files.Apply("index.php", [missing]).Item2);
        Assert.Equal(0, files.LastFound);

        var twice = Change("Welcome home", "Hello");
        Assert.Same(twice, files.Apply("index.php", [twice]).Item2);
        Assert.Equal(2, files.LastFound);

        // An empty find text on a file that does not exist creates it from the replace text,
        // ending it with "\n".
        Assert.Equal(("<?php // new\n", null), files.Apply("new.php", [Change("", "<?php // new", "new.php")]));
    }

    [Fact]
    public void HeaderEditAddsOnlyTheLinesThatHtaccessLacks()
    {
        // Null when .htaccess already holds every line given.
        Assert.Null(files.HeaderEdit([FrameLine], "Security lines"));

        var edit = files.HeaderEdit([FrameLine, ReferrerLine], "Security lines")!;
        // Otherwise one edit with an empty find text whose replace text holds only the missing
        // lines, with the job label passed in.
        Assert.Equal((".htaccess", "", ReferrerLine, "Security lines"), (edit.File, edit.Find, edit.Replace, edit.Job));
    }

    [Fact]
    public void BuildFailsAChangeThatNeedsAnUntickedOne()
    {
        var first = Change("<title>Welcome home</title>", "<title>Welcome back</title>");
        var second = Change("<title>Welcome back</title>", "<title>Welcome back, friend</title>");

        // Build applies edits in the order given, so the second edit's find text exists only after
        // the first. On its own it fails, and no file is returned as changed.
        Assert.Empty(files.Build([second], out var failed));
        Assert.Equal([second], failed);

        var changed = files.Build([first, second], out failed);
        Assert.Empty(failed);
        Assert.Contains("<title>Welcome back, friend</title>", changed["index.php"]);
    }

    [Fact]
    public void WriteOutputMakesTheZipsBesideTheChosenFolder()
    {
        var before = Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllBytes);
        List<Edit> chosen = [Change("<title>Welcome home</title>", "<title>Welcome back</title>"), files.HeaderEdit([ReferrerLine], "Security lines")!];

        var dir = files.WriteOutput(files.Build(chosen, out _), chosen);

        // The output folder sits in the parent of the site folder, not inside it.
        Assert.Equal(parent, Path.GetDirectoryName(dir));
        using (var upload = ZipFile.OpenRead(Path.Combine(dir, "upload-this.zip")))
        {
            Assert.Equal(Index.Replace("<title>Welcome home", "<title>Welcome back"), Read(upload, "index.php"));
            // An empty find text on an existing file puts the new line before the old content.
            Assert.Equal(ReferrerLine + "\n" + FrameLine + "\n", Read(upload, ".htaccess"));
        }
        using (var undo = ZipFile.OpenRead(Path.Combine(dir, "undo.zip")))
        {
            // The undo zip holds the files as they were, CRLF endings included.
            Assert.Equal(Index, Read(undo, "index.php"));
            Assert.Equal(FrameLine + "\n", Read(undo, ".htaccess"));
        }
        Assert.Contains("<title>Welcome back</title>", File.ReadAllText(Path.Combine(dir, "READ-ME.txt")));
        // Every file of the site, compared byte for byte, is unchanged after WriteOutput.
        Assert.Equal(before, Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllBytes));
    }

    private static string Read(ZipArchive zip, string name)
    {
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }
}
