/*
 * Builds three pages of the main form: a tools page of buttons that open Windows settings and
 * management tools, a prerequisites page that lists runtime packages with their install state and
 * an install button each, and an activity page with history, rescue and support actions. Launch
 * targets are plain strings handed to LaunchWindows, which splits off optional arguments after a
 * '|' and sends ms-settings URIs through explorer. Each prerequisite row registers a refresh
 * delegate in prerequisiteStatusRefreshes, so a later scan can update the existing rows in place.
 * Install state comes from the registry Uninstall keys, or from the dotnet shared folder for .NET
 * 7, and package state comes from whether the Redist file exists and passes a WinVerifyTrust
 * Authenticode check.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The five cards sit at y 118, 240, 362, 484 and 606, each 114 tall with an 8 pixel gap.
        /// The four tiles in each card sit at x 18, 273, 528 and 783, each 235 wide with a 20 pixel
        /// gap, so every card holds exactly four slots.
        /// </summary>
        private void AddToolsPage()
        {
            TabPage page = Page("System tools");
            LabelAt(page, "All tools", 30, 25, 1000, 43, 25, Color.White);
            LabelAt(page, "Open Windows controls and diagnostics that help prepare, monitor, and maintain a gaming PC.", 32, 70, 1000, 35, 11, Color.FromArgb(167, 190, 220));

            Card storage = new Card { Location = new Point(30, 118), Size = new Size(1060, 114) };
            page.Controls.Add(storage);
            LabelAt(storage, "DISK AND STORAGE", 18, 10, 950, 20, 9, Color.FromArgb(107, 187, 255));
            AddLaunchTile(storage, "Storage settings", 18, 36, "ms-settings:storagesense");
            AddLaunchTile(storage, "Disk Cleanup", 273, 36, "cleanmgr.exe");
            AddLaunchTile(storage, "Optimize drives", 528, 36, "dfrgui.exe");
            AddLaunchTile(storage, "Disk Management", 783, 36, "diskmgmt.msc");

            Card performance = new Card { Location = new Point(30, 240), Size = new Size(1060, 114) };
            page.Controls.Add(performance);
            LabelAt(performance, "PERFORMANCE AND APPS", 18, 10, 950, 20, 9, Color.FromArgb(107, 187, 255));
            AddLaunchTile(performance, "Task Manager", 18, 36, "taskmgr.exe");
            // LaunchWindows splits this target at the '|', so Task Manager starts with the
            // arguments "/0 /startup".
            AddLaunchTile(performance, "Startup apps", 273, 36, "taskmgr.exe|/0 /startup");
            AddLaunchTile(performance, "Installed apps", 528, 36, "ms-settings:appsfeatures");
            AddLaunchTile(performance, "Windows services", 783, 36, "services.msc");

            Card security = new Card { Location = new Point(30, 362), Size = new Size(1060, 114) };
            page.Controls.Add(security);
            LabelAt(security, "SECURITY AND DIAGNOSTICS", 18, 10, 950, 20, 9, Color.FromArgb(107, 187, 255));
            // This URI has no '|' and no ms-settings prefix, so it goes to the shell unchanged,
            // and the shell resolves it through its registered protocol handler.
            AddLaunchTile(security, "Windows Security", 18, 36, "windowsdefender:");
            AddLaunchTile(security, "Network settings", 273, 36, "ms-settings:network-status");
            AddLaunchTile(security, "Event Viewer", 528, 36, "eventvwr.msc");
            AddLaunchTile(security, "System Protection", 783, 36, "SystemPropertiesProtection.exe");

            Card system = new Card { Location = new Point(30, 484), Size = new Size(1060, 114) };
            page.Controls.Add(system);
            LabelAt(system, "SYSTEM TOOLS", 18, 10, 950, 20, 9, Color.FromArgb(107, 187, 255));
            AddLaunchTile(system, "System Information", 18, 36, "msinfo32.exe");
            AddLaunchTile(system, "Device Manager", 273, 36, "devmgmt.msc");
            AddLaunchTile(system, "Power Options", 528, 36, "powercfg.cpl");
            AddLaunchTile(system, "Control Panel", 783, 36, "control.exe");

            Card maintenance = new Card { Location = new Point(30, 606), Size = new Size(1060, 114) };
            page.Controls.Add(maintenance);
            LabelAt(maintenance, "RECOVERY AND MAINTENANCE", 18, 10, 950, 20, 9, Color.FromArgb(107, 187, 255));
            // Unlike the tiles, this button starts no process. It scrolls the dashboard to
            // dashboardScannerWorkspace, and it is sized 235 by 46 by hand to match the tiles.
            Button scanner = ButtonAt(maintenance, "Run dashboard scan", 18, 36, 235, 46, false);
            scanner.Font = new Font("Segoe UI Semibold", 9.0f);
            scanner.Click += delegate
            {
                ScrollDashboard(dashboardScannerWorkspace);
            };
            AddLaunchTile(maintenance, "Windows Update", 273, 36, "ms-settings:windowsupdate");
            Button restore = ButtonAt(maintenance, "Create restore point", 528, 36, 235, 46, false);
            restore.Font = new Font("Segoe UI Semibold", 9.0f);
            restore.Click += delegate { CreateRestorePoint(); };
            Button recovery = ButtonAt(maintenance, "Activity & recovery", 783, 36, 235, 46, false);
            recovery.Font = new Font("Segoe UI Semibold", 9.0f);
            // This selects the tab by its position, so reordering the form's pages changes which
            // page the button opens.
            recovery.Click += delegate { Pages.SelectedIndex = 6; };
            AddInternalToolsViewer(page);
        }

        /// <summary>
        /// Walks the control tree and pulses each visible Card. Hidden controls are skipped
        /// together with their children. A Card's own children are not searched, and only Panels
        /// are descended into, so Cards nested inside other container types are never reached.
        /// </summary>
        private void PulseVisiblePageCards(Control host)
        {
            foreach (Control child in host.Controls)
            {
                if (!child.Visible) continue;
                Card card = child as Card;
                if (card != null)
                {
                    card.Pulse(VisualTheme.PurpleAccent);
                    continue;
                }
                if (child is Panel) PulseVisiblePageCards(child);
            }
        }

        /// <summary>
        /// Each tile is a 235 by 46 button whose click captures its own target string and passes it
        /// to LaunchWindows.
        /// </summary>
        private void AddLaunchTile(Control host, string text, int x, int y, string target)
        {
            Button button = ButtonAt(host, text, x, y, 235, 46, false);
            button.Font = new Font("Segoe UI Semibold", 9.0f);
            button.Click += delegate { LaunchWindows(target); };
        }

        /// <summary>
        /// The "page:scanner" target is handled inside the form and never reaches Process.Start.
        /// </summary>
        private void LaunchWindows(string target)
        {
            if (target == "page:scanner")
            {
                ScrollDashboard(dashboardScannerWorkspace);
                return;
            }

            try
            {
                string file = target;
                string arguments = "";
                int separator = target.IndexOf('|');
                // A '|' at index 0 is ignored, so the whole string is used as the file name. For
                // "taskmgr.exe|/0 /startup" the separator is at index 11, which gives the file
                // "taskmgr.exe" and the arguments "/0 /startup". A target that has both a '|' and
                // an ms-settings prefix takes the first branch.
                if (separator > 0) { file = target.Substring(0, separator); arguments = target.Substring(separator + 1); }
                else if (target.StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase)) { file = "explorer.exe"; arguments = target; }
                // Shell execution lets .msc, .cpl and URI targets open through their file or
                // protocol associations instead of needing to be executables.
                Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A launch failure is reported in a dialog, never rethrown, so one broken tile
                // cannot end the click handler with an exception.
                MessageBox.Show(this, "Windows could not open this tool. " + ex.Message, "Unable to open tool", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void AddPrerequisitesPage()
        {
            TabPage page = Guide("Prerequisites", "Essential gaming prerequisites", "Many Windows games and applications require specific runtime components to operate correctly. Missing or damaged prerequisites may prevent a game from launching or cause dependency, graphics, and audio errors.");
            Card note = new Card { Location = new Point(30, 160), Size = new Size(1060, 120) };
            page.Controls.Add(note);
            LabelAt(note, "SCAN THIS COMPUTER FIRST", 20, 12, 310, 18, 9, Color.FromArgb(107, 187, 255));
            LabelAt(note, "GarteMex Gaming checks the current Windows installation and processor architecture, then identifies packages that are installed, missing, superseded, or require internet access.", 20, 36, 760, 56, 9, Color.FromArgb(216, 235, 252));
            Button scan = ButtonAt(note, "Scan Installed Components", 800, 26, 240, 46, true);
            // The scan selects this page first and then passes refresh true, which updates the
            // existing rows instead of rebuilding them.
            scan.Click += delegate { Pages.SelectedTab = page; AddPrerequisiteRows(page, true); };
            // The first build passes refresh false, which always clears any old rows and delegates
            // and then builds the rows from scratch.
            AddPrerequisiteRows(page, false);
        }

        private void AddPrerequisiteRows(TabPage page, bool refresh)
        {
            // The refresh path only reruns the stored delegates and touches no layout. If refresh
            // is requested but the list is still empty, the method falls through to a full build.
            if (refresh && prerequisiteStatusRefreshes.Count > 0)
            {
                foreach (Action refreshStatus in prerequisiteStatusRefreshes) refreshStatus();
                return;
            }
            // Both the delegates and every control tagged "prerequisite-row" are removed before
            // rebuilding, so rows and refresh actions are never duplicated. The loop runs
            // backwards so RemoveAt does not shift controls it has not yet checked.
            prerequisiteStatusRefreshes.Clear();
            for (int index = page.Controls.Count - 1; index >= 0; index--)
                if (Convert.ToString(page.Controls[index].Tag) == "prerequisite-row")
                    page.Controls.RemoveAt(index);

            // Each row holds category, display name, architecture label, description, installer
            // file name under Redist, and the text matched against installed programs; columns 4
            // and 5 drive detection and install, and the detector also carries column 2.
            string[,] items = {
                {"RECOMMENDED CORE", "Visual C++ 2015–2022", "x86", "Modern 32-bit games and launchers", "vcredist2015_2017_2019_2022_x86.exe", "Microsoft Visual C++ 2015-2022 Redistributable (x86)"},
                {"RECOMMENDED CORE", "Visual C++ 2015–2022", "x64", "Modern 64-bit games and launchers", "vcredist2015_2017_2019_2022_x64.exe", "Microsoft Visual C++ 2015-2022 Redistributable (x64)"},
                {"RECOMMENDED CORE", "DirectX Runtime", "Web", "Legacy DirectX game components", "dxwebsetup.exe", "DirectX"},
                {"LEGACY VISUAL C++ COMPATIBILITY", "Visual C++ 2005", "x86", "Older 32-bit games", "vcredist2005_x86.exe", "Microsoft Visual C++ 2005"},
                {"LEGACY VISUAL C++ COMPATIBILITY", "Visual C++ 2005", "x64", "Older 64-bit games", "vcredist2005_x64.exe", "Microsoft Visual C++ 2005"},
                {"LEGACY VISUAL C++ COMPATIBILITY", "Visual C++ 2008", "x86", "Older 32-bit games", "vcredist2008_x86.exe", "Microsoft Visual C++ 2008"},
                {"LEGACY VISUAL C++ COMPATIBILITY", "Visual C++ 2008", "x64", "Older 64-bit games", "vcredist2008_x64.exe", "Microsoft Visual C++ 2008"},
                {"LEGACY VISUAL C++ COMPATIBILITY", "Visual C++ 2010", "x86", "Legacy game dependencies", "vcredist2010_x86.exe", "Microsoft Visual C++ 2010"},
                {"LEGACY VISUAL C++ COMPATIBILITY", "Visual C++ 2010", "x64", "Legacy game dependencies", "vcredist2010_x64.exe", "Microsoft Visual C++ 2010"},
                {"LEGACY VISUAL C++ COMPATIBILITY", "Visual C++ 2012", "x86", "Legacy game dependencies", "vcredist2012_x86.exe", "Microsoft Visual C++ 2012"},
                {"LEGACY VISUAL C++ COMPATIBILITY", "Visual C++ 2012", "x64", "Legacy game dependencies", "vcredist2012_x64.exe", "Microsoft Visual C++ 2012"},
                {"LEGACY VISUAL C++ COMPATIBILITY", "Visual C++ 2013", "x86", "Legacy game dependencies", "vcredist2013_x86.exe", "Microsoft Visual C++ 2013"},
                {"LEGACY VISUAL C++ COMPATIBILITY", "Visual C++ 2013", "x64", "Legacy game dependencies", "vcredist2013_x64.exe", "Microsoft Visual C++ 2013"},
                {"OPTIONAL DESKTOP RUNTIMES", ".NET 7 Desktop Runtime", "x64", "Games and tools built for .NET 7 desktop", "windowsdesktop-runtime-7.0.20-win-x64.exe", ".NET 7 Windows Desktop Runtime (x64)"},
                {"OPTIONAL LEGACY COMPONENTS", ".NET Framework 4", "Web", "Applications built for .NET 4", "dotNetFx40_Full_setup.exe", "Microsoft .NET Framework 4"},
                {"OPTIONAL LEGACY COMPONENTS", "XNA Framework 4.0", "Any", "Games built with Microsoft XNA", "xnafx40_redist.msi", "Microsoft XNA Framework Redistributable 4.0"},
                {"OPTIONAL LEGACY COMPONENTS", "OpenAL", "Any", "Legacy positional audio support", "oalinst.exe", "OpenAL"}
            };

            int[] yPositions = { 286, 286 };
            string[] lastCategories = { "", "" };
            for (int index = 0; index < items.GetLength(0); index++)
            {
                // Indexes 0 to 8 fill the left column at x 30 and the other eight fill the right
                // column at x 560. A heading costs 24 pixels and a row costs 52. The left column
                // gets its heading at 286, rows at 310, 362 and 414, a legacy heading at 466, and
                // rows from 490 to 750. The legacy category spans both columns, so the right
                // column repeats its heading at 286 before the 2012 row at 310.
                int column = index < 9 ? 0 : 1;
                int x = column == 0 ? 30 : 560;
                if (items[index, 0] != lastCategories[column])
                {
                    var category = LabelAt(page, items[index, 0], x, yPositions[column], 505, 18, 9, Color.FromArgb(107, 187, 255));
                    category.Tag = "prerequisite-row";
                    yPositions[column] += 24;
                    lastCategories[column] = items[index, 0];
                }
                Card row = new Card { Location = new Point(x, yPositions[column]), Size = new Size(505, 46), Tag = "prerequisite-row" };
                page.Controls.Add(row);
                LabelAt(row, items[index, 1], 14, 7, 176, 18, 9.0f, Color.White);
                LabelAt(row, items[index, 2], 196, 7, 48, 18, 8.0f, Color.FromArgb(123, 218, 255));
                LabelAt(row, items[index, 3], 14, 27, 330, 15, 7.0f, Color.FromArgb(190, 216, 239));

                // For example, the 2005 x86 row yields the detector "Microsoft Visual C++
                // 2005|x86", and its installer path resolves under the Redist folder beside the
                // application's base directory.
                string installer = items[index, 4], detector = items[index, 5] + "|" + items[index, 2];
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Redist", installer);
                bool installed = IsPrerequisiteInstalled(detector);
                bool trusted = HasDigitalSignature(path);
                // Precedence runs as follows. An installed package always reads INSTALLED.
                // Otherwise an existing dxwebsetup.exe always reads INTERNET REQUIRED whatever its
                // signature. Any other existing file reads PACKAGE READY when it is signed and
                // UNVERIFIED PACKAGE when it is not, and a missing file reads PACKAGE MISSING.
                string stateText = installed ? "INSTALLED" : File.Exists(path)
                    ? installer == "dxwebsetup.exe" ? "INTERNET REQUIRED" : trusted ? "PACKAGE READY" : "UNVERIFIED PACKAGE"
                    : "PACKAGE MISSING";
                Label state = LabelAt(row, stateText, 250, 5, 110, 34, 7.0f, installed ? Color.FromArgb(104, 232, 176) : Color.FromArgb(255, 204, 96));
                state.TextAlign = ContentAlignment.MiddleLeft;
                Button install = ButtonAt(row, installed ? "Reinstall" : "Install", 370, 7, 124, 32, !installed);
                // The button is enabled whenever the installer file exists, including unsigned
                // files and rows that are already installed. The signature only changes the label.
                install.Enabled = File.Exists(path);
                SetHelp(install, (installed ? "Reinstalls " : "Installs ") + items[index, 1] + " (" + items[index, 2] + "). " + items[index, 3] + ".\nRecommendation: " + (installed ? "Reinstall only to repair a dependency problem." : "Install when a game or application requires it."));
                // The row's own label and button are passed along so the install routine can
                // update this row while it runs.
                install.Click += async delegate { await InstallPrerequisite(path, installer, detector, install, state); };
                // The refresh delegate repeats the state rules above. On every scan it re-reads
                // the registry, file existence and signature, and it captures this row's state
                // label and button so the same controls are updated.
                prerequisiteStatusRefreshes.Add(delegate
                {
                    bool done = IsPrerequisiteInstalled(detector);
                    state.Text = done ? "INSTALLED" : File.Exists(path)
                        ? installer == "dxwebsetup.exe" ? "INTERNET REQUIRED" : HasDigitalSignature(path) ? "PACKAGE READY" : "UNVERIFIED PACKAGE"
                        : "PACKAGE MISSING";
                    state.ForeColor = done ? Color.FromArgb(104, 232, 176) : Color.FromArgb(255, 204, 96);
                    install.Enabled = File.Exists(path);
                    install.Text = done ? "Reinstall" : "Install";
                });
                yPositions[column] += 52;
            }
            // Pagination runs only once scrollFreeViewsReady is set, so rows built before then
            // stay unpaginated.
            if (scrollFreeViewsReady) PaginatePage(page);
        }

        // WINTRUST_FILE_INFO and WINTRUST_DATA as WinVerifyTrust reads them.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TrustFileInfo { public int Size; public string FilePath; public IntPtr File, KnownSubject; }
        /// <summary>
        /// Sequential layout keeps the field order that the native structure expects. Fields left
        /// at zero mean revocation checks are off and no verification state handle is kept.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TrustData { public int Size; public IntPtr PolicyCallbackData, SipClientData; public int UiChoice, RevocationChecks, UnionChoice; public IntPtr FileInfo; public int StateAction; public IntPtr StateData, UrlReference; public int ProvFlags, UiContext; public IntPtr SignatureSettings; }
        /// <summary>
        /// WinVerifyTrust returns 0 when the signature is valid and a nonzero status code for any
        /// failure.
        /// </summary>
        [DllImport("wintrust.dll")] private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        private static bool HasDigitalSignature(string path)
        {
            // Windows checks the Authenticode signature: the file must still match its signed hash
            // and the certificate must chain to a trusted root. Any failure, including an unsigned,
            // self-signed, modified or missing file, is treated as unsigned.
            IntPtr file = IntPtr.Zero;
            try
            {
                if (!File.Exists(path)) return false;
                var info = new TrustFileInfo { Size = Marshal.SizeOf(typeof(TrustFileInfo)), FilePath = path };
                file = Marshal.AllocHGlobal(info.Size);
                // StructureToPtr copies the path into unmanaged memory as a Unicode string.
                // DestroyStructure in the finally block releases that string before the block
                // itself is freed.
                Marshal.StructureToPtr(info, file, false);
                // No UI (2), a file (1), and the generic Authenticode policy, WINTRUST_ACTION_GENERIC_VERIFY_V2.
                var data = new TrustData { Size = Marshal.SizeOf(typeof(TrustData)), UiChoice = 2, UnionChoice = 1, FileInfo = file };
                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
            }
            catch { return false; }
            finally { if (file != IntPtr.Zero) { Marshal.DestroyStructure(file, typeof(TrustFileInfo)); Marshal.FreeHGlobal(file); } }
        }

        /// <summary>
        /// The architecture test works like this. An x64 row accepts only display names containing
        /// "x64". An x86 row accepts only names without it. "Web", "Any" or a missing part accepts
        /// either. So "Microsoft Visual C++ 2008 Redistributable - x64" satisfies the 2008 x64 row
        /// but not the 2008 x86 row.
        /// </summary>
        private static bool IsPrerequisiteInstalled(string name)
        {
            // The row's architecture follows a '|'. An x64 entry names x64 in its display name and
            // an x86 one never does (the Visual C++ 2005 x86 entry names no architecture at all).
            string[] parts = name.Split('|');
            name = parts[0];
            string architecture = parts.Length > 1 ? parts[1] : "";
            // The .NET 7 runtime is detected only by a "7.0.*" folder under Program
            // Files\dotnet\shared\Microsoft.WindowsDesktop.App, never through the registry. Any
            // I/O error counts as not installed.
            if (name == ".NET 7 Windows Desktop Runtime (x64)")
            {
                try
                {
                    string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet\\shared\\Microsoft.WindowsDesktop.App");
                    if (Directory.Exists(root) && Directory.GetDirectories(root, "7.0.*").Length > 0) return true;
                }
                catch { }
                return false;
            }
            // Any exception while reading the registry ends the whole search and reports the
            // package as not installed.
            try
            {
                // Both the native and the WOW6432Node Uninstall keys under HKLM are scanned, so
                // entries registered under either view are found. A key that does not exist is
                // skipped.
                string[] views = { "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall" };
                foreach (string viewPath in views)
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(viewPath))
                {
                    if (root == null) continue;
                    foreach (string keyName in root.GetSubKeyNames())
                    using (RegistryKey key = root.OpenSubKey(keyName))
                    {
                        // Convert.ToString turns a missing DisplayName into an empty string, and
                        // an empty string matches no non-empty detector.
                        string display = Convert.ToString(key.GetValue("DisplayName"));
                        // Matching is a case-insensitive substring test, so a short detector such
                        // as "DirectX" or "Microsoft Visual C++ 2005" matches any entry that
                        // contains it; an x86 or x64 row also needs its own architecture.
                        bool x64 = display.IndexOf("x64", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (display.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 && (architecture == "x64" ? x64 : architecture != "x86" || !x64)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private void AddActivityPage()
        {
            TabPage page = Guide("Activity", "Activity and recovery", "Review saved changes, restore cleanup items, create protection points, and export customer diagnostics.");
            Card activity = new Card { Location = new Point(30, 160), Size = new Size(520, 270) };
            page.Controls.Add(activity);
            LabelAt(activity, "ACTIVITY HISTORY", 20, 15, 480, 22, 9, Color.FromArgb(107, 187, 255));
            // The history boxes are kept in form fields so that other form methods can rewrite
            // them after restores or new activity.
            activityHistory = new RichTextBox { Location = new Point(20, 48), Size = new Size(480, 175), ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(12, 43, 79), ForeColor = Color.FromArgb(216, 235, 252), Font = new Font("Segoe UI", 9.0f), Text = ActivityStore.History(), ScrollBars = RichTextBoxScrollBars.Vertical };
            // Whitespace-only history also gets the placeholder text, so the box never looks
            // blank.
            if (string.IsNullOrWhiteSpace(activityHistory.Text)) activityHistory.Text = "No recent activity yet. Scans and changes will appear here.";
            activity.Controls.Add(activityHistory);
            Button refreshActivity = ButtonAt(activity, "Refresh History", 20, 228, 225, 34, false);
            refreshActivity.Click += delegate { RefreshActivityPage(); };
            Button diagnostic = ButtonAt(activity, "Export Diagnostic Log", 255, 228, 245, 34, true);
            diagnostic.Click += delegate { ExportDiagnostic(); };

            Card rescue = new Card { Location = new Point(570, 160), Size = new Size(520, 270) };
            page.Controls.Add(rescue);
            LabelAt(rescue, "RESCUE CENTER", 20, 15, 480, 22, 9, Color.FromArgb(107, 187, 255));
            rescueHistory = new RichTextBox { Location = new Point(20, 48), Size = new Size(480, 175), ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(12, 43, 79), ForeColor = Color.FromArgb(216, 235, 252), Font = new Font("Segoe UI", 9.0f), Text = RescueCenter.Report(), ScrollBars = RichTextBoxScrollBars.Vertical };
            if (string.IsNullOrWhiteSpace(rescueHistory.Text)) rescueHistory.Text = "No cleanup items are ready to restore. Completed cleanups will appear here.";
            rescue.Controls.Add(rescueHistory);
            Button restoreLatest = ButtonAt(rescue, "Restore Latest Cleanup", 20, 228, 225, 34, true);
            restoreLatest.Click += delegate
            {
                // The restore is recorded and the page refreshed only when RestoreLatest returns
                // without throwing. Its returned text is shown as the result. Any exception is
                // shown as "Restore unavailable" and nothing is recorded.
                try { MessageBox.Show(this, RescueCenter.RestoreLatest(), "Rescue Center", MessageBoxButtons.OK, MessageBoxIcon.Information); RecordRecent("Restored the latest Rescue Center cleanup session."); RefreshActivityPage(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Restore unavailable", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            Button restorePoint = ButtonAt(rescue, "Create Restore Point", 255, 228, 245, 34, false);
            // A history entry is written only when CreateRestorePoint reports success.
            restorePoint.Click += delegate { if (CreateRestorePoint()) RecordRecent("Created a Windows restore point."); };

            Card about = new Card { Location = new Point(30, 440), Size = new Size(1060, 148) };
            page.Controls.Add(about);
            LabelAt(about, "ABOUT & SUPPORT", 20, 12, 300, 20, 9, Color.FromArgb(107, 187, 255));
            LabelAt(about, AppRelease.Display, 20, 36, 400, 28, 16, Color.White);
            LabelAt(about, "Tools for gaming and everyday work on Windows. Scan, review, apply, and recover with clear confirmation before changes.", 20, 70, 760, 40, 9, Color.FromArgb(190, 216, 239));
            Button exportReport = ButtonAt(about, "Save System Report", 800, 30, 230, 38, false);
            exportReport.Click += delegate { SaveSystemReport(); };
            Button openSystemProtection = ButtonAt(about, "Open System Protection", 800, 78, 230, 38, false);
            // This goes through LaunchWindows, so a failure shows the same "Unable to open tool"
            // dialog as the tiles.
            openSystemProtection.Click += delegate { LaunchWindows("SystemPropertiesProtection.exe"); };
            AddIntegrityPanel(page);
        }
    }
}
