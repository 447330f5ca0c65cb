using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace OblaZa.Tests
{
    public class StartupTests
    {
        [Fact]
        public void EntriesTheRulesCannotJudgeAreKeptAndNeverRemoved()
        {
            // Random names leave real entries untouched and keep reruns apart.
            var hostName = "OblaZaTestHost" + Guid.NewGuid().ToString("N"); var exeName = "OblaZaTestExe" + Guid.NewGuid().ToString("N");
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(CurrentUserStartupStore.KeyPath))
                { key.SetValue(hostName, "cmd.exe /c x"); key.SetValue(exeName, "\"C:\\Gone\\x.exe\" /s"); }
                var store = new CurrentUserStartupStore();
                // The Run key is the current user's real one, so only the two test values are
                // looked at.
                var found = StartupInspector.Scan(store, StartupInspector.DefinitelyMissing).Where(e => e.Name == hostName || e.Name == exeName).ToList();
                Assert.Equal(2, found.Count);
                // Even under DefinitelyMissing, a host command and a quoted path to a missing exe
                // are kept.
                Assert.All(found, e => { Assert.False(e.CanRemove); Assert.Equal("命令无法可靠判断 · 保留", e.Status); });
                using (var folder = new TestFolder())
                {
                    var backup = Path.Combine(folder.Root, "backup.reg");
                    var result = StartupInspector.Remove(found, store, StartupInspector.DefinitelyMissing, backup, StartupInspector.WriteBackup);
                    // With nothing removed, no backup file is written.
                    Assert.Equal(0, result.Removed); Assert.Equal(2, result.Skipped); Assert.Null(result.BackupPath);
                    Assert.False(File.Exists(backup));
                }
                using (var key = Registry.CurrentUser.OpenSubKey(CurrentUserStartupStore.KeyPath))
                { Assert.Equal("cmd.exe /c x", key.GetValue(hostName)); Assert.Equal("\"C:\\Gone\\x.exe\" /s", key.GetValue(exeName)); }
            }
            finally
            {
                // false lets cleanup run even if the values were never written.
                using (var key = Registry.CurrentUser.OpenSubKey(CurrentUserStartupStore.KeyPath, true))
                { key.DeleteValue(hostName, false); key.DeleteValue(exeName, false); }
            }
        }

        [Fact]
        public void BackupEscapesStringsAndWritesExpandStringsAsHex()
        {
            var text = StartupInspector.BackupText(new[]
            {
                new StartupEntry { Name = "A", Command = "\"C:\\x.exe\" /s", Kind = RegistryValueKind.String },
                new StartupEntry { Name = "B", Command = "%X%", Kind = RegistryValueKind.ExpandString },
            });
            Assert.Contains("\r\n\"A\"=\"\\\"C:\\\\x.exe\\\" /s\"\r\n", text);
            // hex(2) is UTF-16LE with a closing null: 25,00 for %, 58,00 for X, 25,00 for %, then
            // 00,00.
            Assert.EndsWith("\"B\"=hex(2):25,00,58,00,25,00,00,00\r\n", text);
        }
    }
}
