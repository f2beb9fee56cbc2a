/*
 * Shows a review dialog for a list of debloat items, all checked at the start, and turns the
 * user's final choices into an AutomaticDebloatPlan. The selection lives in a case-insensitive set
 * of item ids, kept apart from the grid. Render rebuilds the grid rows from the items that pass
 * the section and search filters and reads each checkbox from that set. Checkbox edits, the two
 * bulk buttons and SetSelected write back into the set. Apply stores the plan from CreatePlan in
 * Plan and closes with DialogResult.OK, but only while at least one item is selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TorlaVo
{
    public sealed class AutomaticDebloatItem
    {
        public string Id, Title, Description, Section, AppId;
        public string[] FeatureIds;
        public AdvancedDebloatChoice Preference;
    }

    /// <summary>
    /// Result of the dialog: the chosen items in source order, whether the restore point box was
    /// checked, and the app-removal scope index.
    /// </summary>
    public sealed class AutomaticDebloatPlan
    {
        public AutomaticDebloatItem[] Items;
        public bool RestorePoint = true;
        /// <summary>
        /// Index into the scope combo box: 0 for this Windows account, 1 for all accounts on the
        /// PC.
        /// </summary>
        public int RemovalScope;
    }

    public sealed class AutomaticDebloatDialog : Form
    {
        private readonly List<AutomaticDebloatItem> items;
        /// <summary>
        /// Ids of included items. The set outlives the grid's rows, so choices on rows hidden by a
        /// filter are kept across Render calls.
        /// </summary>
        private readonly HashSet<string> selected;
        private readonly DataGridView grid;
        private readonly ComboBox section, scope;
        private readonly TextBox search, details;
        private readonly Label count;
        private readonly Button apply;
        private readonly CheckBox restore;
        /// <summary>
        /// True while Render fills the grid, so the CellValueChanged handler ignores the checkbox
        /// values Render writes.
        /// </summary>
        private bool rendering;
        public AutomaticDebloatPlan Plan { get; private set; }
        public int SelectedCount { get { return selected.Count; } }

        public AutomaticDebloatDialog(IEnumerable<AutomaticDebloatItem> source)
        {
            items = source.ToList();
            // Every item starts selected, matching the preset. Ids compare without regard to case,
            // so two ids differing only in case count as one entry.
            selected = new HashSet<string>(items.Select(x => x.Id), StringComparer.OrdinalIgnoreCase);
            Text = "Automatic Debloat — Review your choices";
            this.StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; MinimizeBox = false; MaximizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 9F); BackColor = Color.FromArgb(7, 16, 32); ForeColor = Color.White;
            Size = new Size(980, 740); MinimumSize = new Size(820, 600);
            // Eight rows: title, intro text, filters, the grid taking all leftover height, the
            // details box, bulk buttons, restore and scope options, and the dialog buttons.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Padding = new Padding(18) };
            foreach (int h in new[] { 40, 50, 40 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            foreach (int h in new[] { 105, 40, 40, 48 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            Controls.Add(layout);
            layout.Controls.Add(new Label { Text = "Your PC. Your choices.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(101, 220, 255), Font = new Font("Segoe UI", 19F, FontStyle.Bold) }, 0, 0);
            layout.Controls.Add(new Label
            {
                Text = "Start with our preset, then uncheck anything you want to keep. Read each option before applying. Availability depends on your Windows version; some options may be skipped. App removal may require reinstallation to undo.", Dock = DockStyle.Fill,
            }, 0, 1);
            var filters = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            section = new ComboBox { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
            section.Items.AddRange(new object[] { "All options", "Windows settings", "Remove apps" }); section.SelectedIndex = 0;
            search = new TextBox { Width = 220 }; count = new Label { Width = 245, Height = 30, ForeColor = Color.FromArgb(101, 220, 255) };
            filters.Controls.AddRange(new Control[] { section, new Label { Text = "Search:", Width = 53, Height = 25 }, search, count });
            layout.Controls.Add(filters, 0, 2);
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false,
                MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.FromArgb(16, 35, 58), BorderStyle = BorderStyle.None,
                EnableHeadersVisualStyles = false, ColumnHeadersHeight = 34,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
            };
            grid.DefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(16, 35, 58), ForeColor = Color.White, SelectionBackColor = Color.FromArgb(64, 42, 130), SelectionForeColor = Color.White, WrapMode = DataGridViewTriState.True, Padding = new Padding(4), Font = this.Font };
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(26, 55, 88), ForeColor = Color.FromArgb(101, 220, 255), Font = this.Font };
            // Windows takes these styles' font from the grid (the form's) and makes a one-line row 28 pixels high; Mono does neither (its row sizing leaves out the padding) and then paints no text.
            grid.RowTemplate.MinimumHeight = 28;
            grid.GridColor = Color.FromArgb(35, 62, 90);
            // Column 0 is the only editable column. The CellValueChanged handler and Render both
            // rely on the include box sitting at index 0.
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Include", Width = 65 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Section", Width = 145, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Change", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
            layout.Controls.Add(grid, 0, 3);
            details = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(7, 16, 32), ForeColor = Color.LightSteelBlue };
            layout.Controls.Add(details, 0, 4);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Button all = MakeButton("Select shown", 120), none = MakeButton("Uncheck shown", 135);
            actions.Controls.AddRange(new Control[] { all, none });
            layout.Controls.Add(actions, 0, 5);
            var removal = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            restore = new CheckBox { Text = "Request a restore point first", Checked = true, Width = 260, Height = 30 };
            scope = new ComboBox { Width = 210, DropDownStyle = ComboBoxStyle.DropDownList }; scope.Items.AddRange(new object[] { "This Windows account", "All accounts on this PC" }); scope.SelectedIndex = 0;
            removal.Controls.AddRange(new Control[] { restore, new Label { Text = "App removal:", Width = 95, Height = 25 }, scope });
            layout.Controls.Add(removal, 0, 6);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            Button cancel = MakeButton("Cancel", 100); cancel.DialogResult = DialogResult.Cancel; apply = MakeButton("Apply selected changes", 205);
            buttons.Controls.AddRange(new Control[] { cancel, apply }); layout.Controls.Add(buttons, 0, 7); CancelButton = cancel;
            section.SelectedIndexChanged += (s, e) => Render(); search.TextChanged += (s, e) => Render(); grid.SelectionChanged += (s, e) => Detail();
            // Commits a checkbox click at once, so CellValueChanged fires on the click rather than
            // only when the cell loses focus.
            grid.CurrentCellDirtyStateChanged += (s, e) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Each row's Tag holds its item, set in Render, which maps the clicked row back to an
            // id.
            grid.CellValueChanged += (s, e) => { if (!rendering && e.RowIndex >= 0 && e.ColumnIndex == 0) SetSelected(((AutomaticDebloatItem)grid.Rows[e.RowIndex].Tag).Id, Convert.ToBoolean(grid.Rows[e.RowIndex].Cells[0].Value)); };
            // Both bulk buttons act only on the rows currently shown, so items hidden by the
            // section or search filter keep their state. Render then redraws the checkboxes and
            // the count.
            all.Click += (s, e) => { foreach (DataGridViewRow r in grid.Rows) selected.Add(((AutomaticDebloatItem)r.Tag).Id); Render(); };
            none.Click += (s, e) => { foreach (DataGridViewRow r in grid.Rows) selected.Remove(((AutomaticDebloatItem)r.Tag).Id); Render(); };
            // EndEdit flushes a pending checkbox edit first. With nothing selected the click does
            // nothing and the dialog stays open.
            apply.Click += (s, e) => { grid.EndEdit(); if (selected.Count == 0) return; Plan = CreatePlan(); DialogResult = DialogResult.OK; Close(); };
            // First fill of the grid, counter and apply button with every item checked.
            Render();
        }

        private static Button MakeButton(string text, int width) { return new Button { Text = text, Width = width, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(74, 43, 163), ForeColor = Color.White }; }

        public void SetSelected(string id, bool include)
        {
            // The id is matched against the item list with a case-sensitive compare. An id that
            // matches no item raises ArgumentException before the set changes.
            if (!items.Any(x => x.Id == id)) throw new ArgumentException("Unknown preset option");
            if (include) selected.Add(id); else selected.Remove(id);
            // Refreshes the counter and apply button the same way the end of Render does, e.g. "7
            // of 12 selected".
            count.Text = selected.Count + " of " + items.Count + " selected";
            apply.Enabled = selected.Count > 0;
        }

        public AutomaticDebloatPlan CreatePlan()
        {
            // Items keep their source order, whatever order they were checked in. The restore
            // checkbox and scope index are read at the moment of the call.
            return new AutomaticDebloatPlan { Items = items.Where(x => selected.Contains(x.Id)).ToArray(), RestorePoint = restore.Checked, RemovalScope = scope.SelectedIndex };
        }

        private void Render()
        {
            // Clearing and re-adding rows fires CellValueChanged, which the rendering flag
            // silences.
            rendering = true; grid.Rows.Clear(); string term = search.Text.Trim();
            // Index 0 of the section box shows everything. Otherwise the item's Section must equal
            // the box text exactly. The trimmed term is matched case-insensitively anywhere in the
            // title plus description, and an empty term matches all. For example, "Remove apps"
            // with term "xbox" shows only items in that section whose title or description
            // contains it.
            foreach (AutomaticDebloatItem item in items.Where(x => (section.SelectedIndex == 0 || x.Section == Convert.ToString(section.SelectedItem)) && (term.Length == 0 || (x.Title + " " + x.Description).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)))
            {
                int row = grid.Rows.Add(selected.Contains(item.Id), item.Section, item.Title); grid.Rows[row].Tag = item;
            }
            // Detail runs last because rebuilding the grid changes the current row. With no rows
            // left, it shows the prompt.
            rendering = false; count.Text = selected.Count + " of " + items.Count + " selected"; apply.Enabled = selected.Count > 0; Detail();
        }

        private void Detail()
        {
            // CurrentRow is null when the filters leave no rows, which selects the placeholder
            // text.
            var item = grid.CurrentRow == null ? null : grid.CurrentRow.Tag as AutomaticDebloatItem;
            details.Text = item == null ? "Select an option to read what it changes." : item.Title + Environment.NewLine + item.Description;
        }
    }
}
