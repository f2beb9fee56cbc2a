using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TorlaVo
{
    /// <summary>
    /// One preset entry. The field names are read by the task script and written to its backup
    /// file, so they must stay Path, Name and Enabled.
    /// </summary>
    public sealed class TaskPresetItem
    {
        public string Path;
        public string Name;
        public bool Enabled;
    }

    public sealed class TaskPresetResultDialog : Form
    {
        public TaskPresetResultDialog(string result)
        {
            Text = "Heavy Windows Task Debloater"; StartPosition = FormStartPosition.CenterParent; Size = new Size(760, 520); MinimumSize = new Size(600, 400); BackColor = Color.FromArgb(7, 16, 32); ForeColor = Color.White; Font = new Font("Segoe UI", 9F);
            // The script prints a RESULT: marker, the counts and a blank line before its events;
            // text without the marker is shown whole.
            string[] lines = (result ?? "").Replace("\r\n", "\n").Split('\n');
            string marker = lines[0].Trim();
            bool known = marker.StartsWith("RESULT:", StringComparison.Ordinal);
            string heading = marker == "RESULT:SUCCESS" ? "Task states applied" : marker == "RESULT:PARTIAL" ? "Some tasks need attention" : marker == "RESULT:NONE" ? "No task states were changed" : "Task preset result";
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(16) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); Controls.Add(root);
            root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = heading, Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold), ForeColor = marker == "RESULT:SUCCESS" ? Color.FromArgb(114, 225, 173) : marker == "RESULT:PARTIAL" ? Color.FromArgb(255, 178, 145) : Color.FromArgb(122, 225, 255) }, 0, 0);
            root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = known && lines.Length > 1 ? lines[1].Trim() : "", ForeColor = Color.White }, 0, 1);
            root.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, BackColor = Color.FromArgb(16, 35, 58), ForeColor = Color.White, Text = string.Join("\r\n", lines.Skip(known ? 2 : 0)).Trim() }, 0, 2);
            var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var close = new Button { Text = "Close", Width = 90, Height = 33, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(74, 43, 163), ForeColor = Color.White }; close.Click += delegate { Close(); };
            footer.Controls.Add(close); root.Controls.Add(footer, 0, 3); CancelButton = close;
        }
    }
}
