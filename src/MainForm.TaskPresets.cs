/*
 * Arranges the Gaming dashboard's cards, status tiles and buttons to fit the current page width,
 * adds the debloater page's task preset entry, and builds a menu-delay registry card.
 * ApplyNeonGamingLayout finds the step 1 card and the workflow card by label text and tags. It
 * places action cards in a grid, then stacks the workflow card, readiness tiles, apply card and
 * result card, each positioned from the bottom of the one above it. When those cards are not
 * direct children, it recurses into descendants tagged as general gaming tabs. The task preset
 * dialog opens only while no debloater operation is running.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        const string EditionName = "GarteMex Gaming&Work";
        static readonly int[] EditionPages = { 0, 10, 2, 3, 4, 6, 5, 7, 9, 8 };
        /// <summary>
        /// Read once, when the static fields of the class are initialized.
        /// </summary>
        static readonly int debloaterRestoreWindowsBuild = ReadDebloaterWindowsBuild();

        /// <summary>
        /// Only a TabPage or a control tagged gaming-general-tab is laid out, and anything else
        /// returns at once. The method is meant to run again on resize: each pass moves existing
        /// controls again, and icons are added only on the first pass.
        /// </summary>
        void ApplyNeonGamingLayout(Control page)
        {
            // The Advanced Settings pages host nested dashboard pages;
            // only the Gaming dashboard tab owns this Step workflow.
            if (page == null || ((!(page is TabPage))
                && (Convert.ToString(page.Tag) != "gaming-general-tab"))) {
                return;
            }

            var step1 = page.Controls.OfType<Card>()
                .FirstOrDefault(c => c.Controls.OfType<Label>()
                    .Any(l => l.Text.StartsWith("STEP 1 · OPTIONAL")));
            var workflowCard = page.Controls.OfType<Card>()
                .FirstOrDefault(c => Convert.ToString(c.Tag)
                    == "gaming-step2-workflow");
            // A page without both cards only hosts nested dashboards, so each tagged descendant is
            // laid out on its own. ToArray takes a snapshot of that list before the recursion
            // starts.
            if (step1 == null || workflowCard == null) {
                foreach (Control child in Descendants(page)
                    .Where(c => Convert.ToString(c.Tag)
                        == "gaming-general-tab")
                    .ToArray()) {
                    ApplyNeonGamingLayout(child);
                }
                return;
            }
            LayoutGlobalGpuCards(page, step1);

            int size = step1.Width;

            // First screen is only action + status: compact cards, large orb, one button,
            // and no explanatory Step/body text that can be cramped by narrow tiles.
            var actionCards = step1.Controls.OfType<Control>()
                .Where(c => Convert.ToString(c.Tag) == "gaming-boost-card")
                .ToArray();
            // Example: a width of 700 gives 3 columns and cardWidth (700 - 36 - 16) / 3 = 216.
            // Seven cards then need (7 + 2) / 3 = 3 rows.
            int columns = size >= 800 ? 5 : size >= 650 ? 3 : 2;
            int cardWidth = (size - 36 - (columns - 1) * 8) / columns;
            int rows = (actionCards.Length + columns - 1) / columns;
            // Cards fill row by row. With 3 columns of 216 px, index 4 lands in column 1 of row 1,
            // at x = 18 + 224 = 242 and y = 38 + 153 = 191. The 153 px row pitch minus the 145 px
            // card height leaves the same 8 px gap as between columns.
            for (int i = 0; i < actionCards.Length; i++) {
                var item = actionCards[i];
                // Column formula gives equal outer distances: left margin, inner gaps, and right margin.
                item.Bounds = new Rectangle(
                    18 + i % columns * (cardWidth + 8),
                    38 + i / columns * 153,
                    cardWidth,
                    145);
                item.BackColor = Color.FromArgb(23, 48, 80);
                // Crisp native concept icon beside the title; repeated refreshes must not create a second bitmap.
                if (!item.Controls.OfType<CardIcon>().Any()) {
                    var iconLabel = item.Controls.OfType<Label>().FirstOrDefault();
                    var icon = new CardIcon(IconKind(iconLabel == null ? "Gaming" : iconLabel.Text)) {
                        Bounds = new Rectangle(9, 9, 27, 27),
                        Enabled = false
                    };
                    item.Controls.Add(icon);
                }
                // Every icon, new or old, is resized to 38 px here, so the 27 px bounds set at
                // creation never outlast a pass.
                foreach (var icon in item.Controls.OfType<CardIcon>()) {
                    icon.Bounds = new Rectangle(10, 10, 38, 38);
                    icon.Tag = "concept-icon";
                }
                // Labels are ranked by their current Top, so title, subtitle and detail keep their
                // order even after earlier passes moved them.
                var labels = item.Controls.OfType<Label>().OrderBy(l => l.Top).ToArray();
                if (labels.Length > 0) {
                    labels[0].Bounds = new Rectangle(55, 8, cardWidth - 61, 38);
                    SetContentFont(labels[0], "Segoe UI", 9F, FontStyle.Bold);
                    labels[0].AutoEllipsis = false;
                }
                if (labels.Length > 1) { labels[1].Bounds = new Rectangle(9, 46, cardWidth - 18, 19); SetContentFont(labels[1], 8F); }
                if (labels.Length > 2) { labels[2].Bounds = new Rectangle(9, 66, cardWidth - 18, 20); SetContentFont(labels[2], 7.5F); }
                var buttons = item.Controls.OfType<Button>().ToArray();
                int half = (cardWidth - 22) / 2;
                for (int b = 0; b < buttons.Length; b++) {
                    var button = buttons[b];
                    // Apply Boost and On / Off span the card on the upper row. Other buttons share
                    // the lower row in halves: with cardWidth 216, half is 97, Restore sits at x =
                    // 111 and any other button at x = 8.
                    button.Bounds = button.Text == "Apply Boost" || button.Text == "On / Off" ? new Rectangle(8, 87, cardWidth - 16, 23) : new Rectangle(
                        button.Text == "Restore" ? 14 + half : 8, 114, half, 23);
                    SetContentFont(button, "Segoe UI", 8F, FontStyle.Regular);
                }
            }
            // With 3 rows the height is 44 + 459 = 503, which leaves 14 px below the last card's
            // bottom at 38 + 306 + 145 = 489.
            step1.Height = 44 + rows * 153;

            workflowCard.Top = step1.Bottom + 12;
            // Below 700 px the analyze heading wraps to two lines, so the stage contents move down
            // 48 px. Every later y position in the workflow card adds the same offset.
            int narrowOffset = size < 700 ? 48 : 0;

            var stage = workflowCard.Controls.OfType<Card>()
                .FirstOrDefault(c => c.Controls.OfType<Label>()
                    .Any(l => l.Text == "STEP 1 · ANALYZE"));
            if (stage != null) {
                stage.Tag = "neon-analyze-stage";
                stage.Bounds = new Rectangle(14, 22, size - 28,
                    126 + narrowOffset);
                foreach (var label in stage.Controls.OfType<Label>()) {
                    if (label.Text.StartsWith("STEP 1")) { label.Visible = false; }
                    else if (label.Text.StartsWith("Prepare this computer")) {
                        label.Bounds = new Rectangle(18, narrowOffset > 0 ? 10 : 16,
                            size - (narrowOffset > 0 ? 176 : 230),
                            narrowOffset > 0 ? 48 : 25);
                        SetContentFont(label, "Segoe UI", narrowOffset > 0 ? 12F : 14F,
                            FontStyle.Bold);
                    } else {
                        label.Bounds = new Rectangle(18, narrowOffset > 0 ? 62 : 48, size - (narrowOffset > 0 ? 176 : 230), narrowOffset > 0 ? 58 : 32);
                        SetContentFont(label, narrowOffset > 0 ? 8F : 9F);
                    }
                }
                foreach (var button in stage.Controls.OfType<Button>()) {
                    // Only the launch button stays rectangular. Any other button in the stage
                    // becomes the round analyze orb at the right edge.
                    if (button == gamingLaunchButton) {
                        button.Bounds = new Rectangle(18, 88 + narrowOffset,
                            Math.Min(250, size - 64), 27);
                        SetContentFont(button, "Segoe UI", 8F, FontStyle.Regular);
                    } else {
                        button.Tag = "neon-analyze-orb";
                        button.Bounds = new Rectangle(size - 168, 7, 108, 108);
                        button.AccessibleName = "Analyze Gaming Setup";
                        // The old Region is disposed after the new elliptical one is assigned, so
                        // repeated layout passes release the region they replace.
                        using (var path = new GraphicsPath()) { path.AddEllipse(2, 2, 104, 104);
                            var old = button.Region; button.Region = new Region(path); if (old!=null) old.Dispose(); }
                    }
                }
            }

            foreach (var label in workflowCard.Controls.OfType<Label>()) {
                if (Convert.ToString(label.Tag) == "gaming-step2-heading") {
                    label.Bounds = new Rectangle(18, 5, size - 36, 16);
                } else if (label.Text == "READ-ONLY RESULTS") {
                    label.Bounds = new Rectangle(18, 157 + narrowOffset, size - 36, 18);
                } else if (label.Text.StartsWith("These tiles show")) {
                    label.Bounds = new Rectangle(18, 176 + narrowOffset, size - 36, 17);
                }
            }
            // A null panel array counts as empty, and null entries are dropped, so tile positions
            // are counted only over existing panels.
            var readinessPanels = (gamingReadinessPanels ?? new Panel[0])
                .Where(p => p != null).ToArray();
            // Tiles use their own thresholds, 800 and 550, so at a width of 700 there are 3 tile
            // columns of 216 px.
            int statusColumns = size >= 800 ? 6 : size >= 550 ? 3 : 2;
            int statusWidth = (size - 36 - (statusColumns - 1) * 8)
                / statusColumns;
            for (int i = 0; i < readinessPanels.Length; i++) {
                var panel = readinessPanels[i];
                if (panel == null) { continue; }
                panel.Bounds = new Rectangle(
                    18 + i % statusColumns * (statusWidth + 8),
                    199 + narrowOffset + i / statusColumns * 73,
                    statusWidth, 65);
                panel.BackColor = Color.FromArgb(21, 46, 77);
                var labels = panel.Controls.OfType<Label>().OrderBy(l => l.Top)
                    .ToArray();
                if (labels.Length > 0) {
                    labels[0].Bounds = new Rectangle(8, 6, statusWidth - 16, 29);
                    SetContentFont(labels[0], "Segoe UI", 8F, FontStyle.Bold);
                }
                if (labels.Length > 1) {
                    labels[1].Bounds = new Rectangle(8, 36, statusWidth - 16, 26);
                    SetContentFont(labels[1], 8F);
                }
            }
            // The division rounds up. With no tiles this is 0, and the apply card moves up to 204
            // + narrowOffset.
            int readinessRows = (readinessPanels.Length + statusColumns - 1)
                / statusColumns;
            // The apply card sits 5 px after the last tile row. For example, with 6 tiles in 3
            // columns and no narrowOffset offset, it sits at 204 + 2*73 = 350.
            int applyCardTop = 204 + narrowOffset + readinessRows * 73;
            var applyCard = workflowCard.Controls.OfType<Card>()
                .FirstOrDefault(c => c.Controls.OfType<Label>()
                    .Any(l => l.Text == "WINDOWS CHANGES"));
            if (applyCard != null) {
                applyCard.Location = new Point(14, applyCardTop); applyCard.Height = 87; }
            // The workflow card ends 4 px below the 87 px apply card. Its height is set even when
            // no apply card was found.
            workflowCard.Height = applyCardTop + 91;
            // The result card is found by either of two heading texts, so layouts with either step
            // numbering are handled.
            var result = page.Controls.OfType<Card>()
                .FirstOrDefault(c => c.Controls.OfType<Label>()
                    .Any(l => l.Text.StartsWith("STEP 3 · APPLY")
                        || l.Text.StartsWith("STEP 5 · APPLY")));
            if (result != null) {
                result.Top = workflowCard.Bottom + 12;
            }
            // General dashboard pages are fixed full-width cards whose parent
            // TabPage provides the children's coordinate origin. Their height
            // must therefore be supplied to the visible page.
            if (Convert.ToString(page.Tag) == "gaming-general-tab" && page.Parent != null) {
                // DefaultIfEmpty keeps Max from throwing on a page with no children, in which case
                // the height becomes 12.
                int required = page.Controls.Cast<Control>().Select(c => c.Bottom).DefaultIfEmpty(0).Max() + 12;
                page.Parent.Height = required;
                page.Height = required;
            }
        }
        private void AddTaskPresetButton()
        {
            debloatPresetGlow = new Card { Tag = "debloat-preset-glow" };
            debloaterPage.Controls.Add(debloatPresetGlow);
            // Sent behind the page's other controls so the order label and the button added after
            // it draw on top.
            debloatPresetGlow.SendToBack();
            debloatPresetOrder = LabelAt(debloaterPage, "1  Automatic Debloat    →    2  Heavy Windows Task Debloater", 0, 0, 460, 20, 8, Color.FromArgb(120, 225, 255));
            debloatPresetOrder.Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold); debloatPresetOrder.BringToFront();
            taskPresetButton = ButtonAt(debloaterPage, "Heavy Windows Task Debloater", 220, 720, 220, 36, true);
            taskPresetButton.Font = new Font("Segoe UI Semibold", 8F);
            // Each click goes through ShowTaskPreset, which checks for a running operation before
            // opening the dialog.
            taskPresetButton.Click += delegate { ShowTaskPreset(); }; SetHelp(taskPresetButton, "Review scheduled task states before applying; unavailable tasks are skipped and original states are saved for Restore.");
        }

        void ShowTaskPreset()
        {
            // Checked on every click. While DebloaterBusy is true, no dialog opens, so task
            // changes cannot start during another Windows operation.
            if (DebloaterBusy) { MessageBox.Show(this, "Wait for the current Windows operation to finish.", "Operation in progress"); return; }
            // Modal; the using block disposes the dialog once it closes.
            using (var dialog = new TaskPresetDialog()) { dialog.ShowDialog(this); }
        }

        /// <summary>
        /// Builds one fixed-position card per call, so calling it twice on the same page adds a
        /// second card.
        /// </summary>
        void AddWindowsMenuDelay(TabPage page)
        {
            // One owned card and exact registry choice created once.
            var windowsMenu = new AdvancedDebloatChoice { Id = "windows-menu-delay", Path = @"Control Panel\Desktop", Name = "MenuShowDelay", TextValue = "0" };
            Card card = new Card { Location = new Point(30, 755), Size = new Size(510, 174) };
            page.Controls.Add(card);
            LabelAt(card, "Faster Windows Menus", 20, 14, 470, 26, 13, Color.White);
            LabelAt(card, "Set menu delay to 0 ms for quicker submenu response. Sign out"
                + " and back in to refresh Windows.", 20, 48, 470, 42, 9, Color.FromArgb(179, 199, 223));
            Label state = LabelAt(card, "", 20, 94, 470, 30, 8, Color.FromArgb(167, 210, 246));
            Button apply = ButtonAt(card, "Apply · 0 ms", 20, 132, 225, 30, true);
            Button restore = ButtonAt(card, "Restore", 265, 132, 225, 30, false);
            // AdvancedSettingControls reads the state and runs Apply and Restore for this choice.
            var menuDelay = new AdvancedSettingControls { choice = windowsMenu, state = state, apply = apply, restore = restore, self = this };
            // The refresh and run delegates point back at this instance's own methods.
            menuDelay.refresh = menuDelay.RefreshState;
            menuDelay.run = menuDelay.RunChoice;
            apply.Click += menuDelay.Apply;
            restore.Click += menuDelay.Restore;
            // Runs once right away, so the state label shows the current value before any button
            // is clicked.
            menuDelay.RefreshState();
        }

        /// <summary>
        /// Plain field holder for one debloat entry. MinBuild and MaxBuild are kept as strings, not
        /// numbers.
        /// </summary>
        private sealed class DebloatOption
        {
            public string Id;
            public string Label;
            public string Description;
            public string Category;
            public string Recommendation;
            public string RegistryFile;
            public string RemovalMethod;
            public string RegistryUndoFile;
            public string MinBuild;
            public string MaxBuild;
        }

        /// <summary>
        /// Holds a vertical band of controls. Top and Bottom are plain ints set by callers, and
        /// Items is created with each instance and, being readonly, never replaced.
        /// </summary>
        private sealed class ContentRow
        {
            public int Top;
            public int Bottom;
            public readonly List<Control> Items = new List<Control>();
        }
    }
}
