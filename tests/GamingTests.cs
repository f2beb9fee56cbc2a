using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TorlaVo.Tests
{
    // The Gaming and Windows pages on the stand-in host: analysis, Game Mode and background-recording
    // changes with their restore, the game session, Windows shortcuts, Windows Tune and menu delay.
    public class GamingTests
    {
        /// <summary>
        /// Every path here is under HKEY_CURRENT_USER, through Get and Set below. Policy is the
        /// second value Windows Tune writes alongside Capture.
        /// </summary>
        const string GameBar = @"Software\Microsoft\GameBar", Capture = @"System\GameConfigStore", Policy = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run", Desktop = @"Control Panel\Desktop";
        /// <summary>
        /// Null when the variable is unset, and then every Path.Combine with it throws.
        /// </summary>
        static readonly string Root = Environment.GetEnvironmentVariable("GARTEMEX_HOST");

        [Fact]
        public void AnalyzeFillsTheTilesAndOffersTheAvailableChanges()
        {
            var w = Window.Instance;
            // This single Run value is why the analysis must report exactly one startup app. The
            // finally removes it so later tests see the key as before.
            Set(Run, "Launcher", "launcher.exe");
            try
            {
                TabPage page = Analyze(w);
                string shown = w.Do(() => Window.Text(page));
                foreach (string status in new[] { "Dedicated GPU detected · preferred for demanding games", "144 Hz currently reported by Windows", "Active plan: Balanced",
                    "Dedicated GPU: NVIDIA GeForce RTX 3060 · driver 32.0.15.6094  |  AMD Radeon RX 6700 XT · driver 31.0.24033.1003 · preferred for gaming",
                    "Available · Select to enable", "Available · Select to disable background recording" })
                    Assert.Contains(status, shown);
                // The surrounding newlines make the pattern match a whole line, so "11 startup
                // apps" cannot pass.
                Assert.Matches(@"\n1 startup apps · \d+ running processes\n", shown);
                // Free space depends on the host disk, so either a one-decimal figure or the
                // fallback text is accepted.
                Assert.Matches(@"\n(\d+\.\d GiB free on .+|Storage status unavailable)\n", shown);
                var checks = Field<CheckBox[]>("gamingChecks");
                // Index 0 is the Game Mode change and index 3 is background recording, as the
                // values the Apply test writes show.
                Assert.True(w.Do(() => checks[0].Enabled && checks[3].Enabled && w.Button("Choose & Launch Game Session", page).Enabled));
                // Apply waits for a choice.
                Assert.False(w.Do(() => w.Button("Apply changes", page).Enabled));
            }
            finally { Set(Run, "Launcher", null); }
            Assert.Empty(w.Errors);
        }

        [Fact]
        public void ApplyWritesTheChosenChangesAndUndoRestoresTheValuesReadBefore()
        {
            var w = Window.Instance;
            // Game Mode disallowed and recording on, with AutoGameModeEnabled absent, so both
            // changes are offered.
            Set(GameBar, "AllowAutoGameMode", 0);
            Set(Capture, "GameDVR_Enabled", 1);
            try
            {
                TabPage page = Analyze(w);
                var checks = Field<CheckBox[]>("gamingChecks");
                w.Do(() => { checks[0].Checked = true; checks[3].Checked = true; });
                w.Click("Apply changes", page);
                // Undo enabling marks Apply as finished; reading the registry earlier could still
                // see the old values.
                w.WaitFor(() => w.Button("Undo changes", page).Enabled);
                // Get returns boxed ints, which compare equal to these literals element by
                // element.
                Assert.Equal(new object[] { 1, 1, 0 }, new[] { Get(GameBar, "AutoGameModeEnabled"), Get(GameBar, "AllowAutoGameMode"), Get(Capture, "GameDVR_Enabled") });

                // A new analysis offers neither change now, and no session may take over the held values.
                Analyze(w);
                string shown = w.Do(() => Window.Text(page));
                Assert.Contains("Enabled · No change recommended", shown);
                Assert.Contains("Background recording disabled", shown);
                Assert.False(w.Do(() => checks[0].Enabled || checks[3].Enabled || w.Button("Apply changes", page).Enabled));
                w.Click("Choose & Launch Game Session", page);
                // Answering OK dismisses the prompt without launching anything.
                w.Answer("Undo the current changes", DialogResult.OK);

                w.Click("Undo changes", page);
                // The analysis that follows Undo offers both changes again.
                w.WaitFor(() => checks[0].Enabled && checks[3].Enabled && !w.Button("Undo changes", page).Enabled);
                // AutoGameModeEnabled was absent before Apply, so Undo deletes it rather than
                // writing 0.
                Assert.Equal(new object[] { null, 0, 1 }, new[] { Get(GameBar, "AutoGameModeEnabled"), Get(GameBar, "AllowAutoGameMode"), Get(Capture, "GameDVR_Enabled") });
            }
            finally { Set(GameBar, "AllowAutoGameMode", null); Set(Capture, "GameDVR_Enabled", null); }
            Assert.Empty(w.Errors);
        }

        [Fact]
        public void GameSessionHoldsTheChosenChangeUntilTheGameExits()
        {
            var w = Window.Instance;
            // The game is a shell script that exits after 3 seconds, long enough to see the held
            // change.
            string game = Path.Combine(Root, "game.exe");
            File.WriteAllText(game, "#!/bin/sh\nsleep 3\n");
            // Without the execute bit the session could not start the script.
            Process.Start("chmod", "+x " + game).WaitForExit();
            TabPage page = Analyze(w);
            var checks = Field<CheckBox[]>("gamingChecks");
            w.Do(() => checks[3].Checked = true);
            Button launch = w.Button("Choose & Launch Game Session", page);
            w.Click(launch);
            Form picker = null;
            // The file picker is the first visible form other than the main one.
            w.WaitFor(() => (picker = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != w.Form && f.Visible)) != null);
            w.Do(() =>
            {
                // Only the plain ComboBox with the DropDown style is the editable file-name box
                // among the picker's combo boxes.
                Window.Controls<ComboBox>(picker).First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = game;
                Window.Controls<Button>(picker).First(b => b.Text == "Open").PerformClick();
            });
            // Answer returns the dialog text, which must name the chosen change.
            Assert.Contains("Temporarily turn off background game recording.", w.Answer("Launch this game?", DialogResult.Yes));
            w.WaitFor(() => launch.Text == "Game session running…");
            Assert.Equal(0, Get(Capture, "GameDVR_Enabled"));
            // Only the ticked change is held; Game Mode stays untouched.
            Assert.Null(Get(GameBar, "AutoGameModeEnabled"));
            // 30 seconds covers the 3-second script plus the restore that follows its exit.
            w.WaitFor(() => launch.Text == "Choose & Launch Game Session" && launch.Enabled, 30);
            // The value was absent before the session, so the restore removes it instead of
            // writing 1.
            Assert.Null(Get(Capture, "GameDVR_Enabled"));
            Assert.Empty(w.Errors);
        }

        [Fact]
        public void RelatedSettingsOpenAndFreeRamReports()
        {
            var w = Window.Instance;
            TabPage page = w.Open("Gaming");
            // Opens compares the lines in any order, so the two clicks may launch in either order.
            Opens(w, () => { w.Click("Captures", page); w.Click("Startup Apps", page); }, "ms-settings:gaming-gamedvr", "taskmgr.exe /0 /startup");
            w.Click("Free RAM", page);
            w.WaitFor(() => System.Text.RegularExpressions.Regex.IsMatch(Window.Text(page), @"\n✔  .+ released · \d+ apps trimmed"));
            Assert.Empty(w.Errors);
        }

        [Fact]
        public void GpuOptimizationTabOpensFromTheStripAndBack()
        {
            var w = Window.Instance;
            TabPage page = w.Open("Gaming");
            // The panels are found by Tag, so renaming the strip's buttons does not break these
            // lookups.
            Panel gpu = w.Do(() => Window.Controls<Panel>(page).Single(p => Equals(p.Tag, "gaming-gpu-tab")));
            Panel general = w.Do(() => Window.Controls<Panel>(page).Single(p => Equals(p.Tag, "gaming-general-tab")));
            w.Click("GPU optimization", page);
            w.WaitFor(() => gpu.Visible && !general.Visible);
            Assert.True(w.Do(() => Window.Text(gpu).Contains("NVIDIA CONTROL PANEL") && Window.Text(gpu).Contains("AMD SOFTWARE: ADRENALIN")));
            w.Click("General", page);
            w.WaitFor(() => general.Visible && !gpu.Visible);
            Assert.Empty(w.Errors);
        }

        [Fact]
        public void WindowsTipsOpenTheirTargets()
        {
            var w = Window.Instance;
            TabPage page = w.Open("Windows");
            Opens(w, () => { foreach (string tip in new[] { "Open startup apps", "Open capture settings", "Open storage settings", "Open notifications" }) w.Click(tip, page); },
                "taskmgr.exe /0 /startup", "explorer.exe ms-settings:gaming-gamedvr", "explorer.exe ms-settings:storagesense", "explorer.exe ms-settings:notifications");
            Assert.Empty(w.Errors);
        }

        [Fact]
        public void WindowsTuneDisablesBackgroundRecordingAndUndoRestoresIt()
        {
            var w = Window.Instance;
            // Recording must read as on, or Disable is never offered.
            Set(Policy, "AppCaptureEnabled", 1);
            try
            {
                TabPage page = w.Open("Windows");
                Card card = CardOf(w, page, "Windows Tune · Background recording");
                Button disable = w.Button("Disable Background Recording", card), undo = w.Button("Undo Session", card);
                w.Click("Analyze Windows Tune", card);
                w.WaitFor(() => Window.Text(card).Contains("Background recording: On") && disable.Enabled);
                w.Click(disable);
                w.WaitFor(() => Window.Text(card).Contains("Background recording: Off"));
                Assert.Equal(new object[] { 0, 0 }, new[] { Get(Capture, "GameDVR_Enabled"), Get(Policy, "AppCaptureEnabled") });
                // Offered only while recording is on, so the saved values cannot be overwritten.
                Assert.False(w.Do(() => disable.Enabled));
                w.Click(undo);
                w.WaitFor(() => Window.Text(card).Contains("Background recording: On") && !undo.Enabled);
                // GameDVR_Enabled was absent before, so Undo deletes it, while the policy value
                // returns to 1.
                Assert.Equal(new object[] { null, 1 }, new[] { Get(Capture, "GameDVR_Enabled"), Get(Policy, "AppCaptureEnabled") });
            }
            finally { Set(Policy, "AppCaptureEnabled", null); }
            Assert.Empty(w.Errors);
        }

        [Fact]
        public void FasterWindowsMenusApplyAndRestoreTheMenuDelay()
        {
            var w = Window.Instance;
            // 400 is the original that Restore must write back.
            Set(Desktop, "MenuShowDelay", "400");
            TabPage page = w.Open("Windows");
            Card card = CardOf(w, page, "Faster Windows Menus");
            Button restore = w.Button("Restore", card);
            // Nothing has been saved yet, so there is nothing to restore.
            Assert.False(w.Do(() => restore.Enabled));
            w.Click("Apply · 0 ms", card);
            w.Answer("Set menu opening delay to 0 ms?", DialogResult.Yes);
            // Apply shows two dialogs: the confirmation and then the verification notice.
            w.Answer("The saved menu delay was verified.", DialogResult.OK);
            w.WaitFor(() => restore.Enabled && Window.Text(card).Contains("Selected preference saved"));
            Assert.Equal("0", Get(Desktop, "MenuShowDelay"));
            w.Click(restore);
            w.Answer("Restore your saved original menu delay?", DialogResult.Yes);
            w.Answer("The saved menu delay was verified.", DialogResult.OK);
            // Once 400 is back, the saved preference of 0 ms differs from the live value.
            w.WaitFor(() => !restore.Enabled && Window.Text(card).Contains("Different preference saved"));
            Assert.Equal("400", Get(Desktop, "MenuShowDelay"));
            Assert.Empty(w.Errors);
        }

        // Runs Analyze Gaming Setup from its button and waits until it has finished.
        static TabPage Analyze(Window w)
        {
            TabPage page = w.Open("Gaming");
            Button analyze = w.Button("Analyze Gaming Setup", page);
            // Runs up to the first await, so the button already reads "Analyzing…" on return.
            w.Do(() => analyze.PerformClick());
            // The leading newline requires the completion text at the start of a line. Up to 120
            // seconds are allowed for the whole analysis.
            w.WaitFor(() => analyze.Text == "Analyze Gaming Setup" && Window.Text(page).Contains("\nAnalysis complete."), 120);
            return page;
        }

        // Runs the clicks and checks the lines they add to the stand-in launch log, in any order.
        static void Opens(Window w, Action clicks, params string[] lines)
        {
            string log = Path.Combine(Root, "launches.log");
            // A missing log reads as empty, so the first launch of a run counts from 0.
            Func<string[]> read = () => File.Exists(log) ? File.ReadAllLines(log) : new string[0];
            int before = read().Length;
            clicks();
            // The wait allows more lines than expected, but the exact comparison that follows
            // fails on any extra line.
            w.WaitFor(() => read().Length >= before + lines.Length);
            // Both sides are sorted because launches may land in any order.
            Assert.Equal(lines.OrderBy(l => l), read().Skip(before).OrderBy(l => l));
        }

        static Card CardOf(Window w, Control page, string title) { return w.Do(() => Window.Controls<Card>(page).First(c => c.Controls.OfType<Label>().Any(l => l.Text == title))); }
        /// <summary>
        /// Reads a private MainForm field by name. A renamed field makes GetField return null and
        /// the call throw.
        /// </summary>
        static T Field<T>(string name) { return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window.Instance.Form); }
        /// <summary>
        /// Returns null when the key or the value is missing; the tests use that to tell a deleted
        /// value apart.
        /// </summary>
        static object Get(string path, string name) { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path)) return key == null ? null : key.GetValue(name); }
        static void Set(string path, string name, object value)
        {
            // CreateSubKey opens or creates the key. DeleteValue with false ignores a missing
            // value, so cleanup in a finally may run twice.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
                if (value == null) key.DeleteValue(name, false); else key.SetValue(name, value);
        }
    }
}
