using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace OblaZa.Tests
{
    public class SoftwareTests
    {
        const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        static InstalledApp App(string command, RegistryValueKind kind = RegistryValueKind.String) { return new InstalledApp { Name = "App", UninstallCommand = command, UninstallKind = kind }; }

        [Fact]
        public void UninstallStartsOnlyWhileTheRegistrationIsUnchanged()
        {
            using (var folder = new TestFolder())
            {
                var uninstaller = folder.File("My App/un install.sh", 1);
                var keyName = "OblaZaTest" + Guid.NewGuid().ToString("N");
                var name = "轻清测试软件 " + keyName;
                try
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(Uninstall + keyName))
                    { key.SetValue("DisplayName", name); key.SetValue("UninstallString", "\"" + uninstaller + "\" /quiet"); }
                    var app = SoftwareInventory.Read().Items.Single(a => a.Name == name);
                    string message;
                    var plan = SoftwareUninstaller.Resolve(app, out message);
                    Assert.Equal(uninstaller, plan.FileName); Assert.Equal("/quiet", plan.Arguments); Assert.True(plan.UseShellExecute);
                    Assert.Equal(Path.GetDirectoryName(uninstaller), plan.WorkingDirectory);
                    ProcessStartInfo started = null;
                    SoftwareUninstaller.LaunchConfirmed(app, plan, new AppRegistrationStore(), info => started = info);
                    Assert.Same(plan, started);

                    started = null;
                    using (var key = Registry.CurrentUser.OpenSubKey(Uninstall + keyName, true)) key.SetValue("UninstallString", "\"" + uninstaller + "\" /all");
                    Assert.Throws<InvalidOperationException>(() => SoftwareUninstaller.LaunchConfirmed(app, plan, new AppRegistrationStore(), info => started = info));
                    Assert.Null(started);
                }
                finally { Registry.CurrentUser.DeleteSubKeyTree(Uninstall + keyName, false); }
            }
        }

        [Fact]
        public void ResolveReadsTheRegisteredCommand()
        {
            using (var folder = new TestFolder())
            {
                var program = folder.File("Program Files/Some App/uninst.exe", 1);
                string message;
                var unquoted = SoftwareUninstaller.Resolve(App(program + " /S /lang=zh"), out message);
                Assert.Equal(program, unquoted.FileName); Assert.Equal("/S /lang=zh", unquoted.Arguments);

                Environment.SetEnvironmentVariable("OBLAZA_TEST_DIR", Path.GetDirectoryName(program));
                var expanded = SoftwareUninstaller.Resolve(App("\"%OBLAZA_TEST_DIR%/uninst.exe\" /x", RegistryValueKind.ExpandString), out message);
                Assert.Equal(program, expanded.FileName); Assert.Equal("/x", expanded.Arguments);

                var msi = SoftwareUninstaller.Resolve(App("MsiExec.exe /X{12345678-1234-1234-1234-123456789012}"), out message);
                Assert.Equal(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), msi.FileName); Assert.Equal("/X{12345678-1234-1234-1234-123456789012}", msi.Arguments);

                Assert.Null(SoftwareUninstaller.Resolve(App("\"" + program + ".missing\" /S"), out message)); Assert.Contains("不存在", message);
                Assert.Null(SoftwareUninstaller.Resolve(App("uninst.exe /S"), out message));
                Assert.Null(SoftwareUninstaller.Resolve(App(null), out message)); Assert.False(string.IsNullOrEmpty(message));
            }
        }

        [Fact]
        public void MissingTargetIsTrustedOnlyUnderRealFolders()
        {
            using (var folder = new TestFolder())
            {
                var real = Path.Combine(folder.Root, "real"); Directory.CreateDirectory(real);
                var linked = folder.Link(real, "linked");
                folder.File("real/present.exe", 1);
                Assert.True(PathPolicy.SafeAncestors(real));
                Assert.True(StartupInspector.DefinitelyMissing(Path.Combine(real, "gone.exe")));
                Assert.False(StartupInspector.DefinitelyMissing(Path.Combine(real, "present.exe")));
                Assert.False(PathPolicy.SafeAncestors(linked));
                Assert.False(StartupInspector.DefinitelyMissing(Path.Combine(linked, "gone.exe")));
                Assert.False(PathPolicy.SafeAncestors(Path.Combine(real, "missing")));
                Assert.False(StartupInspector.DefinitelyMissing(Path.Combine(real, "missing", "gone.exe")));
                Assert.False(PathPolicy.SafeAncestors("relative/folder"));
            }
        }

        [Fact]
        public void IconsComeFromTheNamedFile()
        {
            using (var folder = new TestFolder())
            {
                var ico = Path.Combine(folder.Root, "app.ico");
                using (var stream = File.Create(ico)) SystemIcons.Application.Save(stream);
                using (var bitmap = SoftwareIcons.Read(new InstalledApp { IconLocation = "\"" + ico + "\",0" })) Assert.Equal(32, bitmap.Width);
                Assert.Null(SoftwareIcons.Read(new InstalledApp { IconLocation = Path.Combine(folder.Root, "none.ico") }));
                Assert.Null(SoftwareIcons.Read(new InstalledApp()));
            }
        }
    }
}
