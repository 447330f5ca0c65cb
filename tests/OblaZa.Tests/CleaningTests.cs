using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace OblaZa.Tests
{
    public class CleaningTests
    {
        static CleanupRule Rule(string root, int keepDays = 0) { return new CleanupRule { Id = "test", Name = "测试", Roots = new[] { root }, KeepDays = keepDays }; }

        [Fact]
        public void ScanThenCleanDeletesOnlyOldUnchangedFreeFiles()
        {
            using (var folder = new TestFolder())
            {
                var old = folder.File("cache/files/old.bin", 100, 10);
                var recent = folder.File("cache/files/recent.bin", 10, 2);
                var changed = folder.File("cache/files/changed.bin", 20, 10);
                var locked = folder.File("cache/files/locked.bin", 30, 10); File.SetAttributes(locked, FileAttributes.ReadOnly);
                var used = folder.File("cache/running/used.bin", 40, 10);
                var scan = Engine.Scan(Rule(Path.Combine(folder.Root, "cache"), 7), CancellationToken.None);
                Assert.True(scan.Complete);
                Assert.Equal(5, scan.FileCount); Assert.Equal(200, scan.TotalBytes);
                Assert.Equal(190, scan.EligibleBytes); Assert.Equal(4, scan.Files.Count);
                File.AppendAllText(changed, "x");
                var commands = new[] { "/usr/bin/tool --data " + Path.GetDirectoryName(used).ToUpperInvariant() + "/x" };
                var handled = new List<int>();
                var result = Engine.Clean(scan, CancellationToken.None, handled.Add, commands);
                Assert.Equal("test", result.Id); Assert.False(result.Cancelled);
                Assert.Equal(1, result.DeletedFiles); Assert.Equal(3, result.SkippedFiles);
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(recent) && File.Exists(changed) && File.Exists(locked) && File.Exists(used));
            }
        }

        [Fact]
        public void ScanJsonWritesOneGroupPerRuleFromTheUsersFolders()
        {
            using (var folder = new TestFolder())
            {
                var data = Path.Combine(folder.Root, "home", ".local", "share");
                folder.File("tmp/old.log", 700, 30); folder.File("tmp/new.log", 300);
                folder.File("home/.local/share/npm-cache/a.tgz", 1500, 3); folder.File("home/.local/share/npm-cache/b/c.tgz", 500, 3);
                folder.File("home/.nuget/packages/p/1.0/p.nupkg", 2048, 40);
                var output = Path.Combine(folder.Root, "scan.json");
                var start = new ProcessStartInfo(TestFolder.Program, "--scan-json \"" + output + "\"") { UseShellExecute = false };
                start.EnvironmentVariables["HOME"] = Path.Combine(folder.Root, "home");
                start.EnvironmentVariables["XDG_DATA_HOME"] = data;
                start.EnvironmentVariables["TMPDIR"] = Path.Combine(folder.Root, "tmp");
                using (var process = Process.Start(start)) { Assert.True(process.WaitForExit(60000)); Assert.Equal(0, process.ExitCode); }

                var json = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(output));
                Assert.True(Convert.ToInt64(json["free"]) > 0);
                var groups = ((object[])json["groups"]).Cast<Dictionary<string, object>>().ToDictionary(g => (string)g["id"]);
                Assert.Equal(Catalog.Create().Select(r => r.Id), groups.Keys);
                Func<string, string, long> number = (id, field) => Convert.ToInt64(groups[id][field]);
                Assert.Equal(1000, number("user-temp", "bytes")); Assert.Equal(700, number("user-temp", "eligible")); Assert.Equal(2, number("user-temp", "files"));
                Assert.Equal(2000, number("npm-cache", "bytes")); Assert.Equal(2000, number("npm-cache", "eligible"));
                Assert.Equal(2048, number("nuget-packages", "bytes")); Assert.True((bool)groups["nuget-packages"]["scanOnly"]);
                Assert.Equal(0, number("edge-cache", "files")); Assert.True((bool)groups["edge-cache"]["complete"]);
                Assert.StartsWith(data, (string)((object[])groups["npm-cache"]["roots"])[0]);
            }
        }

        [Fact]
        public void CancelledScanIsIncompleteAndCancelledCleanStops()
        {
            using (var folder = new TestFolder())
            {
                folder.File("a.bin", 5, 1); folder.File("b.bin", 5, 1);
                var scan = Engine.Scan(Rule(folder.Root), CancellationToken.None);
                var cancelled = new CancellationToken(true);
                Assert.False(Engine.Scan(Rule(folder.Root), cancelled).Complete);
                var clean = Engine.Clean(scan, cancelled, null, new string[0]);
                Assert.True(clean.Cancelled); Assert.Equal(0, clean.DeletedFiles);
                Assert.Equal(2, Directory.GetFiles(folder.Root).Length);
            }
        }

        [Fact]
        public void LinkedFolderIsCountedAndNotFollowed()
        {
            using (var folder = new TestFolder())
            {
                folder.File("elsewhere/keep.bin", 50, 10); folder.File("cache/old.bin", 5, 10);
                folder.Link(Path.Combine(folder.Root, "elsewhere"), "cache/link");
                var scan = Engine.Scan(Rule(Path.Combine(folder.Root, "cache")), CancellationToken.None);
                Assert.Equal(1, scan.LinkSkips); Assert.Equal(1, scan.FileCount); Assert.Equal(5, scan.TotalBytes);
            }
        }

        [Theory]
        [InlineData(0, "0 B")]
        [InlineData(1023, "1023 B")]
        [InlineData(1024, "1.0 KB")]
        [InlineData(1536, "1.5 KB")]
        [InlineData(1048576, "1.0 MB")]
        [InlineData(1610612736, "1.5 GB")]
        [InlineData(1099511627776, "1.0 TB")]
        [InlineData(2251799813685248, "2048.0 TB")]
        public void SizeSteps(long bytes, string text) { Assert.Equal(text, Engine.Size(bytes)); }
    }
}
