/*
 * A WinForms dialog that reads a GPU vendor's global driver settings through an injected worker
 * function, lists them in a checkbox grid, and lets the user apply the checked settings or restore
 * saved originals. Every driver call runs on a thread-pool task through Task.Run. The busy flag
 * blocks overlapping operations and closing, and UpdateButtons recomputes which controls are
 * enabled after each state change. Present rebuilds the grid from a report. Before an apply, the
 * original values are captured in BoostBackupStore under a per-vendor name. A restore builds its
 * request from that backup and deletes the backup only when the restore succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorlaVo
{
    public sealed class GpuProfileDialog : Form
    {
        /// <summary>
        /// Compared against "NVIDIA" for the accent colour and against "AMD" for the extra
        /// manual-review rows, the extra confirmation text and the linked-feature backup.
        /// </summary>
        private readonly string vendor;
        /// <summary>
        /// Called only inside Task.Run, so it executes off the UI thread; it turns a request into a
        /// report for a read, apply or restore.
        /// </summary>
        private readonly Func<GpuDriverRequest, GpuDriverReport> run;
        /// <summary>
        /// One backup slot per vendor; while it exists, Apply stays disabled and Restore is
        /// enabled.
        /// </summary>
        private readonly string backupName;
        private readonly DataGridView grid;
        private readonly Label status;
        private readonly Label count;
        private readonly TextBox detail;
        private readonly Button apply;
        private readonly Button restore;
        private readonly Button refresh;
        /// <summary>
        /// The last report shown; it is null until the first read finishes, and Change returns
        /// early while it is null.
        /// </summary>
        private GpuDriverReport current;
        /// <summary>
        /// Set and cleared on the UI thread around each awaited worker call.
        /// </summary>
        private bool busy;
        private bool populatingGrid;
        /// <summary>
        /// Keys of checked rows; this set, not the grid, is what CreateApplyRequest reads, and it
        /// survives a Present call made with defaults false.
        /// </summary>
        private readonly HashSet<string> selected = new HashSet<string>();

        /// <summary>
        /// Uses GpuProfileBridge.Run as the worker.
        /// </summary>
        public GpuProfileDialog(string name) : this(name, GpuProfileBridge.Run) { }

        public GpuProfileDialog(string name, Func<GpuDriverRequest, GpuDriverReport> worker)
        {
            vendor = name;
            run = worker;
            backupName = "GPU Global " + vendor;
            Text = vendor + " Global Settings";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            Size = new Size(1020, 760);
            MinimumSize = new Size(850, 620);
            Font = new Font("Segoe UI", 9F);
            ForeColor = Color.White;
            BackColor = Color.FromArgb(7, 15, 30);
            // Any vendor other than NVIDIA gets the second accent colour.
            var accent = vendor == "NVIDIA" ? Color.FromArgb(158, 228, 66) : Color.FromArgb(255, 119, 135);

            // Seven rows: title, warning text, toolbar, grid (which takes all remaining height), a
            // 100-pixel detail box, status, and buttons.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), RowCount = 7, ColumnCount = 1 };
            foreach (var height in new[] { 44, 58, 46 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            foreach (var height in new[] { 100, 52, 46 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            Controls.Add(root);
            root.Controls.Add(new Label { Text = vendor + "  /  Global gaming settings", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 19F, FontStyle.Bold), ForeColor = accent }, 0, 0);
            root.Controls.Add(new Label { Text = "Review every option before applying. Global defaults affect supported games; existing game profiles can override them. Some choices trade image quality, tearing, heat or power use for performance. No FPS gain is guaranteed.", Dock = DockStyle.Fill, ForeColor = Color.LightSteelBlue }, 0, 1);

            var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            refresh = Button("Refresh settings", 145, accent);
            count = new Label { Width = 600, Height = 32, ForeColor = accent, Text = "Checking your graphics driver…" };
            top.Controls.AddRange(new Control[] { refresh, count });
            root.Controls.Add(top, 0, 2);

            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.FromArgb(16, 33, 55),
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 34,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells
            };
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(16, 33, 55),
                ForeColor = Color.White,
                SelectionBackColor = Color.FromArgb(52, 45, 100),
                SelectionForeColor = Color.White,
                Padding = new Padding(4),
                WrapMode = DataGridViewTriState.True,
                Font = this.Font
            };
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(24, 48, 75), ForeColor = accent, Font = this.Font };
            // Windows takes these styles' font from the grid (the form's) and makes a one-line row 28 pixels high; Mono does neither (its row sizing leaves out the padding) and then paints no text.
            grid.RowTemplate.MinimumHeight = 28;
            grid.GridColor = Color.FromArgb(34, 58, 82);
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Include", Width = 65 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Setting", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Current", Width = 170, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Proposed", Width = 180, ReadOnly = true });
            root.Controls.Add(grid, 0, 3);

            detail = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BackColor = Color.FromArgb(7, 15, 30), ForeColor = Color.LightSteelBlue, ScrollBars = ScrollBars.Vertical };
            root.Controls.Add(detail, 0, 4);

            status = new Label { Dock = DockStyle.Fill, ForeColor = Color.LightSteelBlue, Text = "Reading settings does not change your driver." };
            root.Controls.Add(status, 0, 5);

            // With RightToLeft flow, Close sits rightmost, then Apply, then Restore furthest left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var close = Button("Close", 95, accent);
            apply = Button("Apply selected", 160, accent);
            restore = Button("Restore originals", 160, accent);
            buttons.Controls.AddRange(new Control[] { close, apply, restore });
            root.Controls.Add(buttons, 0, 6);

            close.Click += (s, e) => Close();
            refresh.Click += async (s, e) => await RefreshDriver();
            apply.Click += async (s, e) => await Change(false);
            restore.Click += async (s, e) => await Change(true);
            // A checkbox edit stays pending until the cell loses focus, so CellValueChanged would
            // not fire on the click itself; committing at once makes each click update selected
            // immediately.
            grid.CurrentCellDirtyStateChanged += (s, e) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellValueChanged += (s, e) =>
            {
                // The populatingGrid flag suppresses this handler while Present is filling rows.
                // Otherwise every added row would alter the selection set.
                if (populatingGrid || e.RowIndex < 0 || e.ColumnIndex != 0) return;
                var row = grid.Rows[e.RowIndex].Tag as GpuSettingRow;
                if (row == null) return;
                // An unsupported row is reset to unchecked instead of being added to the
                // selection.
                if (!row.Supported) { grid.Rows[e.RowIndex].Cells[0].Value = false; return; }
                if (Convert.ToBoolean(grid.Rows[e.RowIndex].Cells[0].Value)) selected.Add(row.Key); else selected.Remove(row.Key);
                UpdateButtons();
            };
            grid.SelectionChanged += (s, e) => { var row = grid.CurrentRow == null ? null : grid.CurrentRow.Tag as GpuSettingRow; detail.Text = row == null ? "Select a setting to read its effect." : row.Title + "\r\n" + row.Description; };
            // The first read starts only after the form is shown, so the dialog appears before the
            // driver query runs.
            Shown += async (s, e) => await RefreshDriver();
            // Closing is cancelled while a worker task runs, so the user sees the outcome of an
            // in-flight read, apply or restore.
            FormClosing += (s, e) => { if (busy) { e.Cancel = true; status.Text = "Please wait for the current driver operation to finish."; } };
            // At this point current is null, so Apply is disabled and the count label reads
            // "Checking driver…".
            UpdateButtons();
        }

        /// <summary>
        /// Shared styling for every button; only the border takes the vendor accent.
        /// </summary>
        private static Button Button(string text, int width, Color accent)
        {
            var button = new Button { Text = text, Width = width, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(39, 38, 75), ForeColor = Color.White };
            button.FlatAppearance.BorderColor = accent;
            return button;
        }

        /// <summary>
        /// Apply also requires that no backup exists, so one apply must be restored before another
        /// can capture originals. Restore depends only on the backup, not on current. With 5
        /// supported rows and 2 checked, the label reads "5 supported • 2 selected".
        /// </summary>
        private void UpdateButtons()
        {
            apply.Enabled = !busy && current != null && current.Available && selected.Count > 0 && !BoostBackupStore.Exists(backupName);
            restore.Enabled = !busy && BoostBackupStore.Exists(backupName);
            refresh.Enabled = !busy;
            grid.Enabled = !busy;
            count.Text = current == null ? "Checking driver…" : current.Rows.Count(x => x.Supported) + " supported • " + selected.Count + " selected";
        }

        /// <summary>
        /// The checks run in order, so the first match wins. A value already equal to Desired shows
        /// the Target label. A predefined value or a non-zero Location shows "Driver default"
        /// whatever the value is. A raw 10 is named "Performance" only for the "texture" key.
        /// </summary>
        private static string Display(GpuSettingRow r)
        {
            if (!r.Supported || r.Current == null) return "Unavailable";
            if (!r.Current.Exists) return "Not set globally";
            if (r.Current.Value == r.Desired) return r.Target;
            if (r.Current.Predefined || r.Current.Location != 0) return "Driver default";
            if (r.Current.Value == 0) return "Off / default choice";
            if (r.Key == "texture" && r.Current.Value == 10) return "Performance";
            return "Custom value";
        }

        /// <summary>
        /// When defaults is true, the selection is reset to the rows the report marks Supported and
        /// Selected; when false, the user's current checks are kept.
        /// </summary>
        public void Present(GpuDriverReport report, bool defaults)
        {
            current = report;
            // The Any check keeps these AMD manual-review rows from being appended twice if the
            // same report object is presented again.
            if (report.Available && vendor == "AMD" && !report.Rows.Any(x => x.Key == "manual-texture"))
            {
                report.Rows.Add(new GpuSettingRow { Key = "manual-texture", Title = "Texture filtering quality", Target = "Performance", State = "Manual review", Description = "Retained from our shortlist. This control is not automated through the verified ADLX interfaces used in this build. Review it in AMD Software." });
                report.Rows.Add(new GpuSettingRow { Key = "manual-surface", Title = "Surface Format Optimization", Target = "On", State = "Manual review", Description = "Retained from our shortlist. Not automated in this build; availability varies by driver. Review it in AMD Software." });
                report.Rows.Add(new GpuSettingRow { Key = "manual-triple", Title = "OpenGL Triple Buffering", Target = "Off for uncapped preset", State = "Manual review", Description = "Retained for manual review. This build does not change this control; its usefulness depends on OpenGL and V-Sync." });
            }
            if (defaults)
            {
                selected.Clear();
                foreach (var r in report.Rows.Where(x => x.Supported && x.Selected)) selected.Add(r.Key);
            }
            // Clearing and re-adding rows raises CellValueChanged; the flag makes that handler
            // ignore those events.
            populatingGrid = true;
            grid.Rows.Clear();
            foreach (var r in report.Rows)
            {
                // A box starts checked only for a supported row whose key is in selected. For
                // unsupported rows the Current column shows "Manual review" when the State says
                // so, and "Unavailable" otherwise.
                int i = grid.Rows.Add(r.Supported && selected.Contains(r.Key), r.Title, r.Supported ? Display(r) : (r.State == "Manual review" ? "Manual review" : "Unavailable"), r.Target);
                grid.Rows[i].Tag = r;
                // Unsupported rows get a read-only checkbox and grey text.
                grid.Rows[i].Cells[0].ReadOnly = !r.Supported;
                if (!r.Supported) grid.Rows[i].DefaultCellStyle.ForeColor = Color.Gray;
            }
            populatingGrid = false;
            status.Text = report.Message;
            // An empty report leaves an explanation in the detail box instead of a row
            // description.
            if (report.Rows.Count == 0) detail.Text = "No supported controls could be read. Check that the matching GPU driver is installed, then refresh.";
            UpdateButtons();
        }

        /// <summary>
        /// Does nothing if another operation is running. On an exception, the previous report and
        /// selection stay in place and only the status text changes. On success, Present is called
        /// with defaults true, so the selection returns to the report's preselected rows.
        /// </summary>
        private async Task RefreshDriver()
        {
            if (busy) return;
            busy = true; UpdateButtons(); status.Text = "Reading current driver settings…";
            Func<GpuDriverReport> worker = Read;
            GpuDriverReport report;
            try { report = await Task.Run(worker); } catch { status.Text = "Settings could not be read. Check your graphics driver and refresh."; busy = false; if (!IsDisposed) UpdateButtons(); return; }
            busy = false;
            // The await can resume after the form has been disposed, so the grid is touched only
            // if it still exists.
            if (!IsDisposed) Present(report, true);
        }

        private GpuDriverReport Read() { return run(new GpuDriverRequest { Vendor = vendor, Operation = "read" }); }

        /// <summary>
        /// EndEdit flushes a pending checkbox edit first. Each edit sends the value read earlier as
        /// both Expected and Original, with the row's Desired value as the target.
        /// </summary>
        public GpuDriverRequest CreateApplyRequest()
        {
            grid.EndEdit();
            return new GpuDriverRequest
            {
                Vendor = vendor,
                Identity = current.Identity,
                Operation = "apply",
                Edits = current.Rows.Where(x => x.Supported && selected.Contains(x.Key)).Select(x => new GpuSettingEdit { Key = x.Key, Expected = x.Current, Original = x.Current, Desired = x.Desired }).ToList()
            };
        }

        private async Task Change(bool undo)
        {
            if (busy || current == null) return;
            GpuDriverRequest request = null;
            if (undo)
            {
                // The stored identity must match the current report's identity; on a mismatch, the
                // method returns with the backup left untouched.
                var backup = BoostBackupStore.Require<GpuProfileBackup>(backupName);
                if (backup.Identity != current.Identity) { status.Text = "The GPU configuration has changed. Saved originals are retained; contact support before restoring."; return; }
                request = new GpuDriverRequest { Vendor = vendor, Identity = current.Identity, Operation = "restore" };
                foreach (var edit in backup.Edits)
                {
                    // Each saved key must match exactly one supported row. A missing key aborts
                    // before anything is sent, so no partial restore starts. Expected is the value
                    // as read now, while Original and Desired come from the backup.
                    var row = current.Rows.SingleOrDefault(x => x.Key == edit.Key && x.Supported);
                    if (row == null) { status.Text = "A saved control is not available in this driver. No restore was started; originals are retained."; return; }
                    request.Edits.Add(new GpuSettingEdit { Key = edit.Key, Expected = row.Current, Original = edit.Original, Desired = edit.Desired });
                }
            }
            else request = CreateApplyRequest();
            // Returns silently when nothing is checked or when the backup holds no edits.
            if (request.Edits.Count == 0) return;
            string msg = undo ? "Restore the original global values saved by GarteMex?" : "Apply " + request.Edits.Count + " selected global setting(s)? Review image-quality, power and latency trade-offs first.\r\n\r\nOriginal values will be saved for Restore. Changes can affect all games using these global defaults.";
            if (vendor == "AMD") msg += "\r\nLinked Chill, Boost and Anti-Lag values are also saved for recovery because these features can interact.";
            if (MessageBox.Show(this, msg, undo ? "Restore global settings" : "Confirm global changes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Originals are captured only for an apply, after confirmation and before the worker
            // runs, so they exist even if the apply throws.
            if (!undo)
            {
                // This is a copy, so the AMD linked rows added below go into the backup only and
                // are never sent in the apply request.
                var edits = request.Edits.ToList();
                if (vendor == "AMD")
                {
                    foreach (var row in current.Rows.Where(x => x.Supported && (x.Key.EndsWith(":chill") || x.Key.EndsWith(":boost") || x.Key.EndsWith(":antilag"))))
                        if (!edits.Any(x => x.Key == row.Key)) edits.Add(new GpuSettingEdit { Key = row.Key, Original = row.Current, Expected = row.Current, Desired = row.Current.Value });
                }
                BoostBackupStore.Capture(backupName, () => new GpuProfileBackup { Vendor = vendor, Identity = current.Identity, Edits = edits });
            }
            busy = true; UpdateButtons(); status.Text = undo ? "Restoring saved global settings…" : "Applying selected global settings…";
            Func<GpuDriverReport> worker = () => run(request);
            GpuDriverReport report;
            // On failure, any captured backup is kept, so Restore stays available.
            try { report = await Task.Run(worker); } catch { status.Text = "The operation could not be completed. Original values, if saved, remain available for Restore."; busy = false; if (!IsDisposed) UpdateButtons(); return; }
            busy = false;
            // The backup is removed only after a successful restore. After an apply it remains,
            // which enables Restore and disables Apply in the next UpdateButtons call.
            if (undo && report.Success) BoostBackupStore.Remove(backupName);
            // Passing defaults false keeps the user's checks after the grid is rebuilt from the
            // result.
            if (!IsDisposed) Present(report, false);
        }
    }
}
