/*
 * Runs a prerequisite installer with elevation after asking the user, waits for it off the UI
 * thread, then re-checks the detector and shows the result on the given button and label. A shared
 * prerequisiteInstalling flag allows one install at a time; it is set before launch and cleared in
 * the finally block whatever happens.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Net.Security;
using System.Drawing.Drawing2D;
using System.Management;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// A name ending in ".msi" selects msiexec; detector is checked with
        /// IsPrerequisiteInstalled both before and after the run.
        /// </summary>
        private async Task InstallPrerequisite(string path, string file, string detector, Button button, Label state)
        {
            // A click while another install is running returns without any message.
            if (prerequisiteInstalling) return;
            bool installed = IsPrerequisiteInstalled(detector);
            string action = installed ? "Reinstall" : "Install";
            string detail = installed ? "Reinstalling may repair missing or damaged runtime files. Applications and personal files remain in place." : "Windows may request administrator approval.";
            if (MessageBox.Show(this, action + " " + file + "?\r\n\r\n" + detail + "\r\n\r\nOnly one prerequisite is installed at a time.", action + " game prerequisite", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            prerequisiteInstalling = true; button.Enabled = false; button.Text = "Installing..."; state.Text = "WAITING FOR WINDOWS";
            try
            {
                // MSI packages go through msiexec /i with the path quoted so spaces survive, and
                // other files are started directly.
                ProcessStartInfo si = file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) ? new ProcessStartInfo("msiexec.exe", "/i \"" + path + "\"") : new ProcessStartInfo(path);
                // If the user declines the elevation prompt, a Win32Exception with code 1223 is
                // thrown, and it is reported as cancelled without an error box.
                si.UseShellExecute = true; si.Verb = "runas";
                Process process = Process.Start(si);
                int code;
                try
                {
                    // The worker-thread wait keeps the form responsive, and the await resumes on
                    // the UI thread for the label updates.
                    await Task.Run(delegate { process.WaitForExit(); });
                    code = process.ExitCode;
                }
                finally { if (process != null) process.Dispose(); }
                bool verified = IsPrerequisiteInstalled(detector);
                // Exit code 3010 counts as success with a restart pending. For example, 3010 with
                // the detector still false shows "RESTART TO VERIFY" in amber.
                if (code == 0 || code == 3010)
                {
                    state.Text = verified ? (code == 3010 ? "INSTALLED · RESTART NEEDED" : "INSTALLED") : (code == 3010 ? "RESTART TO VERIFY" : "INSTALLATION NOT VERIFIED");
                    state.ForeColor = verified ? Color.FromArgb(104, 232, 176) : Color.FromArgb(255, 204, 96);
                    button.Text = verified ? "Reinstall" : "Install";
                    RecordRecent(action + " prerequisite installer finished: " + file + ". " + state.Text);
                }
                else { state.Text = "INSTALLER FAILED"; state.ForeColor = Color.FromArgb(255, 170, 150); button.Text = action; RecordRecent(action + " prerequisite installer failed: " + file + "."); }
            }
            catch (Win32Exception ex) { state.Text = ex.NativeErrorCode == 1223 ? "INSTALLATION CANCELLED" : "INSTALLATION COULD NOT START"; button.Text = action; if (ex.NativeErrorCode != 1223) MessageBox.Show(this, ex.Message, "Installation unavailable", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            catch (Exception ex) { state.Text = "INSTALLATION FAILED"; button.Text = action; MessageBox.Show(this, ex.Message, "Prerequisite installer", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { button.Enabled = File.Exists(path); prerequisiteInstalling = false; }
        }
    }
}
