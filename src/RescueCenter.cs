using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TorlaVo
{
    /// <summary>
    /// Cleaned files are moved, not deleted: each cleanup is a session folder holding the files
    /// under their serial and items.txt with "serial TAB bytes TAB original path" per file.
    /// </summary>
    public static class RescueCenter
    {
        static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteMex Gaming", "Rescue Center");

        public static string Begin()
        {
            // Every cleanup restarts its serials at 0, so each needs a folder of its own.
            string session;
            do session = Path.Combine(Root, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)); while (Directory.Exists(session));
            Directory.CreateDirectory(session);
            return session;
        }

        public static bool Store(string session, string file, int serial, out long bytes)
        {
            bytes = 0;
            if (!File.Exists(file) || CleanupProtection.IsProtected(file)) return false;
            string name = serial.ToString("D6");
            long length = new FileInfo(file).Length;
            // A file in use cannot be moved and is skipped.
            try { File.Move(file, Path.Combine(session, name)); } catch { return false; }
            File.AppendAllText(Path.Combine(session, "items.txt"), name + "\t" + length + "\t" + Path.GetFullPath(file) + Environment.NewLine);
            bytes = length;
            return true;
        }

        // Sessions that still hold items, newest first.
        static IEnumerable<string> Sessions()
        {
            if (!Directory.Exists(Root)) return new string[0];
            return Directory.GetDirectories(Root).Where(s => File.Exists(Path.Combine(s, "items.txt"))).OrderByDescending(s => Path.GetFileName(s), StringComparer.Ordinal);
        }

        public static string Report()
        {
            StringBuilder text = new StringBuilder();
            foreach (string session in Sessions())
            {
                string[] items = File.ReadAllLines(Path.Combine(session, "items.txt"));
                long bytes = items.Sum(line => long.Parse(line.Split('\t')[1]));
                text.AppendLine(DateTime.ParseExact(Path.GetFileName(session), "yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture).ToString("g") + "  ·  " + items.Length.ToString("N0") + " items  ·  " + new WindowsCleanupCategory { Bytes = bytes }.SizeText + "  ·  restorable");
            }
            return text.ToString();
        }

        /// <summary>
        /// Moves the newest session's files back to their original paths, never over an existing
        /// file. Items that cannot go back stay in the session.
        /// </summary>
        public static string RestoreLatest()
        {
            string session = Sessions().FirstOrDefault();
            if (session == null) throw new InvalidOperationException("No cleanup session is available to restore.");
            string list = Path.Combine(session, "items.txt");
            string[] lines = File.ReadAllLines(list);
            List<string> left = new List<string>();
            foreach (string line in lines)
            {
                string[] item = line.Split(new[] { '\t' }, 3);
                try { Directory.CreateDirectory(Path.GetDirectoryName(item[2])); File.Move(Path.Combine(session, item[0]), item[2]); }
                catch { left.Add(line); }
            }
            int restored = lines.Length - left.Count;
            if (left.Count == 0) Directory.Delete(session, true); else File.WriteAllLines(list, left);
            return "Restored " + restored.ToString("N0") + " items" + (left.Count == 0 ? "." : "; " + left.Count.ToString("N0") + " could not be restored and remain in Rescue Center.");
        }
    }
}
