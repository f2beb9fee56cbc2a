/*
 * Builds the gaming tab as stacked cards: an analysis card, read-only readiness tiles, two
 * selectable Windows changes, registry boost tiles, and an apply/undo card with shortcut buttons.
 * Pressing Analyze runs GamingOptimizer.Analyze on a worker thread. Each returned status is
 * written into the readiness label stored under the same index, and then the launch and apply
 * buttons are refreshed. Several arrays of length 8 share one index space: slots 1, 2, 4, 5, 6 and
 * 7 hold readiness tiles, and slots 0 and 3 hold the change selectors. Each registry boost tile
 * keeps its own snapshot and analyzed flag in closures, so Analyze, Apply and Restore must run in
 * that order.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Every control gets an absolute Location, so the on-screen order comes from Y
        /// coordinates, not from the order cards are added. The cards sit at Y 729, 305, 535, 146
        /// and 896. The fields gamingSummary, gamingLaunchButton, gamingApply and the label and
        /// check arrays are all assigned here, before any handler that reads them can fire.
        /// </summary>
        private void AddGamingOptimizer(TabPage page)
        {
            var actionRow = new Card
                {
                    Location = new Point(30, 729),
                    Size = new Size(1060, 150)
                };
                page.Controls.Add(actionRow);
                // The returned label is kept so its font can be replaced with a bold semibold face
                // on the next line.
                var actionHeading = LabelAt(actionRow, "STEP 1 · ANALYZE", 20, 14, 600, 20, 9, Color.FromArgb(107, 187, 255));
                actionHeading.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
                LabelAt(actionRow, "Prepare this computer for smoother gaming", 20, 39, 690, 32, 18, Color.White);
                gamingSummary = LabelAt(actionRow, "Check graphics, display, storage and background settings. The scan only reads settings.", 20, 78, 700, 44, 9, Color.FromArgb(190, 216, 239));
                LabelAt(actionRow, "For demanding games, use the most capable dedicated GPU available.", 20, 121, 690, 20, 8, Color.FromArgb(127, 199, 239));
                var analyze = ButtonAt(actionRow, "Analyze Gaming Setup", 770, 43, 270, 42, true);
                // The handler is async, so the UI thread stays free while Analyze runs. After the
                // await, the code resumes on the UI thread through the WinForms synchronization
                // context, which is what allows the labels below to be updated directly.
                analyze.Click += async delegate
                {
                    analyze.Text = "Analyzing…";
                    try
                    {
                        // Any exception thrown inside Analyze surfaces at this await and is
                        // handled by the catch below, not on the worker thread.
                        var result = await System.Threading.Tasks.Task.Run<GamingAnalysis>(delegate { return GamingOptimizer.Analyze(); });
                        // Each key is used directly as an index into gamingReadinessStatus, so
                        // keys must fall in the same 0–7 index space used when the tiles were
                        // created.
                        foreach (var key in result.Statuses.Keys)
                        {
                            gamingReadinessStatus[key].Text = result.Statuses[key];
                            UpdateGamingReadinessVisual(key, result.Statuses[key]);
                        }
                        // The full status dictionary is passed on so the selector rows can reflect
                        // the same results as the tiles.
                        SetSelectedImprovementStates(result.Statuses);
                        // The frame and heading are found by their Tag strings, not by fields. If
                        // several controls shared a tag, the loop would keep the last match.
                        Card readinessFrameCard = null;
                        foreach (Control control in page.Controls)
                        {
                            if (Object.Equals(control.Tag, "gaming-readiness-frame"))
                            {
                                readinessFrameCard = (Card)control;
                            }
                        }
                        Label analyzedHeading = null;
                        foreach (Control control in page.Controls)
                        {
                            if (Object.Equals(control.Tag, "gaming-readiness-heading"))
                            {
                                analyzedHeading = (Label)control;
                            }
                        }
                        // Each lookup can return null, so each adjustment runs only when its
                        // control was found.
                        if (readinessFrameCard != null)
                        {
                            // Only the height changes, to 580; the width set at creation is kept.
                            readinessFrameCard.Size = new Size(readinessFrameCard.Width, 580);
                        }
                        if (analyzedHeading != null)
                        {
                            analyzedHeading.Text = "STEP 2 · ANALYSIS RESULTS";
                            analyzedHeading.ForeColor = Color.FromArgb(107, 187, 255);
                        }
                        gamingSummary.Text = "Analysis complete. Review the highlighted results, then choose changes below.";
                        // The launch button becomes usable only after an analysis finishes without
                        // an exception. On failure it keeps whatever state it had.
                        gamingLaunchButton.Enabled = true;
                        UpdateGamingApplyButton();
                    }
                    catch (Exception ex)
                    {
                        // A failed analysis leaves the tiles, the heading and the summary text as
                        // they were.
                        MessageBox.Show("Gaming analysis failed: " + ex.Message, MessageTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    finally { analyze.Text = "Analyze Gaming Setup"; }
                };
                // The last argument differs from the Analyze button's (false instead of true), and
                // the button starts disabled until an analysis succeeds.
                gamingLaunchButton = ButtonAt(actionRow, "Choose & Launch Game Session", 770, 93, 270, 34, false);
                gamingLaunchButton.Enabled = false;
                gamingLaunchButton.Click += delegate { LaunchGamingSession(); };
                SetHelp(gamingLaunchButton, "Choose the game's own .exe file. GarteMex can temporarily apply only the Game Mode and background-recording changes you selected above, then restore their previous values when that game closes. Keep GarteMex open during play. Use the session controls to prepare your Windows gaming preferences before play.");
                var readinessFrame = new Card
                {
                    Location = new Point(54, 305),
                    Size = new Size(1012, 134),
                    Tag = "gaming-readiness-frame"
                };
                // SendToBack moves the frame to the bottom of the page's z-order at the time of
                // the call, so it draws as a backdrop instead of covering controls already on the
                // page.
                page.Controls.Add(readinessFrame);
                readinessFrame.SendToBack();
                var readinessHeading = LabelAt(page, "STEP 2 · READ-ONLY RESULTS", 32, 313, 500, 22, 9, Color.FromArgb(107, 187, 255));
                // This Tag is the key the Analyze handler searches for when it relabels the
                // heading as the results step.
                readinessHeading.Tag = "gaming-readiness-heading";
                LabelAt(page, "These tiles show what Windows reports; they are information only, not buttons.", 32, 337, 1000, 25, 9, Color.FromArgb(167, 190, 220));
                // The eight names are indexed by the same numbers as the label and panel arrays.
                // Names 0 and 3 are not shown as tiles here; they are the two entries offered as
                // changes in step 3.
                string[] tileNames = { "Game Mode", "Dedicated graphics", "Display refresh rate", "Background recording and captures", "Startup and background applications", "Power configuration", "System-drive storage", "Graphics-driver status" };
                gamingReadinessPanels = new Panel[8];
                gamingReadinessStatus = new Label[8];
                // Positions run 0–5, laid out three per row. For example, position 4 maps to index
                // 6 (System-drive storage), giving column 1 and row 1, so the tile sits at (30 +
                // 354, 367 + 76) = (384, 443).
                var visibleStatusIndexes = new int[] { 1, 2, 4, 5, 6, 7 };
                for (var readinessPosition = 0; readinessPosition < visibleStatusIndexes.Length; readinessPosition++)
                {
                    var index = visibleStatusIndexes[readinessPosition];
                    var column = readinessPosition % 3;
                    var row = readinessPosition / 3;
                    var tile = new Panel
                    {
                        Location = new Point(30 + column * 354, 367 + row * 76),
                        Size = new Size(338, 66),
                        BackColor = Color.FromArgb(12, 43, 79),
                        Cursor = Cursors.Default
                    };
                    // The rectangle is drawn at width and height minus one, so the right and
                    // bottom edges of the one-pixel border stay inside the panel's client area.
                    tile.Paint += delegate(object sender, PaintEventArgs e)
                    {
                        var source = (Panel)sender;
                        using (var pen = new Pen(Color.FromArgb(45, 91, 133)))
                            e.Graphics.DrawRectangle(pen, 0, 0, source.Width - 1, source.Height - 1);
                    };
                    page.Controls.Add(tile);
                    var tileTitle = LabelAt(tile, tileNames[index], 12, 5, 312, 15, 8, Color.FromArgb(136, 205, 247));
                    tileTitle.Font = new Font("Segoe UI Semibold", 8F);
                    // AutoEllipsis cuts long status text with an ellipsis so it does not overflow
                    // the fixed 312×34 label.
                    var tileStatus = LabelAt(tile, "Run Analyze to check this item.", 12, 23, 312, 34, 8, Color.FromArgb(225, 237, 248));
                    tileStatus.AutoEllipsis = true;
                    // Storing by index instead of by position is what lets the dictionary keys
                    // from Analyze address the right tile.
                    gamingReadinessPanels[index] = tile;
                    gamingReadinessStatus[index] = tileStatus;
                }
                var improvementRow = new Card
                {
                    Location = new Point(30, 535),
                    Size = new Size(1060, 176)
                };
                page.Controls.Add(improvementRow);
                LabelAt(improvementRow, "STEP 3 · CHOOSE WINDOWS CHANGES", 20, 13, 500, 20, 9, Color.FromArgb(107, 187, 255));
                LabelAt(improvementRow, "Select only what you want to change. Nothing happens until you press Apply.", 20, 37, 700, 27, 11, Color.White);
                LabelAt(improvementRow, "Both choices are optional.", 720, 38, 315, 24, 8, Color.FromArgb(167, 190, 220));
                // Indexes 0 and 3 match the Game Mode and background-recording entries in
                // tileNames, so selector slots line up with status keys.
                int[] improvementIndexes = new int[] { 0, 3 };
                gamingChecks = new CheckBox[8];
                gamingImprovementPanels = new Panel[8];
                gamingImprovementTitles = new Label[8];
                gamingImprovementStates = new Label[8];
                for (var selectorPosition = 0; selectorPosition < improvementIndexes.Length; selectorPosition++)
                {
                    var index = improvementIndexes[selectorPosition];
                    // Only indexes 0 and 3 reach this loop, so the two-way choice covers every
                    // selector.
                    var changeTitle = index == 0 ? "Enable Game Mode" : "Disable background game recording";
                    // Selectors sit side by side. Position 0 lands at x = 20 and position 1 at x =
                    // 530.
                    var changeTile = new Panel
                    {
                        Location = new Point(20 + selectorPosition * 510, 76),
                        Size = new Size(495, 40),
                        BackColor = Color.FromArgb(12, 43, 79)
                    };
                    changeTile.Paint += delegate(object sender, PaintEventArgs e)
                    {
                        var source = (Panel)sender;
                        using (var pen = new Pen(Color.FromArgb(45, 91, 133)))
                            e.Graphics.DrawRectangle(pen, 0, 0, source.Width - 1, source.Height - 1);
                    };
                    improvementRow.Controls.Add(changeTile);
                    // Each checkbox starts unchecked and disabled, and nothing in this method
                    // enables it.
                    var checkBox = new CheckBox
                    {
                        Text = "",
                        AutoCheck = true,
                        Checked = false,
                        Enabled = false,
                        Location = new Point(8, 11),
                        Size = new Size(18, 18),
                        FlatStyle = FlatStyle.Flat,
                        BackColor = changeTile.BackColor,
                        Cursor = Cursors.Hand
                    };
                    changeTile.Controls.Add(checkBox);
                    var statusTitle = LabelAt(changeTile, changeTitle, 34, 4, 448, 15, 8, Color.White);
                    statusTitle.Font = new Font("Segoe UI Semibold", 8F);
                    var statusNote = LabelAt(changeTile, "Run Analyze first to see current status.", 34, 20, 448, 15, 7, Color.FromArgb(185, 211, 234));
                    statusNote.AutoEllipsis = true;
                    gamingChecks[index] = checkBox;
                    gamingImprovementPanels[index] = changeTile;
                    gamingImprovementTitles[index] = statusTitle;
                    gamingImprovementStates[index] = statusNote;
                    // The help text is attached to the tile panel, not to the checkbox inside it.
                    SetHelp(changeTile, index == 0
                        ? "Enables this Windows profile's Game Mode preference. Use Game Mode to prepare Windows for your gaming session."
                        : "Turns off Windows background game capture. Use this if you do not use background clips.");
                    // Every toggle reruns UpdateGamingApplyButton, so the Apply button's state
                    // follows the current selection.
                    checkBox.CheckedChanged += delegate { UpdateGamingApplyButton(); };
                }
                var boostRow = new Card
                {
                    Location = new Point(30, 146),
                    Size = new Size(1060, 134)
                };
                page.Controls.Add(boostRow);
                var boostHeading = LabelAt(boostRow, "STEP 4 · OPTIONAL GAMING BOOSTS", 18, 7, 650, 18, 9, Color.FromArgb(107, 187, 255));
                boostHeading.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
                LabelAt(boostRow, "Optional Windows settings that may improve gaming smoothness on your PC.", 18, 25, 1018, 15, 7, Color.FromArgb(167, 190, 220));
                // Each boost receives four delegates (read status, capture snapshot, apply,
                // restore) plus a column slot. For example, column 1 places its tile at x = 18 +
                // 328 = 346.
                AddGamingRegistryBoost(boostRow, "Games Scheduler", "GPU 8 · Priority 6 · High",
                    delegate { return PcBoostTools.ReadGamesSchedulerStatus(); },
                    delegate { return PcBoostTools.CaptureGamesSchedulerBoost(); },
                    delegate { return PcBoostTools.ApplyGamesSchedulerBoost(); },
                    delegate(GamingRegistrySnapshot saved) { return PcBoostTools.RestoreGamesSchedulerBoost(saved); }, 0);
                AddGamingRegistryBoost(boostRow, "Foreground Scheduling", "Win32 priority split: 38",
                    delegate { return PcBoostTools.GetForegroundSchedulingStatus(); },
                    delegate { return PcBoostTools.CaptureForegroundSchedulingBoost(); },
                    delegate { return PcBoostTools.ApplyForegroundSchedulingBoost(); },
                    delegate(GamingRegistrySnapshot saved) { return PcBoostTools.RestoreForegroundSchedulingBoost(saved); }, 1);
                AddGamingRegistryBoost(boostRow, "System Responsiveness Boost", "System responsiveness: 10",
                    delegate { return PcBoostTools.ReadSystemResponsiveness(); },
                    delegate { return PcBoostTools.CaptureResponsivenessBoost(); },
                    delegate { return PcBoostTools.ApplySystemResponsivenessBoost(); },
                    delegate(GamingRegistrySnapshot saved) { return PcBoostTools.RestoreSystemResponsivenessBoost(saved); }, 2);
                AddGamingRegistryBoost(boostRow, "Network Throttling", "Responsive game traffic",
                    delegate { return PcBoostTools.ReadNetworkThrottlingStatus(); },
                    delegate { return PcBoostTools.CaptureNetworkThrottlingBoost(); },
                    delegate { return PcBoostTools.ApplyNetworkThrottlingBoost(); },
                    delegate(GamingRegistrySnapshot saved) { return PcBoostTools.RestoreNetworkThrottlingBoost(saved); }, 3);
                // The Fast Startup entry is added to the same boost card through its own helper.
                AddFastStartupCard(boostRow);
                var applyCard = new Card
                {
                    Location = new Point(30, 896),
                    Size = new Size(1060, 182)
                };
                page.Controls.Add(applyCard);
                LabelAt(applyCard, "STEP 5 · APPLY OR UNDO", 20, 14, 260, 20, 9, Color.FromArgb(107, 187, 255));
                LabelAt(applyCard, "Only the boxes you select are changed. Changes can be restored while GarteMex is open.", 20, 40, 260, 42, 8, Color.FromArgb(190, 216, 239));
                // Apply starts disabled; the checkbox handlers call UpdateGamingApplyButton to
                // change that.
                gamingApply = ButtonAt(applyCard, "Apply selected changes", 20, 82, 250, 36, true);
                gamingApply.Enabled = false;
                gamingApply.Click += delegate { ApplyGamingImprovements(); };
                // Undo starts disabled and is wired to the shared OnGamingUndo handler, not to a
                // lambda.
                gamingUndo = ButtonAt(applyCard, "Undo changes", 285, 82, 250, 36, false);
                gamingUndo.Enabled = false;
                gamingUndo.Click += OnGamingUndo;
                LabelAt(applyCard, "RELATED WINDOWS SETTINGS", 630, 10, 390, 18, 8, Color.FromArgb(107, 187, 255));
                LabelAt(applyCard, "Choose a shortcut to review Windows options.", 630, 29, 395, 18, 7, Color.FromArgb(167, 190, 220));
                var sessionTools = new List<Button>();
                // Each shortcut is placed by how many were added before it, four to a row. For
                // example, the sixth call sees Count 5, giving column 1 and row 1, so the button
                // sits at (630 + 103, 49 + 43) = (733, 92). Twelve calls therefore fill three
                // rows.
                Action<string, string, string> addSessionTool = delegate(string label, string action, string help)
                {
                    var column = sessionTools.Count % 4;
                    var row = sessionTools.Count / 4;
                    var tool = new Button
                    {
                        Text = label,
                        Location = new Point(630 + column * 103, 49 + row * 43),
                        Size = new Size(93, 25),
                        FlatStyle = FlatStyle.Flat,
                        BackColor = Color.FromArgb(17, 58, 88),
                        ForeColor = Color.FromArgb(213, 237, 255),
                        Cursor = Cursors.Hand,
                        Font = new Font("Segoe UI Semibold", 7F)
                    };
                    tool.FlatAppearance.BorderColor = Color.FromArgb(49, 134, 184);
                    // The action string chooses the behavior. A "page:" prefix frees memory
                    // in-process, a "taskmgr.exe|" prefix launches Task Manager with the text
                    // after the bar as arguments, and anything else is handed to the shell.
                    tool.Click += delegate
                    {
                        try
                        {
                            if (action.StartsWith("page:", StringComparison.OrdinalIgnoreCase))
                            {
                                FreeMemory();
                                // Only this in-process path records a recent entry; the shortcuts
                                // that open Windows pages record nothing.
                                RecordRecent(label + ": freed available memory and reported the result in the status text");
                            }
                            else if (action.StartsWith("taskmgr.exe|", StringComparison.OrdinalIgnoreCase))
                            {
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = "taskmgr.exe",
                                    Arguments = action.Substring("taskmgr.exe|".Length),
                                    UseShellExecute = true
                                });
                            }
                            else
                            {
                                // UseShellExecute lets the shell resolve ms-settings: URIs through
                                // their registered handler. Without it, starting a URI as a file
                                // name fails.
                                Process.Start(new ProcessStartInfo { FileName = action, UseShellExecute = true });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure to open a setting is reported as information, and the
                            // tab stays usable.
                            MessageBox.Show("This Windows setting could not be opened: " + ex.Message, MessageTitle,
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    };
                    SetHelp(tool, help);
                    applyCard.Controls.Add(tool);
                    sessionTools.Add(tool);
                };
                addSessionTool("Game Mode", "ms-settings:gaming-gamemode", "Opens Windows Game Mode options.");
                addSessionTool("GPU Choice", "ms-settings:display-advancedgraphics", "Opens Windows graphics preferences to choose a per-game GPU.");
                addSessionTool("Refresh Rate", "ms-settings:display-advanced", "Opens Windows display refresh-rate options.");
                addSessionTool("Captures", "ms-settings:gaming-gamedvr", "Opens Windows background recording and capture options.");
                addSessionTool("Power Mode", "ms-settings:powersleep", "Opens Windows power mode options.");
                addSessionTool("GPU Scheduling", "ms-settings:display-advancedgraphics", "Opens Windows graphics options; availability depends on the GPU and driver.");
                addSessionTool("Free RAM", "page:memory", "Releases eligible memory and reports what Windows allows.");
                addSessionTool("Focus Assist", "ms-settings:quiethours", "Opens Windows notification focus settings.");
                addSessionTool("Startup Apps", "taskmgr.exe|/0 /startup", "Opens Task Manager's Startup Apps page.");
                addSessionTool("Windowed Games", "ms-settings:display", "Opens display options for compatible windowed games.");
                addSessionTool("Auto HDR", "ms-settings:display", "Opens Windows display options; Auto HDR is available on supported systems.");
                addSessionTool("VRR / Refresh", "ms-settings:display-advanced", "Opens display options for supported variable refresh rates.");
                // The list is copied into an array field once every shortcut has been added.
                gamingSessionTools = sessionTools.ToArray();
                LabelAt(applyCard, "Keep GarteMex open during a temporary game session.", 20, 132, 560, 20, 7, Color.FromArgb(137, 174, 211));
        }

        /// <summary>
        /// Attaches a Paint handler that fills the tile with a rounded, vertically shaded shape,
        /// outlines it, and draws an accent line near the top. Each call adds another handler, so a
        /// tile should be styled once.
        /// </summary>
        private void StyleGamingBoostTile(Panel tile)
        {
            tile.BackColor = Color.FromArgb(13, 43, 78);
            tile.Paint += delegate(object sender, PaintEventArgs e)
            {
                var source = (Panel)sender;
                // Anti-aliasing smooths the curved corners and the diagonal edges of the gradient
                // fill.
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var bounds = new Rectangle(0, 0, source.Width - 1, source.Height - 1);
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    // This value is the size of each arc's bounding square, so the corners curve
                    // with an effective radius of 6 pixels.
                    var radius = 12;
                    // The arcs go clockwise from the top-left corner (start angles 180, 270, 0,
                    // 90), and CloseFigure joins the last arc back to the first.
                    path.AddArc(bounds.X, bounds.Y, radius, radius, 180, 90);
                    path.AddArc(bounds.Right - radius, bounds.Y, radius, radius, 270, 90);
                    path.AddArc(bounds.Right - radius, bounds.Bottom - radius, radius, radius, 0, 90);
                    path.AddArc(bounds.X, bounds.Bottom - radius, radius, radius, 90, 90);
                    path.CloseFigure();
                    // An angle of 90 degrees runs the gradient from the lighter color at the top
                    // to the darker color at the bottom.
                    using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                        bounds,
                        Color.FromArgb(27, 53, 86),
                        Color.FromArgb(14, 33, 58),
                        90F))
                    {
                        e.Graphics.FillPath(brush, path);
                    }
                    using (var border = new Pen(Color.FromArgb(73, 132, 208), 1F))
                        e.Graphics.DrawPath(border, path);
                }
                // The 2-pixel accent is inset 10 pixels from each side so it stays clear of the
                // rounded corners.
                using (var accent = new Pen(Color.FromArgb(38, 196, 255), 2F))
                    e.Graphics.DrawLine(accent, 10, 2, source.Width - 10, 2);
            };
        }

        /// <summary>
        /// Builds one boost tile whose three buttons share closure state. Analyze calls detect and,
        /// when the result is not reported as a failure, unlocks Apply. Apply captures a snapshot,
        /// then calls apply. On success it enables Restore and clears the analyzed flag. Restore
        /// passes that snapshot to restore and, on success, clears it and keeps Apply off until the
        /// next Analyze. Each call gets its own saved and analyzed locals, so tiles do not share
        /// state.
        /// </summary>
        private void AddGamingRegistryBoost(Control host, string title, string detail,
            Func<string> detect, Func<GamingRegistrySnapshot> capture,
            Func<string> apply, Func<GamingRegistrySnapshot, string> restore,
            int column)
        {
            // Tiles are 310 wide on a 328 step. For example, column 2 places a tile at x = 18 +
            // 656 = 674.
            var tile = new Panel
            {
                Location = new Point(18 + column * 328, 34),
                Size = new Size(310, 70),
                Tag = "gaming-boost-card"
            };
            StyleGamingBoostTile(tile);
            host.Controls.Add(tile);
            LabelAt(tile, title, 10, 4, 286, 14, 8, Color.White).Font = new Font("Segoe UI Semibold", 8F);
            LabelAt(tile, detail, 10, 18, 286, 21, 7, Color.FromArgb(190, 216, 239));
            var status = LabelAt(tile, "Analyze to read the current setting.", 10, 39, 286, 12, 7, Color.FromArgb(167, 190, 220));
            status.AutoEllipsis = true;
            var analyze = ButtonAt(tile, "Analyze", 10, 53, 80, 15, false);
            analyze.Font = new Font("Segoe UI Semibold", 7F);
            var boost = ButtonAt(tile, "Apply Boost", 95, 53, 104, 15, true);
            boost.Font = new Font("Segoe UI Semibold", 7F);
            var undo = ButtonAt(tile, "Restore", 204, 53, 80, 15, false);
            undo.Font = new Font("Segoe UI Semibold", 7F);
            // Both action buttons start disabled, so Analyze is the only first step available.
            boost.Enabled = false;
            undo.Enabled = false;
            // This snapshot holds the values captured just before the last successful Apply. It is
            // the only input Restore receives.
            GamingRegistrySnapshot saved = null;
            var analyzed = false;
            analyze.Click += delegate
            {
                analyze.Enabled = false;
                analyze.Text = "Checking…";
                try
                {
                    var result = detect();
                    status.Text = result;
                    // The detect result is shown first and then replaced with a retry message if
                    // ActionReportedFailure flags it.
                    analyzed = !ActionReportedFailure(result);
                    // An enabled Restore button marks a change that has not been undone. While it
                    // is enabled, Apply stays off so a second capture cannot overwrite the pending
                    // snapshot.
                    boost.Enabled = analyzed && !undo.Enabled;
                    if (!analyzed) status.Text = "Windows could not check this setting. Try Analyze again.";
                }
                catch
                {
                    // An exception from detect is treated like a reported failure: Apply stays off
                    // and a retry message is shown.
                    analyzed = false;
                    boost.Enabled = false;
                    status.Text = "Windows could not check this setting. Try Analyze again.";
                }
                finally
                {
                    analyze.Text = "Analyze";
                    analyze.Enabled = true;
                }
            };
            boost.Click += delegate
            {
                // This guard repeats the enabled-state check, so Apply does nothing until an
                // Analyze succeeds.
                if (!analyzed)
                {
                    status.Text = "Choose Analyze first.";
                    return;
                }
                boost.Enabled = false;
                boost.Text = "Applying…";
                try
                {
                    // The capture runs before apply so the snapshot holds the pre-change values.
                    // If capture throws, apply is never called and the catch re-enables Apply.
                    saved = capture();
                    var result = apply();
                    status.Text = result;
                    if (!ActionReportedFailure(result))
                    {
                        undo.Enabled = true;
                        // Clearing the flag means another Apply requires a new Analyze. Apply
                        // itself stays disabled because it was turned off above.
                        analyzed = false;
                        RecordRecent(title + ": " + result);
                    }
                    else
                    {
                        // When apply reports failure, the snapshot is dropped and Apply is
                        // re-enabled for a retry, while Restore stays disabled.
                        saved = null;
                        boost.Enabled = true;
                        status.Text = result;
                        RecordRecent(title + ": " + result);
                    }
                }
                catch (Exception ex)
                {
                    // On an exception, Restore is left disabled and only Apply is re-enabled.
                    status.Text = "The setting could not be changed: " + ex.Message;
                    boost.Enabled = true;
                }
                finally { boost.Text = "Apply Boost"; }
            };
            undo.Click += delegate
            {
                undo.Enabled = false;
                undo.Text = "Restoring…";
                try
                {
                    // The snapshot from the last successful Apply is handed back so the callee can
                    // write the saved values.
                    var result = restore(saved);
                    status.Text = result;
                    if (!ActionReportedFailure(result))
                    {
                        // After a successful restore, both flags are cleared, so the tile returns
                        // to its starting state and needs Analyze before another Apply.
                        saved = null;
                        analyzed = false;
                        boost.Enabled = false;
                        RecordRecent(title + ": " + result);
                    }
                    else
                    {
                        // A reported failure keeps the snapshot and re-enables Restore so the same
                        // values can be retried.
                        undo.Enabled = true;
                    }
                }
                catch (Exception ex)
                {
                    status.Text = "The previous setting could not be restored: " + ex.Message;
                    // An exception also keeps the snapshot and re-enables Restore for another
                    // attempt.
                    undo.Enabled = true;
                }
                finally { undo.Text = "Restore"; }
            };
            // The help text is attached to the whole tile, not to its individual buttons.
            SetHelp(tile, "This optional registry setting is experimental and does not guarantee higher frame rates. Analyze it first, then compare the same game after restarting Windows. Restore returns the setting to its saved value.");
        }
    }
}
