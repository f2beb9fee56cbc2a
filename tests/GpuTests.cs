/*
 * Drives the GPU review dialog end to end for two vendors and for a missing driver library,
 * reading its state only through control text and grid cells on the UI thread. Job carries the
 * shared apply-then-restore cycle: it opens the dialog through Open, checks the first read,
 * snapshots the vendor's driver state file, applies the ticked rows and restores them, then
 * compares the grid's Current column and the file before and after. Status, Count and Find locate
 * controls by position or button text, so they depend on the dialog's layout. Each test closes its
 * dialog in a finally block and then requires that the window recorded no unhandled UI-thread
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TorlaVo.Tests
{
    // The Gaming page's global GPU reviews through GpuProfileDialog, its helper and the stand-in
    // NVAPI/ADLX, whose settings live in $GARTEMEX_HOST/gpu.
    public class GpuTests
    {
        /// <summary>
        /// Status text expected both after applying and after restoring; Job waits for it after
        /// Apply and compares against it after Restore.
        /// </summary>
        const string Verified = "Selected driver values were verified. Restart your games to use the changes.";
        /// <summary>
        /// Folder under the host root that holds each vendor's driver state file and the
        /// missing-library marker; Path.Combine throws if GARTEMEX_HOST is unset.
        /// </summary>
        static readonly string Gpu = Path.Combine(Environment.GetEnvironmentVariable("GARTEMEX_HOST"), "gpu");

        [Fact]
        public void NvidiaReviewAppliesVerifiesAndRestoresTheGlobalProfile()
        {
            // The lambda runs on the rows of the first read, before anything is applied, so its
            // checks see the driver's original state.
            Job("NVIDIA", "nvapi.txt", "Global driver settings read. Review your choices before applying.", "9 supported • 7 selected", rows =>
            {
                // The catalog's optional rows are not preselected; rBAR is refused by this driver.
                Assert.Equal(new[] { "Power management", "Vertical Sync", "rBAR - Enable" }, rows.Where(r => r[0] == "").Select(r => r[1]));
                // Column 2 is Current, so a refused setting shows Unavailable there in place of a
                // value.
                Assert.Equal("Unavailable", rows.Single(r => r[1] == "rBAR - Enable")[2]);
            });
        }

        [Fact]
        public void AmdReviewAppliesVerifiesAndRestoresThroughAdlx()
        {
            // Same cycle through the other vendor's state file; here rows that need manual review
            // are told apart by their Current text.
            Job("AMD", "adlx.txt", "Supported global Radeon settings read. Game profiles may override them.", "10 supported • 6 selected", rows =>
            {
                // Assert.Equal on sequences also fixes the grid order of these rows.
                Assert.Equal(new[] { "Texture filtering quality", "Surface Format Optimization", "OpenGL Triple Buffering" }, rows.Where(r => r[2] == "Manual review").Select(r => r[1]));
                // Some Setting cells carry a suffix after a middle dot, so only the part before it
                // is compared; for a name with no dot, Split returns the whole name.
                Assert.Equal(new[] { "Radeon Anti-Lag", "Radeon Boost", "Enhanced Sync", "Wait for Vertical Refresh" }, rows.Where(r => r[0] == "" && r[2] != "Manual review").Select(r => r[1].Split('·')[0].Trim()));
            });
        }

        [Fact]
        public void MissingDriverLibraryIsReportedWithApplyDisabled()
        {
            var w = Window.Instance;
            string marker = Path.Combine(Gpu, "adlx.missing");
            // The marker file in the gpu folder makes the dialog report the library as
            // unavailable; the folder is created first in case it does not exist yet.
            Directory.CreateDirectory(Gpu);
            File.WriteAllText(marker, "");
            GpuProfileDialog dialog = null;
            try
            {
                dialog = Open(w, "AMD");
                // Only the opening sentence of the status is checked.
                Assert.StartsWith("These settings are not available right now.", w.Do(() => Status(dialog).Text));
                Assert.Equal("0 supported • 0 selected", w.Do(() => Count(dialog).Text));
                Assert.Empty(Rows(w, dialog));
                // Both action buttons must be disabled, since nothing was read to apply or
                // restore; one OR checks both in a single UI-thread call.
                Assert.False(w.Do(() => Find(dialog, "Apply selected").Enabled || Find(dialog, "Restore originals").Enabled));
                // The helper's reason reaches the diagnostics log.
                string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteMex Gaming", "GPU Diagnostics", "driver-settings.log");
                Assert.Contains("Vendor driver library unavailable", File.ReadAllText(log));
            }
            finally { File.Delete(marker); Close(w, dialog); }
            // Exceptions collected by the harness fail the test only after the marker is deleted
            // and the dialog closed.
            lock (w.Errors) Assert.Empty(w.Errors);
        }

        /// <summary>
        /// state names the driver file under Gpu, message and counts are the expected first status
        /// and count labels, and firstRead checks the vendor's own rows.
        /// </summary>
        static void Job(string vendor, string state, string message, string counts, Action<List<string[]>> firstRead)
        {
            var w = Window.Instance;
            // Backup name whose presence marks an applied, unrestored state and whose removal
            // marks a finished restore.
            string backup = "GPU Global " + vendor;
            GpuProfileDialog dialog = null;
            try
            {
                dialog = Open(w, vendor);
                Assert.Equal(message, w.Do(() => Status(dialog).Text));
                Assert.Equal(counts, w.Do(() => Count(dialog).Text));
                List<string[]> before = Rows(w, dialog);
                firstRead(before);
                // Taken after the first read, so the snapshot is the state the dialog showed;
                // after apply it must differ and after restore it must match.
                string original = File.ReadAllText(Path.Combine(Gpu, state));

                w.Click("Apply selected", dialog);
                // The question names the ticked row count, e.g. seven ticked rows give "Apply 7
                // selected global setting(s)?".
                w.Answer("Apply " + before.Count(r => r[0] == "x") + " selected global setting(s)?", DialogResult.Yes);
                w.WaitFor(() => Status(dialog).Text == Verified);
                List<string[]> applied = Rows(w, dialog);
                // Every ticked row's Current must equal its Proposed value after verification;
                // unticked rows are not checked.
                Assert.All(applied.Where(r => r[0] == "x"), r => Assert.Equal(r[3], r[2]));
                Assert.NotEqual(original, File.ReadAllText(Path.Combine(Gpu, state)));
                Assert.True(BoostBackupStore.Exists(backup));
                Assert.False(w.Do(() => Find(dialog, "Apply selected").Enabled));
                Assert.True(w.Do(() => Find(dialog, "Restore originals").Enabled));

                w.Click("Restore originals", dialog);
                w.Answer("Restore the original global values", DialogResult.Yes);
                // Waits on the backup's removal rather than the status, because the status already
                // read Verified before the restore began.
                w.WaitFor(() => !BoostBackupStore.Exists(backup));
                Assert.Equal(Verified, w.Do(() => Status(dialog).Text));
                Assert.Equal(before.Select(r => r[2]), Rows(w, dialog).Select(r => r[2]));
                Assert.Equal(original, File.ReadAllText(Path.Combine(Gpu, state)));
            }
            finally { Close(w, dialog); }
            lock (w.Errors) Assert.Empty(w.Errors);
        }

        // Opens the review from the vendor's card and waits for its first read.
        static GpuProfileDialog Open(Window w, string vendor)
        {
            // The vendor's review button is searched for only under the Gaming page.
            w.Click("Review " + vendor + " settings", w.Open("Gaming"));
            GpuProfileDialog dialog = null;
            // Assigning inside the lambda hands the first visible dialog of this type out of the
            // wait.
            w.WaitFor(() => (dialog = Application.OpenForms.OfType<GpuProfileDialog>().FirstOrDefault(f => f.Visible)) != null);
            // The first read is over once the count label mentions supported rows and Refresh is
            // enabled again.
            w.WaitFor(() => Count(dialog).Text.Contains("supported") && Find(dialog, "Refresh settings").Enabled);
            return dialog;
        }

        static void Close(Window w, GpuProfileDialog dialog)
        {
            // Null when Open failed before finding the dialog.
            if (dialog == null) return;
            w.Do(() => dialog.Close());
            w.WaitFor(() => !dialog.Visible);
        }

        /// <summary>
        /// Assumes the dialog's first control is a TableLayoutPanel with the status in column 0,
        /// row 5.
        /// </summary>
        static Control Status(Form dialog) { return ((TableLayoutPanel)dialog.Controls[0]).GetControlFromPosition(0, 5); }
        static Button Find(Form dialog, string text) { return Window.Controls<Button>(dialog).First(b => b.Text == text); }
        // The count label follows the Refresh button.
        static Control Count(Form dialog) { Button refresh = Find(dialog, "Refresh settings"); return refresh.Parent.Controls[refresh.Parent.Controls.IndexOf(refresh) + 1]; }

        // Include ("x" when ticked), Setting, Current, Proposed of each grid row.
        static List<string[]> Rows(Window w, Form dialog)
        {
            // Copies each cell into plain strings on the UI thread so later asserts touch no
            // controls; a null checkbox value converts to false and reads as empty.
            return w.Do(() => Window.Controls<DataGridView>(dialog).Single().Rows.Cast<DataGridViewRow>()
                .Select(r => new[] { Convert.ToBoolean(r.Cells[0].Value) ? "x" : "", (string)r.Cells[1].Value, (string)r.Cells[2].Value, (string)r.Cells[3].Value }).ToList());
        }
    }
}
