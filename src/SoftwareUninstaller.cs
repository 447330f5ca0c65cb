using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace OblaZa
{
    public static class SoftwareIcons
    {
        /// <summary>
        /// DisplayIcon is "path" or "path,index", maybe quoted. The index is dropped, so a program
        /// shows its associated icon. A missing or unreadable file gives null.
        /// </summary>
        public static Bitmap Read(InstalledApp app)
        {
            if (string.IsNullOrWhiteSpace(app.IconLocation)) return null;
            var path = Environment.ExpandEnvironmentVariables(app.IconLocation).Trim();
            int comma = path.LastIndexOf(','), index;
            if (comma > 0 && int.TryParse(path.Substring(comma + 1).Trim(), out index)) path = path.Substring(0, comma).Trim();
            path = path.Trim('"');
            try
            {
                if (!File.Exists(path)) return null;
                using (var icon = path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) ? new Icon(path, 32, 32) : Icon.ExtractAssociatedIcon(path))
                    return icon == null ? null : icon.ToBitmap();
            }
            catch (Exception error)
            {
                if (!(error is IOException) && !(error is UnauthorizedAccessException) && !(error is ArgumentException) && !(error is ExternalException)) throw;
                return null;
            }
        }
    }

    public static class SoftwareUninstaller
    {
        /// <summary>
        /// "\"C:\A B\u.exe\" /x" runs C:\A B\u.exe with /x. Unquoted, the longest prefix that names
        /// an existing file is the program, so C:\A B\u.exe /x works too. A bare msiexec runs the
        /// system's msiexec.exe.
        /// </summary>
        public static ProcessStartInfo Resolve(InstalledApp app, out string message)
        {
            message = null;
            if (string.IsNullOrWhiteSpace(app.UninstallCommand)) { message = "未登记卸载命令，可使用“系统卸载”。"; return null; }
            var command = (app.UninstallKind == RegistryValueKind.ExpandString ? Environment.ExpandEnvironmentVariables(app.UninstallCommand) : app.UninstallCommand).Trim();
            string program = null, arguments = "";
            int space = command.IndexOf(' ');
            string first = space < 0 ? command : command.Substring(0, space);
            if (first.Equals("msiexec", StringComparison.OrdinalIgnoreCase) || first.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase))
            {
                var system = Environment.SystemDirectory;
                return new ProcessStartInfo { FileName = Path.Combine(system, "msiexec.exe"), Arguments = space < 0 ? "" : command.Substring(space + 1).Trim(), UseShellExecute = true, WorkingDirectory = system };
            }
            if (command.StartsWith("\"", StringComparison.Ordinal))
            {
                int end = command.IndexOf('"', 1);
                if (end > 1) { program = command.Substring(1, end - 1); arguments = command.Substring(end + 1).Trim(); }
            }
            else
                for (int i = command.Length; i > 0; i = command.LastIndexOf(' ', i - 1))
                    if (File.Exists(command.Substring(0, i))) { program = command.Substring(0, i); arguments = command.Substring(i).Trim(); break; }
            if (program == null || !Path.IsPathRooted(program) || !File.Exists(program)) { message = "卸载程序不存在：" + command; return null; }
            return new ProcessStartInfo { FileName = program, Arguments = arguments, UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(program) };
        }

        /// <summary>
        /// The registration and the resolved uninstaller are checked again just before starting,
        /// so what runs is what the user confirmed.
        /// </summary>
        public static void LaunchConfirmed(InstalledApp app, ProcessStartInfo plan, IAppRegistrationStore store, Action<ProcessStartInfo> start)
        {
            string message;
            var now = store.Matches(app) ? Resolve(app, out message) : null;
            if (now == null || now.FileName != plan.FileName || now.Arguments != plan.Arguments) throw new InvalidOperationException("软件登记或卸载程序已变化，请重新读取软件后再试。");
            start(plan);
        }
    }

    public sealed class AppRegistrationStore : IAppRegistrationStore
    {
        /// <summary>
        /// The key must still exist with the same name and the same unexpanded uninstall command
        /// and kind. A read error counts as no match.
        /// </summary>
        public bool Matches(InstalledApp app)
        {
            try
            {
                using (var hive = RegistryKey.OpenBaseKey(app.Hive, app.View))
                using (var key = hive.OpenSubKey(app.RegistryPath, false))
                {
                    if (key == null) return false;
                    var name = key.GetValue("DisplayName") as string;
                    var command = key.GetValue("UninstallString", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    return name != null && name.Trim() == app.Name && command != null && string.Equals(command, app.UninstallCommand, StringComparison.Ordinal) && key.GetValueKind("UninstallString") == app.UninstallKind;
                }
            }
            catch (Exception error)
            {
                if (!(error is IOException) && !(error is UnauthorizedAccessException) && !(error is SecurityException)) throw;
                return false;
            }
        }
    }
}
