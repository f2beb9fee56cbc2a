/*
 * Reads gaming-related system status and changes two per-user registry values, Game Mode and
 * background recording. The changes are kept either until Undo (ApplyGamingImprovements) or for
 * the life of one launched game (LaunchGamingSession). Both paths first save each value and
 * whether it existed into shared fields such as oldGameModeAuto and hadGameModeAuto, then write
 * the new DWORDs. StopGamingSession writes those saved values back only when
 * gamingSessionOwnsSnapshot is set. gamingSnapshot and the session fields gate the buttons through
 * UpdateGamingApplyButton, so a second change cannot overwrite a snapshot still held.
 * AddGamingAdvancedBoost builds separate cards whose Analyze, Apply and Restore handlers share
 * closure state and keep the captured value in savedSettings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Linq;
using System.Diagnostics;
using System.Management;
using System.Security.Principal;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace TorlaVo {
public partial class MainForm : Form {
    void UpdateGamingApplyButton() {
        // Returns early while the controls are not built yet, so it is safe to call from any state
        // change.
        if (gamingApply == null || gamingChecks == null) return;
        // Only selector 0 (Game Mode) and selector 3 (background recording) count here; those are
        // the two settings the apply and session paths write.
        bool any = (gamingChecks[0] != null && gamingChecks[0].Checked) ||
                   (gamingChecks[3] != null && gamingChecks[3].Checked);
        // Apply needs a finished analysis, no held snapshot and at least one of the two selectors
        // checked.
        gamingApply.Enabled = gamingAnalyzed && !gamingSnapshot && any;
        if (gamingLaunchButton != null) {
            // Launch does not look at gamingSnapshot; a snapshot held by a persistent Apply is
            // refused inside LaunchGamingSession with a message instead.
            gamingLaunchButton.Enabled = gamingAnalyzed && !gamingSessionOwnsSnapshot && gamingSessionProcess == null;
        }
    }

    /// <summary>
    /// Lets the user pick a game executable, confirms, optionally switches the selected settings,
    /// starts the game and polls for its exit so StopGamingSession can restore the saved values.
    /// </summary>
    void LaunchGamingSession() {
        if (!gamingAnalyzed) {
            MessageBox.Show(this, "Analyze the gaming setup first, then choose any optional changes you want to include.",
                "Game session", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A persistent Apply or a running session already holds the saved snapshot; starting again
        // would overwrite those saved old values with the changed ones.
        if (gamingSnapshot || gamingSessionProcess != null) {
            MessageBox.Show(this, "Undo the current changes or wait for the active game session to finish before starting another.",
                "Game session", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using (OpenFileDialog picker = new OpenFileDialog {
            Title = "Choose the game's main executable",
            Filter = "Game application (*.exe)|*.exe",
            CheckFileExists = true,
            Multiselect = false
        }) {
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            string exe = picker.FileName;
            // The selectors are read with null checks here because this path can run without the
            // apply path's assumptions.
            bool wantsGameMode = gamingChecks != null && gamingChecks[0] != null && gamingChecks[0].Checked;
            bool wantsCapture = gamingChecks != null && gamingChecks[3] != null && gamingChecks[3].Checked;
            List<string> selected = new List<string>();
            if (wantsGameMode) selected.Add("enable Windows Game Mode");
            if (wantsCapture) selected.Add("turn off background game recording");
            // With both options selected the summary reads "Temporarily enable Windows Game Mode
            // and turn off background game recording." followed by the restore note; with none, no
            // registry value is touched.
            string changeSummary = selected.Count == 0
                ? "No Windows settings will be changed; this only launches the game."
                : "Temporarily " + string.Join(" and ", selected.ToArray()) + ". GarteMex will restore their previous values when this game's process exits.";
            string prompt = "Launch this game?\r\n\r\n" +
                Path.GetFileNameWithoutExtension(exe) + "\r\n\r\n" +
                changeSummary + "\r\n\r\n" +
                "Choose the game's main .exe, not Steam/Epic or another launcher. Keep GarteMex open while you play; closing GarteMex early restores settings immediately.";
            if (MessageBox.Show(this, prompt, "Temporary game session", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try {
                if (wantsGameMode || wantsCapture) {
                    // All three values are captured even when only one option is chosen; the
                    // changed flags set below decide which of them StopGamingSession writes back.
                    oldGameModeAuto = ReadUserValue(@"Software\Microsoft\GameBar", "AutoGameModeEnabled", out hadGameModeAuto);
                    oldGameModeAllow = ReadUserValue(@"Software\Microsoft\GameBar", "AllowAutoGameMode", out hadGameModeAllow);
                    oldCapture = ReadUserValue(@"System\GameConfigStore", "GameDVR_Enabled", out hadCapture);
                    gamingGameModeChanged = wantsGameMode;
                    gamingCaptureChanged = wantsCapture;
                    gamingSnapshot = true;
                    // Ownership is set before any registry write, so if a write below throws, the
                    // catch's StopGamingSession still restores the captured values.
                    gamingSessionOwnsSnapshot = true;

                    if (wantsGameMode) {
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\GameBar")) {
                            key.SetValue("AutoGameModeEnabled", 1, RegistryValueKind.DWord);
                            key.SetValue("AllowAutoGameMode", 1, RegistryValueKind.DWord);
                        }
                    }
                    if (wantsCapture) {
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"System\GameConfigStore"))
                            key.SetValue("GameDVR_Enabled", 0, RegistryValueKind.DWord);
                    }
                }
                // Shell execution starts the exe as the desktop shell would. Process.Start can
                // return null when no new process is created, and that case is turned into an
                // exception so the catch restores settings.
                gamingSessionProcess = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                if (gamingSessionProcess == null) throw new InvalidOperationException("Windows could not start the selected game.");
                gamingLaunchButton.Enabled = false;
                gamingLaunchButton.Text = "Game session running…";
                if (gamingApply != null) gamingApply.Enabled = false;
                if (gamingUndo != null) gamingUndo.Enabled = false;
                // Locks both selectors so the flags saved above cannot drift from the checkboxes
                // while the session runs.
                foreach (int index in new[] { 0, 3 }) if (gamingChecks[index] != null) gamingChecks[index].Enabled = false;
                gamingSummary.Text = "Game session active: " + Path.GetFileNameWithoutExtension(exe) + ". GarteMex will restore the selected settings when it closes.";
                RecordRecent("Started a temporary gaming session for " + Path.GetFileNameWithoutExtension(exe) + ".");

                // A WinForms timer ticks on the UI thread, so StopGamingSession can touch controls
                // directly; the game is checked every 1.2 seconds.
                gamingSessionTimer = new Timer { Interval = 1200 };
                gamingSessionTimer.Tick += (_, __) => {
                    if (gamingSessionProcess == null) return;
                    // A still-running game returns here. If HasExited throws, control falls
                    // through so the session still ends and settings come back.
                    try { if (!gamingSessionProcess.HasExited) return; }
                    catch { /* if the process state cannot be read, still restore */ }
                    StopGamingSession(false);
                };
                gamingSessionTimer.Start();
            } catch (Exception ex) {
                // If the failure came before gamingSessionOwnsSnapshot was set, the session owns no
                // snapshot and nothing is restored. After that point, the saved values are written back.
                StopGamingSession(false);
                gamingSummary.Text = "The game could not be launched; any temporary settings were restored.";
                MessageBox.Show(this, ex.Message, "Game session could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Ends a session: stops and disposes the poll timer, releases the process object, and writes
    /// back saved values only if the session owns the snapshot. When closing is true, no message
    /// box, label text or button refresh happens.
    /// </summary>
    void StopGamingSession(bool closing) {
        // Stopping the timer first keeps a pending tick from calling this method again.
        if (gamingSessionTimer != null) {
            gamingSessionTimer.Stop();
            gamingSessionTimer.Dispose();
            gamingSessionTimer = null;
        }
        // Reading ProcessName can throw once the process is gone. The catch still releases the
        // process and clears the field, so later checks treat the session as ended.
        try { if (gamingSessionProcess != null) { var ignored = gamingSessionProcess.ProcessName; gamingSessionProcess.Dispose(); gamingSessionProcess = null; } }
        catch { gamingSessionProcess.Dispose(); gamingSessionProcess = null; }

        // A persistent Apply sets gamingSnapshot without ownership, so its values are left for
        // Undo rather than restored here.
        if (gamingSessionOwnsSnapshot) {
            try {
                if (gamingGameModeChanged) {
                    // Each restore either writes the old object back or deletes a value that did
                    // not exist before the change.
                    RestoreUserValue(@"Software\Microsoft\GameBar", "AutoGameModeEnabled", oldGameModeAuto, hadGameModeAuto);
                    RestoreUserValue(@"Software\Microsoft\GameBar", "AllowAutoGameMode", oldGameModeAllow, hadGameModeAllow);
                }
                if (gamingCaptureChanged) RestoreUserValue(@"System\GameConfigStore", "GameDVR_Enabled", oldCapture, hadCapture);
                // The flags are cleared only after every restore succeeded. If one throws, they
                // stay set and the catch leaves the same saved values for another attempt.
                gamingSnapshot = false;
                gamingSessionOwnsSnapshot = false;
                gamingGameModeChanged = false;
                gamingCaptureChanged = false;
                gamingUndo.Enabled = false;
                RecordRecent("Restored the Windows settings from the temporary game session.");
            } catch (Exception ex) {
                if (!closing) MessageBox.Show(this, "GarteMex could not restore every game-session setting. Use Undo Changes to retry. " + ex.Message, "Restore needed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // The label and button reset is skipped when closing, since the form is going away.
        if (!closing && gamingLaunchButton != null) {
            gamingLaunchButton.Text = "Choose & Launch Game Session";
            gamingSummary.Text = "Game session ended. Previous selected Windows settings have been restored.";
            UpdateGamingApplyButton();
            // Re-analysis runs after the restore so the shown status reflects the restored values
            // rather than the session's temporary ones.
            if (gamingAnalyzed) {
                // Refresh the analysis after the temporary settings are restored.
                AnalyzeGamingSetup();
            }
        }
    }

    /// <summary>
    /// Builds one card for a single tweak identified by key. detect gives a display value; capture
    /// gives the value to save, where blank means unavailable. apply and restore take a saved value
    /// and return text whose "APPLIED:" prefix marks success. The locals saved and analyzed live in
    /// the click handlers' closure and carry state between clicks. The captured value is also
    /// stored through savedSettings, so Restore still works after the program restarts.
    /// </summary>
    void AddGamingAdvancedBoost(Control host, string title, string detail, string key,
                                Func<string> detect, Func<string> capture, Func<string, string> apply,
                                Func<string, string> restore, string confirmation) {
        var group = new Panel { Tag = "gaming-boost-card", Cursor = Cursors.Default };
        StyleGamingBoostTile(group);
        host.Controls.Add(group);

        LabelAt(group, title, 10, 4, 286, 14, 8, Color.White).Font =
            new Font("Segoe UI Semibold", 8f);
        var detailLabel = LabelAt(group, detail, 10, 19, 286, 20, 7,
            Color.FromArgb(190, 216, 239));
        var state = LabelAt(group, "Select Analyze to check this option.", 10, 39, 286, 12, 7,
            Color.FromArgb(167, 190, 220));
        state.AutoEllipsis = true;
        string originalDetail = detail;

        var analyze = ButtonAt(group, "Analyze", 10, 47, 80, 20, false);
        analyze.Font = new Font("Segoe UI Semibold", 7f);
        var boost = ButtonAt(group, "Apply Boost", 95, 47, 104, 20, false);
        boost.Font = new Font("Segoe UI Semibold", 7f);
        var undo = ButtonAt(group, "Restore", 204, 47, 80, 20, false);
        undo.Font = new Font("Segoe UI Semibold", 7f);

        // A value stored by an earlier run means the tweak may still be applied, so the card
        // starts in the Restore state.
        string saved = savedSettings == null ? null : savedSettings.GamingTweak(key);
        bool analyzed = false;
        // For these three keys, a stored value that equals what capture reports now is dropped, so
        // the card starts with Analyze instead of Restore. If capture throws, the stored value is
        // kept.
        if (!string.IsNullOrWhiteSpace(saved) &&
            new[] { "memory-performance", "service-grouping", "kernel-response" }.Contains(key)) {
            // A saved value that equals the current system value is not an
            // active tuning choice awaiting Restore.
            try { if (string.Equals(saved, capture(), StringComparison.Ordinal)) { savedSettings.ClearGamingTweak(key); saved = null; } }
            catch { /* Keep an unverifiable saved value available for manual Restore */ }
        }
        // Exactly one of Analyze and Restore starts enabled. Apply always waits for a successful
        // Analyze.
        undo.Enabled = !string.IsNullOrWhiteSpace(saved);
        boost.Enabled = false;
        analyze.Enabled = !undo.Enabled;
        if (undo.Enabled) {
            detailLabel.Text = "Applied · stays after restart until Restore";
            state.Text = "Restore is available.";
        }

        // Primary buttons get the bright blue palette and secondary ones the dark blue, including
        // the border and the hover colour.
        Action<Button, bool> setActionStyle = (button, primary) => {
            button.BackColor = primary ? Color.FromArgb(0, 151, 255) : Color.FromArgb(26, 78, 124);
            button.FlatAppearance.BorderColor = primary ? Color.FromArgb(95, 225, 255) : Color.FromArgb(49, 154, 215);
            button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(0, 181, 255) : Color.FromArgb(31, 111, 177);
        };
        setActionStyle(undo, undo.Enabled);

        analyze.Click += (_, __) => {
            analyze.Enabled = false;
            analyze.Text = "Checking…";
            state.Text = "Reading the current Windows setting…";
            try {
                string current = detect();
                string capturedValue = capture();
                // A blank capture is the "not available" signal; a thrown exception goes to the
                // catch and shows the error text instead.
                bool available = !string.IsNullOrWhiteSpace(capturedValue);
                analyzed = available;
                // Apply stays off while a saved value is still waiting for Restore, even if
                // Analyze succeeds.
                boost.Enabled = available && !undo.Enabled;
                setActionStyle(boost, boost.Enabled);
                state.Text = available ? "Checked · ready to apply." : "Not available on this PC.";
                SetHelp(state, "Current Windows value: " + (string.IsNullOrWhiteSpace(current) ? "not reported" : current));
                if (!available) MessageBox.Show(this, "This option is not available on this PC.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) {
                analyzed = false;
                boost.Enabled = false;
                setActionStyle(boost, false);
                state.Text = "Check failed · see the error details.";
                SetHelp(state, ex.Message);
                MessageBox.Show(this, "Windows could not check this option.\r\n\r\n" + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally {
                analyze.Text = "Analyze";
                // Analyze is re-enabled only when no restore is pending, so an applied tweak
                // cannot be re-analyzed and applied a second time.
                analyze.Enabled = !undo.Enabled;
            }
        };

        boost.Click += (_, __) => {
            // analyzed is cleared after every apply or restore, so each Apply needs a fresh
            // Analyze.
            if (!analyzed) {
                MessageBox.Show(this, "Choose Analyze first.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, confirmation, "Apply gaming boost", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes) return;
            boost.Enabled = false;
            setActionStyle(boost, false);
            boost.Text = "Applying…";
            state.Text = "Applying the selected Windows setting…";
            try {
                // The value is captured again at click time instead of reusing the Analyze result,
                // so the saved value is the setting just before the change.
                saved = capture();
                if (string.IsNullOrWhiteSpace(saved)) {
                    analyzed = false;
                    state.Text = "Not available on this PC.";
                    MessageBox.Show(this, "This option is not available on this PC.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The value is stored before apply runs, so a failure or crash partway through
                // still leaves a value for Restore.
                if (savedSettings != null) savedSettings.SaveGamingTweak(key, saved);
                string result = apply(saved);
                // Any result without the APPLIED: prefix, in any letter case, is treated as a
                // failure.
                if (result.StartsWith("APPLIED:", StringComparison.OrdinalIgnoreCase)) {
                    undo.Enabled = true; setActionStyle(undo, true);
                    analyze.Enabled = false;
                    analyzed = false;
                    detailLabel.Text = "Applied · stays after restart until Restore";
                    state.Text = "Applied · Restore is available.";
                    RecordRecent(title + ": " + result);
                } else {
                    // After a failed apply, the saved value is compared with a fresh capture. If
                    // they are equal, nothing changed, so the stored value is dropped and Analyze
                    // comes back. If they differ, or capture throws and noChange stays false,
                    // Restore is offered.
                    bool noChange = false;
                    try { noChange = string.Equals(saved, capture(), StringComparison.Ordinal); } catch { }
                    if (noChange) {
                        if (savedSettings != null) savedSettings.ClearGamingTweak(key);
                        saved = null;
                        undo.Enabled = false; analyze.Enabled = true;
                        detailLabel.Text = originalDetail;
                        state.Text = "Apply failed · no change was kept.";
                    } else {
                        undo.Enabled = true; analyze.Enabled = false;
                        detailLabel.Text = "Saved value available · use Restore";
                        state.Text = "Apply failed · Restore is available.";
                    }
                    setActionStyle(undo, undo.Enabled);
                    analyzed = false;
                    boost.Enabled = false;
                    setActionStyle(boost, false);
                    string recovery = noChange
                        ? "No settings were left changed. Choose Analyze to retry."
                        : "Some values may have changed. Use Restore to return to the saved values.";
                    // Status prefixes are stripped for display; for example "ERROR: access denied"
                    // becomes " access denied".
                    MessageBox.Show(this, "Windows could not apply this option. " +
                        result.Replace("ERROR:", "").Replace("CANCELLED:", "").Replace("TIMEOUT:", "") + "\r\n\r\n" + recovery,
                        title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    RecordRecent(title + ": " + result);
                }
            } catch (Exception ex) {
                // saved may hold the fresh capture or the value from an earlier run; if either is
                // present, Restore is offered instead of a retry.
                bool hasSavedValue = !string.IsNullOrWhiteSpace(saved);
                // Apply comes back only when nothing is waiting for restore and the last Analyze
                // succeeded.
                undo.Enabled = hasSavedValue; analyze.Enabled = !hasSavedValue; boost.Enabled = !hasSavedValue && analyzed != false;
                setActionStyle(undo, undo.Enabled);
                setActionStyle(boost, boost.Enabled);
                state.Text = hasSavedValue ? "Apply failed · Restore is available." : "Apply failed · see the error details.";
                MessageBox.Show(this, "Windows could not apply this option. " + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally {
                boost.Text = "Apply Boost";
            }
        };

        undo.Click += (_, __) => {
            undo.Enabled = false;
            setActionStyle(undo, false);
            undo.Text = "Restoring…";
            state.Text = "Restoring the saved Windows setting…";
            try {
                string savedValue = saved;
                // If the closure holds no value, for example after a failed apply cleared nothing
                // useful, the stored copy from savedSettings is used.
                if (string.IsNullOrWhiteSpace(savedValue) && savedSettings != null) savedValue = savedSettings.GamingTweak(key);
                string result = restore(savedValue);
                // On success both the closure copy and the stored copy are cleared. Apply stays
                // off until the next Analyze.
                if (result.StartsWith("APPLIED:", StringComparison.OrdinalIgnoreCase)) {
                    saved = null;
                    if (savedSettings != null) savedSettings.ClearGamingTweak(key);
                    boost.Enabled = false;
                    setActionStyle(boost, false);
                    analyze.Enabled = true;
                    analyzed = false;
                    detailLabel.Text = originalDetail;
                    state.Text = "Restored the previous setting.";
                    RecordRecent(title + ": " + result);
                } else {
                    // On failure nothing is cleared, so Restore can be tried again with the same
                    // saved value.
                    undo.Enabled = true; setActionStyle(undo, true);
                    state.Text = "Restore failed · see the error details.";
                    MessageBox.Show(this, "Windows could not restore the previous option. " + result.Replace("ERROR:", ""),
                        title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            } catch (Exception ex) {
                undo.Enabled = true; setActionStyle(undo, true);
                state.Text = "Restore failed · see the error details.";
                SetHelp(state, ex.Message);
                MessageBox.Show(this, "Windows could not restore the previous option. " + ex.Message,
                    title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally {
                undo.Text = "Restore";
            }
        };

        SetHelp(group, "Analyze, Apply Boost, and Restore the previous setting.");
    }

    /// <summary>
    /// Returns eight status lines in fixed order. Slot 0 is Game Mode, 1 the dedicated-GPU verdict,
    /// 2 the refresh rate, 3 background recording, 4 the scanner summary, 5 the power plan, 6 free
    /// space, and 7 the adapter list. Most probes have their own fallback text, so one failed query
    /// does not empty the other slots.
    /// </summary>
    internal static string[] DetectGamingStatus() {
        string[] result = new string[8];
        result[0] = GameModeStatus();

        uint maxRefresh = 0;
        var seenGpuNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dedicatedGpus = new List<string>();
        var integratedGpus = new List<string>();
        var otherGpus = new List<string>();
        try {
            using (ManagementObjectSearcher gpu = new ManagementObjectSearcher(@"root\CIMV2", "SELECT Name,DriverVersion,CurrentRefreshRate FROM Win32_VideoController"))
            using (ManagementObjectCollection gpus = gpu.Get()) {
                foreach (ManagementObject item in gpus) using (item) {
                    uint parsed;
                    // Keeps the highest refresh rate across all adapters; adapters reporting 60
                    // and 144 give 144. Values that do not parse are skipped.
                    if (uint.TryParse(Convert.ToString(item["CurrentRefreshRate"]), out parsed)) maxRefresh = Math.Max(maxRefresh, parsed);
                    AddDetectedGpu(Convert.ToString(item["Name"]), Convert.ToString(item["DriverVersion"]),
                        seenGpuNames, dedicatedGpus, integratedGpus, otherGpus);
                }
            }
        } catch { }
        try {
            // The second query adds display-class devices that the video-controller query did not
            // list. The name set skips ones already seen, ignoring letter case.
            using (ManagementObjectSearcher pnp = new ManagementObjectSearcher(@"root\CIMV2", "SELECT Name FROM Win32_PnPEntity WHERE PNPClass='Display'"))
            using (ManagementObjectCollection displays = pnp.Get()) {
                foreach (ManagementObject display in displays) using (display) {
                    AddDetectedGpu(Convert.ToString(display["Name"]), "", seenGpuNames,
                        dedicatedGpus, integratedGpus, otherGpus);
                }
            }
        } catch { }
        // The verdict rests only on the name-based classification in AddDetectedGpu.
        result[1] = dedicatedGpus.Count > 0
            ? "Dedicated GPU detected · preferred for demanding games"
            : "No dedicated GPU was identified";
        result[2] = maxRefresh > 0 ? maxRefresh + " Hz currently reported by Windows" : "Refresh rate unavailable";
        var graphicsLines = new List<string>();
        if (dedicatedGpus.Count > 0) graphicsLines.Add("Dedicated GPU: " + string.Join("  |  ", dedicatedGpus.ToArray()) + " · preferred for gaming");
        if (integratedGpus.Count > 0) graphicsLines.Add("Integrated GPU: " + string.Join("  |  ", integratedGpus.ToArray()));
        if (otherGpus.Count > 0) graphicsLines.Add("Other display adapter: " + string.Join("  |  ", otherGpus.ToArray()));
        // Each non-empty group becomes one line, and the groups are joined with CRLF in the order
        // dedicated, integrated, other.
        result[7] = graphicsLines.Count == 0 ? "Graphics adapters unavailable" : string.Join("\r\n", graphicsLines.ToArray());
        result[3] = CaptureStatus();
        // Only the second scan category is requested, and the summary of the result at index 1 is
        // used.
        try { result[4] = PcScanner.Scan(new[] { false, true, false, false, false })[1].Summary; } catch { result[4] = "Status unavailable"; }
        // powercfg prints the scheme name in parentheses at the end, so "… (Balanced)" becomes
        // "Active plan: Balanced". Output without a closing parenthesis after an opening one gets
        // the generic text.
        string plan = CaptureCommand("powercfg.exe", "/getactivescheme").Trim();
        int left = plan.LastIndexOf('('), right = plan.LastIndexOf(')');
        result[5] = left >= 0 && right > left ? "Active plan: " + plan.Substring(left + 1, right - left - 1) : "Active Windows power plan detected";
        try {
            string root = Path.GetPathRoot(Environment.SystemDirectory);
            DriveInfo drive = new DriveInfo(root);
            // 1073741824 is 2^30 bytes, so 53687091200 free bytes show as "50.0 GiB free on C:\".
            result[6] = (drive.AvailableFreeSpace / 1073741824.0).ToString("0.0") + " GiB free on " + root;
        } catch { result[6] = "Storage status unavailable"; }
        return result;
    }

    // Slots 0 and 3 are read on their own too, for the Step 3 selectors (SetSelectedImprovementStates).
    static string GameModeStatus() {
        try {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\GameBar")) {
                object value = key == null ? null : key.GetValue("AutoGameModeEnabled");
                // A missing key or missing value counts as 0, which is reported as not enabled.
                bool enabled = Convert.ToInt32(value ?? 0) == 1;
                return enabled ? "Enabled · No change recommended" : "Available · Select to enable";
            }
        } catch { return "Status unavailable"; }
    }
    static string CaptureStatus() {
        try {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"System\GameConfigStore")) {
                object value = key == null ? null : key.GetValue("GameDVR_Enabled");
                // Here a missing value counts as 1, so recording is reported as disabled only when
                // the value is explicitly 0.
                bool disabled = Convert.ToInt32(value ?? 1) == 0;
                return disabled ? "Background recording disabled" : "Available · Select to disable background recording";
            }
        } catch { return "Status unavailable"; }
    }

    /// <summary>
    /// Sorts one adapter name into dedicated, integrated or other by lowercase substrings. Blank
    /// names and names already in the set are ignored.
    /// </summary>
    static void AddDetectedGpu(string rawName, string rawVersion, HashSet<string> names, List<string> dedicated,
                               List<string> integrated, List<string> other) {
        string name = (rawName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name) || !names.Add(name)) return;
        string version = (rawVersion ?? "").Trim();
        // A name "Adapter X" with version "31.0.1" gives "Adapter X · driver 31.0.1"; an empty
        // version adds nothing.
        string line = name + (string.IsNullOrWhiteSpace(version) ? "" : " · driver " + version);
        string lower = name.ToLowerInvariant();
        bool looksIntegrated = lower.Contains("intel(r) uhd") || lower.Contains("intel(r) hd") ||
            lower.Contains("iris") || lower.Contains("radeon(tm) graphics") || lower.Contains("vega graphics");
        bool looksDedicated = lower.Contains("geforce") || lower.Contains("quadro") || lower.Contains("nvidia rtx") ||
            lower.Contains("radeon rx") || lower.Contains("radeon pro") || lower.Contains("intel(r) arc") ||
            lower.Contains("intel arc");
        // Dedicated is tested first, so a name matching both substring lists counts as dedicated;
        // a name matching neither goes to other.
        if (looksDedicated) dedicated.Add(line);
        else if (looksIntegrated) integrated.Add(line);
        else other.Add(line);
    }

    /// <summary>
    /// Distinguishes an absent value from a present one. existed is true only when the key opens
    /// and the name is among its value names, which lets restore delete a value that was never
    /// there.
    /// </summary>
    static object ReadUserValue(string path, string name, out bool existed) {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path)) {
            existed = key != null && Array.IndexOf(key.GetValueNames(), name) >= 0;
            return existed ? key.GetValue(name) : null;
        }
    }
    /// <summary>
    /// Recreates the key if needed. A value that existed is written back with its kind taken from
    /// the saved object's type; one that did not is deleted, and false means a missing value is not
    /// an error.
    /// </summary>
    static void RestoreUserValue(string path, string name, object value, bool existed) {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path)) {
            if (existed) key.SetValue(name, value);
            else key.DeleteValue(name, false);
        }
    }

    /// <summary>
    /// Makes the selected changes until Undo. It captures only the values it will change and sets
    /// gamingSnapshot without session ownership, so StopGamingSession leaves these values alone.
    /// </summary>
    void ApplyGamingImprovements() {
        if (gamingChecks == null || !gamingAnalyzed) return;
        bool wantsGameMode = gamingChecks[0].Checked;
        bool wantsCapture = gamingChecks[3].Checked;
        // With nothing selected, only the button state is refreshed.
        if (!wantsGameMode && !wantsCapture) { UpdateGamingApplyButton(); return; }
        try {
            if (wantsGameMode) {
                oldGameModeAuto = ReadUserValue(@"Software\Microsoft\GameBar", "AutoGameModeEnabled", out hadGameModeAuto);
                oldGameModeAllow = ReadUserValue(@"Software\Microsoft\GameBar", "AllowAutoGameMode", out hadGameModeAllow);
            }
            if (wantsCapture) oldCapture = ReadUserValue(@"System\GameConfigStore", "GameDVR_Enabled", out hadCapture);
            // A null resource in a using statement is allowed, so an unselected option opens no
            // key and writes nothing.
            using (RegistryKey key = wantsGameMode ? Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\GameBar") : null) {
                if (key != null) { key.SetValue("AutoGameModeEnabled", 1, RegistryValueKind.DWord); key.SetValue("AllowAutoGameMode", 1, RegistryValueKind.DWord); }
            }
            using (RegistryKey key = wantsCapture ? Registry.CurrentUser.CreateSubKey(@"System\GameConfigStore") : null) {
                if (key != null) key.SetValue("GameDVR_Enabled", 0, RegistryValueKind.DWord);
            }
            // The flags and gamingSnapshot are set only after both writes return; if a write
            // throws, control goes to the catch with them unchanged.
            gamingGameModeChanged = wantsGameMode;
            gamingCaptureChanged = wantsCapture;
            gamingSnapshot = true;
            gamingUndo.Enabled = true;
            // The selectors are locked so the changed flags keep matching what was written until
            // Undo.
            gamingChecks[0].Enabled = false; gamingChecks[3].Enabled = false;
            gamingSummary.Text = "Selected changes applied. Restart the game to compare; Undo restores your previous settings.";
            UpdateGamingApplyButton();
            RecordRecent("Applied selected Gaming Performance improvements.");
        } catch (Exception ex) {
            MessageBox.Show(this, "The selected gaming improvements could not be applied. " + ex.Message, "Gaming Performance", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
}
