using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace TorlaVo
{
    /// <summary>
    /// Read-only reports for InternalTools sections 8 to 13, numbered as in InternalTools.Titles.
    /// Nothing here changes or deletes anything; InternalTools turns an exception into a message.
    /// </summary>
    public static class MaintenanceTools
    {
        public static string Load(int section)
        {
            switch (section)
            {
                // Only sections 8–13 are answered here; any other number gets the default text.
                case 8: return NetworkAdapters();
                case 9: return LargeFiles();
                case 10: return DuplicateFiles();
                case 11: return EmptyFolders();
                case 12: return Services();
                case 13: return SystemErrors();
                default: return "Choose a section.";
            }
        }

        private static string NetworkAdapters()
        {
            StringBuilder text = new StringBuilder("NETWORK ADAPTERS\r\n\r\n");
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                try
                {
                    text.AppendLine(adapter.Name + "  " + adapter.Description);
                    text.AppendLine("  Type: " + adapter.NetworkInterfaceType + " · Status: " + adapter.OperationalStatus);
                    // Speed is in bit/s and the integer division drops the remainder:
                    // 1,000,000,000 shows as 1000.
                    text.AppendLine("  Speed: " + (adapter.Speed / 1000000).ToString(CultureInfo.InvariantCulture) + " Mbit/s");
                    text.AppendLine("  Physical address: " + adapter.GetPhysicalAddress());
                    foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses) text.AppendLine("  Address: " + address.Address);
                    text.AppendLine();
                }
                catch { }
            text.AppendLine("This view is informational. Change adapters in Windows network settings.");
            return text.ToString();
        }

        private static string LargeFiles()
        {
            StringBuilder text = new StringBuilder("LARGEST FILES IN YOUR USER FOLDERS\r\n\r\n");
            // The 25 largest files are listed. For example, 5,242,880 bytes shows as "5.0 MiB".
            foreach (FileInfo file in Folders().SelectMany(Files).OrderByDescending(f => f.Length).Take(25))
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0,10:0.0} MiB  {1}", file.Length / 1048576.0, file.FullName));
            text.AppendLine().AppendLine("No files are deleted from this view. Review large files in File Explorer before removing anything.");
            return text.ToString();
        }

        private static string DuplicateFiles()
        {
            StringBuilder text = new StringBuilder("DUPLICATE FILES IN YOUR USER FOLDERS\r\n\r\n"); int groups = 0;
            // Only files of at least 1 MiB are compared, and only those sharing a size are hashed.
            foreach (IGrouping<long, FileInfo> sameSize in Folders().SelectMany(Files).Where(f => f.Length >= 1048576).GroupBy(f => f.Length).Where(g => g.Count() > 1))
                foreach (IGrouping<string, FileInfo> copies in sameSize.GroupBy(Hash).Where(g => g.Key != null && g.Count() > 1))
                {
                    groups++;
                    text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0:0.0} MiB × {1}", sameSize.Key / 1048576.0, copies.Count()));
                    foreach (FileInfo file in copies) text.AppendLine("  " + file.FullName);
                    text.AppendLine();
                }
            if (groups == 0) text.AppendLine("No duplicate files of 1 MiB or more were found.\r\n");
            text.AppendLine("Files count as duplicates when their size and SHA-256 hash match. This view does not delete files.");
            return text.ToString();
        }

        private static string EmptyFolders()
        {
            StringBuilder text = new StringBuilder("EMPTY FOLDERS IN YOUR USER FOLDERS\r\n\r\n"); int count = 0;
            foreach (DirectoryInfo folder in Folders())
                try { if (!folder.EnumerateFileSystemInfos().Any()) { text.AppendLine("  " + folder.FullName); count++; } }
                catch { }
            if (count == 0) text.AppendLine("No empty folders were found.");
            text.AppendLine().AppendLine("Empty folders use no space. Some applications expect their folders to exist, so this view does not remove them.");
            return text.ToString();
        }

        private static string Services()
        {
            List<string> rows = new List<string>();
            using (ManagementObjectSearcher search = new ManagementObjectSearcher("root\\CIMV2", "SELECT Name,DisplayName,State,StartMode FROM Win32_Service"))
            using (ManagementObjectCollection results = search.Get())
                foreach (ManagementObject service in results)
                    using (service) rows.Add(string.Format("{0,-50}  {1,-10}  {2}", service["DisplayName"] ?? service["Name"], service["State"], service["StartMode"]));
            // The display name starts each row, so sorting the rows sorts by name.
            rows.Sort(StringComparer.OrdinalIgnoreCase);
            StringBuilder text = new StringBuilder("WINDOWS SERVICES\r\n\r\nName                                                State       Start mode\r\n");
            foreach (string row in rows) text.AppendLine(row);
            if (rows.Count == 0) text.AppendLine("No services were reported.");
            text.AppendLine().AppendLine("The list is informational. Change services only in the Windows Services console.");
            return text.ToString();
        }

        private static string SystemErrors()
        {
            StringBuilder text = new StringBuilder("SYSTEM ERRORS OF THE LAST 7 DAYS\r\n\r\n"); int count = 0;
            DateTime since = DateTime.Now.AddDays(-7);
            using (EventLog log = new EventLog("System"))
                // Entries are oldest first, so the newest are read from the end until the window or 50 rows end.
                for (int i = log.Entries.Count - 1; i >= 0 && count < 50; i--)
                {
                    EventLogEntry entry = log.Entries[i];
                    // Every entry from here back is older, so the loop ends instead of skipping.
                    if (entry.TimeGenerated < since) break;
                    if (entry.EntryType != EventLogEntryType.Error) continue;
                    text.AppendLine(entry.TimeGenerated.ToString("g") + "  " + entry.Source + "  (event " + entry.InstanceId + ")");
                    // Only the first line of each message is shown.
                    text.AppendLine("  " + entry.Message.Split('\n')[0].Trim());
                    count++;
                }
            if (count == 0) text.AppendLine("No errors were reported in the Windows System log.");
            text.AppendLine().AppendLine("Use Event Viewer for the full details. Occasional errors are normal; repeated ones are worth a closer look.");
            return text.ToString();
        }

        private static IEnumerable<DirectoryInfo> Folders()
        {
            Stack<DirectoryInfo> pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
            while (pending.Count > 0)
            {
                DirectoryInfo folder = pending.Pop();
                // The folder is yielded before its children are listed, so it is reported even
                // when that listing fails. The profile root comes first.
                yield return folder;
                DirectoryInfo[] children;
                try { children = folder.GetDirectories(); } catch { continue; }
                // Hidden, system and linked folders (AppData, junctions) are skipped, so the walk
                // stays in the person's own files and never loops.
                foreach (DirectoryInfo child in children)
                    if ((child.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0) pending.Push(child);
            }
        }

        /// <summary>
        /// An unreadable folder gives no files instead of ending the walk.
        /// </summary>
        private static FileInfo[] Files(DirectoryInfo folder) { try { return folder.GetFiles(); } catch { return new FileInfo[0]; } }

        private static string Hash(FileInfo file)
        {
            // The 32-byte digest becomes a 44-character Base64 key. An unreadable file gives null.
            try { using (SHA256 sha = SHA256.Create()) using (FileStream stream = file.OpenRead()) return Convert.ToBase64String(sha.ComputeHash(stream)); }
            catch { return null; }
        }
    }
}
