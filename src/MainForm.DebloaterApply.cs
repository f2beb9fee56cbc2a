/*
 * Applies debloating changes chosen in the form's checkboxes or in an automatic preset, and builds
 * the per-item restore controls and their PowerShell scripts. ApplyDebloaterSelections gathers
 * tweaks, apps and preferences and asks the user to confirm. It then writes a JSON config and
 * starts the bundled script through an elevated PowerShell process on a background task.
 * PollDebloaterApply returns early until that task and then the process have finished, stops
 * debloaterApplyTimer and shows the log through ShowDebloaterRunReport. The two methods share
 * debloaterApplyStartTask, debloaterApplyProcess, debloaterRunLog and automaticPendingPreferences,
 * and the start must happen before the polling. The restore side generates script text per item
 * and only throws when an item cannot be undone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Takes selections from the UI when preset is null, otherwise entirely from the preset's
        /// items. It starts the run and returns at once; PollDebloaterApply finishes the work.
        /// Every early return before the final block leaves the UI unchanged.
        /// </summary>
        private void ApplyDebloaterSelections(AutomaticDebloatPlan preset = null)
        {
            // A second run is refused while one is active, so the shared task, process and log
            // fields are never overwritten mid-run.
            if (DebloaterBusy)
            {
                MessageBox.Show(this, "Wait for the current Windows operation to finish.", "Operation in progress");
                return;
            }

            try
            {
                // The restore-point flag and removal scope come from one source only: from the
                // preset or from the two controls, never mixed.
                bool createRestorePoint = preset == null ? debloaterRestorePoint.Checked : preset.RestorePoint;
                int removalScope = preset == null ? debloaterRemovalScope.SelectedIndex : preset.RemovalScope;
                // Tweaks and apps go into the config file. Preferences are kept aside and handled
                // after the process exits. Labels are only used for the confirmation text.
                List<AdvancedDebloatChoice> preferences = new List<AdvancedDebloatChoice>();
                List<object> tweaks = new List<object>();
                List<string> labels = new List<string>();
                List<string> apps = new List<string>();

                if (preset == null)
                {
                    foreach (KeyValuePair<string, CheckBox> pair in debloaterFeatureChecks)
                    {
                        if (!pair.Value.Checked)
                        {
                            continue;
                        }

                        string key = pair.Key;
                        // Each tweak is a Name/Value pair with Value always true, which is the
                        // shape the config's Tweaks list uses.
                        tweaks.Add(new Dictionary<string, object> { { "Name", key }, { "Value", true } });
                        // A checked key with no matching feature is still sent as a tweak but gets
                        // no label, so the label count can be lower than the change count.
                        DebloatOption feature = debloaterFeatures.FirstOrDefault(delegate(DebloatOption x) { return x.Id == key; });
                        if (feature != null)
                        {
                            labels.Add(feature.Label);
                        }
                    }

                    // Every id in every selected group is added without checking any checkbox. An
                    // id that is also checked individually, or that appears in two groups, is
                    // added twice.
                    foreach (List<string> group in debloaterSelectedGroups.Values)
                    {
                        foreach (string id in group)
                        {
                            string featureId = id;
                            tweaks.Add(new Dictionary<string, object> { { "Name", featureId }, { "Value", true } });
                            DebloatOption feature = debloaterFeatures.FirstOrDefault(delegate(DebloatOption x) { return x.Id == featureId; });
                            if (feature != null)
                            {
                                labels.Add(feature.Label);
                            }
                        }
                    }

                    // Apps are sent by Id only, without a Name/Value wrapper.
                    foreach (KeyValuePair<string, CheckBox> pair in debloaterAppChecks)
                    {
                        if (!pair.Value.Checked)
                        {
                            continue;
                        }

                        string key = pair.Key;
                        apps.Add(key);
                        DebloatOption app = debloaterApps.FirstOrDefault(delegate(DebloatOption x) { return x.Id == key; });
                        if (app != null)
                        {
                            labels.Add(app.Label);
                        }
                    }

                    foreach (KeyValuePair<string, CheckBox> pair in debloaterAdvancedChecks)
                    {
                        if (pair.Value.Checked)
                        {
                            tweaks.Add(new Dictionary<string, object> { { "Name", pair.Key }, { "Value", true } });
                            // Only two keys get their own label; any other checked advanced key is
                            // labelled as the third option.
                            labels.Add(pair.Key == "RemoveGamingApps" ? "Remove Xbox App and Xbox Game Bar" : pair.Key == "RemoveHPApps" ? "Remove HP OEM apps" : "Force-remove Microsoft Edge");
                        }
                    }
                }
                else
                {
                    // A preset item contributes one label (its Title) however many feature ids it
                    // carries. An item may add features, an app and a preference at the same time.
                    foreach (AutomaticDebloatItem item in preset.Items)
                    {
                        labels.Add(item.Title);
                        if (item.FeatureIds != null)
                        {
                            foreach (string featureId in item.FeatureIds)
                            {
                                tweaks.Add(new Dictionary<string, object> { { "Name", featureId }, { "Value", true } });
                            }
                        }
                        if (item.AppId != null)
                        {
                            apps.Add(item.AppId);
                        }
                        if (item.Preference != null)
                        {
                            preferences.Add(item.Preference);
                        }
                    }
                }

                // Preferences count as a real selection, so a preset made only of preferences
                // still runs the script with empty Tweaks and Apps lists.
                if (tweaks.Count == 0 && apps.Count == 0 && preferences.Count == 0)
                {
                    MessageBox.Show(this, "Select at least one Windows setting or app first.", "Nothing selected", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }

                CheckBox edgeCheck;
                // This extra confirmation only applies to UI selections. A preset never prompts
                // here, even if it contains that option.
                if (preset == null && debloaterAdvancedChecks.TryGetValue("ForceRemoveEdge", out edgeCheck) && edgeCheck.Checked &&
                    MessageBox.Show(this, "Force-removing Edge can break Windows features or other apps. Continue only if you specifically need this and have a recovery plan.\n\nDo you still want to include it?", "High-risk Windows change", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                {
                    return;
                }

                // Shows at most ten labels. For example, 13 labels give ten bullet lines plus "and
                // 3 more".
                string summary = string.Join("\n", labels.Take(10).Select(delegate(string x) { return "  • " + x; }).ToArray());
                if (labels.Count > 10)
                {
                    summary += "\n  • and " + (labels.Count - 10) + " more";
                }

                // Preferences are counted with tweaks as settings, so 4 tweaks, 2 preferences and
                // 3 apps read as "Apply 6 Windows setting(s) and remove 3 app(s)".
                string question = "Apply " + (tweaks.Count + preferences.Count) + " Windows setting(s) and remove " + apps.Count + " app(s)?\n\n" + summary + "\n\n" +
                    (createRestorePoint ? "A Windows restore point will be requested first.\n" : "No restore point will be requested.\n") +
                    "Windows may ask you to approve administrator access. GarteMex will show the run status and report.";
                if (MessageBox.Show(this, question, "Review Windows changes", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                {
                    return;
                }

                // The total used only for the progress text; each tweak, app and preference counts
                // as one.
                int changeCount = tweaks.Count + apps.Count + preferences.Count;
                string scriptPath = ExtractBundledDebloater();
                string configFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteMex Gaming", "Debloater Configs");
                Directory.CreateDirectory(configFolder);
                // The file name has one-second resolution, so two runs started within the same
                // second write to the same config path.
                string configPath = Path.Combine(configFolder, "Selected-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");

                // CreateRestorePoint is always the first deployment entry, whether it is true or
                // false.
                List<object> deployment = new List<object> { new Dictionary<string, object> { { "Name", "CreateRestorePoint" }, { "Value", createRestorePoint } } };
                if (apps.Count > 0)
                {
                    // Scope entries are written only when apps are being removed. UI/preset index
                    // 0 is written as UserSelectionIndex 0 with AppRemovalScopeIndex 1; any other
                    // index is written as AppRemovalScopeIndex 0, so the two index spaces are not
                    // the same.
                    if (removalScope == 0)
                    {
                        deployment.Add(new Dictionary<string, object> { { "Name", "UserSelectionIndex" }, { "Value", 0 } });
                        deployment.Add(new Dictionary<string, object> { { "Name", "AppRemovalScopeIndex" }, { "Value", 1 } });
                    }
                    else
                    {
                        deployment.Add(new Dictionary<string, object> { { "Name", "AppRemovalScopeIndex" }, { "Value", 0 } });
                    }
                }

                // Preferences are not part of this config. They stay in
                // automaticPendingPreferences for FinishAutomaticPreferences after the process
                // exits.
                Dictionary<string, object> config = new Dictionary<string, object>
                {
                    { "Version", "1.0" },
                    { "Name", "GarteMex Gaming selected Debloater options" },
                    { "Tweaks", tweaks },
                    { "Apps", apps },
                    { "Deployment", deployment }
                };
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Raises the serializer limit to 4 MiB (4 × 1024 × 1024 characters) so a large
                // selection is not rejected.
                serializer.MaxJsonLength = 4194304;
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(configPath, serializer.Serialize(config), new UTF8Encoding(false));

                // Each run gets its own timestamped log folder, so earlier logs are not
                // overwritten.
                string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteMex Gaming", "Debloater Logs", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                Directory.CreateDirectory(logFolder);
                // Stored in a field because ShowDebloaterRunReport reads this path after the
                // process ends.
                debloaterRunLog = Path.Combine(logFolder, "Win11Debloat.log");
                // The restore-point request is passed twice: in the config's Deployment list and
                // as a switch when enabled. Paths are wrapped in double quotes so spaces in
                // profile paths survive.
                string arguments = "-NoLogo -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath + "\" -CLI -Silent -LogPath \"" + logFolder + "\" -Config \"" + configPath + "\"" + (createRestorePoint ? " -CreateRestorePoint" : "");

                if (debloaterApplyButton != null)
                {
                    debloaterApplyButton.Enabled = false;
                    debloaterApplyButton.Text = "Applying selected changes…";
                }
                if (debloaterStatusSummary != null)
                {
                    debloaterStatusSummary.Text = "Applying your selected changes. Keep GarteMex open; administrator approval may be required.";
                }
                ShowDebloaterApplyProgress(changeCount);

                // The "runas" verb only works with UseShellExecute true; it is what raises the
                // administrator prompt.
                ProcessStartInfo startInfo = new ProcessStartInfo("powershell.exe", arguments)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // Set before the start so FinishAutomaticPreferences can find it; every failure
                // path below clears it again.
                automaticPendingPreferences = preferences;
                // Process.Start waits while the elevation prompt is open, so it runs off the UI
                // thread. Any exception it throws is stored in the task and comes out in
                // PollDebloaterApply, not in the catch blocks here.
                debloaterApplyStartTask = Task.Run(delegate { return Process.Start(startInfo); });
                debloaterApplyTimer.Start();
            }
            catch (Win32Exception ex)
            {
                // Clears the pending preferences so a later completion does not apply them for a
                // run that never started.
                automaticPendingPreferences = null;
                ResetDebloaterApplyButton();
                // Native error 1223 is treated as the user declining the administrator prompt,
                // which the code reports as information rather than an error.
                if (ex.NativeErrorCode == 1223)
                {
                    MessageBox.Show(this, "Administrator approval was cancelled. No Debloater changes were made.", "Debloater not started", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                else
                {
                    MessageBox.Show(this, "Windows could not start the selected operation.\r\n\r\n" + ex.Message, "Debloater unavailable", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            catch (Exception ex)
            {
                // Covers failures while preparing the run, such as extracting the script or
                // writing the config and log folders.
                automaticPendingPreferences = null;
                ResetDebloaterApplyButton();
                MessageBox.Show(this, "The selected Debloater options could not be prepared.\r\n\r\n" + ex.Message, "Debloater unavailable", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Replaces the selection count with a running message and an indeterminate bar. For
        /// example, a count of 1 gives "Applying 1 selected change…" and 3 gives "changes". Each
        /// control is optional and skipped when null.
        /// </summary>
        private void ShowDebloaterApplyProgress(int count)
        {
            if (debloaterSelectionCount != null)
            {
                debloaterSelectionCount.Visible = false;
            }
            if (debloaterApplyProgressText != null)
            {
                string noun = count == 1 ? "change" : "changes";
                debloaterApplyProgressText.Text = string.Format("Applying {0} selected {1}… This may take a few minutes. Keep GarteMex open.", count, noun);
                debloaterApplyProgressText.Visible = true;
                debloaterApplyProgressText.BringToFront();
            }
            if (debloaterApplyProgress != null)
            {
                // Marquee style is used because the process reports no progress until it exits.
                debloaterApplyProgress.Style = ProgressBarStyle.Marquee;
                debloaterApplyProgress.MarqueeAnimationSpeed = 24;
                debloaterApplyProgress.Visible = true;
                debloaterApplyProgress.BringToFront();
            }
        }

        /// <summary>
        /// Undoes ShowDebloaterApplyProgress: stops the animation, resets the bar to an empty
        /// blocks bar, clears the text and shows the selection count again.
        /// </summary>
        private void HideDebloaterApplyProgress()
        {
            if (debloaterApplyProgress != null)
            {
                debloaterApplyProgress.MarqueeAnimationSpeed = 0;
                debloaterApplyProgress.Style = ProgressBarStyle.Blocks;
                debloaterApplyProgress.Value = 0;
                debloaterApplyProgress.Visible = false;
            }
            if (debloaterApplyProgressText != null)
            {
                debloaterApplyProgressText.Visible = false;
                debloaterApplyProgressText.Text = "";
            }
            if (debloaterSelectionCount != null)
            {
                debloaterSelectionCount.Visible = true;
            }
        }

        /// <summary>
        /// Returns the apply button and the progress controls to their idle state. It is used after
        /// success and on every failure path.
        /// </summary>
        private void ResetDebloaterApplyButton()
        {
            if (debloaterApplyButton != null)
            {
                debloaterApplyButton.Enabled = true;
                debloaterApplyButton.Text = "Review and Apply Selected Changes";
            }
            HideDebloaterApplyProgress();
        }

        /// <summary>
        /// Works in two phases: first it waits for the start task and takes its Process, then it
        /// waits for that process to exit. Each call returns at once until the current phase is
        /// done, so it is meant to be called repeatedly while the timer runs.
        /// </summary>
        private void PollDebloaterApply()
        {
            try
            {
                if (debloaterApplyStartTask != null)
                {
                    // The elevation prompt may still be open; nothing changes until the task
                    // completes.
                    if (!debloaterApplyStartTask.IsCompleted)
                    {
                        return;
                    }
                    // GetResult rethrows the task's own exception, such as a Win32Exception from a
                    // cancelled prompt, which the catch below handles.
                    debloaterApplyProcess = debloaterApplyStartTask.GetAwaiter().GetResult();
                    debloaterApplyStartTask = null;
                    // A null result means nothing was started, so it is treated as a failure
                    // instead of waiting forever.
                    if (debloaterApplyProcess == null)
                    {
                        throw new InvalidOperationException("Windows did not start the selected operation.");
                    }
                }
                if (debloaterApplyProcess == null || !debloaterApplyProcess.HasExited)
                {
                    return;
                }

                // The timer is stopped first so no further call processes the same finished
                // process again.
                debloaterApplyTimer.Stop();
                // The exit code must be read before Dispose; only 0 counts as success throughout
                // the rest of this method.
                int exitCode = debloaterApplyProcess.ExitCode;
                debloaterApplyProcess.Dispose();
                debloaterApplyProcess = null;
                // Handles the pending preferences and returns their report text, which may be
                // empty.
                string report = FinishAutomaticPreferences(exitCode == 0, null);
                ResetDebloaterApplyButton();
                if (debloaterStatusSummary != null)
                {
                    debloaterStatusSummary.Text = exitCode == 0
                        ? "Operation finished. Review the in-app report, then refresh status to verify the results."
                        : "Operation ended with an error. Review the in-app report for details.";
                }
                RecordRecent(exitCode == 0 ? "Completed selected Windows Debloater changes." : "Windows Debloater reported an error while applying selected changes.");
                // This replaces the report body with the log, so the preference report must be
                // appended after it and not before.
                ShowDebloaterRunReport(exitCode == 0);
                if (!string.IsNullOrEmpty(report))
                {
                    if (debloaterReportBody != null)
                    {
                        debloaterReportBody.AppendText(report);
                    }
                    if (debloaterReportSummary != null)
                    {
                        debloaterReportSummary.Text = "The Windows operation finished. Review its report and the additional preference results under Show technical details.";
                    }
                    // The ": not verified." marker in the preference report overrides the success
                    // heading set by ShowDebloaterRunReport.
                    if (report.Contains(": not verified.") && debloaterReportHeading != null)
                    {
                        debloaterReportHeading.Text = "SOME PREFERENCES NEED ATTENTION";
                    }
                }
                RefreshDebloaterStatus();
            }
            catch (Exception ex)
            {
                // Any failure ends the run: the timer, start task and pending preferences are
                // cleared so a new run can start.
                debloaterApplyTimer.Stop();
                debloaterApplyStartTask = null;
                automaticPendingPreferences = null;
                ResetDebloaterApplyButton();
                Win32Exception win32 = ex as Win32Exception;
                AggregateException aggregate = ex as AggregateException;
                // An AggregateException may wrap the Win32Exception, so it is flattened and
                // searched for one to test the cancel code.
                if (win32 == null && aggregate != null)
                {
                    win32 = aggregate.Flatten().InnerExceptions.OfType<Win32Exception>().FirstOrDefault();
                }
                if (win32 != null && win32.NativeErrorCode == 1223)
                {
                    if (debloaterStatusSummary != null)
                    {
                        debloaterStatusSummary.Text = "Administrator approval was cancelled. No changes were made.";
                    }
                    MessageBox.Show(this, "Administrator approval was cancelled. No Debloater changes were made.", "Debloater not started", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                if (debloaterStatusSummary != null)
                {
                    debloaterStatusSummary.Text = "The operation ended, but GarteMex could not read its result.";
                }
                // For an AggregateException the inner message is shown, since the outer message
                // adds no detail.
                MessageBox.Show(this, aggregate != null && aggregate.InnerException != null ? aggregate.InnerException.Message : ex.Message, "Debloater report unavailable", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Loads the run log into the report body and shows a short report panel with the technical
        /// log hidden. Success only changes the wording and colours.
        /// </summary>
        private void ShowDebloaterRunReport(bool success)
        {
            string report = "No report was written.";
            try
            {
                if (!string.IsNullOrEmpty(debloaterRunLog) && File.Exists(debloaterRunLog))
                {
                    // Opened with read, write and delete sharing so the read does not fail if
                    // another process still has the log open.
                    using (FileStream stream = new FileStream(debloaterRunLog, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        report = reader.ReadToEnd();
                    }
                    // Keeps only the last 24000 characters. A 30000-character log, for example,
                    // loses its first 6000 characters and gets a marker line in front.
                    if (report.Length > 24000)
                    {
                        report = "…earlier log output omitted…\r\n" + report.Substring(report.Length - 24000);
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure becomes the report text instead of an exception, so the panel
                // still appears.
                report = "Could not read the report: " + ex.Message;
            }

            if (debloaterReportHeading != null)
            {
                debloaterReportHeading.Text = success ? "OPERATION FINISHED" : "OPERATION NEEDS ATTENTION";
            }
            if (debloaterReportHeading != null)
            {
                // Green-toned for success, orange-toned for attention.
                debloaterReportHeading.ForeColor = success ? Color.FromArgb(114, 225, 173) : Color.FromArgb(255, 178, 145);
            }
            if (debloaterReportBody != null)
            {
                debloaterReportBody.Text = report;
            }
            if (debloaterReportSummary != null)
            {
                debloaterReportSummary.Text = success
                    ? "Your selected changes are done. Restart your PC if Windows asks. Select Refresh status to check them."
                    : "Some changes could not be completed. Select Refresh status to check what changed.";
            }
            if (debloaterReportBody != null)
            {
                // The log stays hidden until the details button is used; the button text is reset
                // to match that state.
                debloaterReportBody.Visible = false;
            }
            if (debloaterReportDetailsButton != null)
            {
                debloaterReportDetailsButton.Text = "Show technical details";
            }
            if (debloaterReportPanel != null)
            {
                // The panel is reset to its collapsed 150-pixel height before the position is
                // computed below.
                debloaterReportPanel.Height = 150;
                debloaterReportPanel.Visible = true;
                debloaterReportPanel.BringToFront();
                UpdateDebloaterSelectionGuidePosition();
                debloaterPage.PerformLayout();
                // The page scrolls so the report sits 110 pixels below the top, limited at 0. The
                // layout is run first so debloaterReportPanel.Top reflects the new height; Top is
                // offset by the current scroll, which is added back.
                debloaterPage.AutoScrollPosition = new Point(0, Math.Max(0, debloaterReportPanel.Top - debloaterPage.AutoScrollPosition.Y - 110));
            }
            if (debloaterStatusSummary != null)
            {
                debloaterStatusSummary.Text = success
                    ? "Operation finished. See the short summary below, or refresh status."
                    : "Some changes need checking. See the summary below, or refresh status.";
            }
        }

        /// <summary>
        /// Prefers the CurrentBuildNumber registry value and falls back to Environment.OSVersion
        /// when the key is missing, the value does not parse, or the read throws.
        /// </summary>
        private static int ReadDebloaterWindowsBuild()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    int build;
                    if (key != null && int.TryParse(Convert.ToString(key.GetValue("CurrentBuildNumber")), out build))
                    {
                        return build;
                    }
                }
            }
            catch
            {
            }
            return Environment.OSVersion.Version.Build;
        }

        /// <summary>
        /// Decides whether a feature can be undone on this Windows build. Bounds that are empty or
        /// not numeric are ignored. For example, MinBuild "22000" on build 19045 returns false,
        /// while a blank MaxBuild never blocks.
        /// </summary>
        private static bool HasDebloaterUndo(DebloatOption item)
        {
            if (item == null)
            {
                return false;
            }
            int minBuild;
            if (int.TryParse(item.MinBuild, out minBuild) && debloaterRestoreWindowsBuild < minBuild)
            {
                return false;
            }
            int maxBuild;
            if (int.TryParse(item.MaxBuild, out maxBuild) && debloaterRestoreWindowsBuild > maxBuild)
            {
                return false;
            }
            // A reset needs a registry undo file. The two optional-feature ids are the only
            // exceptions, and DebloaterFeatureRestoreScript relies on this exact pair.
            return !string.IsNullOrWhiteSpace(item.RegistryUndoFile) || item.Id == "EnableWindowsSandbox" || item.Id == "EnableWindowsSubsystemForLinux";
        }

        /// <summary>
        /// Adds a right-aligned Restore button to a row. It is enabled only when the item can be
        /// restored and no restore is running; the help text explains either case.
        /// </summary>
        private void AddDebloaterRestoreButton(Panel row, string title, string[] featureIds, DebloatOption app)
        {
            // For an app: it must be removed by "Appx" or have that one Id, and its description
            // must not contain "Discontinued" in any case. For features: at least one id must map
            // to a feature with an undo; ids with no matching feature count as not restorable.
            bool canRestore = app != null
                ? (app.RemovalMethod == "Appx" || app.Id == "XP9CXNGPPJ97XX") && (app.Description ?? "").IndexOf("Discontinued", StringComparison.OrdinalIgnoreCase) < 0
                : featureIds.Any(delegate(string id) { return HasDebloaterUndo(debloaterFeatures.FirstOrDefault(delegate(DebloatOption f) { return f.Id == id; })); });

            // Placed 90 pixels from the row's right edge; the Resize handler below keeps that
            // offset.
            Button button = ButtonAt(row, "Restore", row.Width - 90, 5, 82, 24, false);
            button.Tag = "debloater-restore";
            button.Font = new Font("Segoe UI Semibold", 7F);
            button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            button.Enabled = canRestore && !debloaterRestoreRunning;
            SetHelp(button, canRestore
                ? (app != null
                    ? "Restore this app for the current Windows account. If its files are no longer available, open Microsoft Store and install it there."
                    : "Undo only this setting using its supported reset action. This restores the documented default, not an earlier custom configuration.")
                : "An automatic restore is not available for this item. Use its Windows settings or original installer; a Windows restore point can also undo other changes.");
            // The handler is async, so the restore runs without blocking the form; title, ids and
            // app are captured per row.
            button.Click += async delegate(object sender, EventArgs args) { await RestoreDebloaterItem(title, featureIds, app); };
            row.Resize += delegate(object sender, EventArgs args) { button.Left = row.Width - 90; };
        }

        /// <summary>
        /// The two ids listed here open a fixed product page; every other app opens a Store search
        /// by label, or by Id when the label is null.
        /// </summary>
        private static string DebloaterStoreUri(DebloatOption app)
        {
            if (app.Id != "XP9CXNGPPJ97XX" && app.Id != "Microsoft.Copilot")
            {
                return "ms-windows-store://search/?query=" + Uri.EscapeDataString(app.Label ?? app.Id);
            }
            return "ms-windows-store://pdp/?ProductId=XP9CXNGPPJ97XX";
        }

        private static string DebloaterAppRestoreScript(DebloatOption app)
        {
            // That product id is mapped to the package name used in the script, while every other
            // Id is used as the package name unchanged.
            string appId = app.Id == "XP9CXNGPPJ97XX" ? "Microsoft.Copilot" : app.Id;
            // The script prints GARTEMEX_APP_VERIFIED when the app is registered for the current
            // user. Otherwise it re-registers the newest copy it finds installed for any user. It
            // prints GARTEMEX_STORE_REQUIRED when no copy could be registered.
            return "$appId=" + DebloaterPsQuote(appId) + "\nif(Get-AppxPackage -Name $appId -ErrorAction Stop){'GARTEMEX_APP_VERIFIED';return}\n$packages=@(Get-AppxPackage -AllUsers -Name $appId -ErrorAction Stop | Where-Object {$_.Name -eq $appId -and $_.InstallLocation} | Sort-Object Version -Descending)\nforeach($package in $packages){\n    $manifest=Join-Path $package.InstallLocation 'AppxManifest.xml'\n    if(Test-Path -LiteralPath $manifest){\n        try{Add-AppxPackage -Register $manifest -DisableDevelopmentMode -ErrorAction Stop}catch{Write-Output ('Registration failed: '+$_.Exception.Message)}\n        if(Get-AppxPackage -Name $appId -ErrorAction Stop){'GARTEMEX_APP_VERIFIED';return}\n    }\n}\n'GARTEMEX_STORE_REQUIRED'\n";
        }

        /// <summary>
        /// Builds the common start of every feature restore script. It sets script-scope variables,
        /// dot-sources three helper scripts from root and points RegfilesPath at the Regfiles
        /// folder. Forward slashes in the helper paths become the platform separator.
        /// </summary>
        private static string DebloaterRestorePrelude(string root)
        {
            StringBuilder script = new StringBuilder();
            // These script-scope variables are set before the helpers are dot-sourced so they
            // exist when the helpers load.
            script.AppendLine("$script:Params=@{};$script:RegistryTargetHiveMountName=$null");
            string[] helpers = new[]
            {
                "Scripts/Helpers/Registry-PathHelpers.ps1",
                "Scripts/Helpers/Get-RegFileOperations.ps1",
                "Scripts/Features/Get-CurrentTweakState.ps1"
            };
            foreach (string helper in helpers)
            {
                script.AppendLine(". " + DebloaterPsQuote(Path.Combine(root, helper.Replace('/', Path.DirectorySeparatorChar))));
            }
            script.AppendLine("$script:RegfilesPath=" + DebloaterPsQuote(Path.Combine(root, "Regfiles")));
            // Starts with an empty feature table; the undo steps register their own entry in it
            // later.
            script.AppendLine("$script:Features=@{}");
            return script.ToString();
        }

        /// <summary>
        /// Turns a list of features into one PowerShell script. Each step throws on failure, so the
        /// final marker appears only when every step succeeded. Any item without a usable undo
        /// throws here, before any script text runs.
        /// </summary>
        private static string DebloaterFeatureRestoreScript(string root, DebloatOption[] items)
        {
            StringBuilder script = new StringBuilder(DebloaterRestorePrelude(root));
            foreach (DebloatOption item in items)
            {
                if (!HasDebloaterUndo(item))
                {
                    throw new InvalidOperationException("This setting has no supported reset action.");
                }

                if (!string.IsNullOrWhiteSpace(item.RegistryUndoFile))
                {
                    // Looks for the undo file in the Regfiles Undo subfolder first, then directly
                    // in Regfiles. The relative path that matched is kept for the verification
                    // step.
                    string relative = Path.Combine("Undo", item.RegistryUndoFile);
                    string undoPath = Path.Combine(root, "Regfiles", relative);
                    if (!File.Exists(undoPath))
                    {
                        relative = item.RegistryUndoFile;
                        undoPath = Path.Combine(root, "Regfiles", relative);
                    }
                    if (!File.Exists(undoPath))
                    {
                        throw new FileNotFoundException("The supported reset file is missing.");
                    }
                    // reg.exe import is checked by its exit code, because a failed import would
                    // not otherwise stop the script.
                    script.AppendLine("& reg.exe import " + DebloaterPsQuote(undoPath) + " | Out-Null;if($LASTEXITCODE -ne 0){throw 'Windows rejected the setting reset.'}");
                    // The undo file's relative path is registered as the fake feature
                    // 'GarteMexUndo', so the helper Test-FeatureApplied can check that its values
                    // are now in place.
                    script.AppendLine("$script:Features['GarteMexUndo']=[pscustomobject]@{RegistryKey=" + DebloaterPsQuote(relative) + "};if(-not(Test-FeatureApplied -FeatureId 'GarteMexUndo')){throw 'The setting reset could not be verified.'}");
                    if (item.Id == "DisableTelemetry")
                    {
                        // For telemetry, the scheduled tasks are turned back on as well as the
                        // registry import. Tasks that no longer exist, or whose folder is gone,
                        // are skipped.
                        script.AppendLine(". " + DebloaterPsQuote(Path.Combine(root, "Scripts", "Features", "Telemetry-ScheduledTasks.ps1")));
                        // Each existing telemetry task is enabled and then read back; one that
                        // still reports Disabled stops the script.
                        script.AppendLine("foreach($task in Get-TelemetryScheduledTasks){$existing=@(Get-ScheduledTask -TaskPath $task.Path -ErrorAction SilentlyContinue | Where-Object {$_.TaskName -eq $task.Name});if($existing.Count){Enable-ScheduledTask -TaskPath $task.Path -TaskName $task.Name -ErrorAction Stop | Out-Null;if((Get-ScheduledTask -TaskPath $task.Path -TaskName $task.Name -ErrorAction Stop).State -eq 'Disabled'){throw 'A telemetry task could not be re-enabled.'}}}");
                    }
                }
                else
                {
                    // Only the two special ids reach this branch: the sandbox id maps to one
                    // optional feature, and the other id maps to two.
                    string[] optionalFeatures = item.Id == "EnableWindowsSandbox"
                        ? new[] { "Containers-DisposableClientVM" }
                        : new[] { "Microsoft-Windows-Subsystem-Linux", "VirtualMachinePlatform" };
                    foreach (string optionalFeature in optionalFeatures)
                    {
                        // A feature already Disabled is left alone. DisablePending prints a
                        // restart marker instead of failing, and any other state stops the script.
                        script.AppendLine("$feature=Get-WindowsOptionalFeature -Online -FeatureName " + DebloaterPsQuote(optionalFeature) + " -ErrorAction Stop;if($feature.State -ne 'Disabled'){Disable-WindowsOptionalFeature -Online -FeatureName " + DebloaterPsQuote(optionalFeature) + " -NoRestart -ErrorAction Stop | Out-Null};$state=(Get-WindowsOptionalFeature -Online -FeatureName " + DebloaterPsQuote(optionalFeature) + " -ErrorAction Stop).State;if($state -eq 'DisablePending'){'GARTEMEX_RESTART_REQUIRED'}elseif($state -ne 'Disabled'){throw 'Windows did not confirm the feature reset.'}");
                    }
                }
            }
            // Reached only if no earlier step threw, so this marker confirms that every item was
            // reset.
            script.AppendLine("'GARTEMEX_SETTING_VERIFIED'");
            return script.ToString();
        }

        /// <summary>
        /// Opens the Store link for the app. If the shell cannot open it, a web search by label (or
        /// Id) is opened instead.
        /// </summary>
        private void OpenDebloaterStore(DebloatOption app)
        {
            try
            {
                Process.Start(new ProcessStartInfo(DebloaterStoreUri(app)) { UseShellExecute = true });
            }
            catch
            {
                Process.Start(new ProcessStartInfo("https://apps.microsoft.com/search?query=" + Uri.EscapeDataString(app.Label ?? app.Id)) { UseShellExecute = true });
            }
        }
    }
}
