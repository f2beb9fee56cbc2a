/*
 * Shows the debloater's feature, choice-group and app rows, reads the machine's current state
 * through a generated PowerShell script, and keeps a running count of selected changes.
 * RefreshDebloaterStatus runs the script off the UI thread and parses its "F|id|state" and
 * "A|id|state" lines into debloaterStates under "F:" and "A:" keys. Back on the UI thread it
 * redraws the category and app lists, which look those keys up through the Get…State helpers.
 * Checkboxes are cached by id in dictionaries and moved into each new row, so a user's ticks
 * survive redraws, searches and status refreshes. Every checkbox and radio change ends in
 * UpdateDebloaterSelectionCount.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Management;
using System.Web.Script.Serialization;
using System.Linq;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        private void RenderDebloaterCategory()
        {
            // Nothing is drawn until the rows panel exists and a category is selected.
            if (debloaterOptionRows == null || debloaterCategory.SelectedItem == null) return;
            // The old rows are disposed to free their handles; the cached checkboxes are taken out
            // first, since the new rows reuse them.
            foreach (Control old in debloaterOptionRows.Controls.Cast<Control>().ToArray()) { foreach (CheckBox kept in old.Controls.OfType<CheckBox>().ToArray()) old.Controls.Remove(kept); old.Dispose(); }
            debloaterOptionRows.Controls.Clear();
            // The choice and feature maps are keyed per rendered radio, so they are rebuilt along
            // with the rows; the saved selections in debloaterSelectedGroups are kept.
            debloaterGroupChoices.Clear();
            debloaterGroupFeatures.Clear();
            string category = Convert.ToString(debloaterCategory.SelectedItem);
            int shown = 0;
            // Ids come from every group in every category, so a feature that belongs to any group
            // choice is never also shown as its own checkbox row.
            HashSet<string> groupedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object> group in debloaterGroups)
            {
                foreach (Dictionary<string, object> value in DebloatJsonRows(DebloatJsonValue(group, "Values")))
                {
                    ArrayList featureIdRows = DebloatJsonValue(value, "FeatureIds") as ArrayList;
                    if (featureIdRows != null) foreach (object id in featureIdRows) groupedIds.Add(Convert.ToString(id));
                }
            }
            foreach (DebloatOption feature in debloaterFeatures.Where(x => string.Equals(x.Category, category, StringComparison.OrdinalIgnoreCase) && !groupedIds.Contains(x.Id)))
            {
                // Feature rows are 62 pixels high; group rows below are 94 to leave room for the
                // choice strip.
                Panel row = NewDebloaterRow(debloaterOptionRows, feature.Label, feature.Description, 62);
                // The last Label in the new row is used as its status label.
                Label featureStatus = row.Controls.OfType<Label>().LastOrDefault();
                SetDebloaterStatusLabel(featureStatus, GetDebloaterFeatureState(feature.Id));
                AddDebloaterRestoreButton(row, feature.Label, new string[] { feature.Id }, null);
                CheckBox check;
                // The first render creates the checkbox and wires it to the counter; later renders
                // reuse it, so its Checked state carries over.
                if (!debloaterFeatureChecks.TryGetValue(feature.Id, out check))
                {
                    check = new CheckBox { Location = new Point(10, 17), Size = new Size(24, 24), BackColor = Color.Transparent, ForeColor = Color.White };
                    debloaterFeatureChecks[feature.Id] = check;
                    check.CheckedChanged += delegate { UpdateDebloaterSelectionCount(); };
                }
                row.Controls.Add(check);
                // Clicking anywhere on the row toggles the checkbox, which in turn updates the
                // count.
                row.Click += delegate { check.Checked = !check.Checked; };
                shown++;
            }
            foreach (var group in debloaterGroups.Where(x => string.Equals(DebloatJsonText(x, "Category"), category, StringComparison.OrdinalIgnoreCase)))
            {
                string groupId = DebloatJsonText(group, "GroupId");
                // The group row's description shows the summary from GetDebloaterGroupState, and
                // its status label is replaced by a fixed "CURRENT" tag.
                string currentChoice = GetDebloaterGroupState(group);
                Panel row = NewDebloaterRow(debloaterOptionRows, DebloatJsonText(group, "Label"), currentChoice, 94);
                Label groupStatus = row.Controls.OfType<Label>().LastOrDefault();
                if (groupStatus != null) { groupStatus.Text = "CURRENT"; groupStatus.ForeColor = Color.FromArgb(107, 187, 255); }

                // The restore button gets the distinct union of feature ids over all the group's
                // choices, compared without case.
                string[] allGroupFeatureIds = DebloatJsonRows(DebloatJsonValue(group, "Values")).SelectMany(v =>
                {
                    ArrayList rows = DebloatJsonValue(v, "FeatureIds") as ArrayList;
                    return rows == null ? new string[0] : rows.Cast<object>().Select(Convert.ToString).ToArray();
                }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                AddDebloaterRestoreButton(row, DebloatJsonText(group, "Label"), allGroupFeatureIds, null);

                // Each group gets its own FlowLayoutPanel, so its radio buttons form one exclusive
                // set apart from other groups.
                FlowLayoutPanel choices = new FlowLayoutPanel { Location = new Point(10, 49), Size = new Size(row.Width - 20, 39), WrapContents = true, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent };
                row.Controls.Add(choices);
                RadioButton unchanged = new RadioButton { Text = "Leave unchanged", Size = new Size(145, 30), ForeColor = Color.White, BackColor = Color.Transparent, Font = new Font("Segoe UI", 8F), AutoSize = false };
                List<string> defaultFeatures;
                // "Leave unchanged" starts checked when the group has no saved selection or an
                // empty one; otherwise the choice whose feature ids match the saved list in the
                // same order is checked in the loop below.
                if (!debloaterSelectedGroups.TryGetValue(groupId, out defaultFeatures) || defaultFeatures.Count == 0) unchanged.Checked = true;
                // Choosing "Leave unchanged" drops the group's saved selection. The handler is
                // attached after the initial Checked value, so building the row never removes
                // anything.
                unchanged.CheckedChanged += delegate { if (unchanged.Checked) { debloaterSelectedGroups.Remove(groupId); UpdateDebloaterSelectionCount(); } };
                choices.Controls.Add(unchanged);

                foreach (Dictionary<string, object> value in DebloatJsonRows(DebloatJsonValue(group, "Values")))
                {
                    string valueLabel = DebloatJsonText(value, "Label");
                    // The key joins group id and choice label with "|", so two choices with the
                    // same label in one group share an entry.
                    string choiceKey = groupId + "|" + valueLabel;
                    // Width grows with label length within 145 to 290 pixels: 5 characters give
                    // 65, raised to 145; 20 give 170; 40 give 310, capped at 290.
                    RadioButton radio = new RadioButton { Text = valueLabel, Size = new Size(Math.Min(290, Math.Max(145, valueLabel.Length * 7 + 30)), 30), ForeColor = Color.White, BackColor = Color.Transparent, Font = new Font("Segoe UI", 8F), AutoSize = false };
                    ArrayList featureIdRows = DebloatJsonValue(value, "FeatureIds") as ArrayList;
                    List<string> featureIds = new List<string>();
                    if (featureIdRows != null) foreach (object id in featureIdRows) featureIds.Add(Convert.ToString(id));
                    // With no saved selection defaultFeatures is null and no choice is pre-checked
                    // here.
                    if (defaultFeatures != null && featureIds.SequenceEqual(defaultFeatures, StringComparer.OrdinalIgnoreCase)) radio.Checked = true;
                    debloaterGroupChoices[choiceKey] = radio;
                    debloaterGroupFeatures[choiceKey] = featureIds;
                    radio.CheckedChanged += delegate {
                        if (radio.Checked)
                        {
                            // A choice without feature ids counts as no selection and removes the
                            // group. Otherwise a copy of the list is stored, so the map never
                            // shares this closure's list.
                            if (featureIds.Count == 0) debloaterSelectedGroups.Remove(groupId); else debloaterSelectedGroups[groupId] = new List<string>(featureIds);
                            UpdateDebloaterSelectionCount();
                        }
                    };
                    choices.Controls.Add(radio);
                }
                shown++;
            }
            // A category with neither features nor groups gets a single placeholder line.
            if (shown == 0) LabelAt(debloaterOptionRows, "No configurable items are listed in this category.", 12, 10, 800, 25, 9, Color.White);
            UpdateDebloaterSelectionCount();
        }

        private void RenderDebloaterApps()
        {
            if (debloaterAppRows == null) return;
            // While the apps view is inactive, the redraw is only marked as pending and happens
            // when the view becomes active.
            if (!debloaterAppsActive) { debloaterAppsDirty = true; return; }
            // Any running batch timer is stopped while the filtered list and index are reset;
            // RenderDebloaterAppBatch starts it again only if items remain.
            if (debloaterAppRenderTimer != null) debloaterAppRenderTimer.Stop();
            debloaterAppRows.SuspendLayout();
            foreach (Control old in debloaterAppRows.Controls.Cast<Control>().ToArray()) { foreach (CheckBox kept in old.Controls.OfType<CheckBox>().ToArray()) old.Controls.Remove(kept); old.Dispose(); }
            debloaterAppRows.Controls.Clear();
            string term = (debloaterAppSearch.Text ?? "").Trim();
            // An empty search keeps every app. Otherwise an app stays if the term appears in its
            // label, description or id, ignoring case, with null fields read as empty.
            debloaterAppsToRender = debloaterApps.Where(app => term.Length == 0 || (app.Label ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 || (app.Description ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 || (app.Id ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            debloaterAppRenderIndex = 0;
            debloaterAppRows.ResumeLayout();
            RenderDebloaterAppBatch();
        }

        private void RenderDebloaterAppBatch()
        {
            if (debloaterAppRows == null || !debloaterAppsActive) return;
            debloaterAppRows.SuspendLayout();
            // At most 24 rows are added per call. With 60 matches the calls cover 0–23, 24–47 and
            // then 48–59.
            int end = Math.Min(debloaterAppRenderIndex + 24, debloaterAppsToRender.Count);
            while (debloaterAppRenderIndex < end)
            {
                DebloatOption app = debloaterAppsToRender[debloaterAppRenderIndex];
                // Row width is the panel's client width less a scrollbar and 10 pixels, but never
                // under 400.
                NeonOptionRow row = new NeonOptionRow { Size = new Size(Math.Max(400, debloaterAppRows.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 10), 67), Margin = new Padding(2, 3, 2, 7), BackColor = Color.FromArgb(12, 47, 80) };
                CheckBox check;
                // App checkboxes are cached by app id like feature checkboxes, so a ticked app
                // stays ticked when a search hides and shows it again.
                if (!debloaterAppChecks.TryGetValue(app.Id, out check))
                {
                    check = new CheckBox { Location = new Point(9, 17), Size = new Size(24, 24), BackColor = Color.Transparent, ForeColor = Color.White };
                    debloaterAppChecks[app.Id] = check;
                    check.CheckedChanged += delegate { UpdateDebloaterSelectionCount(); };
                }
                row.Controls.Add(check);
                row.Click += delegate { check.Checked = !check.Checked; };
                // Text columns are 264 pixels narrower than the row and the badges sit 214 from
                // its right edge. A 900-pixel row gives 636-pixel text and badges at 686.
                Label title = LabelAt(row, app.Label, 42, 4, row.Width - 264, 22, 9, Color.White);
                Label detail = LabelAt(row, app.Description, 42, 27, row.Width - 264, 24, 7, Color.FromArgb(181, 208, 232));
                detail.AutoEllipsis = true;
                // A missing recommendation shows as "REVIEW". Only "safe", ignoring case, is drawn
                // green; every other value is amber.
                string adviceText = string.IsNullOrEmpty(app.Recommendation) ? "REVIEW" : app.Recommendation.ToUpperInvariant();
                Label advice = LabelAt(row, adviceText, row.Width - 214, 31, 112, 18, 7, string.Equals(app.Recommendation, "safe", StringComparison.OrdinalIgnoreCase) ? Color.FromArgb(113, 219, 169) : Color.FromArgb(255, 196, 100));
                Label state = LabelAt(row, "", row.Width - 214, 6, 112, 20, 7, Color.FromArgb(190, 216, 239));
                state.Tag = "debloater-row-status";
                SetDebloaterStatusLabel(state, GetDebloaterAppState(app));
                state.TextAlign = ContentAlignment.MiddleRight;
                AddDebloaterRestoreButton(row, app.Label, null, app);
                // On resize the text is kept at least 40 pixels wide and the badges stay aligned
                // to the right edge.
                row.Resize += delegate { title.Width = detail.Width = Math.Max(40, row.Width - 264); state.Left = advice.Left = row.Width - 214; };
                debloaterAppRows.Controls.Add(row);
                debloaterAppRenderIndex++;
            }
            // The three fixed advanced actions are appended only after the last batch, so they
            // always end the list and are added once per full render.
            if (debloaterAppRenderIndex >= debloaterAppsToRender.Count)
            {
                AddDebloaterAdvancedAppAction("RemoveGamingApps", "Remove Xbox App and Xbox Game Bar", "Can remove Xbox and gaming components. Not recommended if you use Game Pass, Xbox services, or Game Bar.", "NOT RECOMMENDED", Color.FromArgb(255, 155, 132));
                AddDebloaterAdvancedAppAction("RemoveHPApps", "Remove HP OEM apps", "Removes HP utilities on HP computers. Review first; some may provide hotkeys, device controls, or support features.", "REVIEW FIRST", Color.FromArgb(255, 196, 100));
                AddDebloaterAdvancedAppAction("ForceRemoveEdge", "Force-remove Microsoft Edge", "Advanced removal may affect Windows features and apps that rely on Edge. Avoid unless you understand the consequences.", "HIGH RISK", Color.FromArgb(255, 116, 132));
                // The pending flag is cleared only when the whole filtered list has been drawn.
                debloaterAppsDirty = false;
                if (debloaterAppRenderTimer != null) debloaterAppRenderTimer.Stop();
            }
            else if (debloaterAppRenderTimer != null)
            {
                debloaterAppRenderTimer.Start();
            }
            debloaterAppRows.ResumeLayout();
            UpdateDebloaterSelectionCount();
        }

        private void AddDebloaterAdvancedAppAction(string id, string label, string description, string badge, Color badgeColor)
        {
            // Advanced rows are plain panels sized like app rows, with a 175-pixel reserve on the
            // right for the badge.
            Panel row = new Panel { Size = new Size(Math.Max(400, debloaterAppRows.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 10), 67), Margin = new Padding(2, 5, 2, 5), BackColor = Color.FromArgb(25, 46, 76) };
            CheckBox check;
            // Checkboxes are cached under the action id, so a selection survives every re-render
            // of the app list.
            if (!debloaterAdvancedChecks.TryGetValue(id, out check))
            {
                check = new CheckBox { Location = new Point(9, 20), Size = new Size(24, 24), BackColor = Color.Transparent, ForeColor = Color.White };
                debloaterAdvancedChecks[id] = check;
                check.CheckedChanged += delegate { UpdateDebloaterSelectionCount(); };
            }
            row.Controls.Add(check);
            row.Click += delegate { check.Checked = !check.Checked; };
            Label title = LabelAt(row, label, 42, 5, row.Width - 175, 23, 9, Color.White);
            Label detail = LabelAt(row, description, 42, 29, row.Width - 175, 31, 7, Color.FromArgb(181, 208, 232));
            detail.AutoEllipsis = true;
            LabelAt(row, badge, row.Width - 165, 20, 152, 24, 7, badgeColor);
            // Unlike app rows, the text width here has no lower bound on resize.
            row.Resize += delegate { title.Width = detail.Width = row.Width - 175; };
            debloaterAppRows.Controls.Add(row);
        }

        internal static string DebloaterPsQuote(string value)
        {
            // PowerShell single-quoted strings escape a quote by doubling it, so a path such as
            // C:\O'Neil becomes 'C:\O''Neil'; null becomes ''. The typographic single quotes are
            // quotes to PowerShell too.
            return "'" + System.Text.RegularExpressions.Regex.Replace((value ?? ""), "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
        }

        private void PreloadDebloaterStatus()
        {
            // The flag is set before the refresh starts, so the automatic check runs at most once;
            // later checks go through RefreshDebloaterStatus directly.
            if (debloaterStatusCheckedOnce || IsDisposed || debloaterPage == null || debloaterPage.IsDisposed) return;
            debloaterStatusCheckedOnce = true;
            RefreshDebloaterStatus();
        }

        private string GetDebloaterFeatureState(string id)
        {
            string value;
            // Feature states are stored under "F:" plus the id, the form the status script writes.
            // A feature that was never reported reads as "UNKNOWN".
            return debloaterStates.TryGetValue("F:" + id, out value) ? value : "UNKNOWN";
        }

        private string GetDebloaterAppState(DebloatOption app)
        {
            string value;
            // App states use the "A:" prefix the same way, keyed by the app's id.
            return debloaterStates.TryGetValue("A:" + app.Id, out value) ? value : "UNKNOWN";
        }

        /// <summary>
        /// Scans the group's choices in order and reports the first whose features are all APPLIED.
        /// Choices without feature ids never match.
        /// </summary>
        private string GetDebloaterGroupState(Dictionary<string, object> group)
        {
            bool anyUnknown = false;
            foreach (Dictionary<string, object> value in DebloatJsonRows(DebloatJsonValue(group, "Values")))
            {
                ArrayList featureIdRows = DebloatJsonValue(value, "FeatureIds") as ArrayList;
                if (featureIdRows == null || featureIdRows.Count == 0) continue;
                bool allFeaturesApplied = true;
                foreach (object id in featureIdRows)
                {
                    string state = GetDebloaterFeatureState(Convert.ToString(id));
                    if (state == "UNKNOWN") anyUnknown = true;
                    if (state != "APPLIED") allFeaturesApplied = false;
                }
                // With choices A [x, y] and B [z], where x and z are APPLIED and y is
                // NOT_FULLY_APPLIED, A fails and the result is "Current choice: " followed by B's
                // label.
                if (allFeaturesApplied) return "Current choice: " + DebloatJsonText(value, "Label");
            }
            // With no match, any UNKNOWN feature seen along the way makes the result "Unknown"
            // rather than the plain mismatch text.
            return anyUnknown ? "Current choice: Unknown" : "Current settings do not match a listed choice.";
        }

        private static void SetDebloaterStatusLabel(Label label, string state)
        {
            if (label == null) return;
            // UNKNOWN is shown as "NOT CHECKED"; other states have underscores turned into spaces,
            // so NOT_FULLY_APPLIED reads "NOT FULLY APPLIED".
            label.Text = state == "UNKNOWN" ? "NOT CHECKED" : state.Replace('_', ' ');
            if (state == "APPLIED" || state == "INSTALLED")
            {
                label.ForeColor = Color.FromArgb(181, 255, 218);
                label.BackColor = Color.FromArgb(20, 83, 65);
            }
            else if (state == "NOT_FULLY_APPLIED")
            {
                label.ForeColor = Color.FromArgb(255, 222, 153);
                label.BackColor = Color.FromArgb(89, 67, 28);
            }
            else if (state == "NOT INSTALLED")
            {
                label.ForeColor = Color.FromArgb(197, 215, 232);
                label.BackColor = Color.FromArgb(30, 56, 79);
            }
            else
            {
                label.ForeColor = Color.FromArgb(205, 216, 229);
                label.BackColor = Color.FromArgb(37, 48, 65);
            }
        }

        private void RefreshDebloaterStatus()
        {
            // Only one check runs at a time, and none runs before the feature catalog is loaded or
            // after the page is gone. The refresh button stays disabled until the result is
            // applied.
            if (debloaterStatusRunning || debloaterFeatures.Count == 0 || debloaterPage == null || debloaterPage.IsDisposed) return;
            debloaterStatusRunning = true;
            if (debloaterRefreshStatus != null) debloaterRefreshStatus.Enabled = false;
            if (debloaterStatusSummary != null) debloaterStatusSummary.Text = "Checking current settings and installed apps…";

            // Extraction, script writing and the PowerShell run all happen on a thread-pool
            // thread. Only the final block touches controls, through BeginInvoke.
            Task.Run(delegate
            {
                Dictionary<string, string> found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string error = null;
                string scriptPath = null;
                try
                {
                    string debloaterRoot = Path.GetDirectoryName(ExtractBundledDebloater());
                    string helperRoot = Path.Combine(debloaterRoot, "Scripts", "Helpers");
                    // A new GUID in "N" form makes each temporary script name unique, so
                    // overlapping runs or leftover files cannot collide.
                    scriptPath = Path.Combine(Path.GetTempPath(), "GarteMex-Debloater-Status-" + Guid.NewGuid().ToString("N") + ".ps1");
                    string features = Path.Combine(debloaterRoot, "Config", "Features.json");
                    string apps = Path.Combine(debloaterRoot, "Config", "Apps.json");
                    string evaluator = Path.Combine(debloaterRoot, "Scripts", "Features", "Get-CurrentTweakState.ps1");
                    StringBuilder script = new StringBuilder();
                    // With Stop, any PowerShell error ends the script with a non-zero exit code,
                    // which becomes an exception below.
                    script.AppendLine("$ErrorActionPreference='Stop'");
                    script.AppendLine("$script:Params=@{}");
                    script.AppendLine("$script:RegistryTargetHiveMountName=$null");
                    // The helper scripts and the evaluator are dot-sourced so their functions,
                    // including Test-FeatureApplied, are defined in this script's scope. Every
                    // path goes through DebloaterPsQuote.
                    script.AppendLine(". " + DebloaterPsQuote(Path.Combine(helperRoot, "Registry-PathHelpers.ps1")));
                    script.AppendLine(". " + DebloaterPsQuote(Path.Combine(helperRoot, "Get-RegFileOperations.ps1")));
                    script.AppendLine(". " + DebloaterPsQuote(evaluator));
                    script.AppendLine("$fd=Get-Content -LiteralPath " + DebloaterPsQuote(features) + " -Raw | ConvertFrom-Json");
                    script.AppendLine("$script:Features=@{}; foreach($f in $fd.Features){$script:Features[[string]$f.FeatureId]=$f}");
                    script.AppendLine("$script:RegfilesPath=" + DebloaterPsQuote(Path.Combine(debloaterRoot, "Regfiles")));
                    script.AppendLine("$special=@('DisableWidgets','DisableStoreSearchSuggestions','EnableWindowsSandbox','EnableWindowsSubsystemForLinux')");
                    // Features without a Category are skipped. Features with a RegistryKey that
                    // are not in the special list are tested; a test that throws is reported as
                    // UNKNOWN. All other features are reported as UNKNOWN.
                    script.AppendLine("foreach($f in $fd.Features){$id=[string]$f.FeatureId;if(-not $f.Category){continue};$state='UNKNOWN';if($f.RegistryKey -and $id -notin $special){try{$state=if(Test-FeatureApplied -FeatureId $id){'APPLIED'}else{'NOT_FULLY_APPLIED'}}catch{$state='UNKNOWN'}};[Console]::WriteLine(('F|{0}|{1}' -f $id,$state))}");
                    script.AppendLine("$ad=Get-Content -LiteralPath " + DebloaterPsQuote(apps) + " -Raw | ConvertFrom-Json");
                    // The installed package names are read once into an array, and each app is
                    // then checked against it with -contains.
                    script.AppendLine("$installed=@(Get-AppxPackage -ErrorAction Stop | ForEach-Object {[string]$_.Name})");
                    // Appx apps are INSTALLED or NOT INSTALLED by package name. One fixed catalog
                    // id is checked against a fixed package name instead. All other apps report
                    // UNKNOWN.
                    script.AppendLine("foreach($a in $ad.Apps){$state='UNKNOWN';if($a.RemovalMethod -eq 'Appx'){$state=if($installed -contains [string]$a.AppId){'INSTALLED'}else{'NOT INSTALLED'}}elseif($a.AppId -eq 'XP9CXNGPPJ97XX'){$state=if($installed -contains 'Microsoft.Copilot'){'INSTALLED'}else{'NOT INSTALLED'}};[Console]::WriteLine(('A|{0}|{1}' -f [string]$a.AppId,$state))}");
                    // The file is written as UTF-8 without a byte-order mark.
                    File.WriteAllText(scriptPath, script.ToString(), new UTF8Encoding(false));
                    ProcessStartInfo startInfo = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + scriptPath + "\"")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    using (Process process = Process.Start(startInfo))
                    {
                        // Both streams are read asynchronously, so neither pipe can fill up and
                        // stall the script, and a script that hangs while holding its pipes open
                        // still reaches the 30-second limit below.
                        Task<string> outputRead = process.StandardOutput.ReadToEndAsync();
                        Task<string> errorsRead = process.StandardError.ReadToEndAsync();
                        // The limit is 30000 milliseconds. Kill is wrapped because the process may
                        // end between the timeout and the call.
                        if (!process.WaitForExit(30000))
                        {
                            try { process.Kill(); } catch { }
                            throw new TimeoutException("Windows status check took too long.");
                        }
                        string output = outputRead.Result;
                        string errors = errorsRead.Result;
                        // A non-zero exit is reported with stderr's text, or with a generic
                        // message when stderr is blank.
                        if (process.ExitCode != 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(errors) ? "Windows could not read some status information." : errors.Trim());
                        foreach (string line in output.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // The split is capped at three parts, so anything after the second "|"
                            // stays in the state. Lines with fewer parts, such as stray output,
                            // are ignored.
                            string[] parts = line.Split(new[] { '|' }, 3);
                            if (parts.Length == 3) found[parts[0] + ":" + parts[1]] = parts[2];
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                finally
                {
                    // The script file is deleted even on failure. scriptPath is still null if
                    // extraction threw before it was set, so then there is nothing to delete.
                    if (scriptPath != null) { try { File.Delete(scriptPath); } catch { } }
                }

                // Once the form is gone there is no UI to update, so the result is dropped.
                if (IsDisposed || !IsHandleCreated) return;
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        debloaterStatusRunning = false;
                        if (debloaterRefreshStatus != null) debloaterRefreshStatus.Enabled = true;
                        // States are replaced, not merged, so a failed run leaves every item
                        // showing NOT CHECKED.
                        debloaterStates.Clear();
                        foreach (KeyValuePair<string, string> item in found) debloaterStates[item.Key] = item.Value;
                        if (debloaterStatusSummary != null)
                        {
                            int applied = found.Values.Count(x => x == "APPLIED");
                            int unapplied = found.Values.Count(x => x == "NOT_FULLY_APPLIED");
                            int installed = found.Values.Count(x => x == "INSTALLED");
                            int unknown = found.Values.Count(x => x == "UNKNOWN");
                            // Counts come only from reported states; an item the script never
                            // listed does not appear in the unknown total.
                            debloaterStatusSummary.Text = error == null ? string.Format("Read-only · {0} changes applied · {1} not fully applied · {2} catalog apps installed for this account · {3} unknown", applied, unapplied, installed, unknown) : "Some status could not be checked. Select Refresh status to try again.";
                        }
                        // The views are redrawn so the new states show. A hidden apps view only
                        // gets its pending flag set.
                        if (debloaterSettingsPanel != null && debloaterSettingsPanel.Visible) RenderDebloaterCategory();
                        if (debloaterAppsActive) RenderDebloaterApps(); else debloaterAppsDirty = true;
                    });
                }
                catch { }
            });
        }

        private void UpdateDebloaterSelectionCount()
        {
            if (debloaterSelectionCount == null) return;
            // Hidden rows count too, since the dictionaries keep every cached checkbox. A group
            // counts once when it has a non-empty saved selection. Two features, one app and one
            // group give "4 selected change(s)".
            int selected = debloaterFeatureChecks.Values.Count(x => x.Checked) + debloaterAppChecks.Values.Count(x => x.Checked) + debloaterSelectedGroups.Values.Count(x => x.Count > 0);
            selected += debloaterAdvancedChecks.Values.Count(x => x.Checked);
            debloaterSelectionCount.Text = selected == 0 ? "No changes selected" : selected + " selected change(s)";
        }
    }
}
