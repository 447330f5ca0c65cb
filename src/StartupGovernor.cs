/*
 * Finds current-user Run entries whose command names a plain .exe on C: that is confirmed to be
 * absent, and removes only those entries. Scan reads entries through an IStartupStore, derives
 * each target and marks which entries may be removed using a caller-supplied missing check. Remove
 * re-validates every selected entry, writes one .reg backup of the approved ones through the
 * supplied writer, then re-checks each entry and deletes it only if its registry value is
 * unchanged. Entries older than thirty minutes since scanning are refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Microsoft.Win32;

namespace OblaZa
{
    /// <summary>
    /// ScannedUtc is set at construction and reset by Scan. Remove uses it to refuse stale
    /// selections.
    /// </summary>
    public sealed class StartupEntry
    {
        public string Name;
        public string Command;
        public string Target;
        public string Status;
        public RegistryValueKind Kind;
        public bool CanRemove;
        public DateTime ScannedUtc = DateTime.UtcNow;
    }

    public sealed class CurrentUserStartupStore : IStartupStore
    {
        public const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public IEnumerable<StartupEntry> Read()
        {
            var entries = new List<StartupEntry>();
            // The native registry view is used on either OS bitness.
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            using (var key = hive.OpenSubKey(KeyPath, false))
            {
                if (key == null) return entries;
                foreach (var name in key.GetValueNames())
                {
                    var kind = key.GetValueKind(name);
                    // Non-string values such as DWORD or binary get a null Command but keep their
                    // kind. ExplicitTarget later rejects them.
                    var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    entries.Add(new StartupEntry { Name = name, Command = value, Kind = kind });
                }
            }
            return entries;
        }

        /// <summary>
        /// True only if the value still exists under the same name (case-insensitive), with the
        /// same kind and the ordinally identical unexpanded text. A null key gives false.
        /// </summary>
        static bool Same(RegistryKey key, StartupEntry entry)
        {
            if (key == null || !key.GetValueNames().Contains(entry.Name, StringComparer.OrdinalIgnoreCase)) return false;
            return key.GetValueKind(entry.Name) == entry.Kind && string.Equals(key.GetValue(entry.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string, entry.Command, StringComparison.Ordinal);
        }

        public bool Matches(StartupEntry entry)
        {
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            using (var key = hive.OpenSubKey(KeyPath, false)) return Same(key, entry);
        }

        /// <summary>
        /// The key is opened writable, and the value is deleted only when Same still holds. The
        /// false flag means an already-missing value does not throw.
        /// </summary>
        public bool RemoveIfMatches(StartupEntry entry)
        {
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            using (var key = hive.OpenSubKey(KeyPath, true))
            {
                if (!Same(key, entry)) return false;
                key.DeleteValue(entry.Name, false);
                return true;
            }
        }
    }

    public static class StartupInspector
    {
        /// <summary>
        /// ExplicitTarget returns null when the executable is one of these hosts, so entries
        /// launched through them are never judged by whether the host exists.
        /// </summary>
        static readonly string[] Hosts = { "cmd.exe", "powershell.exe", "pwsh.exe", "rundll32.exe", "regsvr32.exe", "wscript.exe", "cscript.exe", "mshta.exe", "explorer.exe", "msiexec.exe" };

        /// <summary>
        /// Returns the executable path or null. For example, "\"C:\App\a.exe\" /min" and
        /// "C:\App\a.exe -x" both give C:\App\a.exe. Unquoted "C:\Program Files\a.exe" stops at the
        /// space, gives "C:\Program" and fails the .exe test.
        /// </summary>
        public static string ExplicitTarget(string command, RegistryValueKind kind)
        {
            if ((kind != RegistryValueKind.String && kind != RegistryValueKind.ExpandString) || string.IsNullOrWhiteSpace(command)) return null;
            var text = kind == RegistryValueKind.ExpandString ? Environment.ExpandEnvironmentVariables(command) : command;
            text = text.Trim();
            // A % left after expansion means an unresolved variable, so the command is rejected.
            if (text.IndexOfAny(new[] { '\r', '\n', '\0', '%' }) >= 0) return null;
            string path;
            if (text.StartsWith("\"", StringComparison.Ordinal))
            {
                var end = text.IndexOf('"', 1);
                // end <= 1 covers a missing closing quote (-1) and empty quotes. A closing quote
                // must end the text or be followed by whitespace, so "\"C:\a.exe\"x" is rejected.
                if (end <= 1 || (end + 1 < text.Length && !char.IsWhiteSpace(text[end + 1]))) return null;
                path = text.Substring(1, end - 1);
            }
            else
            {
                var index = 0;
                while (index < text.Length && !char.IsWhiteSpace(text[index])) index++;
                path = text.Substring(0, index);
            }
            // The path must start with C:\ and end in .exe, contain none of these characters, and
            // have no colon after the drive letter.
            if (!path.StartsWith(@"C:\", StringComparison.OrdinalIgnoreCase) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || path.IndexOfAny(new[] { '"', '*', '?', '<', '>', '|', '/', ';' }) >= 0 || path.Substring(2).Contains(":")) return null;
            try
            {
                var full = Path.GetFullPath(path);
                // Normalisation must not change the path, so "C:\a\..\b.exe" becomes C:\b.exe,
                // differs from the input and is rejected.
                if (!string.Equals(full, path, StringComparison.OrdinalIgnoreCase) || Hosts.Contains(Path.GetFileName(full), StringComparer.OrdinalIgnoreCase)) return null;
                return full;
            }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (PathTooLongException) { return null; }
        }

        /// <summary>
        /// True only when every ancestor folder exists, is not a link or junction, and reading the
        /// file's attributes reports FileNotFoundException. Every other outcome means not proven
        /// missing.
        /// </summary>
        public static bool DefinitelyMissing(string target)
        {
            if (string.IsNullOrEmpty(target) || !PathPolicy.SafeAncestors(Path.GetDirectoryName(target))) return false;
            try { File.GetAttributes(target); return false; }
            catch (FileNotFoundException) { return true; }
            catch (DirectoryNotFoundException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
            catch (SecurityException) { return false; }
        }

        public static List<StartupEntry> Scan(IStartupStore store, Func<string, bool> missing)
        {
            var entries = store.Read().ToList();
            foreach (var entry in entries)
            {
                entry.ScannedUtc = DateTime.UtcNow;
                entry.Target = ExplicitTarget(entry.Command, entry.Kind);
                // The missing check runs only for a non-null target. Empty names (the key's
                // default value) and names with line breaks are never removable.
                entry.CanRemove = entry.Target != null && missing(entry.Target) && !string.IsNullOrEmpty(entry.Name) && entry.Name.IndexOfAny(new[] { '\r', '\n' }) < 0;
                entry.Status = entry.CanRemove ? "目标不存在 · 可选" : entry.Target == null ? "命令无法可靠判断 · 保留" : "未确认失效 · 保留";
            }
            // Removable entries sort first, and each group is sorted by name.
            return entries.OrderByDescending(e => e.CanRemove).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Backslashes and quotes are escaped for quoted strings in .reg text.
        /// </summary>
        static string Escape(string text) { return text.Replace("\\", "\\\\").Replace("\"", "\\\""); }
        /// <summary>
        /// Produces .reg text for the Run key. A String value is written as a quoted string. An
        /// ExpandString is written as hex(2) UTF-16LE bytes with a terminating NUL, so "a" becomes
        /// hex(2):61,00,00,00. Any other kind throws.
        /// </summary>
        public static string BackupText(IEnumerable<StartupEntry> entries)
        {
            var text = new StringBuilder("Windows Registry Editor Version 5.00\r\n\r\n[HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run]\r\n");
            foreach (var entry in entries)
            {
                text.Append('"').Append(Escape(entry.Name)).Append("\"=");
                if (entry.Kind == RegistryValueKind.String) text.Append('"').Append(Escape(entry.Command)).Append("\"\r\n");
                else if (entry.Kind == RegistryValueKind.ExpandString)
                {
                    var bytes = Encoding.Unicode.GetBytes(entry.Command + "\0");
                    text.Append("hex(2):");
                    // A line continuation is inserted before bytes 24, 48 and so on, so each line
                    // holds 24 bytes and continuation lines are indented two spaces.
                    for (var i = 0; i < bytes.Length; i++) { if (i > 0) text.Append(','); if (i > 0 && i % 24 == 0) text.Append("\\\r\n  "); text.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture)); }
                    text.Append("\r\n");
                }
                else throw new InvalidOperationException("不支持备份该注册表值类型。");
            }
            return text.ToString();
        }

        public static void WriteBackup(string path, string text)
        {
            // CreateNew throws if the file exists, so an existing backup is never overwritten.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var preamble = Encoding.Unicode.GetPreamble();
                var bytes = Encoding.Unicode.GetBytes(text);
                stream.Write(preamble, 0, preamble.Length);
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the data to disk before any deletion that follows.
                stream.Flush(true);
            }
        }

        /// <summary>
        /// Runs in two passes. Every selected entry ends as either Removed or Skipped unless an
        /// unhandled exception escapes.
        /// </summary>
        public static StartupRemovalResult Remove(List<StartupEntry> selected, IStartupStore store, Func<string, bool> missing, string backupPath, Action<string, string> backupWriter)
        {
            var result = new StartupRemovalResult();
            if (selected.Count == 0) return result;
            var approved = new List<StartupEntry>();
            foreach (var entry in selected)
            {
                var target = ExplicitTarget(entry.Command, entry.Kind);
                // The target is recomputed from the command rather than taken from entry.Target.
                // The entry must also be within thirty minutes of its scan, still match the store
                // and still be missing.
                if (!entry.CanRemove || target == null || string.IsNullOrEmpty(entry.Name) || entry.Name.IndexOfAny(new[] { '\r', '\n' }) >= 0 || DateTime.UtcNow - entry.ScannedUtc > TimeSpan.FromMinutes(30) || !store.Matches(entry) || !missing(target)) { result.Skipped++; continue; }
                approved.Add(entry);
            }
            // With nothing approved, no backup is written and BackupPath stays null.
            if (approved.Count == 0) return result;
            // The backup is written before any deletion. If the writer throws, nothing has been
            // removed and the exception propagates.
            backupWriter(backupPath, BackupText(approved));
            result.BackupPath = backupPath;
            foreach (var entry in approved)
            {
                try
                {
                    var target = ExplicitTarget(entry.Command, entry.Kind);
                    // The entry is re-checked immediately before deleting. RemoveIfMatches returns
                    // false if the value changed after the first pass.
                    if (!missing(target) || !store.RemoveIfMatches(entry)) { result.Skipped++; continue; }
                    result.Removed++;
                }
                catch (Exception error)
                {
                    // A handled failure skips this entry, records its name and message, and moves
                    // on. Other exceptions propagate, leaving earlier deletions in place.
                    if (!(error is IOException) && !(error is UnauthorizedAccessException) && !(error is SecurityException)) throw;
                    result.Skipped++;
                    result.Notes.Add(entry.Name + "：" + error.Message);
                }
            }
            return result;
        }
    }

    public sealed class StartupRemovalResult
    {
        public int Removed;
        public int Skipped;
        public string BackupPath;
        public List<string> Notes = new List<string>();
    }

    public static class PathPolicy
    {
        /// <summary>
        /// True only for a rooted folder that exists, as does each folder above it, with none of
        /// them a link or junction. Any doubt or read error gives false.
        /// </summary>
        public static bool SafeAncestors(string directory)
        {
            try
            {
                if (string.IsNullOrEmpty(directory) || !Path.IsPathRooted(directory)) return false;
                // The walk climbs through Parent to the root, so C:\A\B checks C:\A\B, then C:\A,
                // then C:\.
                for (var folder = new DirectoryInfo(directory); folder != null; folder = folder.Parent)
                    if (!folder.Exists || (folder.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                return true;
            }
            catch (Exception error)
            {
                if (!(error is IOException) && !(error is UnauthorizedAccessException) && !(error is SecurityException) && !(error is ArgumentException) && !(error is NotSupportedException)) throw;
                return false;
            }
        }
    }
}
