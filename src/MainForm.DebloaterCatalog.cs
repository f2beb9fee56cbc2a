/*
 * Builds the Windows Debloater page of the main form and loads its option catalog. The page has an
 * intro card with a status refresh button, two stacked panels switched by tab buttons (settings
 * listed by category, and app removal with search and scope), apply controls with progress, a
 * report panel and a selection guide. LoadDebloaterCatalog reads Features.json and Apps.json
 * beside the extracted bundled debloater, fills the feature, group and app lists, and fills the
 * category box, whose selection drives RenderDebloaterCategory. NewDebloaterRow builds one option
 * row in a flow panel, with a status badge kept aligned to the right edge. Three timers debounce
 * the app search, render app rows in ticks, and poll a running apply.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Collections;
using System.Management;
using System.Threading;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        private void AddDebloaterOptionsPage()
        {
            debloaterPage = Guide("Windows Debloater", "Windows Debloater", "Review optional Windows features and apps. Nothing changes until you confirm an action.");
            // Auto-scroll is needed because the report panel and selection guide start at y 744,
            // below the fixed controls.
            debloaterPage.AutoScroll = true;

            Card intro = new Card { Location = new Point(30, 142), Size = new Size(1060, 96) };
            advancedDebloaterIntro = intro;
            debloaterPage.Controls.Add(intro);
            LabelAt(intro, "IN-APP WINDOWS OPTIONS", 18, 9, 500, 18, 8, Color.FromArgb(107, 187, 255));
            LabelAt(intro, "See which options are already applied and choose the changes you want. Nothing changes until you review and confirm your selections.", 18, 32, 790, 28, 9, Color.White);
            // The button only starts a refresh; the result is written to debloaterStatusSummary,
            // created just below.
            debloaterRefreshStatus = ButtonAt(intro, "Refresh status", 850, 21, 185, 38, true);
            debloaterRefreshStatus.Click += delegate { RefreshDebloaterStatus(); };
            debloaterStatusSummary = LabelAt(intro, "Status not checked yet", 18, 64, 700, 22, 8, Color.FromArgb(190, 216, 239));

            debloaterSettingsTab = ButtonAt(debloaterPage, "Windows settings", 30, 240, 210, 38, true);
            debloaterAppsTab = ButtonAt(debloaterPage, "Remove apps", 250, 240, 190, 38, false);
            // Both panels share one location and size, so only one may be visible at a time; the
            // apps panel starts hidden.
            debloaterSettingsPanel = new Panel { Location = new Point(30, 282), Size = new Size(1060, 380), BackColor = Color.FromArgb(7, 28, 53) };
            debloaterAppsPanel = new Panel { Location = new Point(30, 282), Size = new Size(1060, 380), BackColor = Color.FromArgb(7, 28, 53), Visible = false };
            debloaterPage.Controls.Add(debloaterSettingsPanel); debloaterPage.Controls.Add(debloaterAppsPanel);
            // Switching tabs swaps panel visibility and tab colours, and clears
            // debloaterAppsActive so search typing stops using the debounce timer.
            debloaterSettingsTab.Click += delegate { debloaterAppsActive = false; debloaterSettingsPanel.Visible = true; debloaterAppsPanel.Visible = false; debloaterSettingsPanel.BringToFront(); debloaterSettingsTab.BackColor = Color.FromArgb(13, 130, 205); debloaterAppsTab.BackColor = Color.FromArgb(17, 70, 112); };
            // The app list is rebuilt only when debloaterAppsDirty is set, for example after a
            // catalog load or a search typed while this tab was hidden.
            debloaterAppsTab.Click += delegate { debloaterAppsActive = true; debloaterSettingsPanel.Visible = false; debloaterAppsPanel.Visible = true; debloaterAppsPanel.BringToFront(); debloaterSettingsTab.BackColor = Color.FromArgb(17, 70, 112); debloaterAppsTab.BackColor = Color.FromArgb(13, 130, 205); if (debloaterAppsDirty) RenderDebloaterApps(); };

            Panel settings = debloaterSettingsPanel, apps = debloaterAppsPanel;
            Panel categoryHeader = new Panel { Location = new Point(12, 7), Size = new Size(1032, 40), BackColor = Color.FromArgb(12, 48, 82) };
            // Draws a 1.4-pixel border one pixel inside the header so the right and bottom edges
            // are not clipped.
            categoryHeader.Paint += delegate(object sender, PaintEventArgs e) { using (Pen border = new Pen(Color.FromArgb(55, 171, 244), 1.4f)) e.Graphics.DrawRectangle(border, 0, 0, categoryHeader.Width - 1, categoryHeader.Height - 1); };
            settings.Controls.Add(categoryHeader);
            debloaterCategory = new NeonCategoryBox { Location = new Point(10, 5), Size = new Size(300, 30), DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(20, 79, 119), ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 9F) };
            categoryHeader.Controls.Add(debloaterCategory);
            Label categoryGuide = LabelAt(categoryHeader, "STEP 1  ·  CHOOSE A CATEGORY", 328, 4, 680, 17, 9, Color.FromArgb(115, 211, 255));
            categoryGuide.Font = new Font("Segoe UI Semibold", 9F);
            LabelAt(categoryHeader, "Its settings and current Windows status appear below.", 328, 21, 680, 13, 8, Color.FromArgb(216, 235, 252));
            // Top-down without wrapping, so option rows stack in one vertical scrolling column.
            debloaterOptionRows = new FlowLayoutPanel { Location = new Point(12, 52), Size = new Size(1032, 320), AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.FromArgb(7, 28, 53), Padding = new Padding(2) };
            settings.Controls.Add(debloaterOptionRows);

            debloaterAppSearch = new TextBox { Location = new Point(80, 14), Size = new Size(325, 28), Font = new Font("Segoe UI", 9F), BackColor = Color.FromArgb(8, 44, 78), ForeColor = Color.White };
            apps.Controls.Add(debloaterAppSearch);
            LabelAt(apps, "Find apps:", 14, 17, 70, 22, 9, Color.FromArgb(190, 216, 239));
            LabelAt(apps, "Remove for:", 427, 17, 78, 22, 9, Color.FromArgb(190, 216, 239));
            LabelAt(apps, "Review each app first; nothing is selected for removal.", 750, 17, 290, 22, 8, Color.FromArgb(190, 216, 239));
            debloaterRemovalScope = new ComboBox { Location = new Point(507, 14), Size = new Size(226, 28), DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(8, 44, 78), ForeColor = Color.White, Font = new Font("Segoe UI", 8F) };
            // Index 0, this Windows account, is the default scope.
            debloaterRemovalScope.Items.Add("This Windows account"); debloaterRemovalScope.Items.Add("All accounts on this PC"); debloaterRemovalScope.SelectedIndex = 0;
            apps.Controls.Add(debloaterRemovalScope);
            debloaterAppRows = new FlowLayoutPanel { Location = new Point(12, 52), Size = new Size(1032, 320), AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.FromArgb(7, 28, 53), Padding = new Padding(2) };
            apps.Controls.Add(debloaterAppRows);
            // Attached before LoadDebloaterCatalog runs, so the catalog's initial selection of
            // index 0 renders the first category.
            debloaterCategory.SelectedIndexChanged += delegate { RenderDebloaterCategory(); };
            // On the apps tab each keystroke restarts the 180 ms timer, so the list is rebuilt
            // only after typing pauses. Before that timer exists, or while the settings tab is
            // shown, the change only marks the list dirty.
            debloaterAppSearch.TextChanged += delegate { if (debloaterAppsActive && debloaterAppSearchTimer != null) { debloaterAppSearchTimer.Stop(); debloaterAppSearchTimer.Start(); } else { debloaterAppsDirty = true; } };

            // Checked by default.
            debloaterRestorePoint = new CheckBox { Text = "Create a Windows restore point before applying (recommended)", Location = new Point(34, 667), Size = new Size(590, 30), Checked = true, ForeColor = Color.White, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9F) };
            debloaterPage.Controls.Add(debloaterRestorePoint);
            debloaterSelectionCount = LabelAt(debloaterPage, "No changes selected", 34, 704, 560, 24, 9, Color.FromArgb(190, 216, 239));
            debloaterApplyButton = ButtonAt(debloaterPage, "Review and Apply Selected Changes", 700, 664, 360, 48, true);
            debloaterManualGuide = LabelAt(debloaterPage, "MANUAL CUSTOM DEBLOATING · ADVANCED", 700, 642, 360, 20, 8, Color.FromArgb(121, 222, 255));
            debloaterManualGuide.TextAlign = ContentAlignment.MiddleCenter;
            // Passes null to ApplyDebloaterSelections.
            debloaterApplyButton.Click += delegate { ApplyDebloaterSelections(null); };
            // The progress text and bar stay hidden until an apply is running.
            debloaterApplyProgressText = LabelAt(debloaterPage, "", 34, 716, 720, 20, 9, Color.FromArgb(216, 235, 252)); debloaterApplyProgressText.Font = new Font("Segoe UI Semibold", 9F); debloaterApplyProgressText.Visible = false;
            debloaterApplyProgress = new ProgressBar { Location = new Point(770, 719), Size = new Size(290, 14), Style = ProgressBarStyle.Blocks, MarqueeAnimationSpeed = 0, Visible = false, AccessibleName = "Applying selected Windows changes" };
            debloaterPage.Controls.Add(debloaterApplyProgress);
            // Starts hidden at the same y as the selection guide; its height is 150 collapsed and
            // 375 with technical details.
            debloaterReportPanel = new Panel { Location = new Point(30, 744), Size = new Size(1060, 150), BackColor = debloaterPage.BackColor, Visible = false };
            debloaterReportHeading = LabelAt(debloaterReportPanel, "OPERATION SUMMARY", 14, 10, 1000, 22, 10, Color.FromArgb(107, 187, 255)); debloaterReportSummary = LabelAt(debloaterReportPanel, "", 14, 39, 1032, 48, 9, Color.White);
            debloaterReportDetailsButton = ButtonAt(debloaterReportPanel, "Show technical details", 14, 98, 210, 34, false);
            // The details box starts at y 140, below the collapsed panel's 150-pixel height, so it
            // only fits when the panel grows to 375.
            debloaterReportBody = new TextBox { Location = new Point(14, 140), Size = new Size(1032, 220), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, BackColor = Color.FromArgb(4, 16, 31), ForeColor = Color.FromArgb(218, 232, 245), Font = new Font("Consolas", 8F), Visible = false };
            debloaterReportPanel.Controls.Add(debloaterReportBody); debloaterPage.Controls.Add(debloaterReportPanel);
            debloaterSelectionGuide = new Card { Location = new Point(30, 744), Size = new Size(1060, 76), Tag = "debloater-selection-guide" };
            debloaterPage.Controls.Add(debloaterSelectionGuide);
            Label step = LabelAt(debloaterSelectionGuide, "HOW TO APPLY YOUR SELECTIONS", 16, 9, 500, 17, 8, Color.FromArgb(107, 187, 255));
            step.Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold);
            LabelAt(debloaterSelectionGuide, "Select a category, then tick the options you want to change. Your selections remain checked when you switch categories. After reviewing all categories, select “Review and Apply Selected Changes” to continue.", 16, 31, 1028, 34, 9, Color.White);
            // Sets the scroll extent to the guide's bottom plus 20, that is 744 + 76 + 20 = 840.
            debloaterPage.AutoScrollMinSize = new Size(0, debloaterSelectionGuide.Bottom + 20);
            // Recomputes the scroll extent from the fixed controls and any visible report panel,
            // replacing the value set just above.
            UpdateDebloaterSelectionGuidePosition();
            // Toggling details resizes the report panel and then recomputes the scroll extent, so
            // the taller panel can be scrolled into view.
            debloaterReportDetailsButton.Click += delegate { bool show = !debloaterReportBody.Visible; debloaterReportBody.Visible = show; debloaterReportDetailsButton.Text = show ? "Hide technical details" : "Show technical details"; debloaterReportPanel.Height = show ? 375 : 150; UpdateDebloaterSelectionGuidePosition(); debloaterPage.PerformLayout(); };
            SetHelp(debloaterApplyButton, "Applies only the choices selected here, after confirmation and Windows administrator approval. Recommendation: keep restore point creation enabled and change a few related settings at a time.");
            SetHelp(debloaterRestorePoint, "Requests a Windows restore point before applying selected changes. Windows System Protection must be available.");
            SetHelp(debloaterRemovalScope, "Choose which Windows accounts the selected app removals affect. Recommendation: start with this Windows account.");
            // Any load failure, such as a missing file or JSON key, disables both panels and the
            // apply and refresh buttons; the exception message is shown only as help text on the
            // summary.
            try { LoadDebloaterCatalog(); }
            catch (Exception ex) { debloaterSettingsPanel.Enabled = false; debloaterAppsPanel.Enabled = false; debloaterApplyButton.Enabled = false; debloaterRefreshStatus.Enabled = false; debloaterStatusSummary.Text = "Debloater unavailable. Its local files could not be loaded."; debloaterStatusSummary.AutoEllipsis = true; SetHelp(debloaterStatusSummary, ex.Message); }
            debloaterPage.Enter += delegate
            {
                // Each visit starts scrolled to the top.
                debloaterPage.AutoScrollPosition = Point.Empty;
                if (!debloaterAppsActive && debloaterCategory.SelectedIndex >= 0)
                {
                    // The re-render is posted with BeginInvoke so it runs after the enter event
                    // finishes. At that point it checks again that the form is not disposed and
                    // the settings panel is still visible.
                    Action refreshVisibleCategory = () =>
                    {
                        if (!IsDisposed && debloaterPage.Visible && debloaterSettingsPanel.Visible) RenderDebloaterCategory();
                    };
                    // If posting fails, the render runs at once.
                    if (IsHandleCreated) { try { BeginInvoke(refreshVisibleCategory); } catch { refreshVisibleCategory(); } }
                    else refreshVisibleCategory();
                }
                // Runs on every page entry, whichever tab is active.
                PreloadDebloaterStatus();
            };
            // Ticks every 700 ms to call PollDebloaterApply; nothing here starts it.
            debloaterApplyTimer = new System.Windows.Forms.Timer { Interval = 700 };
            debloaterApplyTimer.Tick += delegate { PollDebloaterApply(); };
            AddAdvancedDebloaterTab();
            AddAutomaticDebloatButton();
            AddTaskPresetButton();
            // Runs after the advanced tab and the two extra buttons are added.
            LayoutAdvancedDebloaterPanel();
            debloaterAppSearchTimer = new System.Windows.Forms.Timer { Interval = 180 };
            // Acts as a one-shot debounce: the tick stops the timer before rebuilding the app
            // list.
            debloaterAppSearchTimer.Tick += delegate { debloaterAppSearchTimer.Stop(); RenderDebloaterApps(); };
            debloaterAppRenderTimer = new System.Windows.Forms.Timer { Interval = 10 };
            // While running, it calls RenderDebloaterAppBatch every 10 ms.
            debloaterAppRenderTimer.Tick += delegate { RenderDebloaterAppBatch(); };
        }

        /// <summary>
        /// Sets the page's scroll height to the lowest bottom edge among the fixed controls that
        /// exist, plus the report panel when visible, plus 20. For example, with the report panel
        /// shown collapsed, 744 + 150 = 894 gives 914. The width stays 0, so no horizontal scroll
        /// extent is forced.
        /// </summary>
        private void UpdateDebloaterSelectionGuidePosition()
        {
            if (debloaterPage == null || debloaterSelectionGuide == null) return;
            int fixedBottom = 0;
            foreach (Control fixedControl in new Control[] { advancedDebloaterPanel, debloaterRestorePoint, debloaterSelectionCount, debloaterApplyButton,
                debloaterApplyProgressText, debloaterApplyProgress, automaticDebloatButton, automaticDebloatGuidance })
                if (fixedControl != null) fixedBottom = Math.Max(fixedBottom, fixedControl.Bottom);
            if (debloaterReportPanel != null && debloaterReportPanel.Visible) fixedBottom = Math.Max(fixedBottom, debloaterReportPanel.Bottom);
            debloaterPage.AutoScrollMinSize = new Size(0, fixedBottom + 20);
        }

        /// <summary>
        /// Returns null when the row is null or the key is absent.
        /// </summary>
        private static object DebloatJsonValue(Dictionary<string, object> item, string key)
        {
            object value; return item != null && item.TryGetValue(key, out value) ? value : null;
        }
        /// <summary>
        /// Returns "" for a missing key or a null value; any other value goes through
        /// Convert.ToString.
        /// </summary>
        private static string DebloatJsonText(Dictionary<string, object> item, string key)
        {
            object value = DebloatJsonValue(item, key); return value == null ? "" : Convert.ToString(value);
        }
        /// <summary>
        /// JavaScriptSerializer yields JSON arrays as ArrayList and objects as
        /// Dictionary&lt;string, object&gt;. This keeps only the object elements, and returns an
        /// empty list for null or a non-array value.
        /// </summary>
        private static List<Dictionary<string, object>> DebloatJsonRows(object value)
        {
            var rows = new List<Dictionary<string, object>>();
            ArrayList values = value as ArrayList;
            if (values != null) foreach (object item in values) { Dictionary<string, object> row = item as Dictionary<string, object>; if (row != null) rows.Add(row); }
            return rows;
        }
        /// <summary>
        /// Reads both config files from the Config folder beside the path that
        /// ExtractBundledDebloater returns. A missing file, or a missing Features, UiGroups or Apps
        /// key, throws to the caller.
        /// </summary>
        private void LoadDebloaterCatalog()
        {
            string root = Path.GetDirectoryName(ExtractBundledDebloater());
            // Raises the serializer's JSON length limit to 4 MiB (4,194,304 characters).
            JavaScriptSerializer reader = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
            var features = reader.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "Config", "Features.json")));
            var apps = reader.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "Config", "Apps.json")));
            var featureRows = DebloatJsonRows(features["Features"]);
            var groupRows = DebloatJsonRows(features["UiGroups"]);
            var appRows = DebloatJsonRows(apps["Apps"]);
            foreach (var row in featureRows)
            {
                string id = DebloatJsonText(row, "FeatureId"), category = DebloatJsonText(row, "Category");
                // Features without a FeatureId or Category are skipped. ToolTip becomes the
                // description, RegistryKey and RegistryUndoKey become the registry files, and
                // MinVersion and MaxVersion become the build bounds.
                if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(category)) debloaterFeatures.Add(new DebloatOption { Id = id, Label = DebloatJsonText(row, "Label"), Description = DebloatJsonText(row, "ToolTip"), Category = category, RegistryFile = DebloatJsonText(row, "RegistryKey"), RegistryUndoFile = DebloatJsonText(row, "RegistryUndoKey"), MinBuild = DebloatJsonText(row, "MinVersion"), MaxBuild = DebloatJsonText(row, "MaxVersion") });
            }
            // Groups are kept as raw dictionaries, and only those that name a category.
            foreach (var row in groupRows) if (!string.IsNullOrWhiteSpace(DebloatJsonText(row, "Category"))) debloaterGroups.Add(row);
            // Apps are added unfiltered, so an empty AppId or name is kept as "".
            foreach (var row in appRows) debloaterApps.Add(new DebloatOption { Id = DebloatJsonText(row, "AppId"), Label = DebloatJsonText(row, "FriendlyName"), Description = DebloatJsonText(row, "Description"), Recommendation = DebloatJsonText(row, "Recommendation"), RemovalMethod = DebloatJsonText(row, "RemovalMethod") });
            var groupedFeatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Collects, case-insensitively, every feature id listed under any group's
            // Values[].FeatureIds.
            foreach (var group in debloaterGroups) foreach (var value in DebloatJsonRows(DebloatJsonValue(group, "Values"))) { ArrayList ids = DebloatJsonValue(value, "FeatureIds") as ArrayList; if (ids != null) foreach (object id in ids) groupedFeatures.Add(Convert.ToString(id)); }
            var ordered = new List<string>();
            // A feature's category is listed here only if the feature belongs to no group. A
            // category whose features are all grouped appears only through a group naming it.
            foreach (DebloatOption feature in debloaterFeatures) if (!groupedFeatures.Contains(feature.Id) && !ordered.Contains(feature.Category)) ordered.Add(feature.Category);
            foreach (var group in debloaterGroups) { string category = DebloatJsonText(group, "Category"); if (!ordered.Contains(category)) ordered.Add(category); }
            // The duplicate checks above are case-sensitive, but the sort is not. For example,
            // "Privacy" from an ungrouped feature and "Ads" from a group sort to Ads, Privacy.
            ordered.Sort(StringComparer.CurrentCultureIgnoreCase);
            foreach (string category in ordered) debloaterCategory.Items.Add(category);
            // Setting the index fires SelectedIndexChanged, which renders this category.
            if (debloaterCategory.Items.Count > 0) debloaterCategory.SelectedIndex = 0;
            // Marks the app list for rebuilding on the first visit to the apps tab.
            debloaterAppsDirty = true; UpdateDebloaterSelectionCount();
        }
        private Panel NewDebloaterRow(FlowLayoutPanel host, string title, string description, int height)
        {
            // Width is the host's client width minus a vertical scroll bar and 10, with a floor of
            // 400; height has a floor of 72. For a 1032-pixel host and a 17-pixel scroll bar, that
            // gives 1005, a status column at 795 and text 741 wide.
            NeonOptionRow row = new NeonOptionRow { Size = new Size(Math.Max(400, host.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 10), Math.Max(72, height)), Margin = new Padding(2, 3, 2, 7), Padding = new Padding(0, 0, 8, 0), BackColor = Color.FromArgb(12, 47, 80) };
            int statusLeft = row.ClientSize.Width - 210;
            int textWidth = statusLeft - 54;
            Label titleLabel = LabelAt(row, title, 42, height == 94 ? 5 : 8, textWidth, 22, 10, Color.White);
            titleLabel.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            // Otherwise the description starts at y 34 and fills the row less 40 pixels, with a
            // minimum of 28; longer text ends in an ellipsis.
            Label detailLabel = LabelAt(row, description, 42, height == 94 ? 27 : 34, textWidth, height == 94 ? 20 : Math.Max(28, row.Height - 40), 7, Color.FromArgb(181, 208, 232));
            detailLabel.AutoEllipsis = true;
            NeonStatusBadge state = new NeonStatusBadge { Text = "UNKNOWN", Bounds = new Rectangle(statusLeft, 8, 112, 24), ForeColor = Color.FromArgb(190, 216, 239) };
            // The "debloater-row-status" tag marks the badge among the row's controls, and the
            // top-right anchor keeps it near the right edge.
            row.Controls.Add(state); state.Tag = "debloater-row-status"; state.Anchor = AnchorStyles.Top | AnchorStyles.Right; state.TextAlign = ContentAlignment.MiddleRight; state.Padding = new Padding(0, 0, 5, 0); state.Font = new Font("Segoe UI", 7F, FontStyle.Bold); state.BorderStyle = BorderStyle.None;
            // Keeps the status badge 210 pixels from the row's right edge and shrinks the text to
            // end 54 pixels before it, with a 40-pixel minimum. It reruns on row resize, row
            // layout and host layout, so rows follow scroll bar changes; the host's handler is
            // removed when the row is disposed.
            Action alignStatus = () =>
            {
                state.Left = row.ClientSize.Width - 210;
                titleLabel.Width = detailLabel.Width = Math.Max(40, state.Left - 54);
            };
            row.Resize += delegate { alignStatus(); };
            row.Layout += delegate { alignStatus(); };
            LayoutEventHandler hostLayout = delegate { alignStatus(); };
            host.Layout += hostLayout;
            row.Disposed += delegate { host.Layout -= hostLayout; };
            // Aligns once after adding, so the row matches the host's current width before any
            // resize or layout event.
            host.Controls.Add(row); alignStatus(); return row;
        }
    }
}
