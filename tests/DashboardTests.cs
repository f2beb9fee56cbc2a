using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace TorlaVo.Tests
{
    // The Dashboard's jobs on the stand-in host: the system scan, the cleanup into the Rescue
    // Center and its restore, memory, and the live readings.
    public class DashboardTests
    {
        /// <summary>
        /// Both values come from the environment; Path.Combine throws if HOME is unset, so the
        /// class fails to load without it.
        /// </summary>
        static readonly string Root = Environment.GetEnvironmentVariable("GARTEMEX_HOST"), Home = Environment.GetEnvironmentVariable("HOME");
        /// <summary>
        /// On Mono under Unix, the user's local application data lives in ~/.local/share, so seeded
        /// browser and cache paths go there.
        /// </summary>
        static readonly string Local = Path.Combine(Home, ".local", "share");

        static T Field<T>(Window w, string name)
        {
            // Private fields are read on the form's thread through w.Do, so the value is the one
            // the UI sees at that moment.
            return w.Do(() => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w.Form));
        }

        static string Seed(string path, int bytes)
        {
            // Creates any missing parent folders, so nested seeds such as "sub/b.log" work.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Zero-filled content is enough, since only the file size is checked.
            File.WriteAllBytes(path, new byte[bytes]);
            return path;
        }

        // The orb has no PerformClick; a Click raised from code passes as a press on its disk does.
        static void PressOrb(Window w, Control orb)
        {
            // BeginInvoke returns at once, so the test thread can answer a confirmation the press
            // opens, as the clean step does.
            w.Form.BeginInvoke((Action)(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(orb, new object[] { EventArgs.Empty })));
        }

        [Fact]
        public void ScanCleanAndRestoreThroughTheRescueCenter()
        {
            var w = Window.Instance;
            // The stand-in PowerShell (a .NET program) keeps its pipes in the user's temp folder
            // while it runs, as start-up's status checks do; Windows keeps pipes elsewhere.
            string temp = Path.GetTempPath();
            // Deleting a pipe file in use would disturb the running check, so the sweep waits up
            // to 120 s for none to remain.
            w.WaitFor(() => Directory.GetFiles(temp, "clr-debug-pipe-*").Length == 0, 120);
            // What earlier jobs left in both temp folders goes, so the scan counts only the seeded files.
            foreach (string old in Directory.GetFileSystemEntries(temp).Concat(Directory.GetFileSystemEntries(Path.Combine(Root, "Temp")))) try { if (Directory.Exists(old)) Directory.Delete(old, true); else File.Delete(old); } catch { }
            string[] moved = {
                Seed(Path.Combine(temp, "a.tmp"), 3000), Seed(Path.Combine(temp, "sub", "b.log"), 5000), Seed(Path.Combine(Root, "Temp", "c.tmp"), 1000),
                Seed(Path.Combine(Home, ".config", "Microsoft", "Windows", "Recent", "r.lnk"), 700),
                Seed(Path.Combine(Local, "Microsoft", "Windows", "INetCache", "y"), 2048),
                Seed(Path.Combine(Root, "SoftwareDistribution", "DeliveryOptimization", "Cache", "x.bin"), 4096) };
            string[] kept = { Seed(Path.Combine(temp, "Cookies"), 100), Seed(Path.Combine(Home, "Documents", "x.txt"), 100) };
            try
            {
                w.Open("Dashboard");
                var orb = Field<DashboardScanOrb>(w, "dashboardOrb");
                var includes = Field<CheckBox[]>(w, "scanIncludes");
                var summaries = Field<Label[]>(w, "scanSummaries");
                var info = Field<Label[]>(w, "windowsCleanupInfo");
                // Unchecking the second area makes it report "Excluded from this scan" and
                // "Skipped" instead of a count.
                w.Do(() => includes[1].Checked = false);

                // Scan: every checked area and Windows category measures the seeded files.
                PressOrb(w, orb);
                // Both flags must settle; the orb can show completion before the scanning field
                // clears.
                w.WaitFor(() => orb.Completed && !Field<bool>(w, "scanning"), 120);
                w.Do(() =>
                {
                    // 3000 + 5000 bytes = 8000 / 1024 = 7.8 KiB.
                    Assert.Equal("2 files · 7.8 KiB reclaimable", summaries[0].Text);
                    Assert.Equal("Excluded from this scan", summaries[1].Text);
                    Assert.Equal("Skipped", Field<Label[]>(w, "scanTimes")[1].Text);
                    // How many gaming checks pass depends on the host, so only the range 0 to 4 is
                    // fixed.
                    Assert.Matches(@"^[0-4] / 4 gaming checks ready$", summaries[2].Text);
                    // 700 / 1024 = 0.7 KiB, the one seeded Recent link.
                    Assert.Equal("1 files · 0.7 KiB reclaimable", summaries[3].Text);
                    Assert.Equal("Managed by Windows · approval required", info[0].Text);
                    // 2048 bytes = 2.0 KiB in INetCache.
                    Assert.Equal("2.0 KiB · 1 files", info[2].Text);
                    Assert.Equal("0.0 KiB · 0 files", info[4].Text);
                    // The user's temp folder and Windows\Temp.
                    Assert.Equal("8.8 KiB · 3 files", info[6].Text);
                    Assert.Equal("4.0 KiB · 1 files", info[7].Text);
                    // The 3 equals the two area counts, 2 + 1.
                    Assert.Equal("Scan complete  ·  3 files ready for review", Field<Label>(w, "dashboardScanStatus").Text);
                });

                // The gaming area is not ready on the host, so its fix opens the Gaming page and analyzes.
                Button fix = Field<Button>(w, "gamingScanFixBtn");
                Assert.True(w.Do(() => fix.Visible));
                // Clearing the label means the wait below only sees an analysis started by this
                // click.
                w.Do(() => Field<Label>(w, "gamingSummary").Text = "");
                w.Click(fix);
                w.WaitFor(() => Field<Label>(w, "gamingSummary").Text.StartsWith("Analysis complete"));
                Assert.Equal("Gaming", w.Do(() => w.Form.Pages.SelectedTab.Text));

                // Clean: one confirmation, then the findings and checked categories go to the Rescue Center.
                w.Open("Dashboard");
                PressOrb(w, orb);
                // The Cleanup area and the Temporary files category share the user's temp folder; each seeded file counts once.
                Assert.Contains("Move 6 files (15.5 KiB)", w.Answer("Clean selected findings", DialogResult.Yes));
                w.WaitFor(() => Field<Label>(w, "dashboardScanStatus").Text.StartsWith("Cleanup complete"), 120);
                w.Do(() =>
                {
                    // After a cleanup the orb is no longer in its completed state.
                    Assert.False(orb.Completed);
                    Assert.Equal("2 files removed", summaries[0].Text);
                    Assert.Equal("1 files removed", summaries[3].Text);
                    Assert.Equal("Resolved", Field<Label[]>(w, "scanTimes")[0].Text);
                    // Windows\Temp, INetCache and the delivery cache: 1000 + 2048 + 4096 = 7144 /
                    // 1024 = 7.0 KiB. The user's temp files were already taken by the Cleanup
                    // area.
                    Assert.StartsWith("3 files moved to Rescue Center · 7.0 KiB", Field<Label>(w, "windowsCleanupSummary").Text);
                    Assert.DoesNotContain("skipped", Field<Label>(w, "windowsCleanupSummary").Text);
                });
                Assert.All(moved, f => Assert.False(File.Exists(f), f));
                // The temp-folder Cookies file and the Documents file are protected and must
                // survive the cleanup.
                Assert.All(kept, f => Assert.True(File.Exists(f), f));

                // Restore: the sessions are listed, and each press brings the newest one back.
                TabPage activity = w.Open("Activity & recovery");
                string listed = w.Do(() => Field<RichTextBox>(w, "rescueHistory").Text);
                // The three sessions hold 3, 2 and 1 items: the Windows categories, the Cleanup
                // area and the recent items.
                Assert.Matches("3 items  ·  .* restorable", listed);
                Assert.Matches("2 items  ·  .* restorable", listed);
                Assert.Matches("1 items  ·  .* restorable", listed);
                w.Click("Restore Latest Cleanup", activity);
                string shown = w.Answer("Rescue Center", DialogResult.OK);
                // The newest session is the Windows one, with its 3 items.
                Assert.Contains("Restored 3 items.", shown);
                // Each area's cleanup is a session of its own; each press restores the newest.
                for (int i = 0; i < 10 && shown.Contains("Restored"); i++) { w.Click("Restore Latest Cleanup", activity); shown = w.Answer("Restore", DialogResult.OK); }
                Assert.Contains("No cleanup session is available to restore.", shown);
                Assert.All(moved, f => Assert.True(File.Exists(f), f));
                // A restored file keeps its original content size.
                Assert.Equal(3000, new FileInfo(moved[0]).Length);
                // The list is refreshed once the last restore's message has closed.
                w.WaitFor(() => Field<RichTextBox>(w, "rescueHistory").Text.StartsWith("No cleanup items are ready to restore"), 10);
                Assert.Empty(w.Errors);
            }
            finally { foreach (string f in moved.Concat(kept)) File.Delete(f); }
        }

        [Fact]
        public void MemoryCardMeasuresAndReleases()
        {
            var w = Window.Instance;
            TabPage dashboard = w.Open("Dashboard");
            Label status = Field<Label>(w, "memoryStatus");
            w.Click("Refresh", dashboard);
            const string measured = @"^\d+\.\d GiB of \d+\.\d GiB in use \((\d+)%\)  ·  \d+\.\d GiB available$";
            w.WaitFor(() => Regex.IsMatch(status.Text, measured));
            w.Do(() =>
            {
                Match m = Regex.Match(status.Text, measured);
                ScanProgressBar bar = Field<ScanProgressBar>(w, "memoryBar");
                Assert.Equal(100, bar.Maximum);
                // The bar runs from 0 to 100 and shows the captured percentage, so "(39%)" means a
                // value of 39.
                Assert.Equal(int.Parse(m.Groups[1].Value), bar.Value);
            });
            w.Click("Clean memory", dashboard);
            // The card's message has one space after the mark; the quick label uses two.
            w.WaitFor(() => status.Text.StartsWith("✔ "));
            Assert.Matches(@"^✔ \d+\.\d [KMG]iB released · \d+ apps trimmed", w.Do(() => status.Text));
            w.Click("⚡ FREE RAM NOW", dashboard);
            Label quick = Field<Label>(w, "ramQuickLabel");
            w.WaitFor(() => quick.Text.StartsWith("✔  "));
            Assert.Matches(@"^✔  \d+\.\d [KMG]iB released · \d+ apps trimmed", w.Do(() => quick.Text));
        }

        [Fact]
        public void LiveMetersAndPulseShowTheSystem()
        {
            var w = Window.Instance;
            TabPage dashboard = w.Open("Dashboard");
            // Gives null until the label exists, which the first wait relies on.
            Func<string> refreshed = () => Window.Controls<Label>(dashboard).Select(l => l.Text).FirstOrDefault(t => t.StartsWith("Last refreshed "));
            w.WaitFor(() => refreshed() != null, 10);
            string first = w.Do(refreshed);
            // A change within 5 s shows the readings refresh on their own.
            w.WaitFor(() => refreshed() != first, 5);
            // The meters draw these rows; each must hold a reading, not "Not reported".
            foreach (string meter in new[] { "CPU", "RAM", "Network" })
                Assert.True(LiveMetrics.Current.Rows.Any(r => r.Label.StartsWith(meter) && r.HasValue), meter);
            // Read on the form's thread, like every other control read.
            string pulse = w.Do(() => Field<Label>(w, "pcPulseText").Text);
            Assert.StartsWith("Memory: ", pulse);
            Assert.Matches(@"Running processes: \d+", pulse);
        }

        [Fact]
        public void ProtectionKeepsPersonalFilesSecretsAppDataAndLinks()
        {
            string temp = Path.Combine(Root, "Temp");
            // The plain file is the one path here that must not be protected.
            string plain = Seed(Path.Combine(temp, "plain.tmp"), 10), link = Path.Combine(temp, "link.tmp");
            string[] kept = {
                Seed(Path.Combine(Home, "Desktop", "d.txt"), 10), Seed(Path.Combine(Home, "Pictures", "p.png"), 10),
                Seed(Path.Combine(Local, "Google", "Chrome", "User Data", "Default", "Login Data"), 10),
                Seed(Path.Combine(Local, "Microsoft", "Edge", "User Data", "Default", "History"), 10),
                Seed(Path.Combine(temp, "cookies.sqlite"), 10), Seed(Path.Combine(temp, "GarteMex-Dism-1.log"), 10),
                Path.Combine(Local, "GarteMex Gaming"), link, Path.Combine(temp, "missing.tmp") };
            try
            {
                // Created so the app folder is checked as an existing directory.
                Directory.CreateDirectory(kept[6]);
                // Uses the Unix ln tool, so the link is real on the host's file system.
                System.Diagnostics.Process.Start("ln", "-s " + plain + " " + link).WaitForExit();
                Assert.False(CleanupProtection.IsProtected(plain));
                Assert.All(kept, p => Assert.True(CleanupProtection.IsProtected(p), p));
            }
            finally { foreach (string f in kept.Take(6).Concat(new[] { plain, link })) File.Delete(f); }
        }

        [Fact]
        public void RestoreNeverOverwritesAnExistingFile()
        {
            string a = Seed(Path.Combine(Root, "Temp", "keep", "a.txt"), 10), b = Seed(Path.Combine(Root, "Temp", "keep", "b.txt"), 20);
            long bytes;
            // Every Store below goes into this one session, so a single RestoreLatest handles both
            // files.
            string session = RescueCenter.Begin();
            Assert.True(RescueCenter.Store(session, a, 0, out bytes));
            // bytes reports the size taken, here b's 20.
            Assert.True(RescueCenter.Store(session, b, 1, out bytes) && bytes == 20);
            // Missing and protected files are not taken.
            Assert.False(RescueCenter.Store(session, a, 2, out bytes));
            Assert.False(RescueCenter.Store(session, Seed(Path.Combine(Root, "Temp", "keep", "Cookies"), 5), 3, out bytes));
            // A new 99-byte file now sits where a was stored.
            Seed(a, 99);
            // b comes back, but a is held back because a file already exists at its path.
            Assert.Equal("Restored 1 items; 1 could not be restored and remain in Rescue Center.", RescueCenter.RestoreLatest());
            // The existing file is left untouched.
            Assert.Equal(99, new FileInfo(a).Length);
            Assert.Equal(20, new FileInfo(b).Length);
            // The held-back item is still listed as restorable.
            Assert.Contains("1 items", RescueCenter.Report());
            File.Delete(a);
            // With the path free, a's stored copy returns.
            Assert.Equal("Restored 1 items.", RescueCenter.RestoreLatest());
            Assert.Equal(10, new FileInfo(a).Length);
            // An empty report means nothing is left to restore.
            Assert.Equal("", RescueCenter.Report());
            Directory.Delete(Path.GetDirectoryName(a), true);
        }
    }
}
