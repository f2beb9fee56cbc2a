/*
 * Fits the form's tab pages to the window: it works out scroll extents from visible children,
 * keeps card icons inside their cards, sets fixed coordinates on the dashboard, overview, tips and
 * boost pages, and stacks page content into rows scaled to fit a fixed vertical band. Setting
 * AutoScroll or moving controls raises further layout and size events. The flags
 * gamingLayoutRefreshQueued and responsiveScrollRefresh keep those events from queuing duplicate
 * or nested refreshes. Dictionaries keyed by page or control carry state between calls, such as
 * first-seen positions and heights, content widths and buttons hidden on an earlier pass.
 * Selection, size and layout events all route into RefreshResponsivePageScroll.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TorlaVo {
    public partial class MainForm : Form {
        /// <summary>
        /// Coalesces requests: while one refresh is posted, further calls return at once, so a
        /// burst of calls before the message loop runs produces one refresh. BeginInvoke needs a
        /// window handle, so a page without one is skipped.
        /// </summary>
        private void QueueGamingLayoutRefresh(TabPage page) {
            if (page == null || page.IsDisposed || !page.IsHandleCreated || gamingLayoutRefreshQueued) {
                return;
            }

            gamingLayoutRefreshQueued = true;
            try {
                page.BeginInvoke(new Action(() => {
                    // The flag is cleared before any work so that layout changes made below can
                    // queue a new refresh. The work runs only while the form is in the Normal
                    // state.
                    gamingLayoutRefreshQueued = false;
                    if (IsDisposed || page.IsDisposed || WindowState != FormWindowState.Normal) {
                        return;
                    }

                    // Order matters: the layout moves and resizes cards, icons are then clamped to
                    // the new card sizes, and the scroll extent is measured last from the final
                    // positions.
                    ApplyCompactGamingLayout(page);
                    ClampCardIcons(page);
                    RefreshResponsivePageScroll(page);
                }));
            } catch (InvalidOperationException) {
                gamingLayoutRefreshQueued = false;
            }
        }

        /// <summary>
        /// Once the form has a handle, pages that are not visible return early inside
        /// RefreshResponsivePageScroll, so this mostly updates the shown tab.
        /// </summary>
        private void RefreshAllResponsivePageScroll() {
            if (Pages == null || Pages.IsDisposed) {
                return;
            }

            foreach (TabPage page in Pages.TabPages) {
                RefreshResponsivePageScroll(page);
            }
        }

        private void ResponsivePageSelectionChanged(object sender, EventArgs e) {
            RefreshResponsivePageScroll(Pages.SelectedTab);
        }

        /// <summary>
        /// A sender that is not a TabPage becomes null, which RefreshResponsivePageScroll ignores.
        /// </summary>
        private void ResponsivePageSizeChanged(object sender, EventArgs e) {
            RefreshResponsivePageScroll(sender as TabPage);
        }

        private void ResponsivePageLayoutChanged(object sender, LayoutEventArgs e) {
            RefreshResponsivePageScroll(sender as TabPage);
        }

        /// <summary>
        /// Turns on AutoScroll with a minimum scroll size only when visible content extends past
        /// the page's client area, and clears both otherwise.
        /// </summary>
        private void RefreshResponsivePageScroll(TabPage page) {
            if (neonSizing) {
                return;
            }

            // Assigning AutoScroll or AutoScrollMinSize below raises Layout and SizeChanged, which
            // call back into this method. The flag makes those nested calls return.
            if (responsiveScrollRefresh || page == null || page.IsDisposed) {
                return;
            }
            // Before the form's handle exists, hidden pages are still measured so the first layout
            // gets a scroll size.
            if (IsHandleCreated && (!page.Visible || WindowState == FormWindowState.Minimized)) {
                return;
            }

            responsiveScrollRefresh = true;
            try {
                ClampCardIcons(page);

                // AutoScrollPosition is negative when the page is scrolled, so negating it and
                // adding it to Right and Bottom gives content coordinates. For example, scrolled
                // 200 down, a control whose Bottom is 300 ends at 500 in content.
                int offsetX = -page.AutoScrollPosition.X;
                int offsetY = -page.AutoScrollPosition.Y;
                int contentRight = 0;
                int contentBottom = 0;
                foreach (Control control in page.Controls) {
                    if (!control.Visible) continue;
                    contentRight = Math.Max(contentRight, control.Right + offsetX);
                    contentBottom = Math.Max(contentBottom, control.Bottom + offsetY);
                }

                int contentWidth;
                // With no recorded width, contentWidth equals the client width, so scrollWidth
                // works out to exactly the client width and no horizontal scroll can arise.
                if (!responsiveContentWidths.TryGetValue(page, out contentWidth)) {
                    contentWidth = page.ClientSize.Width;
                }

                // Example: client 800x600, recorded width 1100, contentRight 1000, padding 0. The
                // width is Min(1100, 1008) = 1008, the height is 700 + 8 = 708, and needsScroll is
                // true. The width is capped by the recorded width, and the padding term is at
                // least 8.
                int scrollWidth = Math.Max(page.ClientSize.Width, Math.Min(contentWidth, contentRight + Math.Max(8, page.Padding.Right)));
                int scrollHeight = Math.Max(page.ClientSize.Height, contentBottom + Math.Max(8, page.Padding.Bottom));
                // The vertical test uses the raw bottom padding, not the 8-pixel minimum. Content
                // ending at 595 on a 600-pixel page with zero padding therefore does not scroll.
                bool needsScroll = scrollWidth > page.ClientSize.Width || contentBottom + page.Padding.Bottom > page.ClientSize.Height;
                // The Activity page gets a zero width in its minimum size, so only vertical
                // scrolling can appear there.
                if (page.Text == "Activity") {
                    scrollWidth = 0;
                    needsScroll = contentBottom + page.Padding.Bottom > page.ClientSize.Height;
                }
                Size minimum = needsScroll ? new Size(scrollWidth, scrollHeight) : Size.Empty;

                // Each property is assigned only when it changes, which avoids raising extra
                // layout passes.
                if (page.AutoScroll != needsScroll) {
                    page.AutoScroll = needsScroll;
                }

                if (page.AutoScrollMinSize != minimum) {
                    page.AutoScrollMinSize = minimum;
                }
            } finally {
                responsiveScrollRefresh = false;
            }
        }

        /// <summary>
        /// Walks every descendant recursively. Inside each Card, a visible child whose runtime type
        /// name is CardIcon is kept at least 6 pixels inside the card's client area. Example: card
        /// width 200, icon width 40 at Left 180 gives Min(180, 154) = 154. If the card is narrower
        /// than the icon plus 12, the Max(6, …) term places the icon at 6.
        /// </summary>
        private void ClampCardIcons(Control parent) {
            foreach (Control child in parent.Controls) {
                if (child is Card) {
                    foreach (Control control in child.Controls) {
                        if (control.GetType().Name == "CardIcon" && control.Visible) {
                            // Top|Left anchoring stops the card's own resizing from shifting the
                            // icon. Its position then comes only from this clamp.
                            control.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                            int x = Math.Max(6, Math.Min(control.Left, child.ClientSize.Width - control.Width - 6));
                            int y = Math.Max(6, Math.Min(control.Top, child.ClientSize.Height - control.Height - 6));
                            if (control.Left != x || control.Top != y) {
                                control.Location = new Point(x, y);
                            }
                        }
                    }
                }
                ClampCardIcons(child);
            }
        }

        /// <summary>
        /// Sorts the first tab's children into the header panel (the panel at Top 0), the meters
        /// card, the memory card and the insight cards, matching on their label texts. It must run
        /// before ShowDashboardView, which reads these fields.
        /// </summary>
        private void ConfigureDashboardViews() {
            TabPage page = Pages.TabPages[0];
            page.AutoScroll=true;
            page.AutoScrollMinSize=new Size(0,AdaptivePageHeight);
            foreach (Control c in page.Controls) {
                if (c == dashboardScanCard) continue;
                if (c is Panel && c.Top == 0) { dashboardHeader = c; c.Width = 1100; }
                else if (c is Card) {
                    List<string> labels = c.Controls.OfType<Label>().Select(x => x.Text).ToList();
                    if (labels.Contains("LIVE HARDWARE UTILIZATION")) dashboardMeters = c;
                    else if (labels.Contains("MEMORY CLEANUP")) dashboardMemory = c;
                    else if (labels.Any(x => x == "SYSTEM STATUS" || x == "NEXT STEP" || x == "SCAN SUMMARY" || x == "RECENT CHANGES")) dashboardInsights.Add(c);
                }
            }
            // Side cards are the Cards inside the scan card with Top above 430, judged before
            // ShowDashboardView shrinks the scan card to 455 and moves them to 365.
            foreach (Control c in dashboardScanCard.Controls) if (c is Card && c.Top > 430) dashboardSideCards.Add(c);
            ShowDashboardView(0);
        }
        /// <summary>
        /// Places the dashboard at fixed coordinates in a 1060-wide column starting at x 30. The
        /// scan card spans 140 to 595, the memory card 611 to 685 and the meters card 701 to 813,
        /// leaving 16-pixel gaps. Insight cards are hidden.
        /// </summary>
        private void ShowDashboardView(int index) {
            if (dashboardHeader != null) dashboardHeader.Visible = true;if(dashboardHeader!=null)dashboardHeader.Top=24;
            dashboardScanCard.Visible = true;dashboardScanCard.Location=new Point(30,140);dashboardScanCard.Size=new Size(1060,455);dashboardScannerWorkspace.Top=30;
            CompactDashboardWorkspace(dashboardScannerWorkspace);
            dashboardWindowsCleanupCard.Top=176;CompactWindowsCleanupCard(dashboardWindowsCleanupCard);
            if(dashboardScanStatus!=null){dashboardScanStatus.Location=new Point(26,4);dashboardScanStatus.Size=new Size(1000,18);dashboardScanStatus.TextAlign=ContentAlignment.MiddleLeft;SetContentFont(dashboardScanStatus,8F);}
            // 483 + 94/2 = 530 puts the orb at the horizontal middle of the 1060-wide scan card.
            // BringToFront keeps it above overlapping children.
            dashboardOrb.Location=new Point(483,359);dashboardOrb.Size=new Size(94,94);dashboardOrb.BringToFront();
            // The first side card goes left at x 70. Every later one goes to x 748, so a third
            // card would sit on top of the second.
            for(int i=0;i<dashboardSideCards.Count;i++)CompactScanSideCard(dashboardSideCards[i],i==0?new Point(70,365):new Point(748,365));
            if (dashboardMemory != null) { dashboardMemory.Location=new Point(30,611);dashboardMemory.Size=new Size(1060,74);dashboardMemory.Visible = true;CompactMemoryCard(dashboardMemory); }
            for(int i=0;i<dashboardInsights.Count;i++){dashboardInsights[i].Visible=false;CompactInsightCard(dashboardInsights[i]);}
            if (dashboardMeters != null) { dashboardMeters.Location=new Point(30,701);dashboardMeters.Size=new Size(1060,112);dashboardMeters.Visible = true;CompactMetersCard(dashboardMeters); }
        }
        /// <summary>
        /// The live meters fill the top, and the 1-pixel panel becomes a divider at 84. Buttons and
        /// labels below 70 move into the strip under it: buttons left of 400 go to 86 and the rest
        /// to 87.
        /// </summary>
        private void CompactMetersCard(Control card) {
            foreach(Control c in card.Controls){
                if(c is LiveMetersPanel){c.Location=new Point(10,24);c.Size=new Size(1040,58);}
                else if(c is Panel){c.Location=new Point(14,84);c.Size=new Size(1032,1);}
                else if(c is Button){ if(c.Left<400){c.Location=new Point(c.Left,86);c.Height=22;}else{c.Location=new Point(c.Left,87);c.Height=22;} }
                else if(c is Label && c.Top>70) c.Top=88;
            }
        }
        private void CompactScanSideCard(Control card, Point location) {
            card.Location=location;card.Size=new Size(242,78);
            // A label's old Top decides its role: above 30 it becomes the body at 29, otherwise
            // the title at 7. The font then follows the new Top, so the body gets 7pt and height
            // 38, and the title gets 8pt and height 18.
            foreach(Control c in card.Controls) if(c is Label){ if(c.Top>30){c.Top=29;c.Height=40;c.Width=Math.Min(c.Width,215);} else {c.Top=7;c.Height=18;c.Width=Math.Min(c.Width,215);} SetContentFont(c,(c.Top>20?7F:8F)); if(c.Top>20)c.Height=38; }
        }
        /// <summary>
        /// Makes the host and each direct child Panel 140 tall, then places that panel's children.
        /// The type test for ScanProgressBar comes before the reference test for scanProgress, so a
        /// ScanProgressBar takes the first branch even if it is scanProgress.
        /// </summary>
        private void CompactDashboardWorkspace(Control host) {
            if(host==null)return;host.Height=140;
            foreach(Control c in host.Controls){
                if(c is Panel){c.Height=140;
                    foreach(Control m in c.Controls){
                        if(m is ScanProgressBar)m.Top=111;
                        else if(m==scanProgress){m.Top=121;m.Height=16;}
                        else if(m is Card)m.Height=70;
                        else if(m is RichTextBox){m.Top=42;m.Height=63;}
                    }
                }
            }
        }
        /// <summary>
        /// Makes the card 178 tall. The caller sets Top 176 inside the 455-tall scan card, so it
        /// ends at 354. Panels at least 40 tall are set to 42, and footer labels at or below 145
        /// move to 149.
        /// </summary>
        private void CompactWindowsCleanupCard(Control card) {
            if(card==null)return;
            card.Height=178;
            foreach(Control c in card.Controls){
                if(c is Panel&&c.Height>=40)c.Height=42;
                else if(c is CheckBox){c.Height=42;SetContentFont(c,"Segoe UI",7F,FontStyle.Regular);}
                else if(c is Label&&c.Text=="10 areas checked together"){c.Top=27;c.Height=26;SetContentFont(c,12F);}
                else if(c is Label&&c.Top>=145){c.Top=149;c.Height=16;}
            }
        }
        /// <summary>
        /// Labels are matched by exact text first. Only a label that fails all three text tests
        /// falls through to the position tests: Left 700 or more, or Left 280 or more with Top
        /// under 20.
        /// </summary>
        private void CompactMemoryCard(Control card) {
            foreach(Control c in card.Controls){
                if(c is Label&&c.Text=="MEMORY CLEANUP"){c.Top=7;c.Height=14;SetSmallContentFont(c);}
                else if(c is Label&&c.Text=="Release reclaimable RAM"){c.Top=24;c.Height=22;SetContentFont(c,10F);}
                else if(c is Label&&c.Text=="Use before gaming when RAM is high."){c.Top=48;c.Height=19;SetContentFont(c,8F);}
                else if(c is Label&&c.Left>=700){c.Top=13;c.Height=30;}else if(c is Label&&c.Left>=280&&c.Top<20){c.Top=13;c.Height=24;}else if(c is ScanProgressBar)c.Top=46;else if(c is Button){c.Top=43;c.Height=26;}
            }
        }
        private void SetSmallContentFont(Control control){SetContentFont(control,7F);}
        /// <summary>
        /// Labels with Top under 20 are treated as titles and the rest as bodies. Both get 8pt.
        /// </summary>
        private void CompactInsightCard(Control card) {
            foreach (Control c in card.Controls){
                if(c is Label&&c.Top<20){c.Top=8;c.Height=17;SetContentFont(c,8F);}else if(c is Label){c.Top=28;c.Height=58;SetContentFont(c,8F);}
            }
        }
        private void CompactComputerOverview() {
            TabPage page = Pages.TabPages[1];
            // The card height is Pages.Height minus 300, kept between 220 and 400. For example,
            // 550 gives 250 and 800 gives 400. The two inner lists get 140 less, but never below
            // 75.
            int cardHeight = Math.Max(220, Math.Min(400, Pages.Height - 300));
            foreach (Control c in page.Controls) if (c is Card && c.Top >= 600) {
                // Both branches break, so only the first Card found at Top 600 or below is
                // resized.
                c.Height = cardHeight;if (specifications != null) specifications.Height = Math.Max(75, cardHeight - 140);if (recommendations == null) break; recommendations.Height = Math.Max(75, cardHeight - 140);break;
            }
        }
        /// <summary>
        /// Rebuilds a page's layout. Labels above 145 stay as titles, and every other control is
        /// reset to its first-seen position and height. These controls are grouped into rows by
        /// vertical overlap and scaled to fit the band from 145 to 875. Then buttons in the header
        /// band are hidden and the per-page routines run.
        /// </summary>
        private void PaginatePage(TabPage page) {
            // Buttons recorded by the previous call are removed and disposed before the new pass.
            List<Button> oldButtons;if(contentViewButtons.TryGetValue(page,out oldButtons))foreach(Button b in oldButtons){page.Controls.Remove(b);b.Dispose();}
            List<Control> source = new List<Control>(); List<Label> titles = new List<Label>();
            foreach (Control c in page.Controls) if (c is Label && c.Top < 145) titles.Add((Label)c); titles.Sort((a,b)=>a.Top.CompareTo(b.Top));
            foreach (Control control in page.Controls) {
                // The four debloater panels are left out of the row layout on the debloater page.
                if (page.Text == "Windows Debloater" && (ReferenceEquals(control, debloaterSettingsPanel) || ReferenceEquals(control, debloaterAppsPanel) || ReferenceEquals(control, advancedDebloaterPanel) || ReferenceEquals(control, debloaterReportPanel)))continue;
                if (control is Label && titles.Contains((Label)control))continue;
                // Each control's first-seen location, and the height of one shrunk below, is cached
                // and restored before layout. Repeated calls therefore start from the same
                // positions and heights instead of compounding the scaling.
                Point original;if(!originalContentPositions.TryGetValue(control,out original)){original=control.Location;originalContentPositions[control]=original;}control.Location=original;int height;if(originalContentHeights.TryGetValue(control,out height))control.Height=height;source.Add(control);}
            // Sorting by original Y and then X gives rows top to bottom and items left to right
            // within a row.
            source.Sort((a,b)=>{int rows=originalContentPositions[a].Y.CompareTo(originalContentPositions[b].Y);if(rows!=0)return rows;return originalContentPositions[a].X.CompareTo(originalContentPositions[b].X);});            List<ContentRow> rows=new List<ContentRow>();
            // A control whose top is more than 3 pixels above the current row's bottom joins that
            // row and can extend it. Otherwise it starts a new row. Example: row 145–245, a
            // control at 241 joins, one at 243 starts a new row.
            foreach(Control control in source){int top=originalContentPositions[control].Y,bottom=top+control.Height;ContentRow row=rows.Count==0?null:rows[rows.Count-1];if(row==null||top>=row.Bottom-3){row=new ContentRow{Top=top,Bottom=bottom};rows.Add(row);}else row.Bottom=Math.Max(row.Bottom,bottom);row.Items.Add(control);}
            // The band is 730 pixels, with 8-pixel gaps between rows. Only when rows plus gaps
            // exceed it are the rows scaled down, and never below 0.56. Example: four rows
            // totalling 900 plus 24 of gaps gives (730 − 24) / 900 ≈ 0.784.
            const int contentBottom = 875,contentTop=145;int rawHeight=0;foreach(ContentRow row in rows)rawHeight+=row.Bottom-row.Top;int gap=rows.Count>1?8:0;int availableHeight=Math.Max(320,contentBottom-contentTop);double rowScale=rawHeight+gap*Math.Max(0,rows.Count-1)>availableHeight?Math.Max(0.56,(double)(availableHeight-gap*Math.Max(0,rows.Count-1))/Math.Max(1,rawHeight)):1;
            int rowTop=contentTop;var groups=new List<List<Control>>{new List<Control>()};
            // A scaled row is at least 30 tall and never shorter than its tallest Card, because
            // Cards are not shrunk.
            foreach(ContentRow row in rows){int rowHeight=row.Bottom-row.Top;int scaledRowHeight=Math.Max(30,(int)Math.Round(rowHeight*rowScale));int cardHeight=0;foreach(Control item in row.Items)if(item is Card)cardHeight=Math.Max(cardHeight,item.Height);scaledRowHeight=Math.Max(scaledRowHeight,cardHeight);
                // Each item keeps its offset within the row, scaled. Below a scale of 0.98, items
                // other than Cards and Buttons (and, on Activity, items 250 or more tall) are
                // shrunk, but never below 36. The original height is stored first so the restore
                // step can undo it. All items go into one group.
                foreach(Control item in row.Items){Point p=originalContentPositions[item];item.Location=new Point(p.X,rowTop+(int)Math.Round((p.Y-row.Top)*rowScale));bool protectedCard=item is Card||(page.Text=="Activity"&&item.Height>=250);if(rowScale<.98&&!protectedCard&&!(item is Button)&&item.Height>45){if(!originalContentHeights.ContainsKey(item))originalContentHeights[item]=item.Height;item.Height=Math.Max(36,(int)Math.Round(item.Height*rowScale));}groups[groups.Count-1].Add(item);}
                rowTop+=scaledRowHeight+gap;
            }
            contentViews[page]=groups;
            page.AutoScroll=true;page.AutoScrollMinSize=new Size(0,AdaptivePageHeight);
            List<Button> oldItems = new List<Button>();
            // Buttons in the 135..190 band that are not the page's own content are hidden and
            // remembered so the next call can remove them.
            foreach (Control c in page.Controls) if (c is Button && !source.Contains(c) && c.Top >= 135 && c.Top < 190) { c.Visible = false; oldItems.Add((Button)c); }
            contentViewButtons[page] = oldItems;
            // Polishing runs before ShowPageView, while arranging and compacting run after it.
            if(page.Text=="CPU & Performance")PolishCpuPage(page);
            if(page.Text=="Activity")PolishActivityPage(page);
            ShowPageView(page, 0);
            if(page.Text=="Activity")ArrangeActivityPage(page);
            if(page.Text=="Gaming")CompactGamingPage(page);
            if(page.Text=="PC Boost")CompactPcBoostPage(page);
            if(page.Text=="Tips")CompactTipsPage(page);
        }
        private void MoveSupportToLastPage() {
            // First throws if a tab or the support card is missing. The card is found by its
            // "ABOUT & SUPPORT" label.
            TabPage activity = Pages.TabPages.Cast<TabPage>().First(x => x.Text == "Activity");
            TabPage tips = Pages.TabPages.Cast<TabPage>().First(x => x.Text == "Tips");
            supportFooter = activity.Controls.OfType<Card>().First(x => x.Controls.OfType<Label>().Any(l => l.Text == "ABOUT & SUPPORT"));
            activity.Controls.Remove(supportFooter);
            tips.Controls.Add(supportFooter);
            // The Tips layout is reapplied each time the tab is entered.
            tips.Enter+=delegate{ApplyCompactTipsLayout(tips);};
            supportFooter.Tag = "support-footer";supportFooter.Visible = true;
            AddCustomerSupport(supportFooter);
            ApplyCompactTipsLayout(tips);
        }
        private void CompactTipsPage(TabPage page) {
            // Unsubscribing first keeps one handler even when this runs more than once.
            page.SizeChanged -= CompactTipsPageSizeChanged;
            page.SizeChanged += CompactTipsPageSizeChanged;
            ApplyCompactTipsLayout(page);
        }
        private void CompactTipsPageSizeChanged(object sender, EventArgs e) {
            TabPage page = sender as TabPage;
            if (page != null) ApplyCompactTipsLayout(page);
        }
        private void ApplyCompactTipsLayout(TabPage page) {
            // The offset turns screen positions into content positions. The footer's Location is
            // set back in screen terms with top − offset.
            int offset = -page.AutoScrollPosition.Y;
            if (supportFooter != null && ReferenceEquals(supportFooter.Parent, page)) {
                // The footer goes 20 pixels below the lowest other Card, or at 170 when there is
                // none.
                int top = page.Controls.OfType<Card>().Where(x => !ReferenceEquals(x, supportFooter)).Select(x => x.Bottom + offset).DefaultIfEmpty(150).Max() + 20;
                int width = Math.Max(360, page.ClientSize.Width - 60);
                supportFooter.Location = new Point(30, top - offset);
                supportFooter.Size = new Size(width, 230);
                foreach (Control c in supportFooter.Controls) {
                    Label l = c as Label; Button b = c as Button;
                    if (l != null) {
                        l.Width = width - 40;
                        if (l.Text == "ABOUT & SUPPORT") { l.Location = new Point(20, 12); l.Height = 20; }
                        else if (l.Text.StartsWith("GarteMex Gaming")) { l.Location = new Point(20, 36); l.Height = 28; }
                        else if (l.Text.StartsWith("Support:")) { l.Location = new Point(20, 198); l.Height = 24; }
                        else { l.Location = new Point(20, 68); l.Height = 38; }
                    } else if (b != null) {
                        bool backup = b.Text == "Save System Report" || b.Text == "Open System Protection";
                        if (backup) {
                            bool left = b.Text == "Save System Report";
                            // Layout is 20 + w + 12 + w + 20 = width. For width 840, each button
                            // is 394 wide and the right one starts at 426.
                            int backupWidth = (width - 52) / 2;
                            b.Location = new Point(left ? 20 : 32 + backupWidth, 114);
                            b.Size = new Size(backupWidth, 34);
                        } else {
                            // "Check for Updates" takes column 0, "Email Support" column 1, and
                            // any other button column 2. The margins are 20, 12, 12 and 20, so
                            // width 840 gives 258-wide buttons at 20, 290 and 560.
                            int col = b.Text == "Check for Updates" ? 0 : (b.Text == "Email Support" ? 1 : 2);
                            int bw = (width - 64) / 3;
                            b.Location = new Point(20 + col * (bw + 12), 158);
                            b.Size = new Size(bw, 32);
                        }
                    }
                }
            }
            // The lowest Card bottom in content coordinates decides scrolling. If it fits,
            // scrolling is cleared, otherwise the minimum height is that bottom plus 12.
            int needed = page.Controls.OfType<Card>().Select(x => x.Bottom + offset).DefaultIfEmpty(0).Max();
            bool fits = needed <= page.ClientSize.Height;
            page.AutoScroll = !fits;
            page.AutoScrollMinSize = fits ? Size.Empty : new Size(0, needed + 12);
        }
        private void CompactPcBoostPage(TabPage page) {
            // Scrolling is turned off before the layout, and the layout is reapplied on every size
            // change.
            page.AutoScrollMinSize=Size.Empty;
            page.AutoScroll=false;
            page.SizeChanged-=CompactPcBoostPageSizeChanged;
            page.SizeChanged+=CompactPcBoostPageSizeChanged;
            ApplyCompactPcBoostLayout(page);
        }
        private void CompactPcBoostPageSizeChanged(object sender,EventArgs e){
            TabPage page=sender as TabPage;
            if(page!=null)ApplyCompactPcBoostLayout(page);
        }
    }
}
