/*
 * Drives the Gaming Performance, Windows Tune and memory panels of the main form. Each analysis
 * runs its detection on a background task and then, if the form is still open, writes the results
 * into labels and turns buttons on or off. Apply and undo keep the prior registry values in
 * fields, guarded by a snapshot flag. Undo does nothing until that flag is set; after restoring,
 * it clears the flag and reruns the matching analysis so the panel shows the restored state.
 * Memory refreshes measure off the UI thread and update a label and a progress bar.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows.Forms;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        private async Task AnalyzeGamingSetup()
        {
            // Skips the run when the gaming controls were never built or while
            // gamingSessionProcess is set.
            if (gamingChecks == null || gamingSessionProcess != null)
            {
                return;
            }
            // Stays false until this run finishes, so it is still false if detection throws or the
            // form closes first.
            gamingAnalyzed = false;
            gamingSummary.Text = "Checking this computer's gaming configuration…";
            if (gamingApply != null)
            {
                gamingApply.Enabled = false;
            }
            if (gamingLaunchButton != null)
            {
                gamingLaunchButton.Enabled = false;
            }
            // Indices 0 and 3 are the only options whose availability is detected. They are
            // unchecked and locked until their result arrives.
            foreach (int index in new int[] { 0, 3 })
            {
                gamingChecks[index].Checked = false;
                gamingChecks[index].Enabled = false;
                if (gamingImprovementStates[index] != null)
                {
                    gamingImprovementStates[index].Text = "Checking current status…";
                }
            }

            string[] results;
            try
            {
                // DetectGamingStatus must return at least as many entries as gamingChecks, since every index up to
                // its length is read below.
                results = await Task.Run(new Func<string[]>(DetectGamingStatus));
            }
            catch
            {
                // The form may have closed during the await. Writing to its controls then would
                // touch disposed objects.
                if (IsDisposed || Disposing)
                {
                    return;
                }
                gamingSummary.Text = "The analysis could not be completed. Try again.";
                // Every status label is marked unavailable, and the two locked checkboxes stay
                // disabled.
                for (int i = 0; i < gamingReadinessStatus.Length; i++)
                {
                    if (gamingReadinessStatus[i] != null)
                    {
                        gamingReadinessStatus[i].Text = "Status unavailable";
                    }
                }
                for (int i = 0; i < gamingImprovementStates.Length; i++)
                {
                    if (gamingImprovementStates[i] != null)
                    {
                        gamingImprovementStates[i].Text = "Status unavailable";
                    }
                }
                return;
            }

            if (IsDisposed || Disposing)
            {
                return;
            }
            // gamingChecks.Length also bounds the readiness and improvement arrays, so both must
            // be at least that long.
            for (int i = 0; i < gamingChecks.Length; i++)
            {
                if (gamingReadinessStatus[i] != null)
                {
                    gamingReadinessStatus[i].Text = results[i];
                }
                if (gamingImprovementStates[i] != null)
                {
                    gamingImprovementStates[i].Text = results[i];
                }
            }
            // The match ignores case and needs the text to start with "Available". For example,
            // "available now" enables the option, but "Not available" does not.
            bool gameModeAvailable = results[0].StartsWith("Available", StringComparison.OrdinalIgnoreCase);
            bool captureAvailable = results[3].StartsWith("Available", StringComparison.OrdinalIgnoreCase);
            gamingChecks[0].Enabled = gameModeAvailable;
            gamingChecks[3].Enabled = captureAvailable;
            // Both options start unchecked after every analysis, so any change has to be chosen
            // again.
            gamingChecks[0].Checked = false;
            gamingChecks[3].Checked = false;
            gamingAnalyzed = true;
            gamingSummary.Text = "Analysis complete. Review the results, choose any changes you want, then apply them.";
            UpdateGamingApplyButton();
        }

        /// <summary>
        /// Without a snapshot there are no saved values to put back, so the click is ignored.
        /// </summary>
        private async void OnGamingUndo(object sender, EventArgs e)
        {
            if (!gamingSnapshot)
            {
                return;
            }
            try
            {
                if (gamingGameModeChanged)
                {
                    // Each value is passed its saved old value and whether it existed before. The
                    // two GameBar values are restored together because one flag covers both.
                    RestoreUserValue("Software\\Microsoft\\GameBar", "AutoGameModeEnabled", oldGameModeAuto, hadGameModeAuto);
                    RestoreUserValue("Software\\Microsoft\\GameBar", "AllowAutoGameMode", oldGameModeAllow, hadGameModeAllow);
                }
                if (gamingCaptureChanged)
                {
                    RestoreUserValue("System\\GameConfigStore", "GameDVR_Enabled", oldCapture, hadCapture);
                }
                // The flags are cleared only after every restore returns. If one throws, the
                // snapshot stays and Undo can be tried again.
                gamingSnapshot = false;
                gamingGameModeChanged = false;
                gamingCaptureChanged = false;
                gamingUndo.Enabled = false;
                gamingSummary.Text = "Your previous settings have been restored. Run Analyze to check them again.";
                RecordRecent("Restored the previous Gaming Performance settings.");
                // This reruns the analysis so the checkboxes and labels reflect the restored
                // values.
                await AnalyzeGamingSetup();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The previous gaming settings could not be fully restored. " + ex.Message, "Undo Gaming Changes", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private async void OnWindowsTuneAnalyze(object sender, EventArgs e)
        {
            await AnalyzeWindowsTune();
        }

        private async void OnWindowsTuneApply(object sender, EventArgs e)
        {
            await ApplyWindowsTune();
        }

        private async void OnWindowsTuneUndo(object sender, EventArgs e)
        {
            await UndoWindowsTune();
        }

        private async Task AnalyzeWindowsTune()
        {
            windowsTuneStatus.Text = "Analyzing Windows settings...";
            // The report is built on a thread-pool thread so the window stays responsive.
            string report = await Task.Run(() => WindowsTuneReport());
            if (IsDisposed || Disposing)
            {
                return;
            }
            windowsTuneStatus.Text = report;
            // The text check is case-sensitive. Apply is offered only when the exact phrase
            // "Background recording: On" appears in the report.
            windowsTuneApply.Enabled = report.Contains("Background recording: On");
        }

        private async Task ApplyWindowsTune()
        {
            // Apply stays off while it runs, so a second click cannot read the new zeros as the
            // values to restore; the analysis below offers it again when recording is on.
            windowsTuneApply.Enabled = false;
            try
            {
                // Both old values and their existence flags are read before anything is written,
                // so Undo can return each key to its earlier state.
                oldTuneCapture = ReadUserValue("System\\GameConfigStore", "GameDVR_Enabled", out hadTuneCapture);
                oldTuneCapturePolicy = ReadUserValue("Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR", "AppCaptureEnabled", out hadTuneCapturePolicy);
                // CreateSubKey opens the key or creates it if it is missing, so the write below
                // works on a machine where it never existed.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("System\\GameConfigStore"))
                {
                    key.SetValue("GameDVR_Enabled", 0, RegistryValueKind.DWord);
                }
                using (RegistryKey gameDvrKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR"))
                {
                    gameDvrKey.SetValue("AppCaptureEnabled", 0, RegistryValueKind.DWord);
                }
                // The snapshot is marked only after both writes succeed.
                windowsTuneSnapshot = true;
                windowsTuneUndo.Enabled = true;
                RecordRecent("Disabled Windows background game recording from Windows Tune.");
                await AnalyzeWindowsTune();
            }
            catch (Exception ex)
            {
                // Apply is re-enabled after a failure so the user can retry.
                windowsTuneApply.Enabled = true;
                MessageBox.Show(this, "Background recording could not be changed. " + ex.Message, "Windows Tune", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private async Task UndoWindowsTune()
        {
            // Undo does nothing unless Apply has stored values since the last undo.
            if (!windowsTuneSnapshot)
            {
                return;
            }
            try
            {
                RestoreUserValue("System\\GameConfigStore", "GameDVR_Enabled", oldTuneCapture, hadTuneCapture);
                RestoreUserValue("Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR", "AppCaptureEnabled", oldTuneCapturePolicy, hadTuneCapturePolicy);
                // The snapshot clears only after both restores return. A failed restore keeps the
                // old values for a retry.
                windowsTuneSnapshot = false;
                windowsTuneUndo.Enabled = false;
                RecordRecent("Restored the previous background recording settings.");
                await AnalyzeWindowsTune();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The Windows Tune change could not be restored. " + ex.Message, "Windows Tune", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Builds a handler that captures the given card. It refreshes only while that card is
        /// visible, so a hidden card triggers no measurement.
        /// </summary>
        private EventHandler RefreshMemoryWhenVisible(Card card)
        {
            return async delegate(object sender, EventArgs e)
            {
                if (card.Visible)
                {
                    await RefreshMemoryPanel();
                }
            };
        }

        private async void OnMemoryRefresh(object sender, EventArgs e)
        {
            await RefreshMemoryPanel();
        }

        private async void OnMemoryClean(object sender, EventArgs e)
        {
            await CleanMemory();
        }

        private async Task RefreshMemoryPanel()
        {
            // Returns early when the memory panel's controls were never created.
            if (memoryStatus == null)
            {
                return;
            }
            try
            {
                // The measurement runs on the thread pool. Only the UI updates after it return to
                // the form's thread.
                MemorySnapshot snapshot = await Task.Run(() => MemoryCleaner.Measure());
                if (IsDisposed || Disposing)
                {
                    return;
                }
                memoryStatus.Text = snapshot.Summary;
                // The cast truncates the percentage toward zero, so a load of 73.9 shows as 73.
                memoryBar.Value = (int)snapshot.LoadPercent;
            }
            catch (Exception ex)
            {
                // Measurement failures end up here, and their message is shown beside a fixed
                // prefix.
                memoryStatus.Text = "Memory status is unavailable. " + ex.Message;
            }
        }
    }
}
