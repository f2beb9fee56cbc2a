/*
 * Builds the Windows integrity panel and runs DISM and SFC steps as hidden child processes,
 * turning their console text into live progress, step-card states and a plain-language summary.
 * The runner takes a step name, a tool and its arguments, marks that step active, and starts the
 * tool with redirected output. Both output streams feed a blocking queue that a background reader
 * drains; the reader appends each line to the log and pushes any rise in percentage to the UI
 * through BeginInvoke. Meanwhile the UI thread checks for a per-run abort flag file about every
 * half second and refreshes the waiting text about every five seconds until the process exits. The
 * shared fields integrityRunning, integrityActiveStep, integrityFailedStep and
 * integrityStepsCompleted link the runner to the step cards, and the panel must be built before a
 * run because the runner writes to integrityOutput without a null check.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds the integrity card on the given page and fills the shared fields that the runner
        /// and the step cards depend on: the command buttons, the abort button, the step panels and
        /// state labels, the status, percent and progress controls, the summary and the hidden log
        /// box. It ends by painting the step cards once, so they all start as Ready.
        /// </summary>
        void AddIntegrityPanel(TabPage page)
        {
            var panel = new Card { Location = new Point(30, 596), Size = new Size(1060, 360) };
            page.Controls.Add(panel);
            LabelAt(panel, "WINDOWS INTEGRITY & REPAIR", 20, 12, 430, 18, 9, Color.FromArgb(107, 187, 255));
            LabelAt(panel, "Check and repair Windows system files", 20, 34, 650, 26, 15, Color.White);
            LabelAt(panel, "Choose a step. GarteMex shows Windows’ real progress here; repair steps ask before making changes.", 20, 63, 1000, 22, 9, Color.FromArgb(196, 220, 244));

            // The integrity flow is shown in its required order. Anyone can open a
            // later step, but the repair is explicit and confirmed before use.
            var check = ButtonAt(panel, "1  Quick Component Check", 20, 94, 245, 38, false);
            var scan = ButtonAt(panel, "2  Deep Component Scan", 280, 94, 245, 38, false);
            var repair = ButtonAt(panel, "3  Repair Windows Image", 540, 94, 245, 38, true);
            var sfc = ButtonAt(panel, "4  Verify & Repair Files", 800, 94, 240, 38, true);
            // Each handler passes a step name that must match the exact strings tested in
            // IntegrityStepIndex and the text helpers. Any other spelling falls through to the
            // step 4 texts and to index 3. The fourth argument is true for the two steps that
            // change the system, and the runner adds a restart note to the log for those.
            check.Click += async delegate { await RunIntegrityStep("Quick-Component-Check", "DISM.exe", "/Online /Cleanup-Image /CheckHealth", false, check); };
            scan.Click += async delegate { await RunIntegrityStep("Deep-Component-Scan", "DISM.exe", "/Online /Cleanup-Image /ScanHealth", false, scan); };
            repair.Click += async delegate { await RunIntegrityStep("Repair-Windows-Image", "DISM.exe", "/Online /Cleanup-Image /RestoreHealth", true, repair); };
            sfc.Click += async delegate { await RunIntegrityStep("Verify-Protected-System-Files", "sfc.exe", "/scannow", true, sfc); };
            // Stored in step order, so positions 0 to 3 line up with the step indexes.
            integrityCommandButtons = new[] { check, scan, repair, sfc };
            integrityAbortButton = ButtonAt(panel, "Abort", 900, 137, 140, 24, false);
            // The runner enables this button only while a command is running.
            // RequestIntegrityAbort also ignores clicks when no run is active.
            integrityAbortButton.Enabled = false;
            integrityAbortButton.Click += delegate { RequestIntegrityAbort(); };
            LabelAt(panel, "THE USUAL ORDER", 20, 141, 145, 15, 8, Color.FromArgb(107, 187, 255));
            LabelAt(panel, "Check → Scan → Repair if needed → Verify files", 164, 141, 650, 15, 8, Color.FromArgb(194, 219, 243));

            // Persistent step cards make the next required action obvious even
            // while a Windows command is hidden in the background (DISM/SFC do
            // not put their progress text on their own console). The card also
            // distinguishes "Windows is still preparing" from an error: the quick
            // component check can complete without a percentage, and Windows may
            // spend its first minutes scanning before it emits progress.
            string[] stepNames = { "Quick check", "Deep scan", "Repair image", "Verify files" };
            // The three arrays are sized to the four steps and indexed by IntegrityStepIndex.
            // integrityStepsCompleted lasts for the life of the form, so a step stays Complete
            // across later runs.
            integrityStepPanels = new Panel[4];
            integrityStepStates = new Label[4];
            integrityStepsCompleted = new bool[4];
            for (int i = 0; i < 4; i++)
            {
                // Cards are 245 pixels wide with a 10-pixel gap, so x runs 20, 275, 530 and 785.
                int x = 20 + i * 255;
                var step = new Panel { Location = new Point(x, 163), Size = new Size(245, 43), BackColor = Color.FromArgb(12, 39, 70), BorderStyle = BorderStyle.FixedSingle, Tag = "integrity-step" };
                panel.Controls.Add(step);
                integrityStepPanels[i] = step;
                var number = LabelAt(step, (i + 1).ToString("00"), 8, 7, 30, 24, 11, Color.FromArgb(53, 199, 255));
                number.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
                number.TextAlign = ContentAlignment.MiddleCenter;
                LabelAt(step, stepNames[i], 44, 4, 186, 17, 8, Color.White);
                // Only the state label is kept. UpdateIntegrityStepCards rewrites its text and
                // colour.
                integrityStepStates[i] = LabelAt(step, "Ready", 44, 21, 186, 14, 7, Color.FromArgb(154, 189, 220));
            }

            // A persistent, user-facing status area. Technical output is still
            // available on demand, but ordinary users need a clear indication that
            // Windows is checking the system, has repaired files, has no work left,
            // or needs attention where Microsoft provides a percentage or result.
            integrityProgressStatus = new Label { Location = new Point(20, 214), Size = new Size(845, 24), Text = "Ready. Start with step 1.", ForeColor = Color.FromArgb(207, 226, 245), BackColor = Color.Transparent, Font = new Font("Segoe UI Semibold", 9F) };
            panel.Controls.Add(integrityProgressStatus);
            integrityPercent = new Label { Location = new Point(879, 214), Size = new Size(161, 24), Text = "—", TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(78, 211, 255), BackColor = Color.Transparent, Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold) };
            panel.Controls.Add(integrityPercent);
            // The 0 to 100 range lets a floored percentage be written directly. The runner
            // switches the bar to Marquee until the first percentage arrives.
            integrityProgressBar = new ProgressBar { Location = new Point(20, 240), Size = new Size(1020, 13), Minimum = 0, Maximum = 100, Value = 0, Style = ProgressBarStyle.Continuous };
            panel.Controls.Add(integrityProgressBar);
            var resultPanel = new Panel { Location = new Point(20, 264), Size = new Size(1020, 96), BackColor = Color.FromArgb(12, 39, 70), BorderStyle = BorderStyle.FixedSingle };
            panel.Controls.Add(resultPanel);
            var icon = LabelAt(resultPanel, "●", 11, 8, 30, 30, 15, Color.FromArgb(67, 205, 255));
            icon.TextAlign = ContentAlignment.MiddleCenter;
            integritySummary = new Label { Location = new Point(49, 8), Size = new Size(744, 78), Text = "Run a check to see its progress and plain-language result here.", ForeColor = Color.FromArgb(213, 231, 248), BackColor = Color.Transparent, Font = new Font("Segoe UI", 8.5F) };
            resultPanel.Controls.Add(integritySummary);
            integrityDetailsButton = ButtonAt(resultPanel, "View Windows details", 802, 14, 203, 34, false);
            integrityDetailsButton.Font = new Font("Segoe UI Semibold", 7.5F);
            integrityDetailsButton.Click += delegate { ShowIntegrityTechnicalDetails(); };
            SetHelp(integrityDetailsButton, "Shows the detailed text reported directly by Windows. The progress and result summary remain in GarteMex.");
            // Windows' own text stays available, but it is hidden from the normal
            // page and opened only when someone specifically asks for the details.
            integrityOutput = new RichTextBox { Visible = false, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(8, 31, 59), ForeColor = Color.FromArgb(216, 235, 252), Font = new Font("Consolas", 9F), Text = "No Windows output yet.", ScrollBars = RichTextBoxScrollBars.Vertical };
            panel.Controls.Add(integrityOutput);
            UpdateIntegrityStepCards();
        }
        /// <summary>
        /// Maps a step name to the heading placed at the top of each run log. Any name other than
        /// the first three gets the step 4 text.
        /// </summary>
        static string IntegrityActionDetails(string name)
        {
            // These explain the real command being run in everyday language. The
            // actual Windows execution is unchanged; this only sets user
            // expectations before a command that can take several minutes.
            return name == "Quick-Component-Check"
                ? "STEP 1 OF 4 — QUICK CHECK\r\nWindows checks whether the component store has already been marked as damaged. This check can finish quickly and may not show a percentage."
                : name == "Deep-Component-Scan"
                ? "STEP 2 OF 4 — DEEP SCAN\r\nWindows is scanning the component store for damage. It may take a little while to prepare; the percentage appears when Windows starts reporting progress."
                : name == "Repair-Windows-Image"
                ? "STEP 3 OF 4 — REPAIR WINDOWS IMAGE\r\nWindows checks the component store, then retrieves replacement files if needed. Progress appears when Windows starts reporting it."
                : "STEP 4 OF 4 — VERIFY SYSTEM FILES\r\nWindows checks protected system files and replaces damaged copies where possible. Progress appears when Windows starts reporting it.";
        }

        /// <summary>
        /// Builds the status line shown before any percentage has been seen. The runner calls it
        /// once at start and then about every five seconds with the elapsed time.
        /// </summary>
        static string IntegrityWaitingStatus(string name, int elapsedSeconds = 0)
        {
            // Until Windows emits a percent, say we are waiting and what the
            // current check is responsible for. DISM can remain quiet for a few
            // minutes, so show harmless elapsed time and avoid implying failure.
            string status = name == "Quick-Component-Check"
                ? "Quick check running — Windows may finish this check without a percentage."
                : name == "Deep-Component-Scan"
                ? "Deep scan running — Windows is preparing the component store scan; the percentage appears when Windows reports it."
                : name == "Repair-Windows-Image"
                ? "Image repair running — Windows is checking the component store before repair; progress appears when Windows reports it."
                : "File check running — Windows is preparing the protected-file scan; progress appears when Windows reports it.";
            // The elapsed suffix is skipped for the quick check and when the elapsed time is zero.
            // For example, a deep scan at 45 seconds yields the base text followed by "Still
            // working: 45 sec elapsed; no percentage reported yet."
            if (elapsedSeconds > 0 && name != "Quick-Component-Check") status += "  Still working: " + elapsedSeconds + " sec elapsed; no percentage reported yet.";
            return status;
        }

        /// <summary>
        /// Builds the status line once progress is known. A negative percent is the "none seen yet"
        /// value that FindIntegrityPercent and the runner use.
        /// </summary>
        static string IntegrityProgressMessage(string name, double percent)
        {
            string area = name == "Quick-Component-Check" ? "Checking Windows component health"
                : name == "Deep-Component-Scan" ? "Scanning the Windows component store"
                : name == "Repair-Windows-Image" ? "Repairing the Windows component store"
                : "Checking protected Windows system files";
            // The "0.#" format with invariant culture gives at most one decimal and always a dot.
            // For example, 12.34 becomes "12.3%" and 50 becomes "50%".
            return percent < 0 ? area + " · waiting for Windows progress" : area + " · " + percent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }
        /// <summary>
        /// Only an exit code of -1 from the two read-only checks is rewritten. Every other code,
        /// and every other step, passes through unchanged.
        /// </summary>
        static int ResolveIntegrityExitCode(string name, string output, int exitCode)
        {
            // DISM (and sometimes the internal DISM repair used by SFC) concludes
            // the quick/deep component checks by closing the process even though
            // they were read-only and already printed a user-facing conclusion.
            // Treat Microsoft's own success phrase for those checks as success
            // instead of showing a confusing -1 to the user.
            if (exitCode != -1 || (name != "Quick-Component-Check" && name != "Deep-Component-Scan")) return exitCode;
            // A null log is treated as empty, and the lower-casing makes the phrase tests
            // case-insensitive.
            string lower = (output ?? "").ToLowerInvariant();
            // All three conditions must hold: the generic success sentence, no "error:" anywhere,
            // and one of the two component store verdicts. For example, a deep scan ending in -1
            // whose text contains "The operation completed successfully." and "No component store
            // corruption detected." resolves to 0. The same text with an "Error:" line stays at
            // -1.
            if (lower.Contains("the operation completed successfully.") && !lower.Contains("error:") && (lower.Contains("component store is repairable") || lower.Contains("no component store corruption detected"))) return 0;
            return exitCode;
        }

        /// <summary>
        /// Turns a step result into one plain sentence. Any exit code other than 0 and 3010 gets
        /// the generic failure text. For 0 and 3010, the log is tested against known phrases in
        /// order and the first match wins. So a log containing both "no integrity violations" and
        /// "component store is repairable" reports the first.
        /// </summary>
        static string IntegrityOutcome(string name, string output, int exitCode)
        {
            string text = output ?? "";
            string lower = text.ToLowerInvariant();
            // Exit code 3010 counts as success here, just as it does in the runner. It gets its
            // own restart message only when none of the phrases below match.
            if (exitCode == 0 || exitCode == 3010)
            {
                // sfc.exe returns 0 for "found and repaired", "found but could
                // not fix" and "no violations". Translate those specific cases
                // instead of showing a reassuring success for the latter.
                if (lower.Contains("no integrity violations") || lower.Contains("did not find any integrity violations")) return "Windows did not find damaged system files.";
                if (lower.Contains("found corrupt files and successfully repaired them") || lower.Contains("successfully repaired them")) return "Windows found damaged system files and repaired them.";
                if (lower.Contains("found corrupt files but was unable to fix some") || lower.Contains("could not fix some")) return "Windows repaired some files, but some still need attention. Run Repair Windows Image, then check again.";
                if (lower.Contains("no component store corruption detected")) return "Windows found no component store damage.";
                if (lower.Contains("component store is repairable")) return "Windows found component store damage that can be repaired. Continue with Repair Windows Image.";
                if (lower.Contains("component store cannot be repaired") || lower.Contains("component store is not repairable")) return "Windows found damage it could not repair automatically. Choose View Windows details for next steps.";
                if (lower.Contains("source files could not be found") || lower.Contains("source files were not found")) return "Windows could not find the files needed for repair. Choose View Windows details for next steps.";
                if (lower.Contains("restore operation completed successfully")) return "Windows repaired the component store successfully. Next, run Verify & Repair Files.";
                if (exitCode == 3010) return "Windows finished this step. Restart the PC to complete the repair.";
                // When no phrase matched, the fallback sentence depends on the step. It points to
                // the next step in the usual order.
                return name == "Quick-Component-Check" ? "The quick check finished. Run Deep Component Scan for a more complete check."
                    : name == "Deep-Component-Scan" ? "The deep scan finished. If Windows found damage, run Repair Windows Image, then Verify & Repair Files."
                    : name == "Repair-Windows-Image" ? "The repair step finished. Next, run Verify & Repair Files."
                    : "The file check finished. Choose View Windows details for Windows’ exact result.";
            }
            return "Windows could not complete this step. Choose View Windows details for the message from Windows.";
        }

        /// <summary>
        /// Unknown names map to 3, the same fallback the text helpers use, so the index always
        /// falls inside the four-element arrays.
        /// </summary>
        int IntegrityStepIndex(string name)
        {
            return name == "Quick-Component-Check" ? 0
                : name == "Deep-Component-Scan" ? 1
                : name == "Repair-Windows-Image" ? 2 : 3;
        }

        /// <summary>
        /// Repaints every step card from the shared state. The priority is done, then active, then
        /// failed, then ready. So a step that completed earlier still shows Complete while it is
        /// being run again. The active and failed fields use -1 for "no step".
        /// </summary>
        void UpdateIntegrityStepCards()
        {
            // Returns quietly if it is called before AddIntegrityPanel has created the arrays.
            if (integrityStepPanels == null || integrityStepStates == null) return;
            for (int i = 0; i < integrityStepPanels.Length; i++)
            {
                var panel = integrityStepPanels[i];
                if (panel == null) continue;
                // The null and length checks keep the loop working if the completion array is
                // missing or shorter than the panel array.
                bool done = integrityStepsCompleted != null && i < integrityStepsCompleted.Length && integrityStepsCompleted[i];
                bool active = i == integrityActiveStep;
                bool failed = i == integrityFailedStep;
                panel.BackColor = done ? Color.FromArgb(15, 75, 67) : active ? Color.FromArgb(15, 65, 108) : failed ? Color.FromArgb(89, 50, 56) : Color.FromArgb(12, 39, 70);
                integrityStepStates[i].Text = done ? "Complete" : active ? "In progress" : failed ? "Needs attention" : "Ready";
                integrityStepStates[i].ForeColor = done ? Color.FromArgb(106, 235, 184) : active ? Color.FromArgb(81, 212, 255) : failed ? Color.FromArgb(255, 172, 143) : Color.FromArgb(154, 189, 220);
            }
        }

        /// <summary>
        /// Shows the log in a fixed-size modal dialog owned by the form. The using block disposes
        /// the dialog once ShowDialog returns.
        /// </summary>
        void ShowIntegrityTechnicalDetails()
        {
            string details = integrityOutput == null ? "No Windows output yet." : IntegrityOutputView(integrityOutput.Text);
            using (var form = new Form { Text = "Windows details", ClientSize = new Size(760, 480), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.FromArgb(9, 23, 43), ForeColor = Color.White, Font = new Font("Segoe UI", 9F) })
            {
                LabelAt(form, "Windows operation details", 18, 12, 700, 26, 14, Color.White);
                LabelAt(form, "This is the detailed output Windows returned. Your simple progress and result stay on the Activity page.", 18, 42, 710, 35, 8, Color.FromArgb(177, 205, 232));
                var text = new RichTextBox { Location = new Point(18, 82), Size = new Size(724, 326), ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(6, 17, 33), ForeColor = Color.FromArgb(191, 218, 243), Font = new Font("Consolas", 8.5F), Text = details, ScrollBars = RichTextBoxScrollBars.Vertical };
                form.Controls.Add(text);
                var close = ButtonAt(form, "Close", 512, 424, 230, 36, true);
                close.DialogResult = DialogResult.OK;
                form.AcceptButton = close;
                form.ShowDialog(this);
            }
        }
        /// <summary>
        /// Prepares log text for display by unifying line endings and keeping at most the newest
        /// 12000 characters. For example, 15000 characters after normalizing drop the first 3000
        /// and get the hidden-output marker in front.
        /// </summary>
        static string IntegrityOutputView(string text)
        {
            if (String.IsNullOrEmpty(text)) return "Waiting for Windows output…";
            // CRLF is replaced before lone CR, so each Windows line break becomes one line feed
            // rather than two.
            string normalized = text.Replace("\r\n", "\n").Replace("\r", "\n");
            return normalized.Length <= 12000 ? normalized : "…earlier output hidden…\n" + normalized.Substring(normalized.Length - 12000);
        }
        /// <summary>
        /// Returns the last valid percentage in the text, or -1 when there is none.
        /// </summary>
        static double FindIntegrityPercent(string text)
        {
            if (String.IsNullOrEmpty(text)) return -1;
            // Microsoft commonly writes "[========     50.0%    ]" while servicing.
            // A localized or higher-precision locale may use a comma decimal
            // separator, or no decimal fraction. Keep this parser tolerant and
            // culture-invariant so progress stays live during DISM and SFC.
            // Microsoft's progress line can collapse internal spinner characters,
            // e.g. "0.0%\b\b...50.1%" or "[  6.2%]". Search any valid percentage
            // after spaces or an immediately adjacent separator, without
            // requiring a closing bracket or timestamp to be present. The tokenizer
            // already processes carriage-return progress redraws as line pieces.
            var matches = Regex.Matches(text, @"(?<!\d)(\d{1,3}(?:[.,]\d+)?)\s*%");
            // Matches are walked from the end, so the most recent value wins. For example, "0.0%
            // ... 50.1%" gives 50.1.
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                // A comma becomes a dot before invariant parsing, so "12,5 %" parses as 12.5.
                // Values above 100, such as "150%", are skipped and the previous match is tried.
                string value = matches[i].Groups[1].Value.Replace(',', '.');
                double percent;
                if (double.TryParse(value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out percent) && percent >= 0 && percent <= 100) return percent;
            }
            return -1;
        }
        /// <summary>
        /// Asks for confirmation and then signals an abort by creating the per-run flag file. It
        /// does nothing when no run is active or no flag path is set.
        /// </summary>
        void RequestIntegrityAbort()
        {
            if (!integrityRunning || String.IsNullOrEmpty(integrityAbortFile)) return;
            var choice = MessageBox.Show(this, "Abort the current Windows command? Any repair changes already made will remain. Windows servicing may take time to settle before another check.", "Abort Windows check", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (choice != DialogResult.Yes) return;
            // Only the flag file is written here. The actual kill happens on the next poll of
            // RunIntegrityStep's helper, up to about 250 ms later.
            try { File.WriteAllText(integrityAbortFile, "abort"); integrityAbortButton.Enabled = false; integrityAbortButton.Text = "Aborting..."; integrityProgressStatus.Text = "Abort requested · waiting for Windows command to exit"; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Abort unavailable"); }
        }
        /// <summary>
        /// Runs one step from start to finish. Only one run can happen at a time: a call while
        /// integrityRunning or scanning is set returns with no feedback. The finally block clears
        /// the running flag, removes the flag file, and restores the dashboard status and the
        /// trigger colour whatever the outcome.
        /// </summary>
        async System.Threading.Tasks.Task RunIntegrity(string name, string executable, string arguments, bool repair, Button trigger)
        {
            if (integrityRunning || scanning) return;
            int stepIndex = IntegrityStepIndex(name);
            integrityActiveStep = stepIndex;
            integrityFailedStep = -1;
            UpdateIntegrityStepCards();
            integrityRunning = true;
            // The dashboard text, colour and button colour are saved here so the finally block can
            // put them back.
            var previousStatus = dashboardScanStatus == null ? null : dashboardScanStatus.Text;
            var previousStatusColor = dashboardScanStatus == null ? Color.Empty : dashboardScanStatus.ForeColor;
            var previousStart = trigger == null ? Color.Empty : trigger.BackColor;
            if (dashboardScanStatus != null) { dashboardScanStatus.Text = "WORKING NOW · " + name; dashboardScanStatus.ForeColor = Color.FromArgb(255, 205, 117); }
            if (trigger != null) trigger.BackColor = Color.FromArgb(255, 155, 62);
            if (integrityProgressBar != null) { integrityProgressBar.Style = ProgressBarStyle.Marquee; integrityProgressBar.MarqueeAnimationSpeed = 80; integrityProgressBar.Value = 0; }
            if (integrityPercent != null) integrityPercent.Text = "Waiting for Windows";
            if (integrityAbortButton != null) { integrityAbortButton.Enabled = true; integrityAbortButton.Text = "Abort"; }
            // A fresh GUID in "N" form gives each run its own flag path, so a leftover flag from
            // an earlier run cannot abort this one.
            integrityAbortFile = Path.Combine(Path.GetTempPath(), "GarteMex_IntegrityAbort_" + Guid.NewGuid().ToString("N") + ".flag");
            try
            {
                // This is the full log for the run. It is appended from the reader task and the UI
                // thread; appendOutput guards its append with outputLock.
                var output = new System.Text.StringBuilder();
                output.AppendLine(IntegrityActionDetails(name));
                output.AppendLine(); output.AppendLine();
                integrityOutput.Text = output.ToString();
                if (integrityProgressStatus != null) integrityProgressStatus.Text = IntegrityWaitingStatus(name);
                // -1 means no percentage seen yet. progressSeenAt starts at launch and moves only
                // when a higher percentage arrives, so the elapsed count runs from launch until
                // the first percentage.
                double latestPercent = -1;
                DateTime progressSeenAt = DateTime.UtcNow;
                DateTime lastTick = DateTime.UtcNow;
                bool abortRequested = false;

                // The Exited handler completes this with the exit code, and the polling loop
                // watches it.
                var completed = new System.Threading.Tasks.TaskCompletionSource<int>();
                // The tool name is compared case-insensitively, and the result picks the stream
                // encoding below.
                bool sfc = executable.Equals("sfc.exe", StringComparison.OrdinalIgnoreCase);
                var psi = new ProcessStartInfo
                {
                    FileName = executable,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    // sfc.exe writes UTF-16 when redirected; DISM writes single-byte text.
                    StandardOutputEncoding = sfc ? Encoding.Unicode : Encoding.Default,
                    StandardErrorEncoding = sfc ? Encoding.Unicode : Encoding.Default
                };
                // The child process receives the abort flag path through the GARTEMEX_ABORT_FILE
                // environment variable. This method itself reacts to the flag by killing the
                // process from the polling loop.
                psi.EnvironmentVariables["GARTEMEX_ABORT_FILE"] = integrityAbortFile;
                // The using declaration disposes the Process when the try block ends, after the
                // final result has been read.
                using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
                var outputLock = new object();
                // Holds the unfinished current line between appendOutput calls. It is only touched
                // inside outputLock.
                var state = new System.Text.StringBuilder();
                // Both stream handlers feed this one queue, so a single reader handles lines in
                // arrival order. A null entry marks the end of one stream.
                var waiting = new System.Collections.Concurrent.BlockingCollection<DataReceivedEventArgs>();
                // Appends raw text to the log, then rebuilds a line-based view of the same text to
                // find the newest percentage. It runs on the reader task for tool output and on
                // the UI thread for the header and the abort note, so all control updates go
                // through BeginInvoke.
                Action<string> appendOutput = text =>
                {
                    if (String.IsNullOrEmpty(text)) return;
                    lock (outputLock) output.Append(text);

                    // Keep the useful part of the live text and make progress rewrites
                    // deterministic. DISM/SFC often report progress as
                    // "[ 12.0% ]" lines that are redrawn on the same console row, so a
                    // blind newline-for-CR conversion creates a wall of near-duplicate
                    // progress text. Keep one current percentage line instead.
                    var merged = new System.Text.StringBuilder();
                    lock (outputLock)
                    {
                        bool tokenRedraw = false;
                        for (int i = 0; i < text.Length; i++)
                        {
                            char ch = text[i];
                            // At a carriage return, the pending text in state is dropped; a line
                            // feed is added to merged only when state had text. tokenRedraw is set
                            // when there was pending text or when the CR is not followed by a line
                            // feed.
                            if (ch == '\r')
                            {
                                // Treat each carriage-return redraw as a separate
                                // candidate. Some DISM builds repaint one long
                                // status line in place without emitting a newline.
                                if (state.Length > 0 || (i + 1 < text.Length && text[i + 1] != '\n')) tokenRedraw = true;
                                if (state.Length > 0) merged.Append('\n');
                                state.Length = 0;
                                continue;
                            }
                            // At a line feed, the pending line is kept with its trailing
                            // whitespace trimmed, and then state starts empty.
                            if (ch == '\n')
                            {
                                merged.Append(state.ToString().TrimEnd());
                                merged.Append('\n');
                                state.Length = 0;
                                continue;
                            }
                            state.Append(ch);
                        }
                        // Token-based progress describes a percentage that still
                        // belongs to the partially overwritten current line. Scan it
                        // even when the redraw ends without a trailing line feed,
                        // then clear the transient current line as before.
                        if (tokenRedraw && state.Length > 0) merged.Append(state.ToString().TrimEnd()).Append('\n');

                        // Console control text is stripped first, and then the last valid
                        // percentage in this chunk is taken.
                        string clean = StripConsoleControlText(merged.ToString());
                        double percent = FindIntegrityPercent(clean);
                        // Only a rise updates the UI. A lower or repeated value, or -1, changes
                        // nothing, so the bar never moves backwards during a run.
                        if (percent > latestPercent)
                        {
                            latestPercent = percent;
                            progressSeenAt = DateTime.UtcNow;
                            // BeginInvoke posts the update to the UI thread without waiting. The
                            // local percent is captured per call, so each posted update shows its
                            // own value.
                            BeginInvoke(new Action(delegate
                                {
                                    if (integrityProgressBar != null)
                                    {
                                        if (integrityProgressBar.Style != ProgressBarStyle.Continuous) integrityProgressBar.Style = ProgressBarStyle.Continuous;
                                        // The value is floored and clamped into the bar's range,
                                        // so 62.8 shows as 62.
                                        integrityProgressBar.Value = Math.Max(integrityProgressBar.Minimum, Math.Min(integrityProgressBar.Maximum, (int)Math.Floor(percent)));
                                    }
                                    if (integrityPercent != null) integrityPercent.Text = percent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
                                    if (integrityProgressStatus != null) integrityProgressStatus.Text = IntegrityProgressMessage(name, percent);
                                }));
                        }
                    }
                };
                // Null Data arrives once per stream when its output ends. It is queued as null so
                // the reader can count both ends.
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) waiting.Add(e); else waiting.Add(null); };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) waiting.Add(e); else waiting.Add(null); };
                // Only the reader task touches this counter.
                int closedStreams = 0;
                var outputReader = System.Threading.Tasks.Task.Factory.StartNew(delegate
                {
                    DataReceivedEventArgs item;
                    // TryTake with an infinite timeout blocks until an item arrives. The loop ends
                    // through the break below, after both end markers have been seen, or when a
                    // failed start has closed the queue.
                    while (waiting.TryTake(out item, Timeout.Infinite))
                    {
                        // The loop stops after the second null, that is, once both stdout and
                        // stderr have ended. A newline is added back to each line because the
                        // event data arrives without one.
                        if (item == null) { if (++closedStreams == 2) break; continue; }
                        appendOutput(item.Data + Environment.NewLine);
                    }
                });
                // TrySetResult lets a repeated signal pass without an exception.
                process.Exited += delegate { completed.TrySetResult(process.ExitCode); };
                // If the start fails, the queue is closed so the reader task ends as well.
                try { process.Start(); } catch { waiting.CompleteAdding(); throw; }
                // Asynchronous reading can only begin after Start, and it is what makes the two
                // data events fire.
                process.BeginOutputReadLine(); process.BeginErrorReadLine();
                // Writes a header into the log, with the repair flag as "true" or "false".
                appendOutput("Operation: " + name + Environment.NewLine + "Windows tool: " + executable + " " + arguments + Environment.NewLine + repair.ToString().ToLowerInvariant() + Environment.NewLine + Environment.NewLine);
                while (!completed.Task.IsCompleted)
                {
                    // Waits for exit or for 500 ms, whichever comes first. This keeps the UI
                    // responsive and checks the flag at least twice a second.
                    await System.Threading.Tasks.Task.WhenAny(completed.Task, System.Threading.Tasks.Task.Delay(500));
                    // abortRequested makes sure the kill and the log note happen only once. A
                    // failed kill is ignored, for example when the process exits between the check
                    // and the kill.
                    if (!abortRequested && File.Exists(integrityAbortFile))
                    {
                        abortRequested = true;
                        appendOutput("Abort requested. Waiting for Windows to stop safely..." + Environment.NewLine);
                        try { if (!process.HasExited) process.Kill(); } catch { }
                    }
                    // About every five seconds the status line is rebuilt, so the elapsed counter
                    // keeps moving while Windows stays quiet.
                    if (DateTime.UtcNow - lastTick >= TimeSpan.FromSeconds(5))
                    {
                        lastTick = DateTime.UtcNow;
                        if (integrityProgressStatus != null)
                        {
                            // Elapsed time is only counted while no percentage has been seen. For
                            // example, three quiet minutes after launch give 180.
                            int elapsed = latestPercent < 0 ? (int)Math.Floor((DateTime.UtcNow - progressSeenAt).TotalSeconds) : 0;
                            integrityProgressStatus.Text = latestPercent < 0
                                ? (abortRequested ? "Abort requested · waiting for Windows command to exit" : IntegrityWaitingStatus(name, elapsed))
                                : IntegrityProgressMessage(name, latestPercent);
                        }
                    }
                }
                // The task has already completed, so this only reads the code. Awaiting the reader
                // next makes sure every queued line is in the log before the log is inspected.
                var exitCode = await completed.Task;
                await outputReader;
                var fullOutput = output.ToString();
                exitCode = ResolveIntegrityExitCode(name, fullOutput, exitCode);
                if (integrityProgressBar != null)
                {
                    integrityProgressBar.Style = ProgressBarStyle.Continuous;
                    // On success the bar fills to the maximum. On abort or failure it stays where
                    // the last progress left it.
                    integrityProgressBar.Value = abortRequested || exitCode != 0 ? Math.Min(integrityProgressBar.Value, integrityProgressBar.Maximum) : integrityProgressBar.Maximum;
                }
                if (integrityPercent != null) integrityPercent.Text = abortRequested ? "Aborted" : exitCode == 0 || exitCode == 3010 ? "Complete" : "Needs attention";
                // The word "restart" anywhere in the log, in any case, or exit code 3010 adds the
                // restart hint to the completion status.
                if (integrityProgressStatus != null) integrityProgressStatus.Text = abortRequested ? "Aborted. Start again when Windows is not busy with another repair or update." : exitCode == 0 || exitCode == 3010 ? "Complete · " + (fullOutput.ToLowerInvariant().Contains("restart") || exitCode == 3010 ? "restart Windows to finish" : "Windows returned control") : "Needs attention · Windows returned a result that requires reviewing the details";
                // On success the step is marked done and cleared from the failed slot. On failure
                // it becomes the failed step unless the user aborted, so an aborted step goes back
                // to Ready, or to Complete if it finished in an earlier run.
                if (exitCode == 0 || exitCode == 3010)
                {
                    // The bounds check guards the write into the completion array.
                    if (stepIndex >= 0 && stepIndex < integrityStepsCompleted.Length) integrityStepsCompleted[stepIndex] = true;
                    integrityActiveStep = -1;
                    integrityFailedStep = -1;
                }
                else { integrityActiveStep = -1; if (!abortRequested) integrityFailedStep = stepIndex; }
                UpdateIntegrityStepCards();
                output.AppendLine();
                // The exit code logged here is the value after ResolveIntegrityExitCode, so a
                // resolved -1 appears as 0.
                output.AppendLine("Result: " + (exitCode == 0 || exitCode == 3010 ? "Succeeded" : abortRequested ? "Aborted" : "Needs attention") + " (exit code " + exitCode + ").");
                if (abortRequested) output.AppendLine("Abort was requested by the user. Windows servicing operations may need time to release control before they can be run again.");
                if (repair) output.AppendLine("If protected files were repaired, restart Windows before treating the result as applied.");
                integrityOutput.Text = output.ToString();
                if (exitCode == 0 || exitCode == 3010)
                    ShowResultMessage("Windows integrity", name + " finished successfully." + (fullOutput.IndexOf("restart", StringComparison.OrdinalIgnoreCase) >= 0 || exitCode == 3010 ? " Restart Windows to finish applying repairs." : ""), "Completed");
                else
                    ShowResultMessage("Windows integrity", abortRequested ? name + " was aborted." : name + " finished with exit code " + exitCode + Environment.NewLine + Environment.NewLine + LastUsefulLines(output.ToString(), 1200), "Needs attention");
            }
            catch (Exception ex)
            {
                // Any exception in the try block lands here, including a failed Start. The log box
                // is replaced by the error text, and the step is marked as needing attention.
                integrityOutput.Text = "Could not run Windows integrity check." + Environment.NewLine + Environment.NewLine + ex.Message;
                if (integrityProgressStatus != null) integrityProgressStatus.Text = "Could not start the selected Windows check.";
                if (integrityProgressBar != null) integrityProgressBar.Style = ProgressBarStyle.Continuous;
                integrityActiveStep = -1; integrityFailedStep = stepIndex; UpdateIntegrityStepCards();
                ShowResultMessage("Windows integrity", ex.Message, "Not completed");
            }
            finally
            {
                // The running flag is always cleared, so the next step can start even after an
                // exception.
                integrityRunning = false;
                // Delete errors are ignored, and the path is cleared so RequestIntegrityAbort
                // stays inactive until the next run.
                if (integrityAbortFile != null) { try { File.Delete(integrityAbortFile); } catch { } }
                integrityAbortFile = null;
                if (integrityAbortButton != null) { integrityAbortButton.Enabled = false; integrityAbortButton.Text = "Abort"; }
                if (dashboardScanStatus != null) { dashboardScanStatus.Text = previousStatus; dashboardScanStatus.ForeColor = previousStatusColor; }
                if (trigger != null) trigger.BackColor = previousStart;
            }
        }
        /// <summary>
        /// Fills the activity and rescue boxes, falling back to a hint when a store returns blank
        /// text. Each source is queried a second time when it has content.
        /// </summary>
        void RefreshActivityPage()
        {
            if (activityHistory != null) activityHistory.Text = String.IsNullOrWhiteSpace(ActivityStore.History()) ? "No recent activity yet. Scans and changes will appear here." : ActivityStore.History();
            if (rescueHistory != null) rescueHistory.Text = String.IsNullOrWhiteSpace(RescueCenter.Report()) ? "No cleanup items are ready to restore. Completed cleanups will appear here." : RescueCenter.Report();
        }
        /// <summary>
        /// Builds a plain-text report from the release name, the machine and user names, the
        /// hardware report (or a loading note) and the last scan. It passes the report to
        /// ActivityStore.Export and shows the path that call returns. Any exception is shown in an
        /// error box, and then nothing is recorded as recent activity.
        /// </summary>
        void ExportDiagnostic()
        {
            try
            {
                string report = AppRelease.Display + "\r\nComputer: " + Environment.MachineName + "\r\nUser: " + Environment.UserName + "\r\n\r\n" + (hardware == null ? "Hardware information is still loading." : hardware.Report) + "\r\n\r\nLast scan\r\n" + ActivityStore.LastScan();
                string path = ActivityStore.Export(report);
                MessageBox.Show(this, "Diagnostic log saved to:\r\n" + path, "Diagnostic export", MessageBoxButtons.OK, MessageBoxIcon.Information);
                RecordRecent("Exported a diagnostic log.");
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Export unavailable", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
