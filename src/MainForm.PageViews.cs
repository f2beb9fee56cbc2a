/*
 * Lays out and restyles pages of the main form. It switches between grouped control sets on a tab
 * and places cards on the GPU, CPU and Activity pages from fixed design coordinates, then refits
 * some of them whenever their page resizes. CompactNeonWindow scales the whole form by 0.86,
 * rescales fonts and stored widths, re-runs the page layouts and pins the form size. The integrity
 * card's per-control design bounds are cached in integrityLayoutBounds and scaled against
 * integrityDesignWidth, so both must change together when the form is scaled. The neonSizing flag
 * makes the resize handlers skip their work while scaling runs, and NeonSurface styles each
 * control in the tree once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        // This targeted layout pass adapts the GPU page to any window size
        // without controlling the machine or changing any system setting.
        private void ApplyCompactGpuOptimizationLayout(Control page)
        {
            // A null or disposed page is ignored, because the lookups below would otherwise touch
            // missing or destroyed controls.
            if (page == null || page.IsDisposed) { return; }
            // Cards are found by their Tag string; Convert.ToString turns a null Tag into an empty
            // string, so untagged cards never match.
            Card intro = page.Controls.OfType<Card>().FirstOrDefault(x => Convert.ToString(x.Tag) == "gpu-guide-intro");
            Card nvidiaCard = page.Controls.OfType<Card>().FirstOrDefault(x => Convert.ToString(x.Tag) == "gpu-guide-nvidia");
            Card amdCard = page.Controls.OfType<Card>().FirstOrDefault(x => Convert.ToString(x.Tag) == "gpu-guide-amd");
            // All three cards are required; if any one is missing, nothing moves and the page
            // keeps its designed layout.
            if (intro == null || nvidiaCard == null || amdCard == null) { return; }
            const int margin = 18, gap = 18, content = 320;
            // The card width fills the page less an 18 px margin on each side, with a floor of
            // 320. A 900 px client gives 864; a 300 px client still gives 320, so the cards
            // overflow rather than shrink.
            int cardWidth = Math.Max(content, page.ClientSize.Width - (2 * margin));
            // Below 820 px the GPU cards stack at full width; otherwise each takes half less the
            // gap, so 864 gives (864 - 18) / 2 = 423.
            bool stacked = cardWidth < 820;
            int splitWidth = stacked ? cardWidth : (cardWidth - gap) / 2;
            intro.Location = new Point(margin, 18);
            intro.Size = new Size(cardWidth, 72);
            foreach (Label label in intro.Controls.OfType<Label>())
            {
                // Only labels at least 12 px from the left edge stretch to the card width less
                // their offset and the margin, with a 100 px floor.
                if (label.Left >= 12) { label.Width = Math.Max(100, cardWidth - label.Left - margin); }
            }
            nvidiaCard.Location = new Point(margin, 104);
            nvidiaCard.Size = new Size(splitWidth, 354);
            // When stacked, the AMD card sits at y 470, which is 104 plus the 354 card height plus
            // 12. Side by side, it shares y 104 to the right of the NVIDIA card and the gap.
            amdCard.Location = new Point(stacked ? margin : margin + splitWidth + gap, stacked ? 470 : 104);
            amdCard.Size = new Size(splitWidth, 354);
            foreach (Card gpuCard in new[] { nvidiaCard, amdCard })
            {
                foreach (Label label in gpuCard.Controls.OfType<Label>())
                {
                    // Labels that are a single digit are skipped, so they keep their designed
                    // size.
                    if (label.Text.Length == 1 && char.IsDigit(label.Text[0])) { continue; }
                    // This reads the card's ClientSize after the card was resized above, so the
                    // cards must be sized before their labels.
                    if (label.Left >= 12) { label.Width = Math.Max(100, gpuCard.ClientSize.Width - label.Left - margin); }
                }
            }
        }

/// <summary>
/// Matching on the page text is exact and case-sensitive, and any page not listed gets the two
/// generic view names.
/// </summary>
private static string[] ViewTitles(string page)
        {
            // These views organize the already existing tested functionality.
            // Every displayed tool remains the original control, event handler
            // and backend call; no duplicate destructive action is introduced.
            switch (page)
            {
                case "CPU & Performance": return new[] { "CPU settings", "Computer overview" };
                case "Gaming": return new[] { "Optional Gaming Boosts", "Analyze, results & changes", "Apply & undo" };
                case "Windows": return new[] { "Windows settings", "Windows tune" };
                case "Cooling": return new[] { "Power & cooling", "Diagnostics" };
                case "Prerequisites": return new[] { "Core runtimes", "Compatibility", "Optional runtimes", "More runtimes" };
                case "Activity": return new[] { "History & recovery", "Integrity & repair" };
                case "System tools": return new[] { "Disk & apps", "Security & system", "Recovery" };
                case "Tips": return new[] { "Gaming preparation", "Display & capture", "Maintenance" };
                case "PC Boost": return new[] { "Power & storage", "Network & Windows", "GPU & display",
                    "Startup & processes", "Services" };
                default: return new[] { "Overview", "More" };
            }
        }

        private void ShowPageView(TabPage page, int index)
        {
            List<List<Control>> views;
            // Pages without registered views are ignored. An index outside the list hides every
            // view.
            if (!contentViews.TryGetValue(page, out views)) { return; }
            for (int i = 0; i < views.Count; i++)
                foreach (Control control in views[i]) { control.Visible = i == index; }
            List<Button> actionButtons;
            // The page's registered action buttons are hidden whichever view is selected.
            if (contentViewButtons.TryGetValue(page, out actionButtons))
            { foreach (Button button in actionButtons) { button.Visible = false; } }
        }

        private void PolishActivityPage(TabPage page)
        {
            foreach (Control c in page.Controls)
            {
                // Only cards below y 500 and at least 250 px tall are restyled; every other
                // control is left as designed.
                if (!(c is Card) || c.Top <= 500 || c.Height < 250) { continue; }
                // The card that holds integrityOutput gets 380 px, and any other matching card
                // gets 280.
                c.Height = integrityOutput != null && object.ReferenceEquals(integrityOutput.Parent, c) ? 380 : 280;
                foreach (Control child in c.Controls)
                {
                    if (child is RichTextBox)
                    {
                        if (object.ReferenceEquals(child, integrityOutput))
                        {
                            // This details box belongs to the main card but is not part
                            // of this activity view. Existing verification code writes it.
                            child.Visible = false;
                        }
                        else
                        {
                            // Other rich text boxes move into a fixed 1020 × 118 area and are
                            // brought to the front so siblings do not cover them.
                            child.Location = new Point(20, 148);
                            child.Size = new Size(1020, 118);
                            child.Visible = true;
                            child.BringToFront();
                        }
                    }
                    else if (child is Button) { child.Height = object.ReferenceEquals(child, integrityAbortButton) ? 24 : 38; }
                }
            }
        }

        private void FitIntegrityCard(Control card, TabPage page)
        {
            // Nothing happens while the form is being scaled or is minimized, so widths are never
            // computed from the minimized size.
            if (neonSizing || WindowState == FormWindowState.Minimized) { return; }
            // The delegate is declared before it is assigned so the lambda can call itself for
            // nested children.
            Action<Control, double> resize = null;
            resize = delegate(Control parent, double ratio)
            {
                foreach (Control child in parent.Controls)
                {
                    Rectangle original;
                    // Each control's first-seen bounds are cached and reused on later calls, so
                    // repeated resizes scale from the same base instead of compounding. Only X and
                    // width scale; Y and height keep their base values.
                    if (!integrityLayoutBounds.TryGetValue(child, out original))
                    { original = child.Bounds; integrityLayoutBounds[child] = original; }
                    // With a ratio of 1.2, a child at X 20 with width 480 becomes X 24 with width
                    // 576. Widths never drop below 1.
                    child.SetBounds((int)(original.X * ratio), original.Y,
                        Math.Max(1, (int)(original.Width * ratio)), original.Height);
                    resize(child, ratio);
                }
            };
            // The card width follows the page less 60 px, with a 600 px floor.
            card.Width = Math.Max(600, page.ClientSize.Width - 60);
            // The ratio is the new card width over integrityDesignWidth, so every child stretches
            // by the same factor as the card.
            resize(card, card.Width / integrityDesignWidth);
            // Keep a final margin below command-status text at any scan/maintenance height.
            card.Height = Math.Max(card.Height, card.Controls.Cast<Control>()
                .Where(x => x != integrityOutput).Select(x => x.Bottom).DefaultIfEmpty(0).Max() + 24);
        }

        private void FitActivitySideCards(TabPage page, Control history, Control rescue, Control about)
        {
            // The same guard as the integrity fit: no work while the form is scaling or minimized.
            if (neonSizing || WindowState == FormWindowState.Minimized) { return; }
            const int minWidth = 420;
            // The available width is the page less 60 px, at least 420. Below 700 the history and
            // rescue cards stack; otherwise each takes half less a 16 px gap, so 1000 gives (1000
            // - 16) / 2 = 492.
            int available = Math.Max(minWidth, page.ClientSize.Width - 60);
            const int gap = 16;
            bool stacked = available < 700;
            int width = stacked ? available : (available - gap) / 2;
            foreach (Control card in new[] { history, rescue })
            {
                if (card == null) { continue; }
                card.Width = width;
                foreach (Control child in card.Controls)
                {
                    // Text boxes and labels fill the card less 20 px of padding on each side.
                    if (child is RichTextBox) { child.Width = width - 40; }
                    else if (child is Label) { child.Width = width - 40; }
                    else if (child is Button)
                    {
                        // A button counts as the left one when its Left is under 100 px. With
                        // width 492, the left button goes to x 20 and the right one to 250, each
                        // 222 px wide.
                        bool wasLeftButton = child.Left < 100;
                        child.Left = wasLeftButton ? 20 : width / 2 + 4;
                        child.Width = wasLeftButton ? width / 2 - 24 : width / 2 - 24;
                    }
                }
            }
            // The scrolling-child coordinates may be relative, so convert to
            // parent-relative placement without changing either card's owned children.
            int y = page.AutoScrollPosition.Y, x = page.AutoScrollPosition.X;
            // AutoScrollPosition is zero or negative while the page is scrolled, so adding it
            // shifts the fixed design positions by the scroll offset.
            if (history != null) { history.Location = new Point(30 + x, 537 + y); }
            // When stacked, the rescue card sits below history at y 784, which is 537 plus 247.
            // Side by side, it stays at y 537 to the right of history and the gap.
            if (rescue != null) { rescue.Location = new Point((stacked ? 30 : 30 + width + gap) + x,
                stacked ? 784 + y : 537 + y); }
            if (about != null)
            {
                // The about card goes below the lowest card: y 1031 when stacked and 784
                // otherwise. It spans the full available width.
                about.Location = new Point(30 + x, (stacked ? 1031 : 784) + y);
                about.Width = available;
                foreach (Control child in about.Controls)
                {
                    if (child is Button)
                    { child.Left = Math.Max(220, available - 260); child.Width = 230; }
                    else if (child is Label) { child.Width = Math.Max(180, available - 300); }
                }
            }
        }

        private void ArrangeActivityPage(TabPage page)
        {
            // A card is identified by a label inside it whose text matches exactly; if several
            // cards match, the first one wins.
            Card[] cards = page.Controls.OfType<Card>().ToArray();
            Func<string, Card> find = title => cards.FirstOrDefault(c =>
                c.Controls.OfType<Label>().Any(l => l.Text == title));
            Card integrity = find("WINDOWS INTEGRITY & REPAIR");
            Card history = find("ACTIVITY HISTORY");
            Card rescue = find("RESCUE CENTER");
            Card about = null;
            // Page scrolling is turned off, because the cards are placed at fixed positions and
            // refit by the resize handlers below.
            page.AutoScrollMinSize = Size.Empty;
            page.AutoScroll = false;

            if (integrity != null)
            {
                integrity.Location = new Point(30, 145);
                integrity.Size = new Size(1060, 380);
                if (integrityOutput != null) { integrityOutput.Visible = false; }
                FitIntegrityCard(integrity, page);
                // A new SizeChanged handler is added each time this method runs for the page, so
                // every resize runs all of the added handlers.
                page.SizeChanged += delegate { FitIntegrityCard(integrity, page); };
            }
            if (history != null)
            {
                history.Location = new Point(30, 537);
                history.Size = new Size(520, 235);
                if (activityHistory != null)
                { activityHistory.Location = new Point(20, 48); activityHistory.Size = new Size(480, 132); }
                foreach (Control child in history.Controls)
                {
                    if (!(child is Button)) { continue; }
                    // Buttons are matched by their exact caption, so a button with any other text
                    // keeps its existing bounds.
                    if (child.Text == "Refresh History")
                    { child.Location = new Point(20, 190); child.Size = new Size(225, 34); }
                    else if (child.Text == "Export Diagnostic Log")
                    { child.Location = new Point(255, 190); child.Size = new Size(245, 34); }
                }
            }
            if (rescue != null)
            {
                rescue.Location = new Point(570, 537);
                rescue.Size = new Size(520, 235);
                if (rescueHistory != null)
                { rescueHistory.Location = new Point(20, 48); rescueHistory.Size = new Size(480, 132); }
                foreach (Control child in rescue.Controls)
                {
                    if (!(child is Button)) { continue; }
                    if (child.Text == "Restore Latest Cleanup")
                    { child.Location = new Point(20, 190); child.Size = new Size(225, 34); }
                    else if (child.Text == "Create Restore Point")
                    { child.Location = new Point(255, 190); child.Size = new Size(245, 34); }
                }
            }
            if (about != null)
            { about.Location = new Point(30, 784); about.Size = new Size(1060, 130); }
            // The responsive widths are applied right after the fixed layout and then again on
            // every page resize.
            FitActivitySideCards(page, history, rescue, about);
            page.SizeChanged += delegate { FitActivitySideCards(page, history, rescue, about); };
        }

        private void PolishCpuPage(TabPage page)
        {
            if (currentCard != null)
            { currentCard.Location = new Point(30, 154); currentCard.Size = new Size(1060, 104); }
            if (frequencyCard != null)
            { frequencyCard.Location = new Point(30, 274); frequencyCard.Size = new Size(1060, 360); }
            // Route this page's tested CPU status and action strip into the
            // clock card. Their original controls, events and safety checks remain unchanged.
            if (frequencyCard != null && status != null)
            {
                // The status control is moved, not copied. Removing it from its parent first and
                // then adding it to the frequency card keeps the one instance and its handlers.
                status.Parent.Controls.Remove(status);
                frequencyCard.Controls.Add(status);
                status.Location = new Point(20, 274); status.Size = new Size(1020, 22);
                status.BackColor = Color.Transparent; SetContentFont(status, 8f); status.BringToFront();
            }
            if (frequencyCard != null)
            {
                foreach (Control child in frequencyCard.Controls)
                {
                    // Panels 2 px tall or less near the bottom of the card go to y 299. That is
                    // between the status line (274 to 296) and the action strip at 304.
                    if (child is Panel && child.Height <= 2 && child.Top >= 270) { child.Top = 299; }
                }
            }
            if (actions != null)
            { actions.Location = new Point(20, 304); actions.Size = new Size(1020, 50); actions.BringToFront(); }
            foreach (Control child in page.Controls)
            {
                // The loop targets the first card other than the frequency card that directly
                // contains cpuIdentity; the break below ensures only that card is laid out.
                if (!(child is Card) || child == frequencyCard || cpuIdentity == null || !child.Controls.Contains(cpuIdentity)) { continue; }
                child.Location = new Point(30, 648);
                child.Size = new Size(1060, 220);
                foreach (Control item in child.Controls)
                {
                    // Branches are checked in order, and the first match wins: the identity
                    // control, then any button, then the two text fields, then labels at or below
                    // y 100.
                    if (item == cpuIdentity) { item.Location = new Point(20, 34); item.Size = new Size(1010, 38); }
                    else if (item is Button) { item.Top = 80; item.Height = 28; }
                    else if (item == specifications) { item.Location = new Point(20, 136); item.Size = new Size(490, 68); }
                    else if (item == recommendations) { item.Location = new Point(530, 136); item.Size = new Size(505, 68); }
                    else if (item is Label && item.Top >= 100) { item.Top = 112; item.Height = 18; }
                }
                break;
            }
            foreach (Control child in page.Controls)
            {
                if (child is Label && child.Top > 720)
                {
                    // The original designer label was far from the restored
                    // support card. It remains ordinary support text.
                    child.Top = Math.Min(child.Top, 790);
                    // Labels below y 720 are raised to at most 790 and made at least 42 px tall.
                    child.Height = Math.Max(child.Height, 42);
                    child.BringToFront();
                }
                // Cards below y 320 and taller than 300 px are capped at 360 px.
                if (child is Card && child.Top > 320 && child.Height > 300) { child.Height = Math.Min(child.Height, 360); }
            }
            if (cpuIdentity != null) { cpuIdentity.Height = 44; cpuIdentity.BringToFront(); }
        }

/// <summary>
/// The original fonts are captured first, so each control's font is set once from its pre-scale
/// size times 0.86 and not from an already-shrunk value.
/// </summary>
private void CompactNeonWindow()
        {
            // Scale the already designed form as one unit. The same scale applies to
            // controls directly on each page and their child controls; existing
            // Top/Left/Height settings change proportionally rather than relying on two
            // hand-maintained sets of per-control sizes.
            var baseFonts = Descendants(this).ToDictionary(
                c => c, c => c.Font);
            // While neonSizing is set, FitIntegrityCard and FitActivitySideCards return early, so
            // they do not act on bounds that are still changing.
            this.neonSizing = true;
            this.SuspendLayout();
            // Size limits are cleared before scaling so the form can shrink, then the end of this
            // method pins the form to its new size.
            this.MinimumSize = Size.Empty;
            this.MaximumSize = Size.Empty;
            try
            {
                // The same 0.86 factor is applied to fonts, responsiveContentWidths and
                // integrityDesignWidth, so all of these must change together.
                this.Scale(new SizeF(0.86f, 0.86f));
                foreach (var item in baseFonts)
                    item.Key.Font = new Font(item.Value.FontFamily,
                        item.Value.SizeInPoints * 0.86f, item.Value.Style);
                // The key list is copied first, because assigning through the indexer while
                // enumerating the dictionary's keys would break the enumeration.
                foreach (var page in responsiveContentWidths.Keys.ToArray())
                    responsiveContentWidths[page] = (int)Math.Round(responsiveContentWidths[page] * 0.86f);
            }
            finally
            {
                // ResumeLayout(false) resumes without forcing a layout pass. The flag is cleared
                // in finally, so a scaling exception does not leave the resize handlers disabled.
                this.ResumeLayout(false);
            this.neonSizing = false;
            }
            // Sidebar buttons get a fixed 9.5 pt font, which overrides their scaled size.
            foreach (var item in Descendants(this).OfType<SidebarNavButton>())
            { item.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular); }
            foreach (var legal in Descendants(this).OfType<LinkLabel>().Where(l =>
                l.Text == "support@contact.example"))
            {
                // Each matching link is stretched to its parent's right and bottom edges, then
                // given the largest font from 8 pt down to 6 pt, in 0.25 steps, that fits on one
                // line. Fonts that don't fit are disposed, and if none fits the scaled font stays.
                legal.AutoSize = false;
                legal.UseCompatibleTextRendering = false;
                legal.Width = Math.Max(1, legal.Parent.ClientSize.Width - legal.Left - 6);
                legal.Height = Math.Max(legal.Height,
                    legal.Parent.ClientSize.Height - legal.Top - 3);
                for (float size = 8f; size >= 6f; size -= .25f)
                {
                    var trial = new Font("Segoe UI", size, FontStyle.Regular);
                    var measured = TextRenderer.MeasureText(legal.Text, trial, Size.Empty,
                        TextFormatFlags.SingleLine);
                    if (measured.Width <= legal.Width)
                    { legal.Font = trial; break; }
                    trial.Dispose();
                }
            }
            if (dashboardHeader != null)
            {
                // The header height is fixed at 96, and its two labels are matched by text and
                // sized to the header width less their side padding.
                dashboardHeader.Height = 96;
                foreach (Label label in dashboardHeader.Controls.OfType<Label>())
                {
                    if (label.Text == "Your PC at a glance")
                    { label.Bounds = new Rectangle(26, 10, dashboardHeader.Width - 52, 44); }
                    else if (label.Text.StartsWith("Start with a scan"))
                    { label.Bounds = new Rectangle(28, 58, dashboardHeader.Width - 56, 28); }
                }
            }
            // Sidebars whose buttons now fit drop their redundant scrollbar state.
            foreach (var sidebar in Descendants(this).OfType<SidebarNavButton>()
                .GroupBy(b => b.Parent))
            {
                // Sidebar buttons are grouped by parent. When a panel's lowest button plus 12 px
                // fits its client height, scrolling is reset and turned off.
                Panel panel = sidebar.Key as Panel;
                if (panel != null && sidebar.Max(b => b.Bottom) + 12 <= panel.ClientSize.Height)
                { panel.AutoScrollPosition = Point.Empty; panel.AutoScrollMinSize = Size.Empty; panel.AutoScroll = false; }
            }
            // The design width shrinks by the same factor, and the cached integrity bounds are
            // replaced with the scaled ones, so later ratios start from the scaled layout. A
            // design width of 1000, for example, becomes 860.
            this.integrityDesignWidth *= .86;
            foreach (var control in integrityLayoutBounds.Keys.ToArray())
                integrityLayoutBounds[control] = control.Bounds;
            var pcBoostPage = Pages.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Text == "PC Boost");
            if (pcBoostPage != null)
            {
                // The layout is applied now and again each time the page is entered.
                pcBoostPage.Enter += delegate { ApplyCompactPcBoostLayout(pcBoostPage); };
                ApplyCompactPcBoostLayout(pcBoostPage);
            }
            if (debloaterPage != null)
            {
                debloaterPage.Enter += delegate { LayoutAdvancedDebloaterPanel(); };
                LayoutAdvancedDebloaterPanel();
            }
{
                TabPage activity = Pages.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Text == "Activity");
                if (activity != null)
                {
                    // This refit passes null for the about card, so only the integrity, history
                    // and rescue cards are resized.
                    Action normalizeActivity = delegate()
                    {
                        Card[] cards = activity.Controls.OfType<Card>().ToArray();
                        Func<string, Card> find = t => cards.FirstOrDefault(c =>
                            c.Controls.OfType<Label>().Any(l => l.Text == t));
                        Card integrity = find("WINDOWS INTEGRITY & REPAIR");
                        if (integrity != null) { FitIntegrityCard(integrity, activity); }
                        FitActivitySideCards(activity, find("ACTIVITY HISTORY"),
                            find("RESCUE CENTER"), null);
                    };
                    activity.Enter += delegate { normalizeActivity(); };
                    normalizeActivity();
                }
            }
            // Setting both the minimum and maximum to the current size fixes the form at its
            // scaled size.
            this.MinimumSize = this.Size; this.MaximumSize = this.Size;
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // The form is centred in its screen's working area. If the form is larger than the
            // area, the offsets clamp to 0 and it aligns to the top-left.
            this.Location = new Point(work.Left + Math.Max(0, (work.Width - this.Width) / 2),
                work.Top + Math.Max(0, (work.Height - this.Height) / 2));
            RefreshAllResponsivePageScroll(); this.Invalidate(true);
        }

        private void NeonSurface(Control control)
        {
            // HashSet.Add returns false for a control already seen, so each control is styled and
            // hooked once even when it is reached through both the recursion and ControlAdded.
            if (!neonObserved.Add(control))
            { return; }

            var panel = control as Panel;
            // Cards and gaming sidebars keep their own colours.
            if (panel != null && !(panel is Card) && !(panel is GamingSidebar))
            {
                Color surface = panel.BackColor;
                // Only opaque, dark, blue-leaning panels taller than 2 px are recoloured. For
                // example, (10, 30, 60) qualifies, but (120, 30, 60) does not because R is at
                // least 100.
                if (surface.A == 255 && surface.R < 100 && surface.G < 110 &&
                    surface.B < 150 && surface.B > surface.R && panel.Height > 2)
                { panel.BackColor = Color.FromArgb(16, 36, 62); }
            }

            var combo = control as ComboBox;
            if (combo != null)
            {
                combo.FlatStyle = FlatStyle.Flat;
                combo.BackColor = Color.FromArgb(19, 43, 71);
                combo.ForeColor = Color.FromArgb(226, 236, 255);
            }

            // Panels from 50 to 99 px tall that hold both a check box and a button get a darker
            // fill and a rounded 7 px border drawn on every Paint.
            if (panel != null && panel.Height >= 50 && panel.Height < 100 &&
                panel.Controls.OfType<CheckBox>().Any() &&
                panel.Controls.OfType<Button>().Any())
            {
                panel.BackColor = Color.FromArgb(8, 21, 41);
                panel.Paint += delegate(object sender, PaintEventArgs e)
                {
                    Panel p = (Panel)sender;
                    // The outline is inset by 1 px and shrunk by 3, so the 1 px pen stays inside
                    // the client area.
                    using (GraphicsPath outline = Motion.Round(
                        new Rectangle(1, 1, p.Width - 3, p.Height - 3), 7))
                    using (Pen border = new Pen(Color.FromArgb(38, 85, 129)))
                    { e.Graphics.DrawPath(border, outline); }
                };
            }
            // Children added later pass through the same method, so they get the same styling and
            // hook.
            control.ControlAdded += delegate(object sender, ControlEventArgs e)
            {
                NeonSurface(e.Control);
            };
            // Existing children are walked recursively, so the whole subtree is covered in one
            // call.
            foreach (Control child in control.Controls) { NeonSurface(child); }
        }
    }
}
