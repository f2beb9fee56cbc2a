/*
 * Re-lays out the dashboard header and the Gaming, PC Boost and Tips tab pages into compact fixed
 * positions and font sizes. It also wires the tab control and form events that keep page scrolling
 * and the Gaming layout current. Controls are found by exact or prefix label text, by Tag strings,
 * or by reference to form fields such as gamingSummary and gamingApply, and every font goes
 * through SetContentFont. ConfigureResponsivePageScrolling records a content width per page in
 * responsiveContentWidths before attaching handlers. Selecting the Gaming tab, showing the form,
 * or resizing it in Normal state then re-runs the Gaming layout and scroll refresh.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Management;
namespace TorlaVo {
public partial class MainForm : Form {
    /// <summary>
    /// Each section sits behind a null check, so a missing header, page or card just skips that
    /// section. Because matching depends on exact label texts and Tag strings, renaming any of them
    /// elsewhere quietly turns off its layout without raising an error.
    /// </summary>
    private void IncreaseGamingAndBoostContent()
    {
        if (dashboardHeader != null)
        {
            // The title is matched by its full text and the subtitle by prefix only, so the
            // subtitle may carry changing text after "Start with a scan".
            Label title = dashboardHeader.Controls.OfType<Label>().FirstOrDefault(x => x.Text == "Your PC at a glance");
            Label subtitle = dashboardHeader.Controls.OfType<Label>().FirstOrDefault(x => x.Text.StartsWith("Start with a scan"));
            if (title != null) { title.Location = new Point(36, 16); title.Size = new Size(1040, 48); SetContentFont(title, 27F); }
            if (subtitle != null) { subtitle.Location = new Point(38, 66); subtitle.Size = new Size(1040, 21); SetContentFont(subtitle, 9.5F); }
        }
        if (dashboardHeader != null)
        {
            Label tagline = dashboardHeader.Controls.OfType<Label>().FirstOrDefault(x => Convert.ToString(x.Tag) == "dashboard-tagline");
            if (tagline != null)
            {
                // The tagline takes the right 30% of the header: a 1200 px wide header gives
                // taglineLeft 840 and a tagline width of 1200 - 840 - 16 = 344.
                int taglineLeft = (int)Math.Round(dashboardHeader.Width * 0.70);
                tagline.Location = new Point(taglineLeft, 45);
                tagline.Size = new Size(dashboardHeader.Width - taglineLeft - 16, 40);
                tagline.TextAlign = ContentAlignment.TopRight;
                SetContentFont(tagline, 20F);
                // This runs after the title and subtitle were set to 1040 px, so it narrows them
                // again to end 24 px before the tagline, with a floor of 100. A label at Left 36
                // becomes 840 - 36 - 24 = 780 wide.
                foreach (Label other in dashboardHeader.Controls.OfType<Label>().Where(x => !ReferenceEquals(x, tagline))) { other.Width = Math.Max(100, taglineLeft - other.Left - 24); }
                tagline.BringToFront();
            }
        }
        TabPage page = Pages.TabPages.Cast<TabPage>().FirstOrDefault(x => x.Text == "Gaming");
        if (page != null)
        {
            Label gamingIntro = page.Controls.OfType<Label>().FirstOrDefault(x => x.Text.StartsWith("Analyze this gaming setup"));
            if (gamingIntro != null) { SetContentFont(gamingIntro, 9.5F); }
            // The null-coalescing fallback lets a null panel array iterate nothing instead of
            // throwing.
            foreach (Panel pill in gamingReadinessPanels ?? new Panel[0])
            {
                if (pill == null) continue;
                pill.Height = 36;
                Label[] labels = pill.Controls.OfType<Label>().ToArray();
                // The first and second labels are taken in control collection order, not by screen
                // position, so the order the labels were added decides which one gets the larger
                // font.
                if (labels.Length > 0) { labels[0].Location = new Point(9, 2); labels[0].Size = new Size(pill.Width - 18, 14); SetContentFont(labels[0], 9F); }
                if (labels.Length > 1) { labels[1].Location = new Point(9, 17); labels[1].Size = new Size(pill.Width - 18, 18); SetContentFont(labels[1], 8.5F); }
            }
            Card[] cards = page.Controls.OfType<Card>().ToArray();
            Card step1 = cards.FirstOrDefault(x => x.Controls.OfType<Label>().Any(l => l.Text.StartsWith("STEP 1")));
            if (step1 != null)
            {
                step1.Height = 64;
                // Inside the STEP 1 card, labels are matched by text or by reference to
                // gamingSummary, and all other labels keep their layout.
                foreach (Control c in Descendants(step1))
                {
                    Label stepLabel = c as Label;
                    if (stepLabel != null)
                    {
                        if (stepLabel.Text.StartsWith("STEP 1")) { stepLabel.Location = new Point(16, 3); stepLabel.Size = new Size(340, 14); SetContentFont(stepLabel, 8.5F); }
                        else if (stepLabel.Text == "Prepare this computer for smoother gaming") { stepLabel.Location = new Point(16, 18); stepLabel.Size = new Size(600, 20); SetContentFont(stepLabel, 12F); }
                        else if (ReferenceEquals(stepLabel, gamingSummary)) { stepLabel.Location = new Point(16, 39); stepLabel.Size = new Size(600, 17); SetContentFont(stepLabel, 8.5F); }
                    }
                    Button btn = c as Button;
                    if (btn != null)
                    {
                        // Buttons are right-aligned 246 px from the card's right edge.
                        // gamingLaunchButton sits lower at y 35 and is 21 tall, and every other
                        // button goes to y 4 with a height of 23.
                        btn.Location = new Point(step1.Width - 246, ReferenceEquals(btn, gamingLaunchButton) ? 35 : 4);
                        btn.Size = new Size(230, ReferenceEquals(btn, gamingLaunchButton) ? 21 : 23);
                        SetContentFont(btn, 8F);
                    }
                }
            }
            // Each card is tested for STEP 3 and STEP 4 on its own. A card carrying both labels
            // would get both layouts, and the later STEP 4 height of 238 would win.
            foreach (Card improvement in cards)
            {
                Label step3 = improvement.Controls.OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("STEP 3"));
                if (step3 != null)
                {
                    improvement.Height = 78;
                    foreach (Label step3Label in improvement.Controls.OfType<Label>())
                    {
                        if (step3Label.Text.StartsWith("STEP 3")) { step3Label.Location = new Point(16, 5); step3Label.Size = new Size(540, 14); SetContentFont(step3Label, 8.5F); }
                        else if (step3Label.Text.StartsWith("Select only what you want")) { step3Label.Location = new Point(16, 21); step3Label.Size = new Size(610, 18); SetContentFont(step3Label, 9.2F); }
                        else { step3Label.Location = new Point(improvement.Width - 270, 22); step3Label.Size = new Size(250, 16); SetContentFont(step3Label, 8.2F); }
                    }
                    // With i += 3 and i < 4, only indexes 0 and 3 are laid out, side by side.
                    // gamingChecks, gamingImprovementTitles and gamingImprovementStates are
                    // indexed the same way, so they must be non-null with at least four entries
                    // whenever the panel array exists.
                    if (gamingImprovementPanels != null) for (int i = 0; i < 4; i += 3)
                        {
                            Panel card = gamingImprovementPanels[i];
                            if (card == null) continue;
                            // For a 900 px card, the left panel sits at x 16 and the right one at
                            // 16 + 450 - 8 = 458, each 428 wide.
                            card.Location = new Point(16 + (i == 0 ? 0 : improvement.Width / 2 - 8), 40);
                            card.Size = new Size(improvement.Width / 2 - 22, 33);
                            CheckBox check = gamingChecks[i];
                            if (check != null) check.Location = new Point(8, 8);
                            if (gamingImprovementTitles[i] != null) { gamingImprovementTitles[i].Location = new Point(32, 3); gamingImprovementTitles[i].Size = new Size(card.Width - 42, 14); SetContentFont(gamingImprovementTitles[i], 9F); }
                            if (gamingImprovementStates[i] != null) { gamingImprovementStates[i].Location = new Point(32, 17); gamingImprovementStates[i].Size = new Size(card.Width - 42, 14); SetContentFont(gamingImprovementStates[i], 8.3F); }
                        }
                }
                Label step4 = improvement.Controls.OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("STEP 4"));
                if (step4 != null)
                {
                    improvement.Height = 238;
                    Label[] step4Labels = improvement.Controls.OfType<Label>().ToArray();
                    foreach (Label step4Label in step4Labels)
                    {
                        if (step4Label.Text.StartsWith("STEP 4")) { step4Label.Location = new Point(16, 3); step4Label.Size = new Size(520, 14); SetContentFont(step4Label, 8.5F); }
                        else { step4Label.Location = new Point(16, 18); step4Label.Size = new Size(improvement.Width - 32, 16); SetContentFont(step4Label, 8.2F); }
                    }
                    Control[] boosts = improvement.Controls.Cast<Control>().Where(x => Convert.ToString(x.Tag) == "gaming-boost-card").ToArray();
                    // Four columns fit between 16 px side margins and three 8 px gaps, which
                    // together take 56 px. A 900 px card gives (900 - 56) / 4 = 211 per column.
                    int actionWidth = (improvement.Width - 56) / 4;
                    for (int i = 0; i < boosts.Length; i++)
                    {
                        Control boostCard = boosts[i];
                        int row = i / 4, column = i % 4;
                        // When the last row holds exactly two cards, they shift one column right
                        // to sit centred. With six cards, indexes 4 and 5 land on row 1 in columns
                        // 1 and 2.
                        if (boosts.Length % 4 == 2 && row == boosts.Length / 4) column += 1;
                        // Rows are 66 px apart with 64 px tall cards, leaving a 2 px gap below
                        // each card.
                        boostCard.Location = new Point(16 + column * (actionWidth + 8), 34 + row * 66);
                        boostCard.Size = new Size(actionWidth, 64);
                        // Labels are ordered by their current Top, so their existing vertical
                        // order decides which one becomes the 8 pt heading and which become the
                        // smaller lines.
                        Label[] cardLabels = boostCard.Controls.OfType<Label>().OrderBy(x => x.Top).ToArray();
                        if (cardLabels.Length > 0) { cardLabels[0].Location = new Point(8, 2); cardLabels[0].Size = new Size(boostCard.Width - 16, 12); SetContentFont(cardLabels[0], 8F); }
                        if (cardLabels.Length > 1) { cardLabels[1].Location = new Point(8, 14); cardLabels[1].Size = new Size(boostCard.Width - 16, 13); SetContentFont(cardLabels[1], 7.2F); }
                        if (cardLabels.Length > 2) { cardLabels[2].Location = new Point(8, 27); cardLabels[2].Size = new Size(boostCard.Width - 16, 10); SetContentFont(cardLabels[2], 6.6F); }
                        foreach (Control btn in boostCard.Controls)
                        {
                            Button actionButton = btn as Button;
                            // Each button's slot is its position among the card's buttons, with
                            // three per row. For a 211 px card the step is (187 / 3) + 4 = 66 and
                            // the width is 179 / 3 = 59.
                            if (actionButton != null) { int index = Array.IndexOf(boostCard.Controls.OfType<Button>().ToArray(), actionButton); actionButton.Location = new Point(8 + index * ((boostCard.Width - 24) / 3 + 4), 37); actionButton.Size = new Size((boostCard.Width - 32) / 3, 17); SetContentFont(actionButton, 7F); }
                        }
                    }
                }
            }
            // Step3CardTop returns -1 when no card carries a STEP 3 label, so the restacking below
            // runs only when that card exists.
            if (Step3CardTop(page, cards) >= 0)
            {
                // Each card is stacked under the one before, so the STEP 4 card must be sized
                // before its Bottom is read.
                Card step3Card = cards.FirstOrDefault(x => x.Controls.OfType<Label>().Any(l => l.Text.StartsWith("STEP 3")));
                Card step4Card = cards.FirstOrDefault(x => x.Controls.OfType<Label>().Any(l => l.Text.StartsWith("STEP 4")));
                Card step5Card = cards.FirstOrDefault(x => x.Controls.OfType<Label>().Any(l => l.Text.StartsWith("STEP 5")));
                if (step3Card != null && step4Card != null && step5Card != null)
                {
                    // The STEP 4 card starts 5 px below STEP 3, and STEP 5 starts 8 px below STEP
                    // 4.
                    step4Card.Top = step3Card.Bottom + 5;
                    step5Card.Top = step4Card.Bottom + 8;
                    // The height only grows to at least 118 and is never reduced, so a taller STEP
                    // 5 card keeps its size.
                    step5Card.Height = Math.Max(step5Card.Height, 118);
                    foreach (Control c in step5Card.Controls)
                    {
                        Label applyLabel = c as Label;
                        if (applyLabel != null)
                        {
                            if (applyLabel.Text.StartsWith("STEP 5") || applyLabel.Text == "RELATED WINDOWS SETTINGS") SetContentFont(applyLabel, 8.5F);
                            else if (applyLabel.Text.StartsWith("Only the boxes")) { applyLabel.Location = new Point(14, 22); applyLabel.Size = new Size(215, 41); SetContentFont(applyLabel, 8.5F); }
                            else if (applyLabel.Text.StartsWith("Choose a shortcut")) { applyLabel.Location = new Point(240, 20); applyLabel.Size = new Size(step5Card.Width - 255, 15); SetContentFont(applyLabel, 8.1F); }
                        }
                        Button applyCardButton = c as Button;
                        if (applyCardButton != null)
                        {
                            if (ReferenceEquals(applyCardButton, gamingApply)) { applyCardButton.Location = new Point(14, 68); applyCardButton.Size = new Size(200, 21); }
                            else if (ReferenceEquals(applyCardButton, gamingUndo)) { applyCardButton.Location = new Point(14, 92); applyCardButton.Size = new Size(200, 21); }
                            else
                            {
                                // A button that is neither gamingApply nor gamingUndo is placed
                                // only if it appears in gamingSessionTools; other buttons keep
                                // their position but still get the 7.8 pt font below.
                                int toolIndex = gamingSessionTools == null ? -1 : Array.IndexOf(gamingSessionTools, applyCardButton);
                                // Session tools fill a three-column grid to the right of the apply
                                // and undo buttons, with rows 18 px apart. toolIndex 4 gives
                                // column 1, row 1, so y = 39 + 18 = 57.
                                if (toolIndex >= 0) { applyCardButton.Location = new Point(240 + (toolIndex % 3) * ((step5Card.Width - 255) / 3), 39 + (toolIndex / 3) * 18); applyCardButton.Size = new Size((step5Card.Width - 275) / 3, 16); }
                            }
                            SetContentFont(applyCardButton, 7.8F);
                        }
                    }
                }
            }
            // The optional and apply cards are matched by their fuller headings. This pass repeats
            // the boost grid layout but sets the button row by label count, at y 42 with three
            // labels and y 39 otherwise.
            Card optionalCard = cards.FirstOrDefault(x => x.Controls.OfType<Label>().Any(l => l.Text.StartsWith("STEP 4 · OPTIONAL")));
            Card applyCard = cards.FirstOrDefault(x => x.Controls.OfType<Label>().Any(l => l.Text.StartsWith("STEP 5 · APPLY")));
            if (optionalCard != null)
            {
                optionalCard.Height = 238;
                Control[] boostCards = optionalCard.Controls.Cast<Control>().Where(x => Convert.ToString(x.Tag) == "gaming-boost-card").ToArray();
                for (int i = 0; i < boostCards.Length; i++)
                {
                    Control boostCard = boostCards[i];
                    int row = i / 4, column = i % 4;
                    if (boostCards.Length % 4 == 2 && row == boostCards.Length / 4) column += 1;
                    int actionWidth = (optionalCard.Width - 56) / 4;
                    boostCard.Location = new Point(16 + column * (actionWidth + 8), 34 + row * 66);
                    boostCard.Size = new Size(actionWidth, 64);
                    Label[] cardLabels = boostCard.Controls.OfType<Label>().OrderBy(x => x.Top).ToArray();
                    if (cardLabels.Length > 0) { cardLabels[0].Location = new Point(8, 2); cardLabels[0].Size = new Size(boostCard.Width - 16, 12); SetContentFont(cardLabels[0], 8F); }
                    if (cardLabels.Length > 1) { cardLabels[1].Location = new Point(8, 14); cardLabels[1].Size = new Size(boostCard.Width - 16, 13); SetContentFont(cardLabels[1], 7.2F); }
                    if (cardLabels.Length > 2) { cardLabels[2].Location = new Point(8, 27); cardLabels[2].Size = new Size(boostCard.Width - 16, 10); SetContentFont(cardLabels[2], 6.6F); }
                    foreach (Control child in boostCard.Controls)
                    {
                        Button actionButton = child as Button;
                        if (actionButton != null) { int index = Array.IndexOf(boostCard.Controls.OfType<Button>().ToArray(), actionButton); int width = (boostCard.Width - 32) / 3; actionButton.Location = new Point(8 + index * (width + 4), cardLabels.Length > 2 ? 42 : 39); actionButton.Size = new Size(width, 17); SetContentFont(actionButton, 7F); }
                    }
                }
                // The apply card is restacked 8 px under the optional card after the optional
                // card's height is set, so its position follows the final height.
                if (applyCard != null) applyCard.Top = optionalCard.Bottom + 8;
            }
        }
        TabPage boostPage = Pages.TabPages.Cast<TabPage>().FirstOrDefault(x => x.Text == "PC Boost");
        // CompactPcBoostPage runs before the CPU configuration card is looked up and laid out
        // separately.
        if (boostPage != null) CompactPcBoostPage(boostPage);
        // The CPU card is found by its Tag and excluded from the generic card pass below, so its
        // own layout is not overwritten.
        Card cpuConfiguration = boostPage == null ? null : boostPage.Controls.OfType<Card>().FirstOrDefault(x => Convert.ToString(x.Tag) == "cpu-configuration-card");
        if (cpuConfiguration != null) LayoutCpuConfigurationCard(cpuConfiguration);
        if (boostPage != null) foreach (Card card in boostPage.Controls.OfType<Card>().Where(x => !ReferenceEquals(x, cpuConfiguration)))
            {
                foreach (Control c in card.Controls)
                {
                    Label label = c as Label;
                    if (label != null)
                    {
                        string tag = Convert.ToString(label.Tag);
                        if (tag == "pc-boost-category") { label.Location = new Point(12, 1); label.Size = new Size(card.Width - 24, 11); SetContentFont(label, 7.5F); }
                        else if (tag == "pc-boost-title") { label.Location = new Point(12, 13); label.Size = new Size(card.Width - 24, 18); SetContentFont(label, 10F); }
                        else if (tag == "pc-boost-status") { label.Location = new Point(12, 31); label.Size = new Size(card.Width - 24, 13); SetContentFont(label, 8.5F); }
                    }
                    Button button = c as Button;
                    if (button != null)
                    {
                        // Buttons keep their Left and Width and are pinned 18 px above the card's
                        // bottom with a 16 px height, leaving 2 px below them.
                        button.Location = new Point(button.Left, card.Height - 18);
                        button.Size = new Size(button.Width, 16);
                        SetContentFont(button, 7.5F);
                    }
                }
            }
        TabPage tipsPage = Pages.TabPages.Cast<TabPage>().FirstOrDefault(x => x.Text == "Tips");
        if (tipsPage != null) foreach (Card card in tipsPage.Controls.OfType<Card>())
            {
                // Only labels tagged "performance-tip" are resized, to the card width minus 28.
                // Their position is left unchanged.
                foreach (Label line in card.Controls.OfType<Label>()) if (Convert.ToString(line.Tag) == "performance-tip") { line.Size = new Size(card.Width - 28, 16); SetContentFont(line, 8.5F); }
            }
    }
    /// <summary>
    /// Returns the Top of the first card holding a STEP 3 label, or -1 when there is none.
    /// </summary>
    private int Step3CardTop(TabPage page, Card[] cards) { Card step3 = cards.FirstOrDefault(x => x.Controls.OfType<Label>().Any(l => l.Text.StartsWith("STEP 3"))); return step3 == null ? -1 : step3.Top; }
    private void ConfigureScrollFreeViews()
    {
        ConfigureDashboardViews();
        CompactComputerOverview();
        // The loop starts at 1, so the first tab page is never paginated, and the "Windows
        // Debloater" page is skipped as well.
        for (int i = 1; i < Pages.TabPages.Count; i++) if (Pages.TabPages[i].Text != "Windows Debloater") PaginatePage(Pages.TabPages[i]);
        // The flag is set only after the dashboard views, the overview and every page have been
        // processed.
        scrollFreeViewsReady = true;
    }
    private void ConfigureResponsivePageScrolling()
    {
        // Each handler is removed before it is added, so calling this method again never attaches
        // a handler twice.
        Pages.Selecting -= ResponsivePageSelecting;
        Pages.Selecting += ResponsivePageSelecting;
        Pages.SelectedIndexChanged -= ResponsivePageSelectionChanged;
        Pages.SelectedIndexChanged += ResponsivePageSelectionChanged;
        SizeChanged -= ResponsiveFormSizeChanged;
        SizeChanged += ResponsiveFormSizeChanged;
        Shown -= ResponsiveFormShown;
        Shown += ResponsiveFormShown;

        foreach (TabPage page in Pages.TabPages)
        {
            // This is the rightmost child edge; DefaultIfEmpty makes it 0 for a page with no
            // controls.
            int childRight = page.Controls.Cast<Control>().Select(x => x.Right).DefaultIfEmpty(0).Max();
            // The content width is the larger of the client width and the widest content plus
            // right padding of at least 8. A 1000 px client with a child ending at 1180 and no
            // padding gives 1188.
            responsiveContentWidths[page] = Math.Max(page.ClientSize.Width, Math.Max(childRight, page.AutoScrollMinSize.Width) + Math.Max(8, page.Padding.Right));

            if (page.Text == "Gaming")
            {
                // The Gaming page is pinned to its client width, so it never records content wider
                // than what is visible.
                responsiveContentWidths[page] = page.ClientSize.Width;
            }

            page.SizeChanged -= ResponsivePageSizeChanged;
            page.SizeChanged += ResponsivePageSizeChanged;
            page.Layout -= ResponsivePageLayoutChanged;
            page.Layout += ResponsivePageLayoutChanged;
        }

        // One refresh runs after every page has a recorded width and its handlers are attached.
        RefreshAllResponsivePageScroll();
    }
    private void ResponsivePageSelecting(object sender, TabControlCancelEventArgs e)
    {
        // Only selections of the Gaming tab do work; other tabs and null pages return at once.
        if (e.TabPage == null || e.TabPage.Text != "Gaming")
        {
            return;
        }
        // The layout and icon clamping run before the scroll refresh, so the refresh sees the
        // final control sizes.
        ApplyCompactGamingLayout(e.TabPage);
        ClampCardIcons(e.TabPage);
        RefreshResponsivePageScroll(e.TabPage);
    }
    private void ResponsiveFormShown(object sender, EventArgs e)
    {
        // The Pages null check lets this handler run without error when the tab control is absent.
        TabPage gamingPage = Pages == null ? null : Pages.TabPages.Cast<TabPage>().FirstOrDefault(x => x.Text == "Gaming");
        if (gamingPage != null)
        {
            QueueGamingLayoutRefresh(gamingPage);
        }
    }
    private void ResponsiveFormSizeChanged(object sender, EventArgs e)
    {
        // Nothing is recalculated while the form is minimized.
        if (WindowState == FormWindowState.Minimized)
        {
            return;
        }

        RefreshAllResponsivePageScroll();

        // The Gaming layout is re-queued only in Normal state. A maximized resize refreshes
        // scrolling but does not re-queue the Gaming layout.
        if (WindowState == FormWindowState.Normal && Pages != null)
        {
            TabPage gamingPage = Pages.TabPages.Cast<TabPage>().FirstOrDefault(x => x.Text == "Gaming");
            if (gamingPage != null)
            {
                QueueGamingLayoutRefresh(gamingPage);
            }
        }
    }
}}
