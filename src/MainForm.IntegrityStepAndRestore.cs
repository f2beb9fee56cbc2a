/*
 * Runs Windows integrity commands (dism or sfc) through a hidden PowerShell helper, elevated when
 * needed, and restores debloater settings or apps. RunIntegrityStep writes a temporary script that
 * starts the tool from System32 with its output sent to temp files. The script watches for an
 * abort file and writes the exit code to another file. The form reads those files every 300 ms to
 * update the progress controls, then judges the result once the helper exits. The fields
 * integrityRunning, integrityActiveStep, integrityFailedStep and integrityAbortFile hold the run's
 * state and are reset in the finally block. RestoreDebloaterItem builds a restore script guarded
 * by an account check, runs it off the UI thread and reads marker strings from its output.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Runs one integrity step. name selects the step index and messages, repair asks for
        /// confirmation first, and trigger is the button whose caption shows "Running…" until the
        /// step ends.
        /// </summary>
        private async Task RunIntegrityStep(string name, string executable, string arguments, bool repair, Button trigger)
        {
            // Stops a second run started from this form. The flag is set only after every check
            // below passes, so an early return leaves it clear.
            if (integrityRunning)
                return;

            // Looks for any dism or sfc process on the machine by name, including ones this form
            // did not start.
            if (Process.GetProcessesByName("dism").Length > 0 || Process.GetProcessesByName("sfc").Length > 0)
            {
                MessageBox.Show(this, "Another Windows integrity command is already running. Let it finish before starting a new check.",
                    "Windows check in progress", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The caption turns hyphens into spaces, so "a-b" appears as "a b". Any answer other
            // than Yes leaves all state untouched.
            if (repair && MessageBox.Show(this, "Windows may repair damaged system components or protected files. Continue?",
                name.Replace("-", " "), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // State is set before UpdateIntegrityStepCards so the cards show this step as active
            // and no step as failed.
            integrityRunning = true;
            integrityActiveStep = IntegrityStepIndex(name);
            integrityFailedStep = -1;
            UpdateIntegrityStepCards();
            // One GUID in "N" format (32 hex digits, no hyphens) is shared by all five temp names,
            // which keeps this run's files apart from any left over in the temp folder.
            string runId = Guid.NewGuid().ToString("N");
            string stdout = Path.Combine(Path.GetTempPath(), "GarteMex-Integrity-" + runId + ".out");
            string stderr = Path.Combine(Path.GetTempPath(), "GarteMex-Integrity-" + runId + ".err");
            string exitFile = Path.Combine(Path.GetTempPath(), "GarteMex-Integrity-" + runId + ".exit");
            string helperScript = Path.Combine(Path.GetTempPath(), "GarteMex-Integrity-" + runId + ".ps1");
            // Kept in a field because the helper script stops the tool once a file exists at this
            // path. The finally block clears the field again.
            integrityAbortFile = Path.Combine(Path.GetTempPath(), "GarteMex-Integrity-" + runId + ".abort");

            foreach (Button commandButton in integrityCommandButtons)
                commandButton.Enabled = false;
            integrityAbortButton.Enabled = true;
            string originalText = trigger.Text;
            trigger.Text = "Running…";
            integrityProgressBar.Value = 0;
            integrityProgressBar.Style = ProgressBarStyle.Marquee;
            integrityPercent.Text = "Waiting";
            integrityProgressStatus.Text = IntegrityProgressMessage(name, -1);
            integritySummary.Text = IntegrityActionDetails(name);
            integrityOutput.Text = "Requesting Windows startup · waiting for its first output…";

            try
            {
                // The executable is resolved under the Windows folder's System32, so callers pass
                // only a file name.
                string executablePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", executable);
                // Wraps a value in PowerShell single quotes and doubles any inner single quote,
                // typographic ones included, so paths and arguments are passed literally with no
                // variable expansion.
                Func<string, string> quote = DebloaterPsQuote;
                // Starts the tool hidden with stdout and stderr redirected to the temp files, then
                // polls every 250 ms. If the abort file appears while the tool is still running,
                // the script stops it and records -2. Otherwise it records the tool's exit code.
                // The code is written as text to exitFile, which is read further down.
                string scriptText =
                    "$p=Start-Process -FilePath " + quote(executablePath) + " -ArgumentList " + quote(arguments) + " -PassThru -WindowStyle Hidden -RedirectStandardOutput " + quote(stdout) + " -RedirectStandardError " + quote(stderr) + "; " +
                    "$nativeHandle=$p.Handle; $aborted=$false;while(-not $p.HasExited){if(Test-Path -LiteralPath " + quote(integrityAbortFile) + "){if(-not $p.HasExited){Stop-Process -Id $p.Id -ErrorAction Stop;$aborted=$true};break};Start-Sleep -Milliseconds 250;$p.Refresh()};$p.WaitForExit();$code=if($aborted){-2}else{$p.ExitCode};[IO.File]::WriteAllText(" + quote(exitFile) + ",[string]$code)";
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(helperScript, scriptText, new UTF8Encoding(false));
                ProcessStartInfo helper = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -ExecutionPolicy Bypass -NonInteractive -File \"" + helperScript + "\"");
                // When not elevated, shell execute with the "runas" verb raises the elevation
                // prompt. When already elevated, the helper starts directly with no window.
                // Redirection happens inside the script, so neither path needs the .NET stream
                // redirection.
                helper.UseShellExecute = !IsAdministrator();
                helper.CreateNoWindow = IsAdministrator();
                helper.WindowStyle = ProcessWindowStyle.Hidden;
                if (!IsAdministrator()) helper.Verb = "runas";

                // Started on a worker thread so the UI stays responsive while the elevation prompt
                // is open. A cancelled prompt surfaces as the Win32Exception handled below.
                Process process = await Task.Run(delegate { return Process.Start(helper); });
                string output = "";
                Stopwatch observedRuntime = Stopwatch.StartNew();
                string lastSeen = "";
                try
                {
                    // A null process falls through to the general catch, which marks the step
                    // failed.
                    if (process == null) throw new Exception("Windows could not start this step.");

                    while (!process.HasExited)
                    {
                        // Each tick re-reads both files in full. A read that clashes with the
                        // tool's writing is swallowed and simply retried on the next tick.
                        await Task.Delay(300);
                        output = "";
                        try
                        {
                            if (File.Exists(stdout)) output += File.ReadAllText(stdout, Encoding.Default);
                            if (File.Exists(stderr)) output += "\n" + File.ReadAllText(stderr, Encoding.Default);
                        }
                        catch {}
                        // Keeps only the last 32000 characters. A 40000-character log drops its
                        // first 8000.
                        if (output.Length > 32000)
                            output = output.Substring(output.Length - 32000);
                        // A negative result means no percentage was found, so the bar goes back to
                        // marquee mode.
                        double displayedPercent = FindIntegrityPercent(output);
                        if (displayedPercent >= 0)
                        {
                            integrityProgressBar.Style = ProgressBarStyle.Continuous;
                            // Clamped to 0–100 and rounded away from zero, so 62.5 shows as 63 on
                            // the bar while the label reads "62.5%".
                            integrityProgressBar.Value = Math.Max(0, Math.Min(100, (int)Math.Round(displayedPercent, MidpointRounding.AwayFromZero)));
                            integrityPercent.Text = displayedPercent.ToString("0.#", CultureInfo.CurrentCulture) + "%";
                            integrityProgressStatus.Text = IntegrityProgressMessage(name, displayedPercent);
                        }
                        else
                        {
                            integrityProgressBar.Style = ProgressBarStyle.Marquee;
                            integrityPercent.Text = "Waiting";
                            integrityProgressStatus.Text = IntegrityProgressMessage(name, -1);
                        }
                        // Until any text appears, the output box shows the elapsed seconds
                        // instead.
                        if (output.Length == 0)
                            integrityOutput.Text = "Windows command is open · " + (int)observedRuntime.Elapsed.TotalSeconds + " seconds elapsed. Windows has not reported output yet; it may be preparing or waiting for servicing. No percentage is available.";
                        // The text box is redrawn only when the output changes.
                        if (output.Length > 0 && output != lastSeen)
                        {
                            integrityOutput.Text = IntegrityOutputView(output);
                            lastSeen = output;
                        }
                    }
                    process.WaitForExit();
                }
                finally { if (process != null) process.Dispose(); }

                // Read once more after the helper has exited, so these are the tool's complete
                // outputs without the 32000-character cap.
                string finalOutput = "";
                try
                {
                    if (File.Exists(stdout)) finalOutput += File.ReadAllText(stdout, Encoding.Default);
                    if (File.Exists(stderr)) finalOutput += "\n" + File.ReadAllText(stderr, Encoding.Default);
                }
                catch {}

                int exitCode;
                // A missing or unparsable exit file becomes -1, which counts as not complete.
                if (!int.TryParse(File.Exists(exitFile) ? File.ReadAllText(exitFile) : "-1", out exitCode)) exitCode = -1;
                // The code returned by ResolveIntegrityExitCode, given the final output, is the
                // only value used from here on.
                exitCode = ResolveIntegrityExitCode(name, finalOutput, exitCode);

                integrityOutput.Text = IntegrityOutputView(string.IsNullOrWhiteSpace(finalOutput) ? "Windows completed but returned no detailed text." : finalOutput);
                // -2 is the abort value written by the helper script. The step is marked neither
                // completed nor failed, and the finally block still runs after the return.
                if (exitCode == -2)
                {
                    integrityProgressBar.Style = ProgressBarStyle.Continuous;
                    integrityProgressBar.Value = 0;
                    integrityPercent.Text = "Aborted";
                    integritySummary.Text = "The Windows command was aborted. Any repair changes already made remain. Let Windows servicing settle before another check.";
                    integrityProgressStatus.Text = "Aborted · no completion result";
                    RecordRecent(name.Replace("-", " ") + " aborted.");
                    return;
                }
                // 3010 is the Windows code for success with a restart required, so it counts as
                // success too.
                bool success = exitCode == 0 || exitCode == 3010;
                integrityProgressBar.Style = ProgressBarStyle.Continuous;
                if (success)
                {
                    integrityProgressBar.Value = 100;
                    integrityPercent.Text = "Complete";
                    // Records completion by the step index taken at the start of the run.
                    integrityStepsCompleted[integrityActiveStep] = true;
                    RecordRecent(name.Replace("-", " ") + " completed.");
                }
                else
                {
                    integrityFailedStep = integrityActiveStep;
                    integrityPercent.Text = "Not complete";
                }
                integritySummary.Text = IntegrityOutcome(name, finalOutput, exitCode);
                // On success, output that mentions "component store is repairable" (in any case)
                // yields a repair recommendation. Other successes show the first non-empty line of
                // IntegrityActionDetails.
                integrityProgressStatus.Text = success && finalOutput.IndexOf("component store is repairable", System.StringComparison.OrdinalIgnoreCase) >= 0
                    ? "Check complete · repair recommended"
                    : (success ? IntegrityActionDetails(name).Split(new char[]{'\r','\n'}, System.StringSplitOptions.RemoveEmptyEntries)[0] : "Windows stopped before this step finished.");
            }
            catch (Win32Exception ex)
            {
                // Native error 1223 means the user cancelled the elevation prompt; no step failed,
                // so the failed marker stays cleared. Any other error marks the step as failed.
                bool cancelled = ex.NativeErrorCode == 1223;
                integrityProgressStatus.Text = cancelled ? "Administrator approval was cancelled." : "Windows could not start the repair tool.";
                integrityPercent.Text = cancelled ? "Cancelled" : "Could not start";
                integritySummary.Text = cancelled ? "Administrator approval was cancelled." : ex.Message;
                integrityFailedStep = cancelled ? -1 : integrityActiveStep;
            }
            catch (Exception)
            {
                // Catches everything else, including failure to write the script and a null
                // process.
                integrityProgressStatus.Text = "Windows could not start this step.";
                integrityPercent.Text = "Not started";
                integritySummary.Text = "Windows could not start this step. Try again, or ask your support contact for help.";
                integrityFailedStep = integrityActiveStep;
            }
            finally
            {
                // Deletes every temp file, ignoring errors, whether the step succeeded, aborted,
                // returned early or threw.
                foreach (string file in new string[] { stdout, stderr, exitFile, helperScript, integrityAbortFile })
                {
                    try { if (File.Exists(file)) File.Delete(file); }
                    catch { }
                }
                trigger.Text = originalText;
                // Cleared so a later abort request cannot point at this finished run's path.
                integrityAbortFile = null;
                integrityAbortButton.Enabled = false;
                integrityAbortButton.Text = "Abort";
                foreach (Button commandButton in integrityCommandButtons)
                    commandButton.Enabled = true;
                // The step is reset after the buttons are re-enabled, and the cards are redrawn
                // last so they show the idle state.
                integrityActiveStep = -1;
                integrityRunning = false;
                UpdateIntegrityStepCards();
            }
        }

        /// <summary>
        /// Restores either an app, when app is not null, or the debloater features listed in
        /// featureIds. title heads the prompts and the recent-activity entry.
        /// </summary>
        private async Task RestoreDebloaterItem(string title, string[] featureIds, DebloatOption app)
        {
            // Refuses to start while another restore, apply or status refresh is in progress.
            if (debloaterRestoreRunning || debloaterApplyStartTask != null || debloaterApplyProcess != null || debloaterStatusRunning)
            {
                MessageBox.Show(this, "Wait for the current Windows operation to finish, then try Restore again.", "Operation in progress", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Null featureIds gives no features. Each id is looked up and kept only if it has an
            // undo action. With more than one id, a feature must also report "APPLIED". For
            // example, three ids with two undoable and one applied leave one feature, while a
            // single id is kept whatever its state.
            DebloatOption[] restorableIds = featureIds == null ? new DebloatOption[0] : featureIds
                .Select(FindDebloaterFeature)
                .Where(HasDebloaterUndo)
                .Where(f => featureIds.Length == 1 || GetDebloaterFeatureState(f.Id) == "APPLIED")
                .ToArray();
            // An app restore goes ahead even when no feature qualifies.
            if (app == null && restorableIds.Length == 0)
            {
                MessageBox.Show(this, "Refresh status first. No supported applied choice was detected in this row.", "Restore unavailable", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string confirmation = app != null
                ? "Restore this app for your current Windows account? If its files are missing, Microsoft Store will open so you can install it. Availability depends on the app and Windows version."
                : "Reset this setting using its supported undo action? This returns it to the documented default; it does not reconstruct previous custom values. Other rows will not be reset.";
            // The WSL warning is added when any remaining feature matches IsWslFeature.
            if (restorableIds.Any(IsWslFeature))
                confirmation += "\n\nDisabling WSL and Virtual Machine Platform can affect Linux environments and other virtualization tools.";

            if (MessageBox.Show(this, title + "\n\n" + confirmation, "Restore this item", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Locks the debloater controls until the finally block unlocks them.
            debloaterRestoreRunning = true;
            debloaterApplyButton.Enabled = false;
            debloaterRefreshStatus.Enabled = false;
            debloaterSettingsPanel.Enabled = false;
            debloaterAppsPanel.Enabled = false;
            if (debloaterStatusSummary != null) debloaterStatusSummary.Text = "Restoring " + title + "… Keep GarteMex open.";

            try
            {
                // The folder of the extracted bundled debloater is handed to the feature restore
                // script.
                string folder = Path.GetDirectoryName(ExtractBundledDebloater());
                string script = app != null ? DebloaterAppRestoreScript(app) : DebloaterFeatureRestoreScript(folder, restorableIds);
                string sid = WindowsIdentity.GetCurrent().User.Value;
                // Puts a guard in front of the script that throws when the account running it has
                // a different SID from the one running this form, so approval given under another
                // account cannot restore the wrong profile.
                script = "if([System.Security.Principal.WindowsIdentity]::GetCurrent().User.Value -ne " + DebloaterPsQuote(sid) + "){throw 'Restore must run as the same Windows account. Use administrator approval for this account.'}\r\n" + script;
                // The form may close during the await, so every UI step after it is skipped once
                // the form is disposed.
                string output = await Task.Run(delegate { return PcBoostTools.RunDebloaterRestoreScript(script); });
                if (IsDisposed) return;
                // "CANCELLED" is the output checked for a refused elevation prompt. The finally
                // block still unlocks and refreshes.
                if (output.Trim() == "CANCELLED")
                {
                    MessageBox.Show(this, "Administrator approval was cancelled. Restore did not start.", "Restore cancelled", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Without the store marker, the matching verified marker must be present. A
                // restart marker alone still throws into the catch.
                bool storeRequired = output.Contains("GARTEMEX_STORE_REQUIRED");
                bool restartRequired = output.Contains("GARTEMEX_RESTART_REQUIRED");
                if (!storeRequired && !output.Contains(app != null ? "GARTEMEX_APP_VERIFIED" : "GARTEMEX_SETTING_VERIFIED"))
                    throw new InvalidOperationException("Windows did not provide a verified result. Refresh status before trying again.");

                string message = storeRequired
                    ? "The app is not installed yet. Microsoft Store will open; choose the correct app and complete installation, then return here and select Refresh status."
                    : (restartRequired ? "Windows accepted the reset, but a restart is required before it is complete." : (app != null ? "Windows confirmed that the app is installed for this account." : "The setting reset was verified."));
                RecordRecent("Windows Debloater · " + title + " · " + message);
                MessageBox.Show(this, message, "Restore result", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The store opens only after the result message is dismissed.
                if (storeRequired) OpenDebloaterStore(app);

                // A feature restore that includes an IsCopilotFeature row also restores the first
                // matching entry in debloaterApps, behind the same account guard. Its result must
                // show the store marker or the app-verified marker, or the catch reports it.
                if (app == null && restorableIds.Any(IsCopilotFeature))
                {
                    var copilot = debloaterApps.FirstOrDefault(IsCopilotApp);
                    if (copilot != null)
                    {
                        string appScript = await Task.Run(delegate { return PcBoostTools.RunDebloaterRestoreScript("if([System.Security.Principal.WindowsIdentity]::GetCurrent().User.Value -ne " + DebloaterPsQuote(sid) + "){throw 'Restore must run as the same Windows account.'}\r\n" + DebloaterAppRestoreScript(copilot)); });
                        if (IsDisposed) return;
                        if (appScript.Contains("GARTEMEX_STORE_REQUIRED"))
                        {
                            MessageBox.Show(this, "Copilot's setting is enabled, but the Copilot app still needs installation. Complete it in Microsoft Store, then refresh status.", "Copilot installation required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            OpenDebloaterStore(copilot);
                        }
                        else if (!appScript.Contains("GARTEMEX_APP_VERIFIED"))
                            throw new InvalidOperationException("The Copilot setting was reset, but app recovery was not verified. Use Microsoft Store to reinstall Copilot.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Shows whatever failed together with the exception text. Earlier script steps are
                // not rolled back.
                if (!IsDisposed)
                    MessageBox.Show(this, "Restore could not be completed. Some steps may have completed; refresh status to check.\n\n" + ex.Message, "Restore needs attention", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Unlocks the controls and refreshes status after success, cancel or failure,
                // unless the form is already disposed.
                if (!IsDisposed)
                {
                    debloaterRestoreRunning = false;
                    debloaterApplyButton.Enabled = true;
                    debloaterRefreshStatus.Enabled = true;
                    debloaterSettingsPanel.Enabled = true;
                    debloaterAppsPanel.Enabled = true;
                    RefreshDebloaterStatus();
                }
            }
        }

    }
}
