using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace TorlaVo
{
    public class ScanFinding
    {
        public string Name, Summary, Details;
        // The files Clean hands to the Rescue Center; report-only areas keep this empty.
        public string[] Candidates = new string[0];
        public long CandidateBytes;
    }

    public class CleanupResult
    {
        public int Moved, Failed;
        public long Bytes;
    }

    public static class PcScanner
    {
        public static ScanFinding[] RunScan(bool[] include) { return Scan(include); }

        /// <summary>
        /// Slots follow the dashboard areas Cleanup, Performance, Gaming, Privacy, Tweaks; a slot
        /// stays null unless its area is included.
        /// </summary>
        public static ScanFinding[] Scan(bool[] include)
        {
            ScanFinding[] result = new ScanFinding[5];
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (include[0])
            {
                List<string> roots = new List<string> { Path.GetTempPath(), Path.Combine(local, "CrashDumps") };
                // Only the disk caches of each browser profile; cookies, history and passwords live elsewhere.
                foreach (string browser in new[] { Path.Combine(local, "Google", "Chrome", "User Data"), Path.Combine(local, "Microsoft", "Edge", "User Data") })
                    try { foreach (string profile in Directory.GetDirectories(browser)) foreach (string cache in new[] { "Cache", "Code Cache", "GPUCache" }) roots.Add(Path.Combine(profile, cache)); } catch { }
                result[0] = Files("Cleanup", "Temporary folders and application caches; files in use are skipped.", roots);
            }
            if (include[1])
            {
                string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
                int startup = Read(Registry.CurrentUser, run, k => k.ValueCount) + Read(Registry.LocalMachine, run, k => k.ValueCount) + Read(Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", k => k.ValueCount);
                foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup })
                    try { startup += Directory.GetFiles(Environment.GetFolderPath(folder)).Length; } catch { }
                Process[] running = Process.GetProcesses();
                string heavy = "";
                try { heavy = "Largest: " + string.Join(", ", running.OrderByDescending(p => p.WorkingSet64).Take(3).Select(p => p.ProcessName)) + "."; } catch { }
                result[1] = new ScanFinding { Name = "Performance", Summary = startup + " startup apps · " + running.Length + " running processes", Details = heavy };
            }
            string plan = include[2] || include[4] ? MainForm.ActivePlanName() : null;
            if (include[2])
            {
                double free = 0;
                try { DriveInfo drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)); free = 100.0 * drive.AvailableFreeSpace / drive.TotalSize; } catch { }
                // The dashboard treats the gaming area as healthy only when the summary starts with "4 /".
                bool[] ready = {
                    Convert.ToInt32(Read(Registry.CurrentUser, @"Software\Microsoft\GameBar", k => k.GetValue("AutoGameModeEnabled")) ?? 0) == 1,
                    Convert.ToInt32(Read(Registry.CurrentUser, @"System\GameConfigStore", k => k.GetValue("GameDVR_Enabled")) ?? 1) == 0,
                    plan != null && plan.IndexOf("performance", StringComparison.OrdinalIgnoreCase) >= 0,
                    free >= 15 };
                string[] missing = new[] { "Game Mode", "background recording off", "a performance power plan", "15% free on the system drive" }.Where((name, i) => !ready[i]).ToArray();
                result[2] = new ScanFinding { Name = "Gaming", Summary = (4 - missing.Length) + " / 4 gaming checks ready", Details = missing.Length == 0 ? "Game Mode, recording, power and storage are ready." : "Not ready: " + string.Join(", ", missing) + "." };
            }
            if (include[3])
                result[3] = Files("Privacy", "Windows recent items and jump lists; cookies, passwords and history are kept.", new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent") });
            if (include[4])
                result[4] = new ScanFinding { Name = "Tweaks", Summary = "Active plan: " + plan, Details = "The scan only reads the power configuration." };
            return result;
        }

        /// <summary>
        /// Moves the Cleanup (temp) and Privacy (traces) candidates into one new Rescue Center
        /// session; files that are missing, protected or in use count as failed.
        /// </summary>
        public static CleanupResult Clean(ScanFinding[] findings, bool temp, bool traces)
        {
            CleanupResult result = new CleanupResult();
            string rescue = RescueCenter.Begin();
            int serial = 0;
            foreach (ScanFinding finding in new[] { temp ? findings[0] : null, traces ? findings[3] : null })
            {
                if (finding == null) continue;
                foreach (string file in finding.Candidates)
                {
                    try { long bytes; if (RescueCenter.Store(rescue, file, serial++, out bytes)) { result.Moved++; result.Bytes += bytes; } else result.Failed++; }
                    catch { result.Failed++; }
                }
            }
            return result;
        }

        // Collects files like WindowsCleanup.Measure: protected folders and files are skipped, at most 20000 files.
        static ScanFinding Files(string name, string details, IEnumerable<string> roots)
        {
            WindowsCleanupCategory found = new WindowsCleanupCategory();
            foreach (string root in roots)
            {
                Stack<string> folders = new Stack<string>();
                if (Directory.Exists(root)) folders.Push(root);
                while (folders.Count > 0 && found.Files.Count < 20000)
                {
                    string current = folders.Pop();
                    if (CleanupProtection.IsProtected(current)) continue;
                    try {
                        foreach (string file in Directory.GetFiles(current)) {
                            if (found.Files.Count >= 20000) break;
                            try { if (CleanupProtection.IsProtected(file)) continue; FileInfo info = new FileInfo(file); found.Files.Add(info.FullName); found.Bytes += info.Length; } catch { }
                        }
                    } catch { }
                    try { foreach (string child in Directory.GetDirectories(current)) folders.Push(child); } catch { }
                }
            }
            return new ScanFinding { Name = name, Summary = found.Files.Count.ToString("N0") + " files · " + found.SizeText + " reclaimable", Details = details, Candidates = found.Files.ToArray(), CandidateBytes = found.Bytes };
        }

        static T Read<T>(RegistryKey root, string path, Func<RegistryKey, T> read)
        {
            try { using (RegistryKey key = root.OpenSubKey(path)) return key == null ? default(T) : read(key); }
            catch { return default(T); }
        }

    }

    public static class CleanupProtection
    {
        static readonly string[] Secrets = { "Cookies", "Cookies-journal", "Login Data", "Web Data", "History", "places.sqlite", "cookies.sqlite", "logins.json", "key4.db", "Bookmarks" };
        // Personal folders. One equal to the profile itself (Documents on some systems) is left
        // out, or every location under the profile would be protected.
        static readonly string[] Kept = new[] { Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos }
            .Select(Environment.GetFolderPath).Where(f => f.Length > 0 && !Same(f, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))).ToArray();

        /// <summary>
        /// True for paths that are never collected or moved: personal files, browser passwords,
        /// cookies and history, the app's own data, links, system files and unreadable entries.
        /// </summary>
        public static bool IsProtected(string path)
        {
            if (string.IsNullOrEmpty(path)) return true;
            try
            {
                string full = Path.GetFullPath(path);
                if ((File.GetAttributes(full) & (FileAttributes.ReparsePoint | FileAttributes.System)) != 0) return true;
                // The app's own data ("GarteMex Gaming", with the Rescue Center) and its working
                // files in the temp folder all start with "GarteMex".
                string name = Path.GetFileName(full);
                if (Secrets.Contains(name, StringComparer.OrdinalIgnoreCase) || name.StartsWith("GarteMex", StringComparison.OrdinalIgnoreCase)) return true;
                return Kept.Any(folder => Same(full, folder) || full.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            }
            catch { return true; }
        }

        static bool Same(string a, string b) { return string.Equals(a.TrimEnd(Path.DirectorySeparatorChar), b.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); }
    }
}
