/*
 * Adds the power-mode tip, the diagnostics buttons, the live hardware panel and the computer
 * inspector to their tabs, and holds the helpers behind them. Power plan names come from
 * powercfg's /getactivescheme text. Reports are written by powercfg to the Desktop, and a restore
 * point is made by an elevated PowerShell Checkpoint-Computer call. StripConsoleControlText and
 * LastUsefulLines reduce captured console output to its last readable lines within a character
 * budget. Work that reads the system runs through Task.Run, and each button writes its outcome to
 * a shared label.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        private async void PowerTip(TabPage page)
        {
            // Tip must add its card first, because the lookup below takes the last Card on the
            // page and that card's last Label as the advice text.
            Tip(page, 0, "Power mode", "Use a performance-focused power mode while plugged in for demanding games.", "Open Windows power settings", "ms-settings:powersleep");
            // The active plan is read off the UI thread and added under the advice once powercfg answers.
            Label body = page.Controls.OfType<Card>().Last().Controls.OfType<Label>().Last();
            // The await returns to the UI thread before the plan name is appended to the label.
            body.Text += "\r\n\r\nActive plan: " + await Task.Run(() => ActivePlanName());
        }

        /// <summary>
        /// Parses the plan name out of powercfg's text.
        /// </summary>
        internal static string ActivePlanName()
        {
            // powercfg prints "Power Scheme GUID: … (Balanced)"; the name is inside the last parentheses.
            string plan = CaptureCommand("powercfg.exe", "/getactivescheme").Trim();
            // If the output contains "(High performance)", this returns "High performance". With
            // no parentheses, or a ")" before the last "(", it returns "not reported".
            int left = plan.LastIndexOf('('), right = plan.LastIndexOf(')');
            return left >= 0 && right > left ? plan.Substring(left + 1, right - left - 1) : "not reported";
        }

        private void AddCoolingDiagnostics(TabPage page)
        {
            Card card = new Card { Location = new Point(30, 528), Size = new Size(1060, 140) };
            page.Controls.Add(card);
            LabelAt(card, "DIAGNOSTICS", 20, 12, 600, 18, 9, Color.FromArgb(107, 187, 255));
            Label result = LabelAt(card, "Choose a Windows diagnostic. Reports are saved to the Desktop.", 20, 90, 1020, 40, 9, Color.FromArgb(196, 220, 244));
            // All four buttons write to the same result label, so the action that finishes last
            // decides what is shown.
            ButtonAt(card, "Current power plan", 20, 40, 245, 38, false).Click += async delegate { result.Text = "Active power plan: " + await Task.Run(() => ActivePlanName()); };
            ButtonAt(card, "Battery health", 280, 40, 245, 38, false).Click += async delegate { result.Text = "Creating the battery report…"; result.Text = await PowerReport("/batteryreport", "GarteMex-Gaming-Battery-Report.html", false); };
            // Only this report passes elevated true, and the message warns that it takes about a
            // minute.
            ButtonAt(card, "Energy efficiency", 540, 40, 245, 38, false).Click += async delegate { result.Text = "Windows is observing energy use for about a minute…"; result.Text = await PowerReport("/energy", "GarteMex-Gaming-Energy-Report.html", true); };
            ButtonAt(card, "Reliability history", 800, 40, 240, 38, false).Click += delegate { LaunchWindows("perfmon.exe|/rel"); };
        }

        private async Task<string> PowerReport(string report, string file, bool elevated)
        {
            // The report goes to the user's Desktop under the fixed file name the caller passes.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), file);
            try
            {
                // An older copy is removed first, so a file found afterwards was written by this run.
                File.Delete(path);
                // Only the energy diagnostic needs administrator rights, so only it asks through runas.
                ProcessStartInfo info = new ProcessStartInfo("powercfg.exe", report + " /output \"" + path + "\"") { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden, Verb = elevated ? "runas" : "" };
                // The wait runs on a worker thread, so the form stays responsive during the
                // minute-long energy trace.
                await Task.Run(delegate { using (Process process = Process.Start(info)) process.WaitForExit(); });
                // The outcome is judged by whether the report file now exists; the exit code is
                // not read.
                return File.Exists(path) ? "Report saved to " + path : "Windows did not create this report on this PC.";
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return "Administrator approval was cancelled."; }
            catch (Exception ex) { return "Windows could not create this report. " + ex.Message; }
        }

        private void AddCoolingHardwarePanel(TabPage page)
        {
            Card card = new Card { Location = new Point(30, 678), Size = new Size(1060, 200) };
            page.Controls.Add(card);
            LabelAt(card, "LIVE HARDWARE", 20, 12, 600, 18, 9, Color.FromArgb(107, 187, 255));
            // Shows the time of the current reading straight away; the updater from
            // CreateRefreshedAtUpdater then rewrites it on each refresh.
            Label refreshed = LabelAt(card, LiveMetrics.FormatRefreshLabel(LiveMetrics.Current.UpdatedAt), 640, 12, 400, 18, 8, Color.FromArgb(167, 190, 220));
            refreshed.TextAlign = ContentAlignment.MiddleRight;
            LiveMetersPanel meters = new LiveMetersPanel { Location = new Point(20, 38), Size = new Size(1020, 150) };
            meters.RefreshChanged += CreateRefreshedAtUpdater(refreshed);
            card.Controls.Add(meters);
        }

        /// <summary>
        /// Returns true only when the user confirms and the elevated PowerShell call exits with
        /// code 0. Every other path shows a message or stays silent, then returns false.
        /// </summary>
        private bool CreateRestorePoint()
        {
            if (MessageBox.Show(this, "Create a Windows restore point now?\r\n\r\nWindows may request administrator approval. System Protection must be turned on for the system drive.", "Create restore point", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"Checkpoint-Computer -Description 'GarteMex Gaming' -RestorePointType MODIFY_SETTINGS\"") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                // The wait below is synchronous, so the wait cursor marks the time spent on the UI
                // thread.
                Cursor.Current = Cursors.WaitCursor;
                using (Process process = Process.Start(info))
                {
                    process.WaitForExit();
                    if (process.ExitCode == 0) { MessageBox.Show(this, "Windows created a restore point.", "Restore point", MessageBoxButtons.OK, MessageBoxIcon.Information); return true; }
                }
                MessageBox.Show(this, "Windows did not create a restore point. Check that System Protection is turned on for the system drive, then try again.", "Restore point", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // 1223: the administrator prompt was cancelled, which needs no message.
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Restore point unavailable", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            return false;
        }

        private static string StripConsoleControlText(string text)
        {
            // ANSI sequences and control characters (spinner backspaces, NUL, carriage returns) go; line feeds and tabs stay.
            return new string(Regex.Replace(text ?? "", @"\x1B\[[0-9;?]*[A-Za-z]", "").Where(c => !char.IsControl(c) || c == '\n' || c == '\t').ToArray());
        }

        /// <summary>
        /// Returns the newest readable lines of console output, oldest first, whose combined size
        /// stays within maxChars.
        /// </summary>
        private static string LastUsefulLines(string text, int maxChars)
        {
            // Whole lines are taken from the end while they fit; empty lines and progress bars are skipped.
            List<string> lines = new List<string>();
            int used = 0;
            foreach (string raw in StripConsoleControlText(text).Split('\n').Reverse())
            {
                string line = raw.Trim();
                // A progress line is one that starts with "[" and contains "%", such as "[=====
                // ] 45%".
                if (line.Length == 0 || line.StartsWith("[") && line.Contains("%")) continue;
                // Each kept line costs its length plus 2 for the line break. For example, with
                // maxChars 20, "done" uses 6, then "copying files" would reach 21, so only "done"
                // is returned. The first line that does not fit ends the walk, and shorter older
                // lines are not picked up.
                if (used + line.Length + 2 > maxChars) break;
                lines.Insert(0, line);
                used += line.Length + 2;
            }
            return string.Join(Environment.NewLine, lines);
        }

        private void AddInternalToolsViewer(TabPage page)
        {
            Card card = new Card { Location = new Point(30, 728), Size = new Size(1060, 280) };
            page.Controls.Add(card);
            LabelAt(card, "INSPECT THIS COMPUTER", 20, 12, 950, 18, 9, Color.FromArgb(107, 187, 255));
            ListBox sections = new ListBox { Location = new Point(20, 40), Size = new Size(230, 224), IntegralHeight = false, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(12, 43, 79), ForeColor = Color.FromArgb(216, 235, 252), Font = new Font("Segoe UI", 9.0f) };
            // List positions match InternalTools.Titles, and the selected index is passed straight
            // to InternalTools.Load.
            sections.Items.AddRange(InternalTools.Titles);
            RichTextBox view = new RichTextBox { Location = new Point(266, 40), Size = new Size(774, 224), ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(12, 43, 79), ForeColor = Color.FromArgb(216, 235, 252), Font = new Font("Consolas", 9.0f), ScrollBars = RichTextBoxScrollBars.Vertical };
            card.Controls.Add(sections);
            card.Controls.Add(view);
            // Sections read processes, the registry, WMI and files, so each loads off the UI
            // thread; an answer for a section that is no longer selected is dropped.
            sections.SelectedIndexChanged += async delegate
            {
                int section = sections.SelectedIndex;
                view.Text = "Loading " + InternalTools.Titles[section] + "…";
                string text = await Task.Run(() => InternalTools.Load(section));
                if (sections.SelectedIndex == section) view.Text = string.IsNullOrWhiteSpace(text) ? "Nothing is reported in this section yet." : text;
            };
            // The handler is attached first, so setting the index here loads section 0 as soon as
            // the viewer is built.
            sections.SelectedIndex = 0;
        }
    }
}
