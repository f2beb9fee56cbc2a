using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        const string MessageTitle = EditionName;

        Task RefreshComputerInformation()
        {
            return LoadHardware();
        }

        /// <summary>
        /// Keeps the change in the activity history and shows it on the RECENT CHANGES card.
        /// </summary>
        void RecordRecent(string message)
        {
            ActivityStore.Add(message);
            if (recentChangesText != null) recentChangesText.Text = message;
        }

        /// <summary>
        /// Shows the next step for optimizationStep: 0 start, 1 scan done, 2 cleanup done, 3 CPU
        /// applied.
        /// </summary>
        void UpdateJourney()
        {
            string text = new[] { "Run the system scan to begin.", "Review the scan results, then clean the selected items.",
                "Cleanup finished. Next: set CPU frequency and Boost in PC Boost.", "CPU settings applied. Next: analyze and apply Gaming improvements." }[Math.Min(optimizationStep, 3)];
            if (sidebarStepText != null) sidebarStepText.Text = text;
            if (nextStepText != null) nextStepText.Text = text;
        }

        void ShowResultMessage(string title, string message, string outcome)
        {
            MessageBox.Show(this, message, title + " · " + outcome, MessageBoxButtons.OK, outcome == "Completed" ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        static bool IsAdministrator()
        {
            try { using (var identity = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        /// <summary>
        /// Runs a console tool hidden and returns its output. Callers use the text without a try,
        /// so a missing tool, a failure or a run over 10 s gives "".
        /// </summary>
        static string CaptureCommand(string file, string arguments)
        {
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
                {
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    if (!process.WaitForExit(10000)) { process.Kill(); return ""; }
                    return output.Result;
                }
            }
            catch { return ""; }
        }
    }
}
