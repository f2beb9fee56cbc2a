/*
 * Shows a preset list of scheduled tasks, each with a proposed enabled or disabled state, and lets
 * the user tick which rows to apply. It then runs a generated PowerShell script that either
 * applies the ticked rows or restores states from a saved JSON backup. The selection is serialized
 * to JSON, Base64-encoded and embedded by BuildScript; Run hands the script to
 * PcBoostTools.RunTaskPreset on a background task, polls a temporary progress file and re-enables
 * the UI on the UI thread. The running flag blocks a second Run and form closing while a script is
 * in flight. The backup is written only by the script, and whether it exists decides if Restore is
 * enabled.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TorlaVo
{
    public sealed class TaskPresetDialog : Form
    {
        const string BackupName = "Heavy Windows Task Debloater.json";
        /// <summary>
        /// The same path is passed into the script and checked with File.Exists to enable Restore,
        /// so both sides always refer to one backup file.
        /// </summary>
        static string BackupPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorlaVo", "BoostBackups", BackupName); } }
        /// <summary>
        /// running is true from the start of Run until its completion callback; runProgress shows
        /// the text the script writes to the progress file.
        /// </summary>
        readonly DataGridView grid; readonly Button restore; readonly Panel overview; readonly Button adjust; Label runProgress; bool running;
        public TaskPresetDialog()
        {
            Text = "Heavy Windows Task Debloater"; StartPosition = FormStartPosition.CenterParent; Size = new Size(1000, 700); MinimumSize = new Size(820, 550); BackColor = Color.FromArgb(7, 16, 32); ForeColor = Color.White; Font = new Font("Segoe UI", 9F);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(16) };
            // Three rows: a fixed 76-pixel header for the warning text, the grid or overview
            // filling the rest, and a fixed 50-pixel footer of buttons.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); Controls.Add(root);
            root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Review the enabled and disabled states before applying. Missing tasks are skipped. This preset includes update, security, diagnostics and maintenance tasks; uncheck anything you want to keep. Restore recovers saved original states.", ForeColor = Color.White }, 0, 0);
            grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BackgroundColor = Color.FromArgb(16, 35, 58), EnableHeadersVisualStyles = false };
            grid.DefaultCellStyle.BackColor = Color.FromArgb(16, 35, 58); grid.DefaultCellStyle.ForeColor = Color.White; grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(64, 42, 130); grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(26, 55, 88); grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Apply", Width = 55 }); grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Preset state", Width = 110, ReadOnly = true }); grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Scheduled task", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
            // Every row starts ticked. The Tag keeps the TaskPresetItem so ApplySelection can
            // recover it without parsing the displayed text, which joins Path and Name with
            // nothing between them.
            foreach (TaskPresetItem item in TaskPresetData.Items) { int r = grid.Rows.Add(true, item.Enabled ? "Enable" : "Disable", item.Path + item.Name); grid.Rows[r].Tag = item; }
            // The grid and overview share one panel and start with only the overview visible; the
            // Adjust button swaps which of the two is shown.
            var content = new Panel { Dock = DockStyle.Fill }; root.Controls.Add(content, 0, 1); content.Controls.Add(grid); grid.Visible = false;
            overview = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(16, 35, 58) }; content.Controls.Add(overview);
            overview.Controls.Add(new Label { Text = "Your task preset is ready to review", Location = new Point(24, 22), Size = new Size(650, 34), Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold), ForeColor = Color.FromArgb(122, 225, 255) });
            overview.Controls.Add(new Label { Text = "The preset proposes enabled and disabled states for Windows and app tasks.\r\n\r\nChoose Adjust tweaks to inspect the list and uncheck any changes you do not want. Tasks that are not on this PC are skipped.\r\n\r\nSome tasks affect updates, security, diagnostics or maintenance. Review them carefully before applying.", Location = new Point(25, 70), Size = new Size(700, 140), ForeColor = Color.White });
            runProgress = new Label { Dock = DockStyle.Bottom, Height = 25, ForeColor = Color.FromArgb(120, 225, 255), TextAlign = ContentAlignment.MiddleLeft, Visible = false };
            // BringToFront keeps the bottom-docked progress label in front of the grid and
            // overview that fill the same panel.
            content.Controls.Add(runProgress); runProgress.BringToFront();
            // The footer flows right to left, so the buttons appear in the reverse of the AddRange
            // order. Restore is enabled only if a backup file already exists.
            var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft }; var close = MakeButton("Close", 90); close.Click += delegate { Close(); }; var apply = MakeButton("Apply selected", 150); apply.Click += delegate { ApplySelection(); }; restore = MakeButton("Restore originals", 150); restore.Click += delegate { RestoreSelection(); }; restore.Enabled = File.Exists(BackupPath); adjust = MakeButton("Adjust tweaks", 140); adjust.Click += delegate { bool show = !grid.Visible; overview.Visible = !show; grid.Visible = show; adjust.Text = show ? "Back to overview" : "Adjust tweaks"; }; footer.Controls.AddRange(new Control[] { close, apply, restore, adjust }); root.Controls.Add(footer, 0, 2);
            // Closing is refused while a script runs, so the completion callback still finds the
            // form and can delete the progress file.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (running) e.Cancel = true; };
        }
        static Button MakeButton(string text, int width) { return new Button { Text = text, Width = width, Height = 33, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(74, 43, 163), ForeColor = Color.White }; }
        /// <summary>
        /// This builds a PowerShell single-quoted literal, where a doubled quote is the only escape
        /// needed. For example, O'Brien becomes 'O''Brien'. PowerShell also takes the typographic
        /// single quotes as quotes, so they are doubled too, as the debloater's quoting does.
        /// </summary>
        static string PsQuote(string value) { return MainForm.DebloaterPsQuote(value); }
        void ApplySelection()
        {
            // EndEdit commits a checkbox that is still being edited; without it, a box just
            // clicked would be read with its old value. A null cell converts to false and counts
            // as unticked.
            grid.EndEdit(); var selected = grid.Rows.Cast<DataGridViewRow>().Where(r => Convert.ToBoolean(r.Cells[0].Value)).Select(r => (TaskPresetItem)r.Tag).ToArray();
            if (selected.Length == 0) { MessageBox.Show(this, "Select at least one task."); return; }
            if (MessageBox.Show(this, "Apply the selected task states? This can change updates, security, diagnostics and maintenance. Missing tasks will be skipped. Original states will be saved for Restore.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) return;
            Run(false, selected);
        }
        void RestoreSelection()
        {
            if (MessageBox.Show(this, "Restore the saved task states? Missing tasks will be skipped.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Restore sends an empty array, which encodes as "[]"; the script ignores this payload
            // and reads the desired states from the backup file.
            Run(true, new TaskPresetItem[0]);
        }
        void Run(bool restoring, TaskPresetItem[] items)
        {
            // The re-entry guard: while a script runs, a second Apply or Restore does nothing.
            if (running) return;
            string json = new JavaScriptSerializer().Serialize(items);
            // The JSON is passed as Base64 because that alphabet contains no single quote. It can
            // therefore sit inside a PsQuote-quoted literal with no further escaping of the task names.
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            // A new GUID in "N" form (32 hex digits) gives each run its own progress file, so
            // concurrent or earlier runs cannot mix their text.
            string progress = Path.Combine(Path.GetTempPath(), "GarteMex-task-progress-" + Guid.NewGuid().ToString("N") + ".txt");
            string script = BuildScript(restoring, encoded, BackupPath, progress);
            // restore.Parent is the footer, so this disables every footer button, Close included,
            // until the script finishes.
            running = true; UseWaitCursor = true; grid.Enabled = false; adjust.Enabled = false; foreach (Control c in restore.Parent.Controls) c.Enabled = false;
            runProgress.Text = "Waiting for administrator approval…"; runProgress.Visible = true;
            // The timer fires on the UI thread. Read errors are swallowed because the script may
            // be rewriting the file at that moment; the next tick tries again.
            var timer = new Timer { Interval = 750 }; timer.Tick += delegate { try { if (File.Exists(progress)) runProgress.Text = File.ReadAllText(progress); } catch {} };
            timer.Start();
            // The continuation runs off the UI thread, so all UI work below is marshalled through
            // BeginInvoke.
            System.Threading.Tasks.Task.Factory.StartNew(delegate { return PcBoostTools.RunTaskPreset(script); }).ContinueWith(delegate(System.Threading.Tasks.Task<string> t)
            {
                // BeginInvoke cannot be used on a disposed form, so a result that arrives after
                // disposal is dropped.
                if (IsDisposed) return;
                BeginInvoke((Action)delegate
                {
                    timer.Stop(); timer.Dispose(); try { if (File.Exists(progress)) File.Delete(progress); } catch {}
                    // Restore's state is checked again because the script may have created the
                    // backup (apply) or deleted it (a fully successful restore).
                    running = false; UseWaitCursor = false; grid.Enabled = true; adjust.Enabled = true; foreach (Control c in restore.Parent.Controls) c.Enabled = true; restore.Enabled = File.Exists(BackupPath); runProgress.Visible = false;
                    // A fault keeps the backup, so the user can still restore whatever states were
                    // changed before the failure.
                    if (t.IsFaulted) { Exception ex = t.Exception.GetBaseException(); MessageBox.Show(this, "Windows could not complete the operation. Some task states may have changed; the Restore backup has been kept.\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    else if (t.Result == "CANCELLED") MessageBox.Show(this, "Cancelled. No changes were requested.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else using (var results = new TaskPresetResultDialog(t.Result)) results.ShowDialog(this);
                });
            });
        }
        /// <summary>
        /// An empty progress path makes $progress false in PowerShell, so the script skips every
        /// progress write.
        /// </summary>
        public static string BuildScript(bool restoring, string encoded, string backup) { return BuildScript(restoring, encoded, backup, ""); }
        public static string BuildScript(bool restoring, string encoded, string backup, string progress)
        {
            // The restore flag is emitted as a PowerShell boolean literal, not as C# text, because
            // PowerShell treats any non-empty string as true.
            string restoreLiteral = restoring ? "$true" : "$false";
            // Keys are the lowercased path plus name, so lookups ignore case. A missing task
            // counts as skipped, and one already in its target state counts as done. When
            // applying, a task's original state is appended to the backup only if Path and Name
            // are not already saved, so the first recorded original survives repeated runs. Each
            // new state is read back and must match, or the item counts as failed. A restore
            // deletes the backup only with no failures and no skips. For example, restoring 10
            // entries with 2 missing gives "RESULT:PARTIAL" and keeps the backup, while applying
            // the same 10 gives "RESULT:SUCCESS".
            return @"
$backup=" + PsQuote(backup) + @"; $restore=" + restoreLiteral + @"; $payload=" + PsQuote(encoded) + @"; $progress=" + PsQuote(progress) + @"
$ErrorActionPreference='Stop'
if($restore){if(!(Test-Path -LiteralPath $backup)){throw 'No saved original task states were found.'};$desired=@((ConvertFrom-Json -InputObject (Get-Content -LiteralPath $backup -Raw)))}else{$desired=@((ConvertFrom-Json -InputObject ([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($payload)))))}
$saved=@();if(Test-Path -LiteralPath $backup){$saved=@((ConvertFrom-Json -InputObject (Get-Content -LiteralPath $backup -Raw)));if(!$saved.Count){throw 'The saved task backup is empty or invalid.'}}
$done=0;$skipped=0;$failed=0;$details=@();$events=@();$index=0
$allTasks=@(Get-ScheduledTask -ErrorAction Stop);$taskMap=@{};foreach($task in $allTasks){$taskMap[($task.TaskPath+$task.TaskName).ToLowerInvariant()]=$task}
foreach($item in $desired){
 $index++;if($progress){try{[IO.File]::WriteAllText($progress,('Checking task '+$index+' of '+$desired.Count+'...'))}catch{}};$task=$null;try{$task=$taskMap[($item.Path+$item.Name).ToLowerInvariant()];if(!$task){$skipped++;$events+=('Skipped (not present): '+$item.Path+$item.Name);continue};$current=[bool]$task.Settings.Enabled;$target=[bool]$item.Enabled;if($current -eq $target){$done++;$events+=('Already '+$(if($target){'enabled'}else{'disabled'})+': '+$item.Path+$item.Name);continue}
 if(!$restore -and !($saved | Where-Object {$_.Path -eq $item.Path -and $_.Name -eq $item.Name})){$saved+=@([pscustomobject]@{Path=$item.Path;Name=$item.Name;Enabled=$current});$dir=Split-Path -Parent $backup;[IO.Directory]::CreateDirectory($dir)|Out-Null;$temp=$backup+'.tmp';$json=ConvertTo-Json -InputObject @($saved) -Depth 4;[IO.File]::WriteAllText($temp,$json,[Text.UTF8Encoding]::new($true));if(Test-Path -LiteralPath $backup){[IO.File]::Replace($temp,$backup,$backup+'.previous');Remove-Item -LiteralPath ($backup+'.previous') -Force -ErrorAction SilentlyContinue}else{[IO.File]::Move($temp,$backup)}}
 if($target){Enable-ScheduledTask -TaskPath $item.Path -TaskName $item.Name -ErrorAction Stop|Out-Null}else{Disable-ScheduledTask -TaskPath $item.Path -TaskName $item.Name -ErrorAction Stop|Out-Null};$verify=Get-ScheduledTask -TaskPath $item.Path -TaskName $item.Name -ErrorAction Stop;if([bool]$verify.Settings.Enabled -ne $target){throw 'Windows did not confirm the requested state.'};$done++;$events+=('Changed to '+$(if($target){'enabled'}else{'disabled'})+': '+$item.Path+$item.Name)
 }catch{$failed++;$events+=('Could not change: '+$item.Path+$item.Name+': '+$_.Exception.Message);if($details.Count -lt 3){$details+=($item.Path+$item.Name+': '+$_.Exception.Message)}}
}
if($restore -and $failed -eq 0 -and $skipped -eq 0){Remove-Item -LiteralPath $backup -Force}
$outcome=if($failed -gt 0 -or ($restore -and $skipped -gt 0)){'RESULT:PARTIAL'}elseif($done -eq 0){'RESULT:NONE'}else{'RESULT:SUCCESS'}; Write-Output ($outcome+[Environment]::NewLine+'Completed: '+$done+'; not present and skipped: '+$skipped+'; could not change: '+$failed+'.'+$(if($restore -and ($failed -gt 0 -or $skipped -gt 0)){' Restore backup retained.'}else{''})+[Environment]::NewLine+[Environment]::NewLine+($events -join [Environment]::NewLine))";
        }
    }
}
