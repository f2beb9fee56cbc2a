/*
 * Lays out the PC boost and gaming tab pages of the main form, placing cards, labels, icons and
 * buttons from the page's current client size. On the PC boost page, the CPU configuration card
 * and the service grouping card are laid out first. The remaining cards then go into two columns
 * chosen by their recorded original X and are stacked by original Y, with row height taken from
 * the height left below the CPU card. For the gaming page, CompactGamingPage turns off scrolling,
 * subscribes a size handler once and runs ApplyCompactGamingLayout. That method uses
 * gamingLayoutInProgress and gamingLayoutClientSize to skip reentrant calls and repeated sizes,
 * calls the core layout, then always calls ApplyNeonGamingLayout. The legacy gaming layout finds
 * its controls by display text, Tag or field reference and stacks them as five steps, spreading
 * spare height between the steps.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds the PC boost page grid: the CPU card and service grouping card are placed by
        /// their own helpers, then every other Card on the page becomes a fixed-height cell in a
        /// two-column grid below them.
        /// </summary>
        private void ApplyCompactPcBoostLayout(TabPage page)
        {
            // Nothing is laid out while neonSizing is set or the window is minimized, so columns
            // and rows are never computed from a minimized window's client size.
            if (neonSizing || WindowState == FormWindowState.Minimized) { return; }

            Card[] cards = page.Controls.OfType<Card>().ToArray();
            // Convert.ToString turns a null Tag into an empty string, so untagged cards never
            // match here.
            Card cpuCard = cards.FirstOrDefault(x => Convert.ToString(x.Tag) == "cpu-configuration-card");
            if (cpuCard != null) { LayoutCpuConfigurationCard(cpuCard); }
            if (cpuCard != null) { LayoutServiceGroupingCard(cpuCard); }
            // The service grouping card is excluded through the serviceGroupingCard field, so it
            // stays out of the grid even when no CPU card was found.
            Card[] remaining = cards.Where(x => !ReferenceEquals(x, cpuCard) && !ReferenceEquals(x, serviceGroupingCard)).ToArray();
            // Using the recorded original position keeps the column choice stable across passes;
            // otherwise a card already moved into the right column would be judged by its new
            // Left. Cards with no recorded position fall back to their current location.
            Func<Card, int> originalX = c => originalContentPositions.ContainsKey(c) ? originalContentPositions[c].X : c.Left;
            Func<Card, int> originalY = c => originalContentPositions.ContainsKey(c) ? originalContentPositions[c].Y : c.Top;
            // A card whose original X is below 500 goes to the left column, and any other card
            // goes to the right. Each column is ordered by original Y, so the designed
            // top-to-bottom order is kept.
            Card[] left = remaining.Where(c => originalX(c) < 500).OrderBy(originalY).ToArray();
            Card[] right = remaining.Where(c => originalX(c) >= 500).OrderBy(originalY).ToArray();

            int margin = 30;
            int gap = 18;
            // Worked example: a client width of 900 gives (900 - 60 - 18) / 2 = 411, and
            // rightColumn = 30 + 411 + 18 = 459. A width of 600 would give 261, which is raised to
            // the 320 floor.
            int columnWidth = Math.Max(320, (page.ClientSize.Width - margin * 2 - gap) / 2);
            int rightColumn = margin + columnWidth + gap;
            int rows = Math.Max(left.Length, right.Length);
            // The grid starts 12 pixels below the CPU card, or at a fixed 145 when there is none.
            int start = cpuCard == null ? 145 : cpuCard.Bottom + 12;
            int bottomPadding = 18;
            // Math.Max(1, rows) avoids a division by zero when there are no cards. Example: height
            // 700, start 300 and 4 rows give (700 - 300 - 18) / 4 = 95, so cardHeight = min(96,
            // 90) = 90, buttonTop = 62 and compact is false.
            int rowSpace = Math.Max(58, (page.ClientSize.Height - start - bottomPadding) / Math.Max(1, rows));
            int cardHeight = Math.Min(96, rowSpace - 5);
            int buttonTop = cardHeight - 28;
            bool compact = cardHeight < 68;
            // Scrolling is switched off because the grid is sized to the page's visible height
            // instead of scrolling.
            page.AutoScrollMinSize = Size.Empty;
            page.AutoScroll = false;

            // Places one card in column 0 or 1 at the given row. Its children are restyled by
            // role, with smaller offsets and fonts in compact mode.
            Action<Card, int, int> position = (card, column, row) =>
            {
                card.Location = new Point(column == 0 ? margin : rightColumn, start + row * rowSpace);
                card.Size = new Size(columnWidth, cardHeight);

                // Labels are matched by their Tag role; labels with any other Tag keep their
                // position and font in this loop.
                foreach (Control child in card.Controls)
                {
                    Label label = child as Label;
                    if (label != null)
                    {
                        string role = Convert.ToString(label.Tag);
                        if (role == "pc-boost-category")
                        {
                            label.Location = new Point(14, compact ? 2 : 3);
                            label.Size = new Size(columnWidth - 28, compact ? 9 : 11);
                            SetContentFont(label, 6F);
                        }
                        else if (role == "pc-boost-title")
                        {
                            label.Location = new Point(14, compact ? 11 : 18);
                            label.Size = new Size(columnWidth - 28, compact ? 13 : 22);
                            SetContentFont(label, compact ? 8F : 11F);
                        }
                        else if (role == "pc-boost-status")
                        {
                            label.Location = new Point(14, compact ? 25 : 45);
                            label.Size = new Size(columnWidth - 28, compact ? 12 : 20);
                            SetContentFont(label, compact ? 7F : 8F);
                            label.AutoEllipsis = true;
                        }
                    }
                    else if (child is Button)
                    {
                        // The button's index counts only Button children, in control-collection
                        // order. Example: columnWidth 411 gives buttonWidth (411 - 98) / 3 = 104,
                        // so buttons sit at x = 76, 185 and 294.
                        int buttonIndex = Array.IndexOf(card.Controls.OfType<Button>().ToArray(), (Button)child);
                        int buttonWidth = Math.Max(60, (columnWidth - 98) / 3);
                        child.Location = new Point(76 + buttonIndex * (buttonWidth + 5), buttonTop);
                        child.Size = new Size(buttonWidth, 23);
                        SetContentFont(child, "Segoe UI Semibold", 8F, FontStyle.Regular);
                    }
                }

                // In non-compact mode every label is moved to x = 76, overriding the x = 14 set
                // above. This clears the 46-pixel icon drawn at x = 14.
                if (!compact)
                {
                    foreach (var label in card.Controls.OfType<Label>()) { label.Left = 76; label.Width = columnWidth - 88; }
                }

                // Icons shrink from 46 to 28 pixels in compact mode, and each one's Tag is
                // overwritten with "concept-icon".
                foreach (var icon in card.Controls.OfType<CardIcon>()) { icon.Bounds = new Rectangle(14, compact ? 12 : 22, compact ? 28 : 46, compact ? 28 : 46); icon.Tag = "concept-icon"; }
            };

            for (int i = 0; i < left.Length; i++) { position(left[i], 0, i); }
            for (int i = 0; i < right.Length; i++) { position(right[i], 1, i); }
        }

        /// <summary>
        /// Prepares the gaming page for compact layout and lays it out once immediately; later size
        /// changes are handled by CompactGamingPageSizeChanged.
        /// </summary>
        private void CompactGamingPage(TabPage page)
        {
            page.AutoScrollMinSize = Size.Empty;
            page.AutoScroll = false;
            // Removing the handler before adding it keeps a single subscription when this method
            // runs more than once on the same page.
            page.SizeChanged -= CompactGamingPageSizeChanged;
            page.SizeChanged += CompactGamingPageSizeChanged;
            ApplyCompactGamingLayout(page);
        }

        private void CompactGamingPageSizeChanged(object sender, EventArgs e)
        {
            var page = sender as TabPage;
            // Refreshes are queued only for a visible page while the window is in the Normal
            // state, so maximized or minimized windows do not trigger them here.
            if (page != null && page.Visible && WindowState == FormWindowState.Normal)
            {
                QueueGamingLayoutRefresh(page);
            }
        }

        /// <summary>
        /// Places the gaming page as a vertical sequence of step cards at fixed offsets, finding
        /// each control by its text, Tag or a field reference.
        /// </summary>
        private void LegacyApplyCompactGamingLayout(TabPage page)
        {
            Label title = page.Controls.OfType<Label>().FirstOrDefault(x => x.Text == "Gaming performance");
            Label description = page.Controls.OfType<Label>().FirstOrDefault(x => x.Text.StartsWith("Analyze this gaming setup"));
            // With top = 56 the step tops are 152, 224, 358, 446 and 688, and the content ends at
            // 804. Spare height is height - 18 - 804; for a height of 902 that is 80, adding 20,
            // 40, 60 and 80 to the four later steps.
            int top = 56;
            int analyzeTop = 96 + top;
            int readinessTop = analyzeTop + 72;
            int improvementsTop = readinessTop + 134;
            int gamingTop = improvementsTop + 88;
            int sessionTop = gamingTop + 242;
            int remaining = Math.Max(0, page.ClientSize.Height - 18 - (sessionTop + 116));
            readinessTop += remaining / 4;
            improvementsTop += remaining / 2;
            gamingTop += remaining * 3 / 4;
            sessionTop += remaining;
            int cardX = 54;
            // Cards span the page less 54 pixels on each side, never narrower than 600.
            int cardWidth = Math.Max(600, page.ClientSize.Width - 108);

            if (title != null) { title.Location = new Point(30, 12 + top); title.Size = new Size(Math.Max(400, page.ClientSize.Width - 60), 46); SetContentFont(title, 20F); }
            if (description != null) { description.Location = new Point(32, 62 + top); description.Size = new Size(Math.Max(400, page.ClientSize.Width - 64), 24); SetContentFont(description, 9F); }

            var cards = page.Controls.OfType<Card>().ToArray();
            Card analyze = cards.FirstOrDefault(x => x.Controls.OfType<Label>().Any(l => l.Text == "STEP 1 · ANALYZE"));
            if (analyze != null)
            {
                analyze.Location = new Point(cardX, analyzeTop);
                analyze.Size = new Size(cardWidth, 64);
                foreach (Control child in analyze.Controls)
                {
                    // Only the heading, the title and the gamingSummary label are kept; any other
                    // label in the analyze card is hidden.
                    if (child is Label label) {
                        if (label.Text.StartsWith("STEP 1")) { label.Location = new Point(18, 5); label.Size = new Size(300, 16); SetContentFont(label, "Segoe UI Semibold", 8F, FontStyle.Bold); }
                        else if (label.Text == "Prepare this computer for smoother gaming") { label.Location = new Point(18, 20); label.Size = new Size(Math.Max(400, cardWidth - 330), 23); SetContentFont(label, 12F); }
                        else if (ReferenceEquals(label, gamingSummary)) { label.Location = new Point(18, 43); label.Size = new Size(Math.Max(400, cardWidth - 330), 17); SetContentFont(label, 8F); }
                        else { label.Visible = false; }
                    }
                    else if (child is Button button) {
                        // The launch button sits in the lower half of the card's right edge, and
                        // any other button takes the upper slot at the same x.
                        if (ReferenceEquals(button, gamingLaunchButton)) { button.Location = new Point(cardWidth - 265, 35); button.Size = new Size(245, 21); SetContentFont(button, "Segoe UI Semibold", 7F, FontStyle.Regular); }
                        else { button.Location = new Point(cardWidth - 265, 4); button.Size = new Size(245, 24); SetContentFont(button, "Segoe UI Semibold", 8F, FontStyle.Regular); }
                    }
                }
            }
            Card readiness = cards.FirstOrDefault(x => Convert.ToString(x.Tag) == "gaming-readiness-frame");
            // The readiness frame is sent to the back so the heading, help text and status tiles
            // placed over it stay visible; they are brought to the front after positioning.
            if (readiness != null) { readiness.Location = new Point(cardX, readinessTop + 32); readiness.Size = new Size(cardWidth, 96); readiness.SendToBack(); }
            Label readinessHeading = page.Controls.OfType<Label>().FirstOrDefault(x => Convert.ToString(x.Tag) == "gaming-readiness-heading");
            if (readinessHeading != null) { readinessHeading.Location = new Point(cardX + 18, readinessTop); readinessHeading.Size = new Size(500, 16); SetSmallContentFont(readinessHeading); }
            Label readinessHelp = page.Controls.OfType<Label>().FirstOrDefault(x => x.Text.StartsWith("These tiles show what Windows reports"));
            if (readinessHelp != null) { readinessHelp.Location = new Point(cardX + 18, readinessTop + 16); readinessHelp.Size = new Size(cardWidth - 36, 14); SetSmallContentFont(readinessHelp); }
            // Example: a 792-wide frame gives tiles (792 - 60) / 3 = 244 wide with 12-pixel gaps.
            int statusWidth = readiness == null ? 315 : (readiness.Width - 60) / 3;
            int statusGap = 12;
            int statusLeft = readiness == null ? 45 : readiness.Left + 18;
            int statusTop = readiness == null ? readinessTop + 38 : readiness.Top + 5;
            if (gamingReadinessPanels != null)
            {
                for (int i = 0; i < gamingReadinessPanels.Length; i++)
                {
                    Panel tile = gamingReadinessPanels[i];
                    if (tile == null) { continue; }
                    // Indices 1, 2, 4, 5, 6 and 7 map to slots 0 to 5, which fill a three-column
                    // grid: 1, 2 and 4 on the first row and 5, 6 and 7 on the second, 42 pixels
                    // apart.
                    int slot = Array.IndexOf(new[] { 1, 2, 4, 5, 6, 7 }, i);
                    int column = slot % 3; int row = slot / 3;
                    tile.Location = new Point(statusLeft + column * (statusWidth + statusGap), statusTop + row * 42);
                    tile.Size = new Size(statusWidth, 38);
                    Label[] labels = tile.Controls.OfType<Label>().ToArray();
                    // In each tile, the first label in collection order goes to the top line and
                    // the second label sits below it.
                    if (labels.Length > 0) { labels[0].Location = new Point(10, 3); labels[0].Size = new Size(statusWidth - 20, 13); SetContentFont(labels[0], "Segoe UI Semibold", 7.5F, FontStyle.Regular); }
                    if (labels.Length > 1) { labels[1].Location = new Point(10, 17); labels[1].Size = new Size(statusWidth - 20, 22); SetContentFont(labels[1], "Segoe UI", 7.5F, FontStyle.Regular); }
                }
            }
            if (readinessHeading != null) { readinessHeading.BringToFront(); }
            if (readinessHelp != null) { readinessHelp.BringToFront(); }
            if (gamingReadinessPanels != null) { foreach (Panel status in gamingReadinessPanels) { if (status != null) { status.BringToFront(); } } }
            Card improvements = cards.FirstOrDefault(x => x.Controls.OfType<Label>().Any(l => l.Text.StartsWith("STEP 3")));
            if (improvements != null) { improvements.Location = new Point(cardX, improvementsTop); improvements.Size = new Size(cardWidth, 80);
                foreach (Control control in improvements.Controls) { if (control is Label label) { if (label.Text.StartsWith("STEP 3")) { label.Location = new Point(18, 7); label.Size = new Size(520, 15); SetSmallContentFont(label); } else if (label.Text.StartsWith("Select only what you want")) { label.Location = new Point(18, 24); label.Size = new Size(Math.Max(400, cardWidth - 340), 18); SetContentFont(label, 9F); } else { label.Location = new Point(cardWidth - 312, 27); label.Size = new Size(295, 16); SetSmallContentFont(label); } } }
                if (gamingImprovementPanels != null)
                {
                    // Only improvement panels 0 and 3 are placed, side by side. For cardWidth 792
                    // each tile is (792 - 56) / 2 = 368 wide.
                    foreach (int index in new[] { 0, 3 })
                    {
                        Panel panel = gamingImprovementPanels[index]; if (panel == null) { continue; }
                        int column = index == 0 ? 0 : 1;
                        int tileWidth = (cardWidth - 56) / 2;
                        panel.Location = new Point(18 + column * (tileWidth + 16), 42);
                        panel.Size = new Size(tileWidth, 32);
                        // gamingChecks, gamingImprovementTitles and gamingImprovementStates are
                        // read with the same index as the panel, so they are treated as parallel
                        // arrays.
                        CheckBox check = gamingChecks[index]; if (check != null) { check.Location = new Point(8, 7); }
                        if (gamingImprovementTitles[index] != null) { gamingImprovementTitles[index].Location = new Point(34, 3); gamingImprovementTitles[index].Size = new Size(tileWidth - 50, 14); }
                        if (gamingImprovementStates[index] != null) { gamingImprovementStates[index].Location = new Point(34, 17); gamingImprovementStates[index].Size = new Size(tileWidth - 50, 14); }
                    }
                }
            }
            Card gaming = cards.FirstOrDefault(x => x.Controls.OfType<Label>().Any(l => l.Text.StartsWith("STEP 4 · OPTIONAL")));
            if (gaming != null) { gaming.Location = new Point(cardX, gamingTop); gaming.Size = new Size(cardWidth, 234);
                Label[] labels = gaming.Controls.OfType<Label>().ToArray();
                foreach (Label label in labels)
                {
                    if (label.Text.StartsWith("STEP 4")) { label.Location = new Point(18, 4); label.Size = new Size(520, 16); SetContentFont(label, "Segoe UI Semibold", 8F, FontStyle.Bold); }
                    else { label.Location = new Point(18, 20); label.Size = new Size(cardWidth - 36, 13); SetSmallContentFont(label); }
                }
                // Boost cards are found by Tag and laid out four per row, 64 pixels tall.
                Control[] gamingBoosts = gaming.Controls.Cast<Control>().Where(x => Convert.ToString(x.Tag) == "gaming-boost-card").ToArray();
                for (int i = 0; i < gamingBoosts.Length; i++)
                {
                    Control card = gamingBoosts[i];
                    int row = i / 4;
                    int column = i % 4;
                    // When the last row holds exactly two cards, it is shifted one column right to
                    // center it. With 6 cards, 6 % 4 = 2 and row 1 equals 6 / 4, so cards 4 and 5
                    // land in columns 1 and 2.
                    if ((gamingBoosts.Length % 4) == 2 && row == gamingBoosts.Length / 4) { column += 1; }
                    int boostWidth = (gaming.Width - 56) / 4;
                    card.Location = new Point(18 + column * (boostWidth + 8), 38 + row * 64);
                    card.Size = new Size(boostWidth, 64);
                    // Labels are ordered by Top so the first, second and third lines are assigned
                    // by vertical position, not by collection order.
                    Label[] text = card.Controls.OfType<Label>().OrderBy(x => x.Top).ToArray();
                    if (text.Length > 0) { text[0].Location = new Point(8, 3); text[0].Size = new Size(card.Width - 16, 15); text[0].AutoEllipsis = true; SetContentFont(text[0], "Segoe UI Semibold", 8F, FontStyle.Bold); }
                    if (text.Length > 1) { text[1].Location = new Point(8, 18); text[1].Size = new Size(card.Width - 16, 12); SetSmallContentFont(text[1]); text[1].AutoEllipsis = false; }
                    if (text.Length > 2) { text[2].Location = new Point(8, 30); text[2].Size = new Size(card.Width - 16, 11); SetSmallContentFont(text[2]); }
                    foreach (Control child in card.Controls)
                    {
                        Button button = child as Button; if (button == null) { continue; }
                        int buttonIndex = Array.IndexOf(card.Controls.OfType<Button>().ToArray(), button);
                        int buttonWidth = (card.Width - 24) / 3;
                        button.Location = new Point(8 + buttonIndex * (buttonWidth + 2), 44);
                        button.Size = new Size(buttonWidth, 17);
                        // The "Apply Boost" button uses a 6-point font, and every other button
                        // uses 7-point.
                        SetContentFont(button, "Segoe UI Semibold", button.Text == "Apply Boost" ? 6F : 7F, FontStyle.Regular);
                    }
                }
            }
            Card session = cards.FirstOrDefault(x => x.Controls.OfType<Label>().Any(l => l.Text.StartsWith("STEP 5 · APPLY")));
            if (session != null) { session.Location = new Point(cardX, sessionTop); session.Size = new Size(cardWidth, 116);
                // Session labels are matched by their text, and any unmatched label is hidden.
                // Apply and Undo are stacked on the left, and tool buttons follow in a
                // three-column grid on the right.
                foreach (Control control in session.Controls) { if (control is Label label) { if (label.Text.StartsWith("STEP 5")) { label.Location = new Point(16, 7); label.Size = new Size(255, 15); SetSmallContentFont(label); } else if (label.Text == "RELATED WINDOWS SETTINGS") { label.Location = new Point(274, 7); label.Size = new Size(Math.Max(300, cardWidth - 292), 15); SetSmallContentFont(label); } else if (label.Text.StartsWith("Only the boxes")) { label.Location = new Point(16, 25); label.Size = new Size(250, 44); SetContentFont(label, 7.5F); } else if (label.Text.StartsWith("Choose a shortcut")) { label.Location = new Point(274, 21); label.Size = new Size(Math.Max(300, cardWidth - 292), 12); SetSmallContentFont(label); } else { label.Visible = false; } } else if (control is Button button) {
                    if (ReferenceEquals(button, gamingApply)) { button.Location = new Point(16, 73); button.Size = new Size(220, 18); SetContentFont(button, "Segoe UI Semibold", 7F, FontStyle.Regular); }
                    else if (ReferenceEquals(button, gamingUndo)) { button.Location = new Point(16, 94); button.Size = new Size(220, 18); SetContentFont(button, "Segoe UI Semibold", 7F, FontStyle.Regular); }
                    else { int index = gamingSessionTools == null ? -1 : Array.IndexOf(gamingSessionTools, button); if (index >= 0) { int column = index % 3; int row = index / 3; int toolWidth = (cardWidth - 310) / 3; button.Location = new Point(274 + column * (toolWidth + 12), 39 + row * 18); button.Size = new Size(toolWidth, 16); SetContentFont(button, "Segoe UI Semibold", 7.5F, FontStyle.Regular); } } }
                } }
            // Because spare height is pushed into sessionTop, contentBottom reaches the page
            // height only when the height is under 822 (804 + 18); only then is scrolling turned
            // on, with 12 pixels of extra room.
            int contentBottom = sessionTop + 116; page.AutoScroll = contentBottom > page.ClientSize.Height; page.AutoScrollMinSize = page.AutoScroll ? new Size(0, contentBottom + 12) : Size.Empty;
        }

        /// <summary>
        /// Entry point for gaming layout. It skips reentrant calls and unchanged sizes, runs
        /// ApplyCompactGamingLayoutCore, and then always runs ApplyNeonGamingLayout unless it
        /// returned early.
        /// </summary>
        private void ApplyCompactGamingLayout(Control page)
        {
            if (neonSizing) { return; }
            if (gamingLayoutInProgress || page == null || page.IsDisposed) { return; }
            // The gaming tab is recognised by its Text. Its size is taken from the parent's client
            // size, which is measured at the container instead of the tab page itself.
            bool isGamingPage = page is TabPage && ((TabPage)page).Text == "Gaming";
            Size pageSize = isGamingPage && page.Parent != null ? page.Parent.ClientSize : page.ClientSize;
            // A repeat call at the last completed size returns without any layout, including the
            // neon pass.
            if (isGamingPage && gamingLayoutClientSize == pageSize) { return; }
            gamingLayoutInProgress = true;
            try
            {
                ApplyCompactGamingLayoutCore(page);
            }
            finally
            {
                // Because this runs in finally, the flag is cleared and the size is recorded even
                // if the core layout throws. A failed pass at that size is then skipped by the
                // check above until the size changes.
                gamingLayoutInProgress = false;
                if (isGamingPage) { gamingLayoutClientSize = pageSize; }
                ApplyNeonGamingLayout(page);
            }
        }
    }
}
