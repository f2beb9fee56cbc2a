/*
 * Drives the application's Windows Debloater page through the shared Window helper and checks what
 * each action changes in the registry, in the host's JSON state files and in backup files. Each
 * fact starts with Open, which waits for the read-only status check and lands on the settings tab.
 * It then clicks, answers dialogs and reads controls inside w.Do. Row, Badge, Check and Restore
 * find a catalog row by the exact text of its title label. Apply confirms the review dialog and
 * returns the technical-details text. Host changes Windows outside the application, and each fact
 * returns to the settings tab so the next one starts from the same view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TorlaVo.Tests
{
    // The Windows Debloater page and its package on the stand-in host. Each test uses catalog
    // items the others leave alone, so any order passes.
    public class DebloaterTests
    {
        /// <summary>
        /// The local application data folder; the Regfiles folder and the TorlaVo/BoostBackups
        /// files the tests inspect are both resolved under it.
        /// </summary>
        static readonly string Data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// The .reg files that Host imports directly and that one test deletes for a while; its
        /// parent folder is what the restore-script builder receives.
        /// </summary>
        static readonly string Regfiles = Path.Combine(Data, "MBG/Debloater/Win11Debloat-2026.08.24/Regfiles");
        /// <summary>
        /// These titles serve twice: as exact label text for Row and as literal pieces of report
        /// regexes, which works because they hold no regex metacharacters.
        /// </summary>
        const string Tips = "Disable tips and fun facts on the lock screen", Bing = "Disable Bing web results in Windows Search", Copilot = "Disable Windows Copilot";

        [Fact]
        public void CatalogAndAppsLoadAndRefreshStatusReadsWindows()
        {
            var w = Window.Instance; TabPage page = Open(w);
            // The category box must list exactly these five entries in this order.
            Assert.Equal(new[] { "AI", "Optional features", "Privacy", "Start menu & search", "Taskbar" }, w.Do(() => Window.Controls<NeonCategoryBox>(page).Single().Items.Cast<string>().ToArray()));
            Category(w, page, "Privacy");
            w.Click("Refresh status", page);
            WaitForStatus(w, page);
            // Before any outside change the Tips row reads NOT FULLY APPLIED; the next refresh
            // must notice the import below.
            Assert.Equal("NOT FULLY APPLIED", w.Do(() => Badge(page, Tips)));
            Control row = w.Do(() => Row(page, Tips));
            // The row object and its list's Layout handler count are captured so the second
            // refresh can be checked for disposal and handler leaks.
            int handlers = w.Do(() => LayoutHandlers(row.Parent));
            // Windows changes outside GarteMex: lock screen tips are turned off and Weather is removed.
            Host("& reg.exe import '" + Regfiles + "/Disable_Lockscreen_Tips.reg'; Get-AppxPackage Microsoft.BingWeather | Remove-AppxPackage");
            // A second refresh is needed because the page does not see the outside change until it
            // reads Windows again.
            w.Click("Refresh status", page);
            WaitForStatus(w, page);
            Assert.Equal("APPLIED", w.Do(() => Badge(page, Tips)));
            // The refresh drew new rows: the old ones are disposed and leave no handler on the list,
            // and the row's checkbox is kept.
            Assert.True(w.Do(() => row.IsDisposed && LayoutHandlers(Row(page, Tips).Parent) == handlers && !Row(page, Tips).Controls.OfType<CheckBox>().Single().IsDisposed));
            // The apps tab reflects the same refresh: Weather was removed by Host, Copilot was
            // left installed.
            w.Click("Remove apps", page);
            Assert.Equal(new[] { "NOT INSTALLED", "INSTALLED" }, w.Do(() => new[] { Badge(page, "Weather"), Badge(page, "Microsoft Copilot") }));
            w.Click("Windows settings", page);
        }

        [Fact]
        public void ReviewAndApplyRunsThePackageAndReportsAFailedStep()
        {
            var w = Window.Instance; TabPage page = Open(w);
            Category(w, page, "AI");
            w.Click("Remove apps", page);
            // One setting and one app are checked, which is why the review question below counts 1
            // and 1.
            w.Do(() => { Check(page, Copilot, true); Check(page, "Clipchamp", true); });
            w.Click("Windows settings", page);
            string report = Apply(w, page, "Apply 1 Windows setting(s) and remove 1 app(s)?");
            // Boxes are unchecked before the assertions, so a failing assertion cannot leave them
            // selected for another test's review count.
            w.Do(() => { Check(page, Copilot, false); Check(page, "Clipchamp", false); });
            Assert.Matches("(?s)OPERATION FINISHED.*Done: Disable Windows Copilot.*Done: Remove Clipchamp", report);
            // Reads the value straight from the registry's backing file, matching a DWORD of 1 for
            // TurnOffWindowsCopilot.
            Assert.Matches("\"TurnOffWindowsCopilot\"\\s+type=\"int\">1<", CopilotPolicy());
            Assert.Equal("APPLIED", w.Do(() => Badge(page, Copilot)));
            w.Click("Remove apps", page);
            Assert.Equal("NOT INSTALLED", w.Do(() => Badge(page, "Clipchamp")));
            w.Click("Windows settings", page);

            // A step whose registry file is missing fails, and the report says so.
            string file = Regfiles + "/Disable_Bing_Search.reg";
            // The file's bytes are kept so the finally block can write it back and uncheck Bing
            // even when the assertion fails.
            byte[] kept = File.ReadAllBytes(file);
            File.Delete(file);
            try
            {
                Category(w, page, "Start menu & search");
                w.Do(() => Check(page, Bing, true));
                report = Apply(w, page, "Apply 1 Windows setting(s) and remove 0 app(s)?");
                // The failed step is reported by its title after "FAILED: ", and the run ends as
                // NEEDS ATTENTION rather than FINISHED.
                Assert.Matches("(?s)OPERATION NEEDS ATTENTION.*FAILED: " + Bing, report);
            }
            finally { File.WriteAllBytes(file, kept); w.Do(() => Check(page, Bing, false)); }
        }

        [Fact]
        public void AdvancedDebloaterAppliesRestoresOpensAndFilters()
        {
            var w = Window.Instance; TabPage page = Open(w);
            // Switches to the Advanced Debloater view; Filter and Advanced only find its controls
            // after this.
            w.Click("Advanced Debloater", page);
            Func<string, string, string> filter = (category, search) => Filter(w, page, category, search);
            // Options equal automatic plus guided controls in every count line: 13 + 56 = 69, 0 +
            // 3 = 3, 2 + 0 = 2.
            Assert.Equal("69 options · 13 automatic preferences · 56 guided controls", filter("All categories", ""));
            Assert.Equal("3 options · 0 automatic preferences · 3 guided controls", filter("Cleanup", ""));
            Assert.Equal("2 options · 2 automatic preferences · 0 guided controls", filter("All categories", "quick access"));

            // Apply keeps the original (absent) value for Restore; Restore puts it back and drops the backup.
            string backup = Data + "/TorlaVo/BoostBackups/AdvancedDebloat_recent-files.json";
            // Restore starts disabled because no backup exists for recent-files yet.
            Assert.False(w.Do(() => Advanced(page, "recent-files", "Restore").Enabled));
            // Apply runs first, then Restore, and each needs a Yes to confirm and an OK on the
            // saved notice.
            foreach (string action in new[] { "Apply", "Restore" })
            {
                w.Click(w.Do(() => Advanced(page, "recent-files", action)));
                w.Answer(action + " this preference", DialogResult.Yes);
                w.Answer("Preference saved", DialogResult.OK);
                // After Apply, ShowRecent holds the boxed int 0; after Restore it is gone again,
                // so Value returns null.
                Assert.Equal(action == "Apply" ? (object)0 : null, Value(@"Software\Microsoft\Windows\CurrentVersion\Explorer", "ShowRecent"));
                // The backup file exists only between Apply and Restore.
                Assert.Equal(action == "Apply", File.Exists(backup));
            }

            // The search narrows the list to the startup-apps row before its button is looked up.
            filter("All categories", "startup apps");
            w.Click(w.Do(() => Advanced(page, "startup-apps", "Open settings")));
            string launches = Environment.GetEnvironmentVariable("GARTEMEX_HOST") + "/launches.log";
            // Opening settings is observed through the host's launch log, which must gain the
            // ms-settings:startupapps URI.
            w.WaitFor(() => File.Exists(launches) && File.ReadAllText(launches).Contains("ms-settings:startupapps"), 10);
            w.Click("Windows settings", page);
        }

        [Fact]
        public void AutomaticDebloatRunsTheSelectedPresetAndItsPreferences()
        {
            var w = Window.Instance; TabPage page = Open(w);
            w.Click("Automatic Debloat", page);
            Form dialog = Dialog<AutomaticDebloatDialog>(w);
            DataGridView grid = w.Do(() => Window.Controls<DataGridView>(dialog).Single());
            // Column 2 holds each item's title text.
            string[] items = w.Do(() => grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[2].Value).ToArray());
            Assert.Equal(8, items.Length);
            Assert.Equal(new[] { Tips, "Remove Get Help", "Turn off Edge startup boost" }, new[] { items[1], items[5], items[7] });
            // An unchecked item stays out of the run.
            w.Do(() => { grid.Rows[1].Cells[0].Value = false; });
            w.Click("Apply selected changes", grid.Parent);
            // click is false because the dialog's own button has already opened the review.
            string report = Apply(w, page, "Apply 5 Windows setting(s) and remove 2 app(s)?", false);
            Assert.Matches("(?s)OPERATION FINISHED.*Done: Disable telemetry.*Done: Remove Get Help.*Additional preference results:.*background activity: saved preference verified. Restart Edge.*startup boost: saved preference verified. Restart Edge", report);
            Assert.DoesNotContain("lock screen", report);
            // Both Edge preferences are written, and each row's Restore on the Advanced Debloater puts the original back.
            string edge = @"Software\Policies\Microsoft\Edge\Recommended";
            Assert.Equal(new object[] { 0, 0 }, new[] { Value(edge, "BackgroundModeEnabled"), Value(edge, "StartupBoostEnabled") });
            w.Click("Advanced Debloater", page);
            // Filtering on Edge shows both Edge rows so their Restore buttons can be found by
            // panel tag.
            Filter(w, page, "All categories", "Edge");
            foreach (string id in new[] { "edge-background", "edge-startup" })
            {
                w.Click(w.Do(() => Advanced(page, id, "Restore")));
                w.Answer("Restore this preference", DialogResult.Yes);
                w.Answer("Preference saved", DialogResult.OK);
            }
            // Restore removes both values, leaving them absent as before the run.
            Assert.Equal(new object[] { null, null }, new[] { Value(edge, "BackgroundModeEnabled"), Value(edge, "StartupBoostEnabled") });
            w.Click("Windows settings", page);
        }

        [Fact]
        public void HeavyTaskDebloaterAppliesAndRestoresTheOriginals()
        {
            var w = Window.Instance; TabPage page = Open(w);
            string backup = Data + "/TorlaVo/BoostBackups/Heavy Windows Task Debloater.json";
            w.Click("Heavy Windows Task Debloater", page);
            Form dialog = Dialog<TaskPresetDialog>(w);
            Button restore = w.Button("Restore originals", dialog);
            // Restore originals stays disabled until an apply has saved a backup.
            Assert.False(w.Do(() => restore.Enabled));
            w.Click("Apply selected", dialog);
            w.Answer("Apply the selected task states?", DialogResult.Yes);
            Assert.Contains("Completed: 10; not present and skipped: 183; could not change: 0.", w.Answer("Task states applied", DialogResult.OK));
            Dictionary<string, bool> tasks = Tasks();
            // Only preset tasks that exist on the host are compared; the rest are the ones counted
            // as skipped.
            foreach (TaskPresetItem item in TaskPresetData.Items.Where(i => tasks.ContainsKey(i.Path + i.Name))) Assert.Equal(item.Enabled, tasks[item.Path + item.Name]);
            // The backup holds each touched task's state from before the apply.
            TaskPresetItem[] originals = new JavaScriptSerializer().Deserialize<TaskPresetItem[]>(File.ReadAllText(backup));
            Assert.NotEmpty(originals);
            w.Click(restore);
            w.Answer("Restore the saved task states?", DialogResult.Yes);
            // Restoring touches exactly the backed-up tasks, so the completed count equals the
            // backup length and nothing is skipped.
            Assert.Contains("Completed: " + originals.Length + "; not present and skipped: 0; could not change: 0.", w.Answer("Task states applied", DialogResult.OK));
            tasks = Tasks();
            foreach (TaskPresetItem item in originals) Assert.Equal(item.Enabled, tasks[item.Path + item.Name]);
            // After restore both the backup file and the button's enabled state are gone.
            Assert.False(File.Exists(backup) || w.Do(() => restore.Enabled));
            w.Click("Close", dialog);
            w.WaitFor(() => !dialog.Visible);
        }

        [Fact]
        public void RowRestoreIsOfferedWhereAnUndoExistsAndItsScriptsResetWindows()
        {
            var w = Window.Instance; TabPage page = Open(w);
            Category(w, page, "AI");
            // The Copilot setting row offers Restore; on the apps tab Microsoft Copilot does and
            // Dev Home does not.
            Assert.True(w.Do(() => Restore(page, Copilot).Enabled));
            w.Click("Remove apps", page);
            Assert.Equal(new[] { true, false }, w.Do(() => new[] { Restore(page, "Microsoft Copilot").Enabled, Restore(page, "Dev Home").Enabled }));
            w.Click("Windows settings", page);

            // Under Mono WindowsIdentity.User throws, so the row's scripts run without their same-account line.
            Host("& reg.exe import '" + Regfiles + "/Disable_Copilot.reg'; Get-AppxPackage Microsoft.Copilot | Remove-AppxPackage");
            MethodInfo build = typeof(MainForm).GetMethod("DebloaterFeatureRestoreScript", BindingFlags.NonPublic | BindingFlags.Static);
            // The option type is private, so the one-element array is built from the method's
            // second parameter type.
            Array items = Array.CreateInstance(build.GetParameters()[1].ParameterType.GetElementType(), 1);
            items.SetValue(Option(w, "debloaterFeatures", "DisableCopilot"), 0);
            // The builder gets the package folder and the option, and the script's output must
            // carry the verification marker.
            Assert.Contains("GARTEMEX_SETTING_VERIFIED", PcBoostTools.RunDebloaterRestoreScript((string)build.Invoke(null, new object[] { Path.GetDirectoryName(Regfiles), items })));
            Assert.DoesNotContain("TurnOffWindowsCopilot", CopilotPolicy());
            string app = (string)typeof(MainForm).GetMethod("DebloaterAppRestoreScript", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { Option(w, "debloaterApps", "XP9CXNGPPJ97XX") });
            Assert.Contains("GARTEMEX_APP_VERIFIED", PcBoostTools.RunDebloaterRestoreScript(app));
            // The host's package state shows Microsoft.Copilot installed again after the app
            // restore script runs.
            Assert.True(HostState("AppxPackages.json").Any(p => (string)p["Name"] == "Microsoft.Copilot" && (bool)p["Installed"]));
        }

        // The page on its settings tab, once the status check (which blocks other work) has finished.
        static TabPage Open(Window w)
        {
            // The status check blocks other work, so the page is not used until it finishes.
            TabPage page = w.Open("Windows Debloater");
            WaitForStatus(w, page);
            w.Click("Windows settings", page);
            return page;
        }

        /// <summary>
        /// The predicate stores the form it finds in d, so the form that ended the wait is the one
        /// returned.
        /// </summary>
        static T Dialog<T>(Window w) where T : Form { T d = null; w.WaitFor(() => (d = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)) != null); return d; }
        /// <summary>
        /// The status line begins with this prefix only once the check has finished; the wait
        /// allows 120.
        /// </summary>
        static void WaitForStatus(Window w, TabPage page) { w.WaitFor(() => Window.Text(page).Contains("Read-only · "), 120); }
        static void Category(Window w, TabPage page, string name) { w.Do(() => { Window.Controls<NeonCategoryBox>(page).Single().SelectedItem = name; }); }

        // Confirms the review, waits for the run and the status check after it, and returns the report with its log.
        static string Apply(Window w, TabPage page, string question, bool click = true)
        {
            // Skipped when the caller has already opened the review from its own dialog.
            if (click) w.Click("Review and Apply Selected Changes", page);
            // Answer returns the dialog's text, which must contain the expected counts.
            Assert.Contains(question, w.Answer("Review Windows changes", DialogResult.Yes));
            // Waiting for the running message first keeps WaitForStatus from matching the status
            // line left over from before the run.
            w.WaitFor(() => Window.Text(page).Contains("Applying your selected changes"), 10);
            WaitForStatus(w, page);
            Button details = w.Button("Show technical details", page);
            w.Click(details);
            // The details text is only read once the package's own log line appears in it.
            w.WaitFor(() => Window.Text(details.Parent).Contains("Win11Debloat: "));
            return w.Do(() => Window.Text(details.Parent));
        }

        // The handlers on a control's Layout event (Mono keeps them under Control.LayoutEvent).
        static int LayoutHandlers(Control list)
        {
            // Events is a protected property on Component, so reflection reads the control's
            // handler list.
            var events = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component).GetProperty("Events", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list);
            Delegate layout = events[typeof(Control).GetField("LayoutEvent", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)];
            // A missing entry means no handlers, so it counts as 0.
            return layout == null ? 0 : layout.GetInvocationList().Length;
        }
        /// <summary>
        /// The first label with exactly this text is taken, and its parent is the row; no match
        /// throws.
        /// </summary>
        static Control Row(Control root, string title) { return Window.Controls<Label>(root).First(l => l.Text == title).Parent; }
        /// <summary>
        /// The status badge is the row's label tagged debloater-row-status.
        /// </summary>
        static string Badge(Control root, string title) { return Row(root, title).Controls.OfType<Label>().First(l => "debloater-row-status".Equals(l.Tag)).Text; }
        static Button Restore(Control root, string title) { return Row(root, title).Controls.OfType<Button>().First(b => b.Text == "Restore"); }
        /// <summary>
        /// Each row has exactly one checkbox; Single throws otherwise.
        /// </summary>
        static void Check(Control root, string title, bool on) { Row(root, title).Controls.OfType<CheckBox>().Single().Checked = on; }
        // Shows the Advanced Debloater rows of a category that match a search; returns the count line.
        static string Filter(Window w, Control page, string category, string search)
        {
            return w.Do(() =>
            {
                // The category box is the combo whose items include All categories.
                Window.Controls<ComboBox>(page).First(c => c.Items.Contains("All categories")).SelectedItem = category;
                Window.Controls<TextBox>(page).First(t => t.AccessibleName == "Search Advanced Debloater settings").Text = search;
                // The count line is the label ending in " guided controls", read after both
                // filters are set.
                return Window.Controls<Label>(page).First(l => l.Text.EndsWith(" guided controls")).Text;
            });
        }

        /// <summary>
        /// Advanced rows are panels tagged with their id; the button is then matched by its text.
        /// </summary>
        static Button Advanced(Control root, string id, string text) { return Window.Controls<Panel>(root).First(p => id.Equals(p.Tag)).Controls.OfType<Button>().First(b => b.Text == text); }

        // A catalog entry (the private DebloatOption) as the page loaded it.
        static object Option(Window w, string list, string id)
        {
            var options = (IList)typeof(MainForm).GetField(list, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w.Form);
            // Matches the option's public Id field against the given id.
            return options.Cast<object>().First(o => (string)o.GetType().GetField("Id").GetValue(o) == id);
        }

        /// <summary>
        /// Returns null both when the key is missing and when the value is absent.
        /// </summary>
        static object Value(string key, string name) { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) return k == null ? null : k.GetValue(name); }

        // The Copilot policy as the stand-in registry keeps it on disk, where reg.exe writes.
        static string CopilotPolicy() { return File.ReadAllText(Environment.GetEnvironmentVariable("HOME") + "/.mono/registry/CurrentUser/software/policies/microsoft/windows/windowscopilot/values.xml"); }

        // A state file of the stand-in Windows cmdlets; the scheduled tasks as path + name → enabled.
        static Dictionary<string, object>[] HostState(string name) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>[]>(File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("GARTEMEX_HOST"), name))); }
        /// <summary>
        /// The key joins TaskPath and TaskName, the same way the tests join a preset item's Path
        /// and Name.
        /// </summary>
        static Dictionary<string, bool> Tasks() { return HostState("ScheduledTasks.json").ToDictionary(t => (string)t["TaskPath"] + t["TaskName"], t => (bool)t["Enabled"]); }

        // Changes Windows outside GarteMex, through the stand-in host's own programs.
        static void Host(string script)
        {
            // A unique temp file keeps scripts apart, and the finally block always removes it.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ps1");
            // With Stop, the first failing command ends the script with a nonzero exit code, which
            // the assertion catches.
            File.WriteAllText(file, "$ErrorActionPreference='Stop'\n" + script);
            try
            {
                // Standard output is read to the end before waiting, so a full pipe cannot stall
                // the process.
                using (Process p = Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -File \"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
                { p.StandardOutput.ReadToEnd(); p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
            }
            finally { File.Delete(file); }
        }
    }
}
