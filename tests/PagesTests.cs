/*
 * Exercises the main window's pages through the shared Window harness, checking what each button
 * opens, reports or changes. Launched programs are observed through launches.log and files under
 * the host root, and the activity history through ActivityStore, so most checks compare before and
 * after values rather than absolute counts. Reply and Opens carry the common waits: one answers a
 * job's last dialog and waits for the UI thread to leave nested message loops, the other clicks a
 * button and waits for its launch line. All tests share one window, so each first opens its page
 * from the sidebar.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace TorlaVo.Tests
{
    public class PagesTests
    {
        /// <summary>
        /// The one window shared by all test classes, so each test starts from whatever state
        /// earlier tests left.
        /// </summary>
        readonly Window w = Window.Instance;
        static string Root { get { return Environment.GetEnvironmentVariable("GARTEMEX_HOST"); } }
        static string Desktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }
        static string Redist(string file) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Redist", file); }
        /// <summary>
        /// Empty when nothing has been launched yet, so offsets taken from its length start at
        /// zero.
        /// </summary>
        static string Launched() { string log = Path.Combine(Root, "launches.log"); return File.Exists(log) ? File.ReadAllText(log) : ""; }
        /// <summary>
        /// Counts literal, non-overlapping occurrences; Escape keeps characters such as dots from
        /// acting as regex syntax.
        /// </summary>
        static int Count(string text, string part) { return Regex.Matches(text, Regex.Escape(part)).Count; }
        /// <summary>
        /// Reads a private MainForm field by reflection on the UI thread; for an unknown name
        /// GetField returns null and GetValue then throws.
        /// </summary>
        object Field(string name) { return w.Do(() => typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w.Form)); }

        // Answers the last dialog of a job and waits until the UI thread is back in its main loop: Mono runs
        // invoked work inside the dialog's loop until that loop sees its next window message.
        string Reply(string words, DialogResult result)
        {
            // Answer only sets the dialog's result inside its wait, so the dialog may still be
            // open when it returns.
            string shown = w.Answer(words, result);
            // The stack trace is taken inside Do, so it is the UI thread's; exactly one RunLoop
            // frame means no modal loop is still nested in the main one.
            w.WaitFor(() => new StackTrace().GetFrames().Count(f => f.GetMethod().Name == "RunLoop") == 1);
            return shown;
        }

        // Clicks each "button text=launch line" and waits until the launch stand-ins record that line.
        void Opens(Control root, params string[] clicks)
        {
            foreach (string click in clicks)
            {
                // Only log text added after this point is searched, so an earlier launch of the
                // same line cannot satisfy the wait.
                int seen = Launched().Length;
                w.Click(click.Split('=')[0], root);
                // The launch line must equal a whole log line, e.g. "Open Task
                // Manager=taskmgr.exe" waits for a line reading taskmgr.exe.
                w.WaitFor(() => Launched().Substring(seen).Split('\n').Contains(click.Split('=')[1]), 30);
            }
        }

        [Fact]
        public void CoolingTipsShowTheActivePlanAndOpenTheirTargets()
        {
            TabPage page = w.Open("Cooling & checks");
            // The page must name the Balanced plan before any tile is clicked.
            w.WaitFor(() => Window.Text(page).Contains("Active plan: Balanced"));
            Opens(page, "Open Windows power settings=explorer.exe ms-settings:powersleep", "Open Task Manager=taskmgr.exe", "Open system information=msinfo32.exe", "Open installed apps=explorer.exe ms-settings:appsfeatures");
        }

        [Fact]
        public void CoolingDiagnosticsReport()
        {
            TabPage page = w.Open("Cooling & checks");
            // The result label is found once by its initial prompt and kept, since its text
            // changes with each diagnostic.
            Label result = w.Do(() => Window.Controls<Label>(page).First(l => l.Text.StartsWith("Choose a Windows diagnostic")));
            // The active plan's identifier comes from the host's power files, and its name from
            // the schemes line that starts with that identifier.
            string active = File.ReadAllText(Path.Combine(Root, "power", "active")).Trim();
            w.Click("Current power plan", page);
            w.WaitFor(() => result.Text == "Active power plan: " + File.ReadLines(Path.Combine(Root, "power", "schemes")).First(l => l.StartsWith(active)).Substring(37));
            // The page reports the file only when the powercfg stand-in has written it.
            foreach (string report in new[] { "Battery health=Battery", "Energy efficiency=Energy" })
            {
                w.Click(report.Split('=')[0], page);
                // The word after = becomes part of the desktop file name the label must report.
                w.WaitFor(() => result.Text == "Report saved to " + Path.Combine(Desktop, "GarteMex-Gaming-" + report.Split('=')[1] + "-Report.html"));
            }
            Opens(page, "Reliability history=perfmon.exe /rel");
        }

        [Fact]
        public void CoolingHardwarePanelRefreshes()
        {
            TabPage page = w.Open("Cooling & checks");
            // Matches either of the label's two texts, so the lookup works whether or not the
            // first refresh has already happened.
            Label refreshed = w.Do(() => Window.Controls<Label>(page).First(l => l.Text.StartsWith("Last refreshed") || l.Text.StartsWith("Waiting for first")));
            w.WaitFor(() => refreshed.Text.StartsWith("Last refreshed "));
            string first = w.Do(() => refreshed.Text);
            // A second, different text within 30 seconds shows the panel refreshing without any
            // click.
            w.WaitFor(() => refreshed.Text != first, 30);
        }

        // A Prerequisites row holds its name, architecture, description and state labels, then its button.
        Card Row(TabPage page, string name, string architecture) { return w.Do(() => page.Controls.OfType<Card>().First(c => Convert.ToString(c.Tag) == "prerequisite-row" && c.Controls[0].Text == name && c.Controls[1].Text == architecture)); }
        /// <summary>
        /// The fourth label is the state, after name, architecture and description.
        /// </summary>
        static string State(Card row) { return row.Controls.OfType<Label>().ElementAt(3).Text; }
        /// <summary>
        /// Single requires exactly one button per row.
        /// </summary>
        static Button Install(Card row) { return row.Controls.OfType<Button>().Single(); }

        [Fact]
        public void PrerequisiteScanShowsEachRowsState()
        {
            TabPage page = w.Open("Prerequisites");
            Card openAl = Row(page, "OpenAL", "Any");
            // Before any scan, a row whose package is present reads UNVERIFIED PACKAGE.
            Assert.Equal("UNVERIFIED PACKAGE", w.Do(() => State(openAl)));
            // Installed outside GarteMex: only a scan finds them. Only the x86 row of Visual C++ 2005
            // reads installed, though both rows match the name.
            foreach (string file in new[] { "oalinst.exe", "vcredist2005_x86.exe" })
                using (Process installer = Process.Start(Redist(file))) installer.WaitForExit();
            w.Click("Scan Installed Components", page);
            // A found component's button also changes its caption to Reinstall.
            w.WaitFor(() => State(openAl) == "INSTALLED" && Install(openAl).Text == "Reinstall");
            Assert.Equal(new[] { "INSTALLED", "UNVERIFIED PACKAGE" }, w.Do(() => new[] { State(Row(page, "Visual C++ 2005", "x86")), State(Row(page, "Visual C++ 2005", "x64")) }));
            Assert.Equal("INTERNET REQUIRED", w.Do(() => State(Row(page, "DirectX Runtime", "Web"))));
            // After the scan, 17 rows must read one of these three states; a row in any other
            // state lowers the count.
            Assert.Equal(17, w.Do(() => page.Controls.OfType<Card>().Count(c => Convert.ToString(c.Tag) == "prerequisite-row" && new[] { "INSTALLED", "UNVERIFIED PACKAGE", "INTERNET REQUIRED" }.Contains(State(c)))));
        }

        [Fact]
        public void PrerequisiteInstallRunsAfterConfirmation()
        {
            TabPage page = w.Open("Prerequisites");
            // Covers one .msi and one .exe package, each given as row name, architecture and
            // package file.
            foreach (string[] item in new[] { new[] { "XNA Framework 4.0", "Any", "xnafx40_redist.msi" }, new[] { "Visual C++ 2013", "x64", "vcredist2013_x64.exe" } })
            {
                Card row = Row(page, item[0], item[1]);
                Button install = w.Do(() => Install(row));
                w.Click(install);
                Reply("Install " + item[2] + "?", DialogResult.No);
                // Declining leaves the row's state unchanged.
                Assert.Equal("UNVERIFIED PACKAGE", w.Do(() => State(row)));
                w.Click(install);
                Reply("Install " + item[2] + "?", DialogResult.Yes);
                // Waits until the same button object reads Reinstall and is enabled again.
                w.WaitFor(() => State(row) == "INSTALLED" && install.Text == "Reinstall" && install.Enabled);
            }
            // The .msi goes through msiexec, once: the declined click ran nothing.
            Assert.Equal(1, Count(Launched(), "msiexec.exe /i " + Redist("xnafx40_redist.msi")));
        }

        [Fact]
        public void PrerequisiteWithoutItsPackageSaysPackageMissing()
        {
            TabPage page = w.Open("Prerequisites");
            Card row = Row(page, ".NET Framework 4", "Web");
            string file = Redist("dotNetFx40_Full_setup.exe");
            // The package is moved aside and put back in finally, so later tests still find it.
            File.Move(file, file + ".away");
            try
            {
                w.Click("Scan Installed Components", page);
                // Without its package the row reads PACKAGE MISSING and its button is disabled.
                w.WaitFor(() => State(row) == "PACKAGE MISSING" && !Install(row).Enabled);
            }
            finally { File.Move(file + ".away", file); }
            // A second scan after the file is back must return the row to its normal state, so the
            // state follows the file.
            w.Click("Scan Installed Components", page);
            w.WaitFor(() => State(row) == "UNVERIFIED PACKAGE" && Install(row).Enabled);
        }

        [Fact]
        public void ActivityExportsTheDiagnosticLogAndListsTheHistory()
        {
            TabPage page = w.Open("Activity & recovery");
            // The history box is the RichTextBox inside the card labelled ACTIVITY HISTORY.
            RichTextBox history = w.Do(() => page.Controls.OfType<Card>().First(c => c.Controls.OfType<Label>().Any(l => l.Text == "ACTIVITY HISTORY")).Controls.OfType<RichTextBox>().Single());
            const string entry = "Exported a diagnostic log.";
            // Counted before the export, since the history keeps records from earlier runs.
            int recorded = Count(ActivityStore.History(), entry);
            w.Click("Export Diagnostic Log", page);
            // The saved path is the line of the reply dialog's text that starts with the desktop
            // folder.
            string path = Reply("Diagnostic log saved to", DialogResult.OK).Split('\n').Select(l => l.Trim()).First(l => l.StartsWith(Desktop));
            // The exported log must contain the release's display string.
            Assert.Contains(AppRelease.Display, File.ReadAllText(path));
            // The box shows the new record only once Refresh History is clicked.
            Assert.Equal(recorded + 1, Count(ActivityStore.History(), entry));
            Assert.Equal(recorded, Count(w.Do(() => history.Text), entry));
            w.Click("Refresh History", page);
            w.WaitFor(() => Count(history.Text, entry) == recorded + 1);
        }

        [Fact]
        public void RestorePointReportsSuccessAndRefusal()
        {
            TabPage page = w.Open("Activity & recovery");
            // off is a marker file in the host root; while it exists, the restore point request is
            // refused.
            string points = Path.Combine(Root, "RestorePoints.json"), off = Path.Combine(Root, "SystemProtectionOff");
            const string entry = "Created a Windows restore point.";
            int recorded = Count(ActivityStore.History(), entry);
            w.Click("Create Restore Point", page);
            w.Answer("Create a Windows restore point now?", DialogResult.Yes);
            Reply("Windows created a restore point.", DialogResult.OK);
            // The file after the successful request is kept so the refused attempt can be shown to
            // add nothing.
            string saved = File.ReadAllText(points);
            Assert.Contains("GarteMex Gaming", saved);
            File.WriteAllText(off, "");
            try
            {
                w.Click("Create Restore Point", page);
                w.Answer("Create a Windows restore point now?", DialogResult.Yes);
                Reply("Windows did not create a restore point", DialogResult.OK);
            }
            finally { File.Delete(off); }
            Assert.Equal(saved, File.ReadAllText(points));
            // Only the restore point Windows created is recorded.
            Assert.Equal(recorded + 1, Count(ActivityStore.History(), entry));
            // The System tools viewer lists it among the restore points.
            TabPage tools = w.Open("System tools");
            ListBox sections = w.Do(() => Window.Controls<ListBox>(tools).Single());
            RichTextBox view = w.Do(() => Window.Controls<RichTextBox>(tools).Single());
            // Selecting index 0 first and waiting for it to load makes the later selection a real
            // change, so the viewer loads the restore point section.
            w.Do(() => sections.SelectedIndex = 0);
            w.WaitFor(() => !view.Text.StartsWith("Loading "));
            w.Do(() => sections.SelectedIndex = Array.IndexOf(InternalTools.Titles, "Restore points"));
            w.WaitFor(() => view.Text.StartsWith("SYSTEM RESTORE POINTS"));
            Assert.Matches(@"Description: GarteMex Gaming\s+CreationTime: \d{14}\.\d{6}\+000\s+RestorePointType: 12", w.Do(() => view.Text));
        }

        [Fact]
        public void IntegrityStepsRunWithLiveProgressAndAVerdict()
        {
            TabPage page = w.Open("Activity & recovery");
            ProgressBar bar = w.Do(() => Window.Controls<ProgressBar>(page).Single());
            // Each step card is a Panel tagged integrity-step whose last label holds its status
            // text.
            Label[] cards = w.Do(() => Window.Controls<Panel>(page).Where(p => Convert.ToString(p.Tag) == "integrity-step").Select(p => p.Controls.OfType<Label>().Last()).ToArray());
            // While no step runs, no card reads as running.
            Assert.DoesNotContain("In progress", w.Do(() => cards.Select(c => c.Text).ToArray()));
            // The damaged marker gives the scans something to find; the final assertion expects
            // the repair steps to remove it.
            File.WriteAllText(Path.Combine(Root, "System32", "damaged"), "");
            // Each entry is button text=words the page must show once that step completes.
            string[] steps = { "1  Quick Component Check=damage that can be repaired", "2  Deep Component Scan=damage that can be repaired",
                "3  Repair Windows Image=Windows repaired the component store", "4  Verify & Repair Files=Windows did not find damaged system files" };
            for (int i = 0; i < steps.Length; i++)
            {
                // Set when any poll sees a continuous bar strictly between 0 and 100 while the
                // step runs.
                bool live = false;
                w.Click(steps[i].Split('=')[0], page);
                // The repair steps ask first.
                if (i >= 2) Reply("Windows may repair damaged system components", DialogResult.Yes);
                // |= keeps live true once seen; the step is over when its card reads Complete,
                // allowing up to 120 seconds.
                w.WaitFor(() => { live |= bar.Value > 0 && bar.Value < 100 && bar.Style == ProgressBarStyle.Continuous; return cards[i].Text == "Complete"; }, 120);
                Assert.True(live, steps[i] + " showed no live progress.");
                Assert.Contains(steps[i].Split('=')[1], w.Do(() => Window.Text(page)));
            }
            Assert.False(File.Exists(Path.Combine(Root, "System32", "damaged")));
        }

        [Fact]
        public void IntegrityAbortStopsARunningStep()
        {
            TabPage page = w.Open("Activity & recovery");
            // Both buttons are found once and then polled; Abort is waited on until it becomes
            // enabled after the scan starts.
            Button abort = w.Button("Abort", page), scan = w.Button("2  Deep Component Scan", page);
            w.Click(scan);
            w.WaitFor(() => abort.Enabled);
            w.Click(abort);
            Reply("Abort the current Windows command?", DialogResult.Yes);
            // The page must report the abort and the scan button must be usable again.
            w.WaitFor(() => Window.Text(page).Contains("Aborted · no completion result") && scan.Enabled, 120);
        }

        [Fact]
        public void SystemToolTilesOpenTheirTargetsAndPages()
        {
            TabPage page = w.Open("System tools");
            Opens(page, "Storage settings=explorer.exe ms-settings:storagesense", "Disk Cleanup=cleanmgr.exe", "Optimize drives=dfrgui.exe", "Disk Management=diskmgmt.msc",
                "Task Manager=taskmgr.exe", "Startup apps=taskmgr.exe /0 /startup", "Installed apps=explorer.exe ms-settings:appsfeatures", "Windows services=services.msc",
                "Windows Security=windowsdefender:", "Network settings=explorer.exe ms-settings:network-status", "Event Viewer=eventvwr.msc", "System Protection=SystemPropertiesProtection.exe",
                "System Information=msinfo32.exe", "Device Manager=devmgmt.msc", "Power Options=powercfg.cpl", "Control Panel=control.exe", "Windows Update=explorer.exe ms-settings:windowsupdate");
            // This tile switches pages without launching anything, so the wait is on the selected
            // tab's text.
            w.Click("Activity & recovery", page);
            w.WaitFor(() => w.Form.Pages.SelectedTab.Text == "Activity");
            // Run dashboard scan shows the dashboard, whose scanner is in view at every scroll position at this size.
            w.Click("Run dashboard scan", w.Open("System tools"));
            // Index 0 is the dashboard page.
            w.WaitFor(() => w.Form.Pages.SelectedIndex == 0);
        }

        [Fact]
        public void InternalToolsViewerShowsEachSection()
        {
            TabPage page = w.Open("System tools");
            ListBox sections = w.Do(() => Window.Controls<ListBox>(page).Single());
            RichTextBox view = w.Do(() => Window.Controls<RichTextBox>(page).Single());
            for (int i = 0; i < InternalTools.Titles.Length; i++)
            {
                // Copied so the lambda captures this iteration's index rather than the loop
                // variable.
                int section = i;
                w.Do(() => sections.SelectedIndex = section);
                w.WaitFor(() => !view.Text.StartsWith("Loading "));
                string text = w.Do(() => view.Text), title = InternalTools.Titles[i];
                // A report's heading names its section ("Large files": "LARGEST FILES…"); the Rescue Center lists sessions.
                Assert.True(title == "Rescue Center" ? !text.StartsWith("This information is unavailable") : text.Split('\n')[0].Contains(title.Split(' ')[0].ToUpperInvariant()), title + ": " + text);
            }
        }

        [Fact]
        public void SupportCardSavesTheSystemReport()
        {
            TabPage page = w.Open("Tips");
            // Waits up to 120 seconds for MainForm's private hardware field to be set before
            // saving.
            w.WaitFor(() => Field("hardware") != null, 120);
            string file = Path.Combine(Desktop, "Report.txt");
            w.Click("Save System Report", page);
            // Mono's SaveFileDialog is a form: the name is typed and Save pressed.
            Form dialog = null;
            w.WaitFor(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == "Save system report")) != null);
            w.Do(() =>
            {
                // The file name box is found by its default name and replaced with the full target
                // path.
                Window.Controls<ComboBox>(dialog).First(c => c.Text == "GarteMex-Gaming-System-Report.txt").Text = file;
                // Ampersands are stripped because the button text may carry a mnemonic marker.
                Window.Controls<Button>(dialog).First(b => b.Text.Replace("&", "") == "Save").PerformClick();
            });
            Reply("The system report was saved.", DialogResult.OK);
            // The saved file must start with the report heading.
            Assert.StartsWith("GARTEMEX GAMING - SYSTEM REPORT", File.ReadAllText(file));
        }

        [Fact]
        public void SupportCardOpensProtectionAndEmailAndCopiesTheAddress()
        {
            TabPage page = w.Open("Tips");
            // Email Support must launch a mailto link to the support address.
            Opens(page, "Open System Protection=SystemPropertiesProtection.exe", "Email Support=mailto:support@helpdesk.example");
            w.Click("Copy Support Email", page);
            Reply("Support email copied.", DialogResult.OK);
            // The clipboard is read on the UI thread, which runs in a single-threaded apartment.
            Assert.Equal("support@helpdesk.example", w.Do(() => Clipboard.GetText()));
        }
    }
}
