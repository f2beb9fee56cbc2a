/*
 * Builds the dashboard's scan card, Windows cleanup tiles, memory card and insight cards, and runs
 * the actions behind them. The builders keep the controls they create in form fields such as
 * scanIncludes, windowsCleanupChecks and memoryStatus, which the scan, clean and memory actions
 * later read and rewrite. ScanWindowsCleanup fills windowsCleanupResults. CleanSelectedFindings
 * then uses those results together with lastScan after one confirmation, clears them, and resets
 * the orb so the next press scans again. Slow work such as scanning, moving files and trimming
 * working sets runs through Task.Run, and controls are updated after each await. The scanning flag
 * keeps a clean from starting while a scan or cleanup is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        // ===================== DASHBOARD BUILDERS =====================
        // Positions are those of the final concept layout; ShowDashboardView and
        // ApplyConceptLayout find these controls by field, type, parent and exact text.
        private void AddDashboardScanner()
        {
            // Everything is placed on the first tab, the same page that ScrollDashboard selects
            // with index 0.
            TabPage page = Pages.TabPages[0];
            Color heading = Color.FromArgb(107, 187, 255), body = Color.FromArgb(190, 216, 239);
            // The header is the only plain panel at Top 0; ConfigureDashboardViews finds it by that.
            Panel header = new Panel { Bounds = new Rectangle(0, 0, 1100, 96), BackColor = Color.Transparent };
            page.Controls.Add(header);
            LabelAt(header, "Your PC at a glance", 26, 10, 1048, 44, 25, Color.White);
            LabelAt(header, "Start with a scan, review what was found, then clean only what you choose.", 28, 58, 1044, 28, 9.5F, body);
            // The card starts at y 140, below the 96-pixel header. It holds the scanner workspace,
            // the status line, the orb and the two side cards.
            dashboardScanCard = new Card { Location = new Point(30, 140), Size = new Size(1060, 548) };
            page.Controls.Add(dashboardScanCard);
            // The workspace is 160 pixels tall: the 140-pixel rows panel plus the strip of area
            // checkboxes at y 141.
            dashboardScannerWorkspace = new Panel { Bounds = new Rectangle(0, 14, 1060, 160), BackColor = Color.Transparent };
            dashboardScanCard.Controls.Add(dashboardScannerWorkspace);
            // The rows sit in one inner panel: CompactDashboardWorkspace takes every panel in the
            // workspace for that panel.
            Panel rows = new Panel { Bounds = new Rectangle(0, 0, 1060, 140), BackColor = Color.Transparent };
            dashboardScannerWorkspace.Controls.Add(rows);
            // The index of each name is the area number shared by every array below and by
            // lastScan; CleanSelectedFindings reads areas 0 (Cleanup) and 3 (Privacy) by these
            // positions.
            string[] names = { "Cleanup", "Performance", "Gaming", "Privacy", "Tweaks" };
            string[] details = { "Temporary folders and application caches.", "Startup load and running processes.", "Gaming readiness settings.", "Browser and Windows trace locations.", "The active Windows power configuration." };
            // Five parallel arrays, one slot per area, all indexed like names.
            scanRows = new Card[5]; scanDetails = new Label[5]; scanSummaries = new Label[5]; scanTimes = new Label[5]; scanIncludes = new CheckBox[5];
            // Cards step 260 pixels. Area 3 sits at x 800 and ends at 1050, inside the 1060-wide
            // panel. Area 4 would start at 1060, past the edge, which its hidden state makes
            // irrelevant.
            for (int i = 0; i < 5; i++)
            {
                // Tweaks stays hidden and unchecked: the orb counts four areas.
                scanRows[i] = new StatusCard { Bounds = new Rectangle(20 + i * 260, 4, 250, 94), Visible = i != 4 };
                rows.Controls.Add(scanRows[i]);
                LabelAt(scanRows[i], names[i], 82, 13, 155, 26, 12, Color.White);
                scanDetails[i] = LabelAt(scanRows[i], details[i], 82, 40, 155, 31, 8, body);
                // The summary starts empty and hidden, so before a scan each card shows only its
                // details and the "Not scanned yet" line.
                scanSummaries[i] = LabelAt(scanRows[i], "", 82, 73, 155, 15, 8, Color.White);
                scanSummaries[i].Visible = false;
                scanTimes[i] = LabelAt(scanRows[i], "Not scanned yet", 82, 89, 155, 13, 7, heading);
                // The boxes step 205 pixels along y 141, just under the rows panel. They go into
                // the workspace itself rather than into rows.
                scanIncludes[i] = new CheckBox { Text = "  ○  " + names[i], Bounds = new Rectangle(20 + i * 205, 141, 200, 18), Checked = i != 4, ForeColor = body, BackColor = Color.Transparent };
                dashboardScannerWorkspace.Controls.Add(scanIncludes[i]);
            }
            // The activity box, progress bar and progress label share the rows panel over the
            // cards' area (y 42 to 137) and all start hidden.
            scanActivity = new RichTextBox { Bounds = new Rectangle(20, 42, 1020, 63), ReadOnly = true, BorderStyle = BorderStyle.None, ForeColor = Color.FromArgb(216, 235, 252), Visible = false };
            rows.Controls.Add(scanActivity);
            scanBar = new ScanProgressBar { Bounds = new Rectangle(20, 111, 1020, 8), Visible = false };
            rows.Controls.Add(scanBar);
            // This label's text is also read as state: CleanSelectedFindings goes on only if it
            // starts with "Complete".
            scanProgress = LabelAt(rows, "", 20, 121, 1020, 16, 8, body);
            scanProgress.Visible = false;
            dashboardScanStatus = LabelAt(dashboardScanCard, "Select the areas to check, then press Scan.", 250, 180, 560, 28, 14, Color.White);
            // A 158-pixel square at x 451 has its centre at 451 + 79 = 530, the middle of the
            // 1060-wide card.
            dashboardOrb = new DashboardScanOrb { Bounds = new Rectangle(451, 278, 158, 158) };
            dashboardScanCard.Controls.Add(dashboardOrb);
            dashboardOrb.Click += DashboardOrb_Click;
            // BringToFront keeps the orb above any sibling added to the card before it.
            dashboardOrb.BringToFront();
            // The side cards sit below y 430, where ConfigureDashboardViews looks for them.
            Card pulse = new StatusCard { Bounds = new Rectangle(28, 470, 242, 78) };
            dashboardScanCard.Controls.Add(pulse);
            LabelAt(pulse, "PC PULSE", 14, 8, 214, 18, 8, heading);
            pcPulseText = LabelAt(pulse, "Reading live system status…", 14, 32, 214, 40, 7, body);
            // x 744 matches the right column of the Windows cleanup tiles, so the two line up.
            Card impact = new StatusCard { Bounds = new Rectangle(744, 470, 242, 78) };
            dashboardScanCard.Controls.Add(impact);
            dashboardImpactCard = impact;
            LabelAt(impact, "OPTIMIZATION IMPACT", 14, 8, 214, 18, 8, heading);
            optimizationImpactText = LabelAt(impact, "Run the scan to measure reclaimable space and Windows approval needs.", 14, 32, 214, 40, 7, body);
            // Below the second line of the shortened impact text, in front of that label.
            gamingScanFixBtn = ButtonAt(impact, "⚡ Fix Gaming Settings", 150, 50, 134, 18, true);
            // The smaller font lets the caption fit the 134 by 18 button.
            gamingScanFixBtn.Font = new Font("Segoe UI Semibold", 7F);
            gamingScanFixBtn.Visible = false;
            gamingScanFixBtn.BringToFront();
            // The Gaming page keeps its choices unchecked, so nothing changes until the person picks a fix.
            gamingScanFixBtn.Click += async delegate { Pages.SelectedIndex = 2; await AnalyzeGamingSetup(); };
        }

        /// <summary>
        /// Places a 328-pixel-tall block at the given top inside host. It has a central text column
        /// at x 360 to 700 and five category tiles on each side of it.
        /// </summary>
        private void AddWindowsCleanup(Control host, int top)
        {
            Panel card = new Panel { Bounds = new Rectangle(0, top, 1060, 328), BackColor = Color.Transparent };
            host.Controls.Add(card);
            dashboardWindowsCleanupCard = card;
            LabelAt(card, "WINDOWS CLEANUP", 360, 8, 340, 22, 9, Color.FromArgb(107, 187, 255));
            LabelAt(card, "10 areas checked together", 360, 31, 340, 24, 12, Color.White);
            // ScanWindowsCleanup and CleanSelectedFindings later replace this text with counts and
            // results.
            windowsCleanupSummary = LabelAt(card, "Included in the system scan.", 360, 224, 340, 48, 9, Color.FromArgb(190, 216, 239));
            LabelAt(card, "Items move to Rescue Center; Windows-managed items need approval.", 360, 284, 340, 40, 8, Color.FromArgb(167, 190, 220));
            // Same order as WindowsCleanup.Scan, which fills the tiles by position.
            string[] names = { "Device driver packages", "Windows Update cleanup", "Temporary internet files", "Offline webpages", "Thumbnails", "DirectX shader cache", "Temporary files", "Delivery Optimization files", "Microsoft Defender Antivirus", "Windows error reports and diagnostics" };
            windowsCleanupChecks = new CheckBox[10]; windowsCleanupTitles = new Label[10]; windowsCleanupInfo = new Label[10];
            // Tiles 0 to 4 form the left column at x 28 and tiles 5 to 9 the right column at x
            // 744, stepping 43 pixels. For example, tile 7 lands at x 744, y 8 + 2 × 43 = 94.
            for (int i = 0; i < 10; i++)
            {
                // ApplyConceptLayout moves each check's parent, so every category has its own panel.
                Panel tile = new Panel { Bounds = new Rectangle(i < 5 ? 28 : 744, 8 + i % 5 * 43, 288, 39), BackColor = Color.FromArgb(10, 22, 43) };
                card.Controls.Add(tile);
                // The two Windows-managed categories need DISM and approval, so they start unchecked.
                windowsCleanupChecks[i] = new CheckBox { Bounds = new Rectangle(8, 10, 20, 20), Checked = i > 1 };
                tile.Controls.Add(windowsCleanupChecks[i]);
                windowsCleanupTitles[i] = LabelAt(tile, names[i], 48, 1, 230, 18, 9, Color.White);
                // Placeholder text until ScanWindowsCleanup writes each category's size and file
                // count, or the approval note for Windows-managed ones.
                windowsCleanupInfo[i] = LabelAt(tile, i < 2 ? "Managed by Windows · approval required" : "Measured by the system scan", 48, 20, 230, 17, 8, Color.FromArgb(167, 190, 220));
            }
        }

        /// <summary>
        /// Builds the memory card at the given top of the page, with a status label and a load bar
        /// that the memory actions fill.
        /// </summary>
        private void AddMemoryCleanup(TabPage page, int top)
        {
            Card card = new Card { Location = new Point(30, top), Size = new Size(1060, 110) };
            page.Controls.Add(card);
            LabelAt(card, "MEMORY CLEANUP", 20, 10, 240, 18, 9, Color.FromArgb(107, 187, 255));
            LabelAt(card, "Release reclaimable RAM", 20, 32, 250, 24, 12, Color.White);
            LabelAt(card, "Use before gaming when RAM is high.", 20, 62, 250, 20, 8, Color.FromArgb(167, 190, 220));
            memoryStatus = LabelAt(card, "Measuring memory…", 300, 14, 380, 24, 9, Color.FromArgb(190, 216, 239));
            // The load is a percentage, so the bar runs to 100 rather than its default 4.
            memoryBar = new ScanProgressBar { Bounds = new Rectangle(300, 50, 380, 14), Maximum = 100 };
            card.Controls.Add(memoryBar);
            // The Refresh button is not kept in a field, unlike memoryClean, which CleanMemory
            // disables while it runs.
            ButtonAt(card, "Refresh", 740, 58, 120, 38, false).Click += OnMemoryRefresh;
            memoryClean = ButtonAt(card, "Clean memory", 870, 58, 172, 38, true);
            memoryClean.Click += OnMemoryClean;
            // The card's VisibleChanged event is wired to a handler that RefreshMemoryWhenVisible
            // builds for this card.
            card.VisibleChanged += RefreshMemoryWhenVisible(card);
        }

        private void AddDashboardInsights(TabPage page)
        {
            // Hidden on the dashboard, but systemStatusText must exist for the status to be read.
            string[] titles = { "SYSTEM STATUS", "NEXT STEP", "SCAN SUMMARY", "RECENT CHANGES" };
            Label[] bodies = new Label[4];
            for (int i = 0; i < 4; i++)
            {
                // Four 250-pixel cards step 270 pixels, at x 30, 300, 570 and 840, with y 1030
                // placing them below the meters card at 834.
                Card card = new Card { Location = new Point(30 + i * 270, 1030), Size = new Size(250, 110) };
                page.Controls.Add(card);
                LabelAt(card, titles[i], 14, 8, 222, 17, 8, Color.FromArgb(107, 187, 255));
                bodies[i] = LabelAt(card, "", 14, 28, 222, 58, 8, Color.FromArgb(190, 216, 239));
            }
            // The order follows titles, so bodies[0] is the status text and bodies[3] the recent
            // changes.
            systemStatusText = bodies[0]; nextStepText = bodies[1]; scanSummaryText = bodies[2]; recentChangesText = bodies[3];
            // Seeded from the stored last scan. ReadDashboardStatus shows only the first line of
            // the same text.
            scanSummaryText.Text = ActivityStore.LastScan();
            Card meters = new Card { Location = new Point(30, 834), Size = new Size(1060, 168) };
            page.Controls.Add(meters);
            LabelAt(meters, "LIVE HARDWARE UTILIZATION", 14, 6, 400, 18, 8, Color.FromArgb(107, 187, 255));
            LiveMetersPanel panel = new LiveMetersPanel { Bounds = new Rectangle(12, 26, 1036, 108) };
            meters.Controls.Add(panel);
            meters.Controls.Add(new Panel { Bounds = new Rectangle(14, 136, 1032, 1), BackColor = Color.FromArgb(40, 90, 140) });
            // Starts as a waiting message, then the updater from CreateRefreshedAtUpdater rewrites
            // it on each RefreshChanged.
            Label refreshed = LabelAt(meters, "Waiting for the first reading…", 20, 141, 360, 18, 8, Color.FromArgb(167, 190, 220));
            panel.RefreshChanged += CreateRefreshedAtUpdater(refreshed);
            Button freeRam = ButtonAt(meters, "⚡ FREE RAM NOW", 420, 139, 170, 22, true);
            freeRam.Click += CreateFreeRamHandler(freeRam);
            // Starts empty; nothing in this builder writes to it.
            ramQuickLabel = LabelAt(meters, "", 600, 141, 430, 18, 8, Color.FromArgb(167, 190, 220));
        }

        // ===================== DASHBOARD ACTIONS =====================
        /// <summary>
        /// The orb's second press: one confirmation, then the Cleanup and Privacy findings and the
        /// checked Windows cleanup categories move into the Rescue Center.
        /// </summary>
        private async Task CleanSelectedFindings()
        {
            // Returns silently while a scan or cleanup is running, or before any scan has produced
            // results.
            if (scanning || lastScan == null) return;
            // The checked states are taken once, so the count shown in the dialog and the
            // selection passed to WindowsCleanup.Clean are the same.
            bool[] selected = windowsCleanupChecks.Select(c => c.Checked).ToArray();
            // Windows categories are cleaned only when a Windows scan result exists and at least
            // one category is checked.
            bool cleanWindowsCategories = windowsCleanupResults != null && selected.Any(x => x), needsDism = false;
            // The Cleanup area and the "Temporary files" category both cover the user's temp folder, so each path counts once.
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only areas 0 and 3 contribute, and only when they are checked and have results.
            // Because the set ignores case, C:\Temp\a.tmp and c:\temp\A.TMP count as one file.
            foreach (int i in new[] { 0, 3 }) if (scanIncludes[i].Checked && lastScan[i] != null) paths.UnionWith(lastScan[i].Candidates);
            for (int i = 0; cleanWindowsCategories && i < selected.Length; i++)
            {
                if (!selected[i]) continue;
                // Windows-managed categories add no paths to the count; they only set needsDism so
                // the dialog mentions DISM and approval.
                if (windowsCleanupResults[i].WindowsManaged) needsDism = true; else paths.UnionWith(windowsCleanupResults[i].Files);
            }
            int files = paths.Count;
            // Each size is read at this point. A file that is gone or cannot be read adds 0 bytes
            // instead of stopping the sum.
            long bytes = paths.Sum(p => { try { return new FileInfo(p).Length; } catch { return 0L; } });
            // Any answer other than Yes, including closing the box, returns before anything is
            // moved.
            if (MessageBox.Show(this, "Move " + files.ToString("N0") + " files (" + SizeText(bytes) + ") to Rescue Center?\r\n\r\nFiles currently in use will be skipped. Passwords, cookies, history and personal documents are excluded." + (needsDism ? "\r\n\r\nWindows-managed items run DISM component cleanup and need administrator approval." : ""), "Clean selected findings", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The area findings are resolved first; the Windows categories are cleaned only after
            // that step reports completion.
            await ResolveScanResults(false);
            // A failed resolve has already reported itself and keeps the results for another try.
            if (!scanProgress.Text.StartsWith("Complete")) return;
            if (cleanWindowsCategories)
            {
                // Setting scanning makes another press during the move return at the first check.
                // finally clears the flag whether Clean succeeds or throws.
                scanning = true;
                try
                {
                    if (dashboardScanStatus != null) dashboardScanStatus.Text = "Moving Windows cleanup items into Rescue Center...";
                    // Clean receives the selection captured before the dialog, not the current
                    // state of the checkboxes.
                    WindowsCleanupResult result = await Task.Run(() => WindowsCleanup.Clean(windowsCleanupResults, selected));
                    string text = result.Moved.ToString("N0") + " files moved to Rescue Center · " + SizeText(result.Bytes) + (result.Skipped > 0 ? " · " + result.Skipped.ToString("N0") + " skipped" : "");
                    // DISM runs only when the result asks for it, and its message is appended on a
                    // new line of the summary.
                    if (result.NeedsDismCleanup) text += "\n" + await Task.Run(() => WindowsCleanup.CleanWithDism());
                    windowsCleanupSummary.Text = text;
                    RecordRecent("Windows cleanup: " + text);
                }
                catch (Exception ex) { windowsCleanupSummary.Text = "Windows cleanup did not finish. " + ex.Message; }
                finally { scanning = false; }
            }
            // The results are cleared even when no Windows category was cleaned, so the next clean
            // needs a fresh Windows scan.
            windowsCleanupResults = null;
            // Clearing Completed and Progress returns the orb to its scan caption, and
            // RefreshOrbCleanState(false) switches its help to the scan wording.
            dashboardOrb.Completed = false; dashboardOrb.Progress = 0; RefreshOrbCleanState(false);
            if (dashboardScanStatus != null) dashboardScanStatus.Text = "Cleanup complete  ·  ready for the next system scan";
            if (optimizationImpactText != null) optimizationImpactText.Text = "Cleanup completed. Run a new scan to calculate the next available improvements.";
            // The Rescue Center card on the Activity page lists the new sessions.
            RefreshActivityPage();
        }

        private async Task ScanWindowsCleanup()
        {
            // Returns when the tiles have not been built yet.
            if (windowsCleanupChecks == null) return;
            // The scan runs on a worker thread. Its categories fill the tiles by position, so
            // result i updates tile i.
            WindowsCleanupCategory[] results = await Task.Run(() => WindowsCleanup.Scan());
            windowsCleanupResults = results;
            int files = 0; long bytes = 0;
            for (int i = 0; i < results.Length; i++)
            {
                windowsCleanupTitles[i].Text = results[i].Name;
                windowsCleanupInfo[i].Text = results[i].WindowsManaged ? "Managed by Windows · approval required" : results[i].SizeText + " · " + results[i].Files.Count.ToString("N0") + " files";
                // Only checked categories count toward the summary. For example, categories 2 and
                // 6 checked with 120 and 30 files give "150 files · … selected".
                if (windowsCleanupChecks[i].Checked) { files += results[i].Files.Count; bytes += results[i].Bytes; }
            }
            windowsCleanupSummary.Text = files.ToString("N0") + " files · " + SizeText(bytes) + " selected";
        }

        /// <summary>
        /// Uses WindowsCleanupCategory's own SizeText formatting, so every size on the dashboard is
        /// written the same way.
        /// </summary>
        static string SizeText(long bytes)
        {
            return new WindowsCleanupCategory { Bytes = bytes }.SizeText;
        }

        // The orb keeps its place in the concept layout; only its caption (drawn from Completed)
        // and its help change.
        void RefreshOrbCleanState(bool clean)
        {
            // Returns when the scanner has not been built.
            if (dashboardOrb == null) return;
            // Invalidate makes the orb redraw its caption from its current Completed value.
            dashboardOrb.BringToFront(); dashboardOrb.Invalidate();
            SetHelp(dashboardOrb, clean ? "Moves the selected findings to Rescue Center, where they stay restorable." : "Starts the system scan of the checked areas.");
        }

        // Runs on a worker thread, so it reads the system only and touches no control.
        string ReadDashboardStatus()
        {
            // Each reading has its own try, so a reading that fails drops only its own line and
            // the rest are still shown.
            List<string> lines = new List<string>();
            try { lines.Add("Memory: " + MemoryCleaner.Measure().Summary); } catch { }
            try { DriveInfo drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)); lines.Add("System drive: " + SizeText(drive.AvailableFreeSpace) + " free of " + SizeText(drive.TotalSize)); } catch { }
            try { lines.Add("Running processes: " + Process.GetProcesses().Length); } catch { }
            // Up time comes from Environment.TickCount in milliseconds. For example, 90,061,000 ms
            // formats as "1.01:01": one day, one hour, one minute.
            lines.Add("Up time: " + TimeSpan.FromMilliseconds(Environment.TickCount).ToString(@"d\.hh\:mm"));
            // Only the first line of the stored last scan is shown.
            lines.Add(ActivityStore.LastScan().Split('\n')[0]);
            return string.Join("\n", lines);
        }

        // Trims every process's working set; processes Windows does not let us open are counted as protected.
        string DoReleaseRam()
        {
            // The released amount is the change in available memory between the two measurements
            // around the trim.
            MemorySnapshot before = MemoryCleaner.Measure();
            int trimmed = 0, skipped = 0;
            // Each Process is disposed after use. Reading Handle throws for a process that cannot
            // be opened, and that process is counted as skipped.
            foreach (Process process in Process.GetProcesses())
                using (process)
                    try { if (EmptyWorkingSet(process.Handle)) trimmed++; else skipped++; }
                    catch { skipped++; }
            MemorySnapshot after = MemoryCleaner.Measure();
            // Math.Max keeps the figure at 0 when other programs took memory during the trim, so a
            // negative change is reported as nothing released.
            return SizeText(Math.Max(0, after.AvailableBytes - before.AvailableBytes)) + " released · " + trimmed + " apps trimmed" + (skipped > 0 ? " · " + skipped + " protected by Windows" : "");
        }

        private async Task CleanMemory()
        {
            // The button stays disabled until finally, so presses during a release start nothing
            // new.
            memoryClean.Enabled = false;
            memoryStatus.Text = "Releasing memory…";
            try
            {
                string released = await Task.Run(() => DoReleaseRam());
                // RefreshMemoryPanel rewrites memoryStatus first, and the release result is then
                // placed in front of that fresh reading.
                await RefreshMemoryPanel();
                memoryStatus.Text = "✔ " + released + "  ·  " + memoryStatus.Text;
                RecordRecent("Memory cleanup: " + released);
            }
            catch (Exception ex) { memoryStatus.Text = "Memory could not be released. " + ex.Message; }
            finally { memoryClean.Enabled = true; }
        }

        // The Gaming page's Free RAM tool; its caller records the activity.
        void FreeMemory()
        {
            // Runs DoReleaseRam on the calling thread and writes the result to the Gaming page's
            // summary.
            gamingSummary.Text = "✔  " + DoReleaseRam();
        }

        void ScrollDashboard(Control target)
        {
            // The dashboard tab is selected first. With a null target the method only switches
            // tabs.
            Pages.SelectedIndex = 0;
            if (target != null) Pages.TabPages[0].ScrollControlIntoView(target);
        }
    }
}
