using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Fills the Step 3 selectors after Analyze. The analysis holds only the tile statuses, so
        /// slots 0 and 3 are read here; each option is enabled only while it reports "Available".
        /// </summary>
        private void SetSelectedImprovementStates(IDictionary<int, string> statuses)
        {
            foreach (int index in new int[] { 0, 3 })
            {
                string status = index == 0 ? GameModeStatus() : CaptureStatus();
                gamingImprovementStates[index].Text = status;
                gamingChecks[index].Checked = false;
                gamingChecks[index].Enabled = status.StartsWith("Available", StringComparison.OrdinalIgnoreCase);
            }
            // Apply and Launch stay disabled until an analysis has finished.
            gamingAnalyzed = true;
        }

        private void UpdateGamingReadinessVisual(int index, string status)
        {
            Label label = gamingReadinessStatus[index];
            label.ForeColor = status.IndexOf("unavailable", StringComparison.OrdinalIgnoreCase) >= 0 ? Color.FromArgb(167, 190, 220)
                : status.StartsWith("No ", StringComparison.Ordinal) ? Color.FromArgb(255, 204, 125) : Color.FromArgb(104, 232, 176);
            // The tile text is cut off with an ellipsis, so the full status is also the tooltip.
            SetHelp(label, status);
        }

        private void AddWindowsTunePanel(TabPage page)
        {
            // Beside the Faster Windows Menus card, in the same row.
            Card card = new Card { Location = new Point(565, 755), Size = new Size(510, 174) };
            page.Controls.Add(card);
            LabelAt(card, "Windows Tune · Background recording", 20, 14, 470, 26, 13, Color.White);
            windowsTuneStatus = LabelAt(card, "Analyze to check startup apps, background recording, storage and notifications.", 20, 44, 470, 84, 8, Color.FromArgb(167, 210, 246));
            ButtonAt(card, "Analyze Windows Tune", 20, 132, 150, 30, false).Click += OnWindowsTuneAnalyze;
            windowsTuneApply = ButtonAt(card, "Disable Background Recording", 180, 132, 190, 30, true);
            windowsTuneApply.Enabled = false;
            windowsTuneApply.Click += OnWindowsTuneApply;
            windowsTuneUndo = ButtonAt(card, "Undo Session", 380, 132, 110, 30, false);
            windowsTuneUndo.Enabled = false;
            windowsTuneUndo.Click += OnWindowsTuneUndo;
        }

        /// <summary>
        /// Runs on a worker thread and must not throw: each line is read in its own try, so one
        /// unreadable setting does not hide the others.
        /// </summary>
        private static string WindowsTuneReport()
        {
            // A missing value reads as 1 (on), as Windows treats it.
            Func<string, string, int> readUserDword = delegate(string path, string name)
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
                    return Convert.ToInt32((key == null ? null : key.GetValue(name)) ?? 1);
            };
            var lines = new List<string>();
            try
            {
                int count = 0;
                foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                    using (RegistryKey key = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                        count += key == null ? 0 : key.ValueCount;
                lines.Add("Startup apps: " + count);
            }
            catch { lines.Add("Startup apps: unavailable"); }
            // Recording is off only when both values Apply writes are 0.
            try { lines.Add("Background recording: " + (readUserDword(@"System\GameConfigStore", "GameDVR_Enabled") == 0 && readUserDword(@"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled") == 0 ? "Off" : "On")); }
            catch { lines.Add("Background recording: unavailable"); }
            try { lines.Add("Free space on system drive: " + (new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)).AvailableFreeSpace / 1073741824.0).ToString("0.0") + " GiB"); }
            catch { lines.Add("Free space on system drive: unavailable"); }
            try { lines.Add("Notifications: " + (readUserDword(@"Software\Microsoft\Windows\CurrentVersion\PushNotifications", "ToastEnabled") == 0 ? "Off" : "On")); }
            catch { lines.Add("Notifications: unavailable"); }
            return string.Join("\r\n", lines.ToArray());
        }
    }
}
