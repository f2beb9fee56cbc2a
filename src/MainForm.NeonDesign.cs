/*
 * Restyles the main form into a dark blue scheme and then pins the dashboard and PC Boost cards to
 * fixed pixel positions. ApplyNeonDesign recolours the controls that Descendants returns, restyles
 * the sidebar brand card and nav buttons, and resizes some dashboard parts. It then calls
 * ApplyConceptLayout, which overwrites several of those sizes. Controls are found by type, by
 * exact text, by Tag, by current position or by their index in the form's parallel arrays.
 * Renaming a label or moving a control elsewhere can therefore make a rule silently stop matching.
 * ApplyConceptLayout also removes and disposes some controls.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Management;
using Microsoft.Win32;

namespace TorlaVo {
    public partial class MainForm : Form {

        /// <summary>
        /// The row heights and orb bounds set here are replaced by ApplyConceptLayout, but only
        /// when dashboardScanCard is not null; otherwise these values are the ones that remain.
        /// </summary>
        void ApplyNeonDesign() {
            NeonSurface(this); BackColor = Color.FromArgb(30, 86, 126);
            foreach (Control control in Descendants(this)) {
                ShadowTitleLabel title = control as ShadowTitleLabel;
                // The new size depends on the current one: 24pt or larger becomes 27pt, anything
                // smaller becomes 19pt, so a 20pt title ends up 19pt bold.
                if (title != null) { title.Font = new Font("Segoe UI", title.Font.Size >= 24 ? 27 : 19, FontStyle.Bold); title.ForeColor = Color.FromArgb(242, 245, 255); }
                Panel panel = control as Panel;
                // Only opaque plain panels in a dark bluish range are recoloured, and panels 2px
                // tall or less keep their colour. For example, (20,40,80) passes every test, while
                // (120,40,80) fails on red.
                if (panel != null && !(panel is Card) && !(panel is GamingSidebar) && panel.BackColor.A == 255) { Color c = panel.BackColor; if (c.R < 100 && c.G < 110 && c.B < 150 && c.B > c.R && panel.Height > 2) panel.BackColor = Color.FromArgb(16, 36, 62); }
                RichTextBox box = control as RichTextBox; if (box != null) box.BackColor = Color.FromArgb(13, 31, 54);
                ListView list = control as ListView; if (list != null) { list.BackColor = Color.FromArgb(13, 31, 54); list.ForeColor = Color.FromArgb(222, 233, 250); }
            }
            foreach (GamingSidebar sidebar in Descendants(this).OfType<GamingSidebar>()) {
                // The brand card is recognised only by sitting exactly at Top 10; if it moves, no
                // brand styling is applied.
                Card brand = sidebar.Controls.OfType<Card>().FirstOrDefault(c => c.Top == 10);
                if (brand != null) {
                    brand.Flat = true; brand.BackColor = Color.FromArgb(3, 10, 22);
                    // Labels are matched by exact text, and every other label in the brand card is
                    // hidden.
                    foreach (Label l in brand.Controls.OfType<Label>()) if (l.Text == "GarteMex") { l.Location = new Point(16, 8); l.Size = new Size(220, 48); l.Font = new Font("Segoe UI", 27, FontStyle.Bold); l.ForeColor = Color.White; }
                    else if (l.Text == "GAMING & PRODUCTIVITY") { l.Location = new Point(19, 60); l.Font = new Font("Segoe UI", 8, FontStyle.Regular); l.ForeColor = Color.FromArgb(137, 205, 255); }
                    else l.Visible = false;
                }
                foreach (SidebarNavButton button in Descendants(sidebar).OfType<SidebarNavButton>()) button.Font = new Font("Segoe UI", 10, FontStyle.Regular);
            }
            if (dashboardHeader != null) foreach (Label l in dashboardHeader.Controls.OfType<Label>()) if (Convert.ToString(l.Tag) == "dashboard-tagline") l.Visible = false;
            // The Tag is set before Invalidate so that the card's next repaint already sees the
            // new value.
            if (dashboardScanCard != null) { dashboardScanCard.Tag = "neon-dashboard"; dashboardScanCard.Invalidate();
            }
            if (dashboardOrb != null) { dashboardOrb.Size = new Size(110, 110); dashboardOrb.Location = new Point(475, 340); }
            // A null scanRows array is treated as empty and null entries are skipped, so no
            // exception is raised before the form has built its rows.
            foreach (Card row in scanRows ?? new Card[0]) if (row != null) { row.Height = 94; foreach (CardIcon icon in row.Controls.OfType<CardIcon>()) { icon.Size = new Size(42, 42); icon.Location = new Point(10, 16); } }
            ApplyConceptLayout();
            Invalidate(true);
        }

        /// <summary>
        /// Returns early without a scan card; past that point dashboardScannerWorkspace,
        /// dashboardScanStatus, the cleanup card, the orb, the side cards and the scanDetails,
        /// scanSummaries and scanTimes arrays are used without null checks. Those arrays must be
        /// indexed in step with scanRows.
        /// </summary>
        void ApplyConceptLayout() {
            if (dashboardScanCard == null) return;
            dashboardScanCard.Height = 548;
            dashboardScannerWorkspace.Top = 14; dashboardScannerWorkspace.Height = 160;
            foreach (Card row in scanRows ?? new Card[0]) if (row != null) {
                row.Height = 104;
                // The fourth row is relabelled and its icon replaced. ToArray takes a copy so
                // removing icons does not disturb the enumeration.
                if (Array.IndexOf(scanRows, row) == 3) {
                    foreach (Label title in row.Controls.OfType<Label>().Where(l => l.Text == "Privacy")) title.Text = "History cleanup";
                    scanDetails[3].Text = "Review cleanup options.\nYou choose what to remove.";
                    foreach (CardIcon old in row.Controls.OfType<CardIcon>().ToArray()) { row.Controls.Remove(old); old.Dispose(); }
                    row.Controls.Add(new CardIcon(CardIconKind.History));
                }
                // Runs after the replacement above, so the new History icon also gets these
                // bounds.
                foreach (CardIcon icon in row.Controls.OfType<CardIcon>()) { icon.Bounds = new Rectangle(12, 25, 60, 60); icon.Tag = "concept-icon"; }
                foreach (Label label in row.Controls.OfType<Label>()) {
                    // The detail, summary and time labels are found through the row's index in the
                    // parallel arrays. The remaining title label is recognised by its old
                    // position. Bands stack at 13, 40, 73 and 89 inside the 104px row.
                    if (label == scanDetails[Array.IndexOf(scanRows, row)]) { label.Bounds = new Rectangle(82, 40, 155, 31); SetContentFont(label, 8); }
                    else if (label == scanSummaries[Array.IndexOf(scanRows, row)]) label.Bounds = new Rectangle(82, 73, 155, 15);
                    else if (label == scanTimes[Array.IndexOf(scanRows, row)]) label.Bounds = new Rectangle(82, 89, 155, 13);
                    else if (label.Top < 25 && label.Left < 100) { label.Bounds = new Rectangle(82, 13, 155, 26); SetContentFont(label, "Segoe UI", 12, FontStyle.Bold); }
                }
            }
            dashboardScanStatus.Bounds = new Rectangle(250, 180, 560, 28); dashboardScanStatus.TextAlign = ContentAlignment.MiddleCenter; SetContentFont(dashboardScanStatus, "Segoe UI", 14, FontStyle.Bold);
            dashboardWindowsCleanupCard.Bounds = new Rectangle(0, 220, 1060, 328);
            // Labels not matched by text or as the summary are stacked in the bottom band at y
            // 284.
            foreach (Control control in dashboardWindowsCleanupCard.Controls) if (control is Label l) {
                if (l.Text == "WINDOWS CLEANUP") { l.Bounds = new Rectangle(360, 8, 340, 22); l.TextAlign = ContentAlignment.MiddleCenter; }
                else if (l.Text == "10 areas checked together") { l.Bounds = new Rectangle(360, 31, 340, 24); l.TextAlign = ContentAlignment.MiddleCenter; }
                else if (l == windowsCleanupSummary) { l.Bounds = new Rectangle(360, 224, 340, 48); l.TextAlign = ContentAlignment.MiddleCenter; l.AutoEllipsis = true; }
                else { l.Bounds = new Rectangle(360, 284, 340, 40); l.TextAlign = ContentAlignment.MiddleCenter; }
            }
            for (int i = 0; i < windowsCleanupChecks.Length; i++) {
                // Entries form two columns of five. For example, i = 7 gives x 744 and y 8 + 2*43
                // = 94.
                Control panel = windowsCleanupChecks[i].Parent; panel.Bounds = new Rectangle(i < 5 ? 28 : 744, 8 + i % 5 * 43, 288, 39); panel.BackColor = Color.FromArgb(10, 22, 43);
                windowsCleanupTitles[i].Bounds = new Rectangle(48, 1, 230, 18); SetContentFont(windowsCleanupTitles[i], 9);
                windowsCleanupInfo[i].Bounds = new Rectangle(48, 20, 230, 17); SetContentFont(windowsCleanupInfo[i], 8);
                foreach (CardIcon icon in panel.Controls.OfType<CardIcon>()) { icon.Bounds = new Rectangle(5, 2, 35, 35); icon.Tag = "concept-icon"; }
            }
            // The orb spans x 451 to 609, centred at 530, which is half the 1060-wide cleanup
            // card. BringToFront draws it over the cards it overlaps.
            dashboardOrb.Bounds = new Rectangle(451, 278, 158, 158); dashboardOrb.BringToFront();
            // The first side card goes on the left and every later one at x 744. Labels below Top
            // 20 become the 260-wide body text; the others stay 228 wide so the 18px icon at x 254
            // fits beside them.
            for (int i = 0; i < dashboardSideCards.Count; i++) { Control c = dashboardSideCards[i]; c.Bounds = new Rectangle(i == 0 ? 28 : 744, 470, 288, 68);
                foreach (Label l in c.Controls.OfType<Label>()) { l.Width = l.Top > 20 ? 260 : 228; if (l.Top > 20) { l.Top = 25; l.Height = 40; } }
                foreach (CardIcon icon in c.Controls.OfType<CardIcon>()) icon.Bounds = new Rectangle(254, 4, 18, 18);
                c.BringToFront();
            }
            if (dashboardMemory != null) { dashboardMemory.Bounds = new Rectangle(30, 704, 1060, 116);
                foreach (Control c in dashboardMemory.Controls) {
                    // Labels are matched by text first; any leftover label at Left 700 or more
                    // moves to the right, and the rest sit above the progress bar.
                    if (c is Label l) { if (l.Text == "MEMORY CLEANUP") { l.Text = "Memory cleanup"; l.Bounds = new Rectangle(70, 13, 230, 26); SetContentFont(l, "Segoe UI", 14, FontStyle.Bold); }
                        else if (l.Text == "Release reclaimable RAM") { l.Bounds = new Rectangle(70, 43, 260, 22); SetContentFont(l, 10); }
                        else if (l.Text.StartsWith("Use before")) l.Bounds = new Rectangle(70, 84, 290, 18);
                        else if (l.Left >= 700) l.Bounds = new Rectangle(740, 12, 280, 34);
                        else l.Bounds = new Rectangle(350, 19, 380, 24);
                    } else if (c is ScanProgressBar) c.Bounds = new Rectangle(350, 62, 380, 16);
                    else if (c is CardIcon) { c.Bounds = new Rectangle(16, 25, 43, 43); c.Tag = "concept-icon"; }
                    else if (c is Button b) c.Bounds = new Rectangle(b == memoryClean ? 870 : 740, 58, b == memoryClean ? 172 : 120, 38);
                }
            }
            if (dashboardMeters != null) { dashboardMeters.Bounds = new Rectangle(30, 834, 1060, 168);
                foreach (Control c in dashboardMeters.Controls) {
                    if (c is LiveMetersPanel) c.Bounds = new Rectangle(12, 26, 1036, 108);
                    else if (c is Button) c.Top = 139;
                    else if (c is Panel && c.Height < 3) c.Top = 136;
                    else if (c is Label && c.Top > 70) c.Top = 141;
                }
            }
            // && binds tighter than ||, so this removes the two plan buttons and the "POWER PLAN"
            // label. It iterates over a copied array because the loop removes items from Controls.
            if (dashboardMeters != null) foreach (Control c in dashboardMeters.Controls.Cast<Control>().ToArray()) if (c is Button && (c.Text == "Balanced" || c.Text == "High Performance") || c is Label && c.Text == "POWER PLAN") { dashboardMeters.Controls.Remove(c); c.Dispose(); }
            TabPage pc = Pages.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Text == "PC Boost");
            // Only cards that hold an "Analyze" button and are at most 110px tall are relaid out;
            // if no "PC Boost" tab exists, nothing happens.
            if (pc != null) foreach (Card card in Descendants(pc).OfType<Card>().Where(c => c.Controls.OfType<Button>().Any(b => b.Text == "Analyze") && c.Height <= 110)) {
                foreach (CardIcon i in card.Controls.OfType<CardIcon>()) { i.Bounds = new Rectangle(14, 21, 48, 48); i.Tag = "concept-icon"; }
                // A label above Top 15 is the heading strip, and labels between 15 and 40 become
                // the 11pt bold name.
                foreach (Label l in card.Controls.OfType<Label>()) if (l.Top < 15) l.Bounds = new Rectangle(77, 6, card.Width - 88, 14); else { l.Left = 77; l.Width = card.Width - 90; if (l.Top < 40) SetContentFont(l, "Segoe UI", 11, FontStyle.Bold); }
                // Sorting by Left keeps the buttons' visual order. Three equal widths share the
                // space after the 78px icon margin; a 300-wide card gives w = 66 and buttons at x
                // 78, 149 and 220.
                Button[] buttons = card.Controls.OfType<Button>().OrderBy(b => b.Left).ToArray(); int w = (card.Width - 102) / 3;
                for (int i = 0; i < buttons.Length; i++) buttons[i].Bounds = new Rectangle(78 + i * (w + 5), card.Height - 27, w, 22);
            }
        }

    }
}
