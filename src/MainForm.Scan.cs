/*
 * Runs a system scan one category at a time and then resolves its findings, updating the scan page
 * and dashboard controls while the heavy work runs off the UI thread. RunScan sends each checked
 * category through PcScanner.RunScan and stores the result in the shared lastScan array. It can
 * then measure Windows cleanup, and it fills the result rows, totals and a saved summary.
 * ResolveScanResults reads lastScan and the same checkboxes, deletes files only for categories 0
 * and 3 through PcScanner.Clean, and marks the other categories as reviewed. Both methods share
 * the scanning flag, so neither starts while the other runs.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Scans only the checked categories, one per iteration, and records each result at the
        /// same index in lastScan. It sets optimizationStep to 1 only when every step succeeds.
        /// </summary>
        private async Task RunScan()
        {
            if (scanning) return;
            // Copies the checkbox state up front, so the totals and labels at the end use the
            // selection as it stood when the scan began.
            bool[] selected = new bool[scanIncludes.Length];
            int count = 0;
            for (int i = 0; i < selected.Length; i++) { selected[i] = scanIncludes[i].Checked; if (selected[i]) count++; }
            // Returns before scanning is set, so the finally block has nothing to reset.
            if (count == 0) { MessageBox.Show(this, "Select at least one scan category.", "System scan", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            scanning = true; scanBar.Visible = true; scanProgress.Visible = true;
            if (gamingScanFixBtn != null) gamingScanFixBtn.Visible = false;
            if (optimizationImpactText != null) { optimizationImpactText.Height = 66; optimizationImpactText.Text = "Measuring findings, reclaimable space, and Windows approval requirements..."; }
            if (dashboardOrb != null) { dashboardOrb.Progress = 0; dashboardOrb.Scanning = true; }
            if (dashboardScanStatus != null) dashboardScanStatus.Text = "Preparing the system scan...";
            scanActivity.Clear(); scanActivity.Visible = true;
            foreach (Card row in scanRows) row.Visible = false;
            // The bar counts only selected categories. For example, with three boxes checked,
            // Maximum is 3 and Value climbs 1, 2, 3.
            scanBar.Maximum = count; scanBar.Value = 0;
            // A fresh five-slot array. Slots for unselected categories stay null, which drives the
            // ○ labels below and the null skips in ResolveScanResults.
            lastScan = new ScanFinding[5];
            DateTime started = DateTime.Now;
            // names and phases are indexed by category position, the same order as scanIncludes,
            // scanSummaries, scanDetails, scanTimes and scanRows.
            string[] names = new string[] { "Cleanup", "Performance", "Gaming", "Privacy", "Tweaks" };
            string[] phases = new string[] {
                "Inspecting temporary folders and application caches",
                "Reviewing startup load and running processes",
                "Checking gaming readiness settings",
                "Inspecting browser and Windows trace locations",
                "Reviewing the active Windows power configuration"
            };
            try
            {
                int done = 0;
                for (int i = 0; i < selected.Length; i++)
                {
                    if (!selected[i]) continue;
                    done++;
                    // Relabels every checkbox on each pass. The category being scanned shows
                    // SCANNING, categories already filled in lastScan show ✓, and the rest show ○.
                    for (int item = 0; item < scanIncludes.Length; item++) scanIncludes[item].Text = "  " + (item == i ? "●  SCANNING " : lastScan[item] != null ? "✓  " : "○  ") + names[item];
                    scanProgress.Text = "Scanning " + done + " of " + count + "  ·  " + names[i];
                    if (dashboardScanStatus != null) dashboardScanStatus.Text = phases[i] + "\r\n" + done + " of " + count + " areas";
                    // While a category runs, the orb shows the count already finished. It is
                    // raised to done once the result arrives.
                    if (dashboardOrb != null) dashboardOrb.Progress = done - 1;
                    scanActivity.AppendText("SCANNING " + names[i].ToUpperInvariant() + "\r\n\r\n");
                    // A mask with only this category set, so PcScanner.RunScan examines one area.
                    // Only slot i of the returned array is read.
                    bool[] only = new bool[5]; only[i] = true;
                    // Task.Run moves the scan off the UI thread. The await resumes on the form's
                    // thread, so the control updates that follow are made there.
                    ScanFinding[] partial = await Task.Run(() => PcScanner.RunScan(only));
                    lastScan[i] = partial[i];
                    scanActivity.AppendText("  " + partial[i].Summary + "\r\n  " + partial[i].Details + "\r\n\r\n");
                    scanActivity.SelectionStart = scanActivity.TextLength; scanActivity.ScrollToCaret();
                    scanBar.Value = done; if (dashboardOrb != null) dashboardOrb.Progress = done;
                    // Waits 850 ms after every category, including the last one, before moving on.
                    await Task.Delay(850);
                }
                // Windows cleanup is measured only when its checkbox list exists. Its figures are
                // not added to totalItems or totalBytes here.
                bool hasWindowsCleanup = windowsCleanupChecks != null;
                if (hasWindowsCleanup)
                {
                    if (dashboardScanStatus != null) dashboardScanStatus.Text = "Measuring Windows cleanup categories...";
                    await ScanWindowsCleanup();
                }
                DateTime completed = DateTime.Now;
                // One shared timestamp in general short format is written to every scanned row.
                string stamp = completed.ToString("g"); int totalItems = 0; long totalBytes = 0;
                for (int i = 0; i < lastScan.Length; i++)
                {
                    scanIncludes[i].Text = "  " + (selected[i] ? "✓  " : "○  ") + names[i];
                    if (selected[i])
                    {
                        scanSummaries[i].Text = lastScan[i].Summary; scanDetails[i].Text = lastScan[i].Details; scanTimes[i].Text = stamp;
                        // Totals include only selected categories, whose lastScan slots the loop
                        // above has filled.
                        totalItems += lastScan[i].Candidates.Length; totalBytes += lastScan[i].CandidateBytes;
                    }
                    else
                    {
                        scanSummaries[i].Text = "Excluded from this scan"; scanDetails[i].Text = "Select this category to include it next time."; scanTimes[i].Text = "Skipped";
                    }
                    scanSummaries[i].Visible = true;
                }
                scanActivity.Visible = false;
                // Shows every result row except index 4.
                for (int i = 0; i < scanRows.Length; i++) scanRows[i].Visible = i != 4;
                if (gamingScanFixBtn != null && lastScan[2] != null)
                {
                    // Gaming counts as healthy when its summary begins with "4 /". Otherwise the
                    // fix button is shown and enabled.
                    bool healthy = lastScan[2].Summary.StartsWith("4 /");
                    gamingScanFixBtn.Visible = !healthy; gamingScanFixBtn.Enabled = !healthy; gamingScanFixBtn.Text = "⚡ Fix Gaming Settings";
                }
                scanProgress.Text = "Review results  ·  " + totalItems.ToString("N0") + " files can be cleaned";
                if (dashboardScanStatus != null) dashboardScanStatus.Text = "Scan complete  ·  " + totalItems.ToString("N0") + " files ready for review";
                // The next recommended scan is today plus seven days. The same text is persisted
                // through ActivityStore.SaveScan and shown in scanSummaryText.
                string summary = "Last scan: " + stamp + "\nAreas checked: " + count + "\nReady to review: " + totalItems.ToString("N0") + " files  ·  " + SizeText(totalBytes) + "\nNext recommended scan: " + DateTime.Today.AddDays(7).ToShortDateString();
                ActivityStore.SaveScan(summary);
                if (scanSummaryText != null) scanSummaryText.Text = summary;
                if (optimizationImpactText != null)
                {
                    // Two layouts. When the gaming fix button is visible, a 34-pixel, two-line
                    // text is used; otherwise a 66-pixel, four-line text.
                    if (gamingScanFixBtn != null && gamingScanFixBtn.Visible)
                    {
                        optimizationImpactText.Height = 34;
                        optimizationImpactText.Text = totalItems.ToString("N0") + " files  ·  " + SizeText(totalBytes) + " reclaimable\nWindows approval may be required; recovery available.";
                    }
                    else
                    {
                        optimizationImpactText.Height = 66;
                        optimizationImpactText.Text = totalItems.ToString("N0") + " files selected\n" + SizeText(totalBytes) + " reclaimable\nWindows approval: may be required\nRecovery: available";
                    }
                }
                if (dashboardOrb != null)
                {
                    dashboardOrb.Completed = true; RefreshOrbCleanState(true);
                }
                optimizationStep = 1;
                UpdateJourney();
            }
            catch (Exception ex)
            {
                // lastScan keeps any categories finished before the failure. The row cards stay
                // hidden and the activity log stays visible with the error.
                scanProgress.Text = "Scan failed"; if (optimizationImpactText != null) optimizationImpactText.Text = "The impact summary is unavailable because the scan did not finish."; scanActivity.AppendText("\r\nSCAN FAILED\r\n" + ex.Message);
                MessageBox.Show(this, "The scan could not be completed. " + ex.Message, "System scan", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { scanning = false; if (dashboardOrb != null) dashboardOrb.Scanning = false; }
        }

        /// <summary>
        /// With confirm true, the user is asked before deletion and the dashboard orb is reset
        /// afterwards. With confirm false, there is no prompt and the status shows "Finishing"
        /// wording instead.
        /// </summary>
        private async Task ResolveScanResults(bool confirm)
        {
            // Needs a scan to have filled lastScan. Entries can still be null after a partial or
            // failed scan, which the checks below handle.
            if (scanning || lastScan == null) return;
            // Only categories 0 and 3 delete files. Both tests read the current checkboxes, which
            // can differ from the selection used for the scan.
            bool cleanTempFiles = scanIncludes[0].Checked && lastScan[0] != null;
            bool cleanTraces = scanIncludes[3].Checked && lastScan[3] != null;
            int filesToDelete = (cleanTempFiles ? lastScan[0].Candidates.Length : 0) + (cleanTraces ? lastScan[3].Candidates.Length : 0);
            long bytesToDelete = (cleanTempFiles ? lastScan[0].CandidateBytes : 0) + (cleanTraces ? lastScan[3].CandidateBytes : 0);
            // Picks the unit at 1 MiB. For example, 3,670,016 bytes gives "3.5 MiB", and 512,000
            // bytes gives "500.0 KiB".
            string selectedSpace = bytesToDelete >= 1048576 ? (bytesToDelete / 1048576.0).ToString("0.0") + " MiB" : (bytesToDelete / 1024.0).ToString("0.0") + " KiB";
            // Answering No returns before any state changes. No prompt appears when there is
            // nothing to delete.
            if (confirm && filesToDelete > 0 && MessageBox.Show(this, "Resolve the selected scan results and delete " + filesToDelete.ToString("N0") + " temporary and cache files (" + selectedSpace + ")?\r\n\r\nFiles currently in use will be skipped. Passwords, cookies, history and personal documents are excluded.", "Resolve selected", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            scanning = true; scanBar.Visible = true; scanProgress.Visible = true; scanActivity.Clear(); scanActivity.Visible = true;
            foreach (Card row in scanRows) row.Visible = false;
            int selectedCount = 0; for (int i = 0; i < scanIncludes.Length; i++) if (scanIncludes[i].Checked && lastScan[i] != null) selectedCount++;
            // Math.Max keeps Maximum at least 1 when no category qualifies.
            scanBar.Maximum = Math.Max(1, selectedCount); scanBar.Value = 0;
            try
            {
                int done = 0, reviewed = 0; CleanupResult combined = new CleanupResult();
                for (int i = 0; i < scanIncludes.Length; i++)
                {
                    if (!scanIncludes[i].Checked || lastScan[i] == null) continue;
                    done++; string name = lastScan[i].Name;
                    scanProgress.Text = "Resolving " + done + " of " + selectedCount + "  ·  " + name;
                    if (dashboardScanStatus != null) dashboardScanStatus.Text = (i == 0 ? "Moving temporary files into Rescue Center" : i == 3 ? "Removing selected trace files" : "Finalizing " + name) + "\r\n" + done + " of " + selectedCount + " areas";
                    scanActivity.AppendText("RESOLVING " + name.ToUpperInvariant() + "\r\n\r\n");
                    if (i == 0 || i == 3) {
                        // The lambda captures idx, a copy of i for this iteration, so the flags
                        // passed to Clean name this category.
                        int idx = i;
                        // Clean receives the whole lastScan array. Each call enables exactly one
                        // of its two flags, temporary files or traces.
                        CleanupResult result = await Task.Run(() => PcScanner.Clean(lastScan, idx == 0, idx == 3));
                        // Accumulates counts across both file categories for the final line.
                        combined.Moved += result.Moved; combined.Failed += result.Failed; combined.Bytes += result.Bytes;
                        scanActivity.AppendText("  Removed: " + result.Moved.ToString("N0") + " files\r\n  Skipped: " + result.Failed.ToString("N0") + " files\r\n\r\n");
                        scanSummaries[i].Text = result.Moved.ToString("N0") + " files removed";
                        scanDetails[i].Text = result.Failed == 0 ? "Resolved successfully." : result.Failed.ToString("N0") + " unavailable files were skipped.";
                    }
                    else { reviewed++; scanActivity.AppendText("  Checked and reviewed. No automatic system change was required.\r\n\r\n"); scanSummaries[i].Text = "Reviewed"; scanDetails[i].Text = "No automatic change was applied to this category."; }
                    scanTimes[i].Text = "Resolved"; scanBar.Value = done;
                    // Yields so the form can process pending messages between categories.
                    await Task.Yield();
                }
                scanActivity.AppendText("COMPLETE\r\n\r\n" + combined.Moved.ToString("N0") + " files removed  ·  " + combined.Failed.ToString("N0") + " skipped  ·  " + reviewed + " categories reviewed");
                scanProgress.Text = "Complete  ·  " + combined.Moved.ToString("N0") + " files removed";
                // Only a confirmed run clears the orb's completed state and progress.
                if (confirm && dashboardOrb != null) { dashboardOrb.Completed = false; dashboardOrb.Progress = 0; RefreshOrbCleanState(false); }
                if (dashboardScanStatus != null) dashboardScanStatus.Text = confirm ? "Cleanup complete  ·  ready for the next system scan" : "Finishing cleanup...";
                if (optimizationImpactText != null) optimizationImpactText.Text = confirm ? "Cleanup completed. Run a new scan to calculate the next available improvements." : "Finishing the selected cleanup areas...";
            }
            catch (Exception ex)
            {
                scanProgress.Text = "Resolve failed"; scanActivity.AppendText("\r\nRESOLVE FAILED\r\n" + ex.Message); MessageBox.Show(this, ex.Message, "Resolve was not completed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally {
                scanning = false;
                // Success is detected by the progress text. Only the try path sets "Complete", and
                // then the step advances to 2 and the result is recorded. A failure leaves
                // "Resolve failed", and the step is not advanced.
                if (scanProgress.Text.StartsWith("Complete")) { optimizationStep = 2; RecordRecent(scanProgress.Text + ". Cleanup items remain restorable in Rescue Center."); UpdateJourney(); }
            }
        }
    }
}
