/*
 * Produces the text for each section of an in-app system inspector, chosen by a numeric index
 * passed to Load. Load sends indices 0-7 to local report builders and 14 to RescueCenter, and
 * passes 8-13 to MaintenanceTools with the same index. Titles positions must therefore stay
 * aligned with those case numbers. The builders in this class only read from the environment,
 * processes, registry, drives or WMI. Most per-item errors are swallowed, and any exception that
 * escapes a builder becomes a message returned by Load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text;
using Microsoft.Win32;

namespace TorlaVo
{
    public static class InternalTools
    {
        /// <summary>
        /// Section names, ordered like Load's switch: position 0 is the overview and 14 is the last
        /// case. A new title needs a matching case.
        /// </summary>
        public static readonly string[] Titles = {
            "Overview", "Processes", "Startup apps", "Installed apps", "Storage",
            "Drive health", "Security", "Restore points", "Network adapters", "Large files",
            "Duplicate files", "Empty folders", "Windows services", "System errors", "Rescue Center"
        };

        /// <summary>
        /// Returns the report text for a section index. Any index outside 0-14, including negative
        /// ones, returns a prompt. An exception escaping a builder becomes "This information is
        /// unavailable." followed by its message.
        /// </summary>
        public static string Load(int section)
        {
            try
            {
                switch (section)
                {
                    case 0: return Overview();
                    case 1: return Processes();
                    case 2: return Startup();
                    case 3: return Installed();
                    case 4: return Storage();
                    case 5: return DriveHealth();
                    case 6: return Security();
                    case 7: return RestorePoints();
                    case 8: case 9: case 10: case 11: case 12: case 13:
                        return MaintenanceTools.Load(section);
                    case 14: return RescueCenter.Report();
                    default: return "Choose a section.";
                }
            }
            catch (Exception exception) { return "This information is unavailable.\r\n\r\n" + exception.Message; }
        }

        private static string Overview()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("SYSTEM OVERVIEW").AppendLine();
            text.AppendLine("Computer: " + Environment.MachineName);
            text.AppendLine("Windows user: " + Environment.UserName);
            text.AppendLine("Operating system: " + Environment.OSVersion);
            text.AppendLine("64-bit Windows: " + Environment.Is64BitOperatingSystem);
            text.AppendLine("Logical processors: " + Environment.ProcessorCount);
            text.AppendLine("System directory: " + Environment.SystemDirectory);
            // Environment.TickCount is milliseconds since boot, shown here as
            // days.hours:minutes:seconds.
            text.AppendLine("System uptime: " + TimeSpan.FromMilliseconds(Environment.TickCount).ToString(@"d\.hh\:mm\:ss"));
            text.AppendLine().AppendLine("Use the sections on the left to inspect this computer without leaving the application.");
            return text.ToString();
        }

        private static string Processes()
        {
            List<string> rows = new List<string>();
            // Each Process is disposed after use. A process whose name or memory cannot be read is
            // skipped by the empty catch.
            foreach (Process process in Process.GetProcesses())
                using (process)
                    try { rows.Add(string.Format(CultureInfo.InvariantCulture, "{0,-34}  {1,8:0.0} MiB   PID {2}", process.ProcessName, process.WorkingSet64 / 1048576.0, process.Id)); }
                    catch { }
            // Each row starts with the padded name, so sorting the row text orders processes by
            // name, ignoring case.
            rows.Sort(StringComparer.OrdinalIgnoreCase);
            StringBuilder text = new StringBuilder("RUNNING PROCESSES\r\n\r\nName                                  Memory       Process ID\r\n");
            foreach (string row in rows) text.AppendLine(row);
            text.AppendLine().AppendLine("The list is informational. GarteMex Gaming does not end processes automatically.");
            return text.ToString();
        }

        private static string Startup()
        {
            // count totals the entries from three Run keys and two startup folders. A total of
            // zero adds the empty-list message.
            StringBuilder text = new StringBuilder("STARTUP ENTRIES\r\n\r\n"); int count = 0;
            count += ReadRunKey(text, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", "Current user");
            count += ReadRunKey(text, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", "All users (64-bit)");
            count += ReadRunKey(text, Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "All users (32-bit)");
            count += ReadStartupFolder(text, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Current user startup folder");
            count += ReadStartupFolder(text, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "All users startup folder");
            if (count == 0) text.AppendLine("No entries were reported in the standard startup locations.");
            text.AppendLine().AppendLine("Review publishers and paths before changing startup behavior. This view does not disable entries.");
            return text.ToString();
        }

        /// <summary>
        /// Lists each value name and its data under an upper-cased label and returns how many were
        /// listed. A missing key writes nothing and returns 0. On an error, the unavailable line is
        /// appended and the count reached so far is still returned.
        /// </summary>
        private static int ReadRunKey(StringBuilder text, RegistryKey root, string path, string label)
        {
            int count = 0;
            try
            {
                // OpenSubKey with only a name opens the key read-only.
                using (RegistryKey key = root.OpenSubKey(path))
                {
                    if (key == null) return 0;
                    text.AppendLine(label.ToUpperInvariant());
                    foreach (string name in key.GetValueNames()) { text.AppendLine("  " + name); text.AppendLine("    " + Convert.ToString(key.GetValue(name))); count++; }
                    text.AppendLine();
                }
            }
            catch { text.AppendLine(label + ": unavailable.\r\n"); }
            return count;
        }

        /// <summary>
        /// Returns the number of files listed. A missing or empty folder writes no header. An error
        /// returns 0, even if some lines were already written.
        /// </summary>
        private static int ReadStartupFolder(StringBuilder text, string path, string label)
        {
            try
            {
                if (!Directory.Exists(path)) return 0;
                string[] files = Directory.GetFiles(path);
                if (files.Length == 0) return 0;
                text.AppendLine(label.ToUpperInvariant());
                foreach (string file in files) text.AppendLine("  " + Path.GetFileName(file));
                text.AppendLine();
                return files.Length;
            }
            catch { return 0; }
        }

        private static string Installed()
        {
            // The case-insensitive sorted set drops names found under more than one uninstall key
            // and returns the names in alphabetical order.
            SortedSet<string> apps = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            ReadInstalled(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall", apps);
            ReadInstalled(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Uninstall", apps);
            ReadInstalled(Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", apps);
            StringBuilder text = new StringBuilder("INSTALLED APPLICATIONS\r\n\r\n");
            foreach (string app in apps) text.AppendLine("  " + app);
            if (apps.Count == 0) text.AppendLine("No applications were reported in the standard uninstall registry locations.");
            text.AppendLine().AppendLine("This list is informational. Uninstalling software requires its own vendor or Windows uninstall flow.");
            return text.ToString();
        }

        /// <summary>
        /// Adds each uninstall subkey's DisplayName to the set. Entries with no name, or with
        /// SystemComponent equal to "1", are left out. An error silently stops reading this root,
        /// and names already added are kept.
        /// </summary>
        private static void ReadInstalled(RegistryKey root, string path, SortedSet<string> names)
        {
            try
            {
                using (RegistryKey uninstall = root.OpenSubKey(path))
                {
                    if (uninstall == null) return;
                    foreach (string child in uninstall.GetSubKeyNames())
                        using (RegistryKey item = uninstall.OpenSubKey(child))
                        {
                            // OpenSubKey returns null for a subkey that does not exist, so both
                            // reads check for null first.
                            string name = item == null ? null : Convert.ToString(item.GetValue("DisplayName"));
                            string component = item == null ? null : Convert.ToString(item.GetValue("SystemComponent"));
                            if (!string.IsNullOrWhiteSpace(name) && component != "1") names.Add(name.Trim());
                        }
                }
            }
            catch { }
        }

        private static string Storage()
        {
            StringBuilder text = new StringBuilder("STORAGE VOLUMES\r\n\r\n");
            // Drives that are not ready are skipped. A drive whose properties throw is dropped
            // silently.
            foreach (DriveInfo drive in DriveInfo.GetDrives())
                try
                {
                    if (!drive.IsReady) continue;
                    text.AppendLine(drive.Name + "  " + drive.DriveFormat);
                    text.AppendLine("  Capacity: " + GiB(drive.TotalSize) + " GiB");
                    // Free uses AvailableFreeSpace, the space the current user can use, divided by
                    // TotalSize. Example: 120 GiB free of 480 GiB shows 25.0%.
                    text.AppendLine("  Free: " + GiB(drive.AvailableFreeSpace) + " GiB (" + (drive.AvailableFreeSpace * 100.0 / drive.TotalSize).ToString("0.0", CultureInfo.InvariantCulture) + "%)");
                    text.AppendLine();
                }
                catch { }
            text.AppendLine("No files are deleted from this view. Keep sufficient free space for Windows updates, caches, and applications.");
            return text.ToString();
        }

        private static string DriveHealth()
        {
            StringBuilder text = new StringBuilder("PHYSICAL DRIVE STATUS\r\n\r\n");
            // Status is WMI's short health summary string for each disk.
            Query("root\\CIMV2", "SELECT Model,InterfaceType,MediaType,Size,Status FROM Win32_DiskDrive", new string[] { "Model", "InterfaceType", "MediaType", "Size", "Status" }, text);
            text.AppendLine("Status is the summary reported by Windows and firmware. It is not a full diagnostic or a guarantee against failure.");
            return text.ToString();
        }

        private static string Security()
        {
            StringBuilder text = new StringBuilder("WINDOWS SECURITY STATUS\r\n\r\n");
            text.AppendLine("REGISTERED ANTIVIRUS PRODUCTS");
            // root\SecurityCenter2 is the Security Center namespace. productState is printed as a
            // raw number.
            Query("root\\SecurityCenter2", "SELECT displayName,productState,pathToSignedProductExe FROM AntiVirusProduct", new string[] { "displayName", "productState", "pathToSignedProductExe" }, text);
            text.AppendLine("FIREWALL SERVICE");
            // Queries only the service named mpssvc and reports its run state and start mode.
            Query("root\\CIMV2", "SELECT Name,State,StartMode FROM Win32_Service WHERE Name='mpssvc'", new string[] { "Name", "State", "StartMode" }, text);
            text.AppendLine("Security product state is reported by Windows Security Center. Use the product itself for detailed status and actions.");
            return text.ToString();
        }

        private static string RestorePoints()
        {
            StringBuilder text = new StringBuilder("SYSTEM RESTORE POINTS\r\n\r\n");
            // Restore points are read from the root\default namespace. CreationTime prints in raw
            // WMI form, because Query converts only Size.
            Query("root\\default", "SELECT SequenceNumber,Description,CreationTime,RestorePointType FROM SystemRestore", new string[] { "SequenceNumber", "Description", "CreationTime", "RestorePointType" }, text);
            text.AppendLine("This view is informational. GarteMex Gaming does not create or apply restore points automatically.");
            return text.ToString();
        }

        /// <summary>
        /// For each result, appends every requested property as "name: value", using the raw
        /// property names as labels. An exception appends its message. When no item was written,
        /// the no-items line follows as well, so a failure before the first result shows both
        /// lines.
        /// </summary>
        private static void Query(string scope, string query, string[] properties, StringBuilder text)
        {
            int count = 0;
            try
            {
                using (ManagementObjectSearcher search = new ManagementObjectSearcher(scope, query))
                using (ManagementObjectCollection results = search.Get())
                    foreach (ManagementObject result in results)
                        using (result)
                        {
                            count++;
                            foreach (string name in properties)
                            {
                                object value = result[name];
                                string printable = value == null ? "Unavailable" : Convert.ToString(value, CultureInfo.InvariantCulture);
                                ulong bytes;
                                // Size is clamped to long.MaxValue because GiB takes a signed
                                // long. Example: 1000204886016 bytes prints as "931.51 GiB".
                                if (name == "Size" && ulong.TryParse(printable, out bytes)) printable = GiB((long)Math.Min(bytes, long.MaxValue)) + " GiB";
                                text.AppendLine("  " + name + ": " + printable);
                            }
                            text.AppendLine();
                        }
            }
            catch (Exception exception) { text.AppendLine("  Unavailable: " + exception.Message).AppendLine(); }
            if (count == 0) text.AppendLine("  No items were reported.\r\n");
        }

        /// <summary>
        /// Divides bytes by 2^30 and formats with up to two decimals using invariant digits, so
        /// 1610612736 gives "1.5".
        /// </summary>
        private static string GiB(long bytes) { return (bytes / 1073741824.0).ToString("0.##", CultureInfo.InvariantCulture); }
    }
}
