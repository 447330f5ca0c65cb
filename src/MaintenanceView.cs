/*
 * Builds a list of installed programs from the Uninstall registry keys of the current user and
 * local machine, in both registry views on 64-bit Windows. Each entry is converted into an
 * InstalledApp and duplicates are collapsed. Keys that cannot be read are counted rather than
 * aborting the scan. Separately, it reads a volume's size, free space, format and physical disk
 * model through DriveInfo and WMI. It also builds start info for the system disk-optimisation tool
 * or the programs control panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OblaZa
{
    /// <summary>
    /// Date is null and InstallDate holds a placeholder when the registry date does not parse.
    /// Bytes is null when the size is absent or unusable. UninstallKind is only meaningful when
    /// UninstallCommand is set.
    /// </summary>
    public sealed class InstalledApp
    {
        public string Name;
        public string Version;
        public string Publisher;
        public DateTime? Date;
        public string InstallDate;
        public long? Bytes;
        public string Source;
        public string IconLocation;
        public string UninstallCommand;
        public string RegistryPath;
        public RegistryValueKind UninstallKind;
        public RegistryHive Hive;
        public RegistryView View;
    }

    public sealed class AppInventory
    {
        public List<InstalledApp> Items = new List<InstalledApp>();
        /// <summary>
        /// Counts hive/view roots and individual subkeys skipped for IO, access or security errors.
        /// </summary>
        public int ReadErrors;
    }

    public static class SoftwareInventory
    {
        public static AppInventory Read()
        {
            var inventory = new AppInventory();
            // On a 64-bit OS each hive is read in both views, giving four hive/view passes.
            // Otherwise there are two passes.
            var views = Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Registry32 };
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                foreach (var view in views)
                {
                    try
                    {
                        using (var root = RegistryKey.OpenBaseKey(hive, view))
                        using (var uninstall = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", false))
                        {
                            // Leaving through continue still disposes both keys before the next
                            // view.
                            if (uninstall == null) continue;
                            foreach (var child in uninstall.GetSubKeyNames())
                                try
                                {
                                    using (var key = uninstall.OpenSubKey(child, false))
                                    {
                                        // Convert.ToString lets a DWORD 1 and a string "1" both
                                        // mark a system component, which is skipped.
                                        if (key == null || Convert.ToString(key.GetValue("SystemComponent"), CultureInfo.InvariantCulture) == "1") continue;
                                        var name = key.GetValue("DisplayName") as string;
                                        // Entries without a display name, and entries that name a
                                        // parent key, are left out.
                                        if (string.IsNullOrWhiteSpace(name) || !string.IsNullOrEmpty(key.GetValue("ParentKeyName") as string)) continue;
                                        var item = FromValues(name, key.GetValue("DisplayVersion") as string, key.GetValue("Publisher") as string, key.GetValue("InstallDate") as string, key.GetValue("EstimatedSize"), (hive == RegistryHive.CurrentUser ? "当前用户" : "所有用户") + (view == RegistryView.Registry64 ? " · 64 位" : " · 32 位"));
                                        item.IconLocation = key.GetValue("DisplayIcon") as string;
                                        // The command is kept unexpanded, and its value kind is
                                        // recorded so a caller can tell String from ExpandString.
                                        item.UninstallCommand = key.GetValue("UninstallString", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                                        if (item.UninstallCommand != null) item.UninstallKind = key.GetValueKind("UninstallString");
                                        item.Hive = hive;
                                        item.View = view;
                                        item.RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + child;
                                        inventory.Items.Add(item);
                                    }
                                }
                                catch (Exception error)
                                {
                                    // The inner handler lets one unreadable subkey be counted
                                    // without stopping its siblings. Other exception types
                                    // propagate.
                                    if (!(error is IOException) && !(error is UnauthorizedAccessException) && !(error is System.Security.SecurityException)) throw;
                                    inventory.ReadErrors++;
                                }
                        }
                    }
                    catch (Exception error)
                    {
                        // This outer handler counts a whole hive/view that could not be opened or
                        // enumerated as one error.
                        if (!(error is IOException) && !(error is UnauthorizedAccessException) && !(error is System.Security.SecurityException)) throw;
                        inventory.ReadErrors++;
                    }
                }
            // Deduplication runs once over all four passes, so the same program listed in several
            // hives or views collapses to one entry.
            inventory.Items = Deduplicate(inventory.Items);
            return inventory;
        }

        public static InstalledApp FromValues(string name, string version, string publisher, string date, object size, string source)
        {
            DateTime parsed;
            // Only an exact eight-digit yyyyMMdd value parses. Any other shape, or null, leaves
            // Date null.
            var realDate = DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed : (DateTime?)null;
            long? bytes = null;
            // The size is treated as kibibytes. A DWORD arrives as int and is reinterpreted as
            // unsigned, so 2048 gives 2,097,152 bytes and -1 gives 4,294,967,295 × 1024.
            if (size is int) bytes = (uint)(int)size * 1024L;
            else if (size is long && (long)size >= 0 && (long)size <= 9007199254740991L) bytes = (long)size * 1024L;
            // The name must be non-null. Read guarantees this by skipping blank names.
            return new InstalledApp { Name = name.Trim(), Version = version ?? "", Publisher = publisher ?? "", Date = realDate, InstallDate = realDate.HasValue ? realDate.Value.ToString("yyyy-MM-dd") : "未提供", Bytes = bytes, Source = source };
        }

        /// <summary>
        /// Groups by name, version and publisher, ignoring case. The NUL separators keep "ab"+"c"
        /// apart from "a"+"bc". Each group keeps the entry that has an uninstall command, then an
        /// icon, then the largest size, with null sizes ranked as -1. The result is sorted by name.
        /// </summary>
        public static List<InstalledApp> Deduplicate(IEnumerable<InstalledApp> items)
        {
            return items.GroupBy(a => a.Name + "\0" + a.Version + "\0" + a.Publisher, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(a => !string.IsNullOrWhiteSpace(a.UninstallCommand)).ThenByDescending(a => !string.IsNullOrWhiteSpace(a.IconLocation)).ThenByDescending(a => a.Bytes ?? -1).First())
                .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }

    public sealed class DiskSnapshot
    {
        /// <summary>
        /// This placeholder stays when WMI returns no non-blank model.
        /// </summary>
        public string Model = "未读取";
        public long Total;
        public long Free;
        public string Format;
        /// <summary>
        /// Error is set only when a handled exception occurs. Fields filled before the failure keep
        /// their values.
        /// </summary>
        public string Error;
    }

    public static class SystemMaintenance
    {
        public static DiskSnapshot ReadDisk() { return ReadDisk("C:"); }
        public static DiskSnapshot ReadDisk(string volume)
        {
            // The volume is checked before being placed inside the WQL query text.
            if (!DiskOptimizer.ValidVolume(volume)) throw new ArgumentException("请选择本地盘符。");
            var result = new DiskSnapshot();
            try
            {
                var drive = new DriveInfo(volume);
                // AvailableFreeSpace is the space available to the current user, which can be less
                // than the volume's total free space.
                result.Total = drive.TotalSize; result.Free = drive.AvailableFreeSpace; result.Format = drive.DriveFormat;
                var models = new List<string>();
                // The query walks from the logical disk to its partitions, then from each
                // partition to its physical drives. A volume spread over several drives therefore
                // yields several models.
                using (var searcher = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + volume.ToUpperInvariant() + "'} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                using (var partitions = searcher.Get())
                    foreach (ManagementObject partition in partitions)
                        using (partition)
                        using (var disks = partition.GetRelated("Win32_DiskDrive"))
                            foreach (ManagementObject disk in disks)
                                using (disk) { var model = disk["Model"] as string; if (!string.IsNullOrWhiteSpace(model)) models.Add(model.Trim()); }
                // Distinct means two partitions on the same drive report one model, joined with "
                // / " only when drives differ.
                if (models.Count > 0) result.Model = string.Join(" / ", models.Distinct());
            }
            catch (Exception error)
            {
                // IO, access, WMI and security failures return a partial snapshot with Error set.
                // Anything else propagates.
                if (!(error is IOException) && !(error is UnauthorizedAccessException) && !(error is ManagementException) && !(error is System.Security.SecurityException)) throw;
                result.Error = error.Message;
            }
            return result;
        }

        public static ProcessStartInfo ToolInfo(bool diskOptimization)
        {
            var system = Environment.SystemDirectory;
            // True starts dfrgui.exe with no arguments. False starts control.exe with the quoted
            // full path of appwiz.cpl. Both paths are taken from the system directory and started
            // without the shell.
            return new ProcessStartInfo { FileName = Path.Combine(system, diskOptimization ? "dfrgui.exe" : "control.exe"), Arguments = diskOptimization ? "" : "\"" + Path.Combine(system, "appwiz.cpl") + "\"", WorkingDirectory = system, UseShellExecute = false };
        }

        /// <summary>
        /// The started Process object is not kept, and start failures propagate to the caller.
        /// </summary>
        public static void OpenTool(bool diskOptimization) { Process.Start(ToolInfo(diskOptimization)); }
    }
}
