using System.Text;
using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

namespace Plugins.Tests;

[Collection(HostCollection.Name)]
public class CustomTitleTests(HostFixture host)
{
    private const string RulesFileName = ".ManicTime (open)_CustomTitle.csv";

    private string LocalRulesPath => Path.Combine(host.DataDir, "Plugins", "Plugins.CustomTitle", RulesFileName);

    /// <summary>Asks until the answer is the one expected (the watcher and the document cache take a moment).</summary>
    private string WaitFor(string command, string expected)
    {
        // Up to 60 tries 100 ms apart, about 6 s.
        for (var i = 0; i < 60 && host.Run(command) != expected; i++)
            Thread.Sleep(100);
        // Asks once more, so on a timeout the caller's assertion shows the answer actually given.
        return host.Run(command);
    }

    private void WithLocalRules(string rules, Action test)
    {
        var defaultText = File.ReadAllText(LocalRulesPath);
        // Rules are appended to the default text with the platform's line ends.
        File.WriteAllText(LocalRulesPath, defaultText + rules.Replace("\n", Environment.NewLine));
        try
        {
            test();
        }
        finally
        {
            // Restored even when the test fails, so later tests see only the default rules.
            File.WriteAllText(LocalRulesPath, defaultText);
        }
    }

    [Fact]
    public void Rules_file_edited_while_running_names_the_document()
    {
        // The default rules were written at start and begin with a comment line.
        Assert.StartsWith("#", File.ReadAllText(LocalRulesPath));
        Assert.Equal("no document", host.Run("document notepad 61 - a.txt - Notepad"));

        WithLocalRules("notepad\t(.*) - Notepad\t(.*)\\.txt\n", () =>
            Assert.Equal("document: a.txt | a | custom_rule", WaitFor("document notepad 61 - a.txt - Notepad", "document: a.txt | a | custom_rule")));
        // Once the rule is gone the watcher reloads the file and the title names nothing again.
        Assert.Equal("no document", WaitFor("document notepad 61 - a.txt - Notepad", "no document"));
    }

    [Fact]
    public void Rules_are_read_in_order_with_replacements_comments_and_common_rules()
    {
        // Common rules sit beside the test binaries; the local file lives in the data folder.
        var commonRulesPath = Path.Combine(AppContext.BaseDirectory, RulesFileName);
        File.WriteAllText(commonRulesPath, "writer\t(.*) - Writer\n".Replace("\n", Environment.NewLine));
        try
        {
            WithLocalRules(
                "#writer\t(.*) - Writer\t(.*)\n" +   // a comment is no rule
                "writer (.*) - Writer\n" +           // no tab: no rule
                "writer\t(.*) - Draft\t^(.*) - Draft$\tGroup $1\t$1.doc\n" +
                "writer\t^(\\d+) - Writer\t\t\t\n" + // empty columns are not set
                "writer\t(.*) - Writer\t(.*) - Writer\t$1-local\n", // local rules come before the common ones
                () =>
                {
                    // "WRITER" still meets the "writer" rule. "plan - Draft" becomes group "Group
                    // plan" and document "plan.doc" through the last two columns.
                    Assert.Equal("document: Group plan | plan.doc | custom_rule", WaitFor("document WRITER 62 - plan - Draft", "document: Group plan | plan.doc | custom_rule"));
                    // With the replacement columns empty, both names keep the capture "42".
                    Assert.Equal("document: 42 | 42 | custom_rule", host.Run("document writer 62 - 42 - Writer"));
                    // The local rule matches before the common file is tried, though it is the
                    // last local line.
                    Assert.Equal("document: notes-local | notes | custom_rule", host.Run("document writer 62 - notes - Writer"));
                    Assert.Equal("no document", host.Run("document writer 62 - notes"));
                });

            // The common rules alone.
            Assert.Equal("document: notes | notes | custom_rule", WaitFor("document writer 63 - notes - Writer", "document: notes | notes | custom_rule"));
        }
        finally
        {
            // Deleted even on failure so no later test meets the common rule.
            File.Delete(commonRulesPath);
        }
    }

    [Fact]
    public void Start_writes_the_default_rules_and_moves_or_keeps_old_ones()
    {
        var dataDir = Directory.CreateTempSubdirectory("custom-title").FullName;
        var localDir = Path.Combine(dataDir, "local");
        var oldPath = Path.Combine(dataDir, "customtitlerules.txt");
        var newPath = Path.Combine(localDir, RulesFileName);
        var settings = new GlobalAppSettings(new Dictionary<string, object> { ["DataDir"] = dataDir });
        // Each call builds and disposes a plugin, so the start-up move of old rules runs once per
        // call in the temporary folder.
        void Start() => new CustomTitlePlugin(settings, new JumpListRecentFileRetriever(), new CustomTitleRetreiver(dataDir, localDir, new JumpListRecentFileRetriever())).Dispose();

        Start();
        var defaultText = File.ReadAllText(newPath);
        Assert.StartsWith("#", defaultText);

        // An old rules file replaces a new one that holds the default text.
        File.WriteAllText(oldPath, "old\t(.*)");
        Start();
        Assert.False(File.Exists(oldPath));
        Assert.Equal("old\t(.*)", File.ReadAllText(newPath));

        // An edited new file is kept, and so is the old one.
        File.WriteAllText(oldPath, "older\t(.*)");
        Start();
        Assert.Equal("older\t(.*)", File.ReadAllText(oldPath));
        Assert.Equal("old\t(.*)", File.ReadAllText(newPath));

        // An old file that holds the default text is deleted.
        File.WriteAllText(oldPath, defaultText);
        Start();
        Assert.False(File.Exists(oldPath));
        Assert.Equal("old\t(.*)", File.ReadAllText(newPath));
    }

    /// <summary>Writes a jump list in the Windows 10 DestList layout (version 4).</summary>
    private static void WriteJumpList(string path, DateTime fileTime, params (string Path, DateTime LastModified)[] entries)
    {
        var destList = new MemoryStream();
        var writer = new BinaryWriter(destList);
        // 32-byte header: version 4, entry count, 24 zero bytes.
        writer.Write(4);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var entry in entries)
        {
            // Each entry is 96 bytes, a FILETIME, 20 bytes, the length in chars, the UTF-16 path
            // and 4 zero bytes. "/docs/report.txt" (16 chars) takes 96+8+20+2+32+4 = 162 bytes.
            writer.Write(new byte[96]);
            writer.Write(entry.LastModified.ToFileTime());
            writer.Write(new byte[20]);
            writer.Write((ushort)entry.Path.Length);
            writer.Write(Encoding.Unicode.GetBytes(entry.Path));
            writer.Write(0);
        }

        using (var root = RootStorage.Create(path))
        using (var stream = root.CreateStream("DestList"))
            stream.Write(destList.ToArray());
        // Set after the storage is closed, since closing writes the file again; the 14-day cut is
        // by this time.
        File.SetLastWriteTime(path, fileTime);
    }

    [Fact]
    public void Jump_list_names_the_document_by_the_newest_matching_recent_file()
    {
        var listsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft\\Windows\\Recent\\AutomaticDestinations");
        Directory.CreateDirectory(listsDir);
        var now = DateTime.Now;
        // "/docs/report.txt" is the newest entry named report.txt. ".bak" and "other.txt" are
        // newer but have other file names.
        WriteJumpList(Path.Combine(listsDir, "aaaa.automaticDestinations-ms"), now,
            ("/docs/old/report.txt", now.AddDays(-3)), ("/docs/report.txt", now.AddHours(-1)), ("/docs/report.txt.bak", now), ("/docs/other.txt", now));
        // A list not written in the last 14 days is left out, however new its entries.
        WriteJumpList(Path.Combine(listsDir, "bbbb.automaticDestinations-ms"), now.AddDays(-20), ("/stale/report.txt", now));

        var settings = host.Host.Services.GetRequiredService<GlobalAppSettings>();
        var command = $"document editor {Environment.ProcessId} - report.txt - Editor";
        WithLocalRules("editor\t(.*) - Editor\t(.*)\\.txt\n", () =>
        {
            Assert.Equal("document: report.txt | report | custom_rule", WaitFor(command, "document: report.txt | report | custom_rule"));
            // Jump lists are off by default; until now the rule's document name was given.
            settings.Set("IsJumpListEnabled", true);
            try
            {
                Assert.Equal("document: report.txt | /docs/report.txt | custom_rule", WaitFor(command, "document: report.txt | /docs/report.txt | custom_rule"));
                // No matching recent file: the rule's document name.
                Assert.Equal("document: notes.txt | notes | custom_rule", host.Run($"document editor {Environment.ProcessId} - notes.txt - Editor"));
            }
            finally
            {
                // Switched off again even on failure so other tests keep the rule's names.
                settings.Set("IsJumpListEnabled", false);
            }
        });
    }
}
