/*
 * Entry point that sets up WinForms, sends unhandled UI-thread and background exceptions to an
 * append-only crash log under local application data, and runs an activation check. It then opens
 * customer settings and runs the main form with a Controller built on WindowsPower. Startup
 * failures are logged and shown in an error dialog.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace TorlaVo
{
    public static class Program
    {
        // Writes the exception to a file on disk so a crash is reportable.
        // Never throws back into UI.
        private static readonly string _crashLog = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarteMex Gaming", "crash.log");
        /// <summary>
        /// Creates the log folder on every call and appends a timestamped, tagged entry; all
        /// failures are swallowed, so logging cannot raise a second exception.
        /// </summary>
        private static void WriteCrash(string tag, Exception ex)
        {
            try
            {
                string dir = Path.GetDirectoryName(_crashLog);
                Directory.CreateDirectory(dir);
                File.AppendAllText(_crashLog, "[" + DateTime.Now + "  " + tag + "]\r\n" +
                    (ex == null ? "(null)" : ex.ToString()) + "\r\n\r\n");
            }
            catch { }
        }

        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Handlers are attached before Application.Run so that exceptions from the first form
            // onward are logged.
            Application.ThreadException += (s, e) => WriteCrash("UIThread", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => { try { WriteCrash("BGThread", (Exception)e.ExceptionObject); } catch { } };
            try
            {
                // A false result ends Main without opening settings or the main form.
                if (!ZalneLor.ActivationWindow.EnsureActivated()) return;
                var settings = CustomerSettings.Open();
                Application.Run(new MainForm(new Controller(new WindowsPower(), settings), settings, true));
            }
            catch (Exception ex)
            {
                WriteCrash("Startup", ex);
                MessageBox.Show("The application could not load its saved settings. " + ex.Message,
                    "GarteMex Gaming", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
