/*
 * Builds the window's drawn chrome and page navigation, and keeps the borderless window shaped and
 * repainted. OrganizePages first snapshots the form's existing controls. It replaces the system
 * caption with a drawn title bar and builds a body panel holding a sidebar and a tab control whose
 * header strip is pushed out of view. It then moves the snapshotted controls onto the second page
 * and fills the other pages through page-building helpers. Sidebar buttons set
 * Pages.SelectedIndex, and the SelectedIndexChanged handler keeps each button's Selected state in
 * step. OnSizeChanged rounds the window corners, while WndProc and QueueRestoreRedraw force a full
 * repaint after the window comes back from minimized.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        #region Pages and window
        /// <summary>
        /// Meant to run once, while the form still holds only its original controls. Every layout
        /// offset below is derived from the current client size, which is then pinned.
        /// </summary>
        private void OrganizePages()
        {
            // The snapshot is taken before the title bar and body are added, so only the original
            // controls get moved to the CPU page later. Iterating an array also keeps those moves
            // from disturbing the enumeration.
            var children=new Control[Controls.Count]; Controls.CopyTo(children,0);
            // Minimum and maximum are both set to the current size, so the window cannot be
            // resized away from the fixed pixel layout built here.
            MinimumSize=Size; MaximumSize=Size;
            int w=ClientSize.Width,h=ClientSize.Height;
            // The bar is inset 2 px on the top, left and right and is 40 px high, which is why the
            // body starts at y=42.
            var titleBar=new Panel(){Location=new Point(2,2),Size=new Size(w-4,40),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,BackColor=Color.FromArgb(5,24,47)};
            Controls.Add(titleBar);
            // Labels take their own mouse events, so the brand glyph and the title are wired too;
            // otherwise pressing on them would not move the window.
            WireCaptionDrag(titleBar);

            var brand=LabelAt(titleBar,"◆",14,7,28,25,13,Color.FromArgb(21,191,255)); WireCaptionDrag(brand);
            var title=LabelAt(titleBar,EditionName,44,7,420,25,10,Color.White); title.Font=new Font("Segoe UI Semibold",10F); WireCaptionDrag(title);

            // Positions are taken from the bar width: close sits at Width-44 and minimize at
            // Width-90, both 44 wide, leaving a 2 px gap. Right anchoring keeps them there.
            var minimize=new Button(){Text="—",Location=new Point(titleBar.Width-90,3),Size=new Size(44,33),Anchor=AnchorStyles.Top|AnchorStyles.Right,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(20,38,62),ForeColor=Color.White,Font=new Font("Segoe UI Semibold",12F),Cursor=Cursors.Hand,TabStop=false};
            minimize.FlatAppearance.BorderColor=VisualTheme.ButtonBorder;
            minimize.Click+=delegate{WindowState=FormWindowState.Minimized;};
            titleBar.Controls.Add(minimize); SetHelp(minimize,"Minimizes GarteMex Gaming to the Windows taskbar.");

            var close=new Button(){Text="×",Location=new Point(titleBar.Width-44,3),Size=new Size(44,33),Anchor=AnchorStyles.Top|AnchorStyles.Right,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(28,42,62),ForeColor=Color.White,Font=new Font("Segoe UI Semibold",14F),Cursor=Cursors.Hand,TabStop=false};
            close.FlatAppearance.BorderColor=VisualTheme.ButtonBorder;
            close.FlatAppearance.MouseOverBackColor=Color.FromArgb(178,54,72);
            close.Click+=delegate{Close();};
            titleBar.Controls.Add(close); SetHelp(close,"Closes GarteMex Gaming. Any unapplied selections are discarded.");

            // The body fills the rest of the client area: it starts at y=42 and is h-44 high,
            // leaving the same 2 px margin at the bottom as on the sides.
            var body=new Panel(){Location=new Point(2,42),Size=new Size(w-4,h-44),Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right,BackColor=Color.FromArgb(8,20,38)};
            Controls.Add(body);

            var sidebar=new GamingSidebar(){Dock=DockStyle.Left,Width=260,BackColor=Color.FromArgb(12,31,57)};
            body.Controls.Add(sidebar);

            var sideBrand=new Card(){Location=new Point(10,10),Size=new Size(240,102),BackColor=Color.FromArgb(18,74,119)};
            sidebar.Controls.Add(sideBrand);
            var logo=LabelAt(sideBrand,"GarteMex",18,11,215,34,15,Color.White); logo.Font=new Font("Segoe UI Semibold",15F,FontStyle.Bold);
            LabelAt(sideBrand,"GAMING & PRODUCTIVITY",20,45,205,25,10,Color.FromArgb(43,205,255));
            LabelAt(sideBrand,"UNLOCK YOUR PC'S FULL POTENTIAL",20,73,205,18,7,Color.FromArgb(145,204,248));
            sidebarStepText=LabelAt(sidebar,"Run the system scan to begin.",22,122,215,50,8,Color.FromArgb(104,139,178));
            sidebarStepText.AutoSize=false;

            // The tab control sits at y=-28 and is 30 px taller than the body, with flat-button
            // tabs 1 px high. Its header therefore lies outside the visible area, and pages change
            // only through the sidebar. Its left edge at 255 lies under the 260 px sidebar.
            Pages=new BufferedNavigationTabs{Location=new Point(255,-28),Size=new Size(body.Width-251,body.Height+30),Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right,Appearance=TabAppearance.FlatButtons,ItemSize=new Size(0,1),SizeMode=TabSizeMode.Fixed,AccessibleName="Controller sections"};
            // The z-order puts the sidebar above the tab control, so the sidebar covers the 5 px
            // overlap.
            body.Controls.Add(Pages); Pages.BringToFront(); sidebar.BringToFront();

            // Creation order fixes the page indexes: Dashboard is 0 and CPU & Performance is 1.
            // The names and glyphs arrays below must follow the same order, because nav buttons
            // use one index for both the label and SelectedIndex.
            Page("Dashboard");
            var cpuPerformance=Page("CPU & Performance");
            // Adding a control to the page reparents it and removes it from the form, which is why
            // the loop walks the earlier snapshot.
            foreach(Control child in children) cpuPerformance.Controls.Add(child);
            AddDashboardScanner();
            AddMemoryCleanup(Pages.TabPages[0],806);
            AddDashboardInsights(Pages.TabPages[0]);
            var gaming=Guide("Gaming","Gaming performance","Analyze this gaming setup, review detected opportunities, and apply only the supported improvements you select.");
            AddGamingOptimizer(gaming);
            var windows=Guide("Windows","Windows tune","Review Windows features that can affect game startup, background activity, available storage, and interruptions.");
            Tip(windows,0,"Startup apps","Reduce unnecessary startup activity so fewer applications compete for resources before a gaming session.","Open startup apps","taskmgr.exe|/0 /startup");
            Tip(windows,1,"Background recording","Review capture features and disable recording functions you do not use while gaming.","Open capture settings","ms-settings:gaming-gamedvr");
            Tip(windows,2,"Storage and temporary files","Keep sufficient free space on Windows and game drives, then review temporary files before cleanup.","Open storage settings","ms-settings:storagesense");
            Tip(windows,3,"Notifications and interruptions","Choose which applications may display notifications while you play or use focused applications.","Open notifications","ms-settings:notifications");
            AddWindowsTunePanel(windows);
            AddWindowsMenuDelay(windows);
            AddWindowsCleanup(dashboardScanCard,290);
            var cooling=Guide("Cooling","Cooling and checks","Review power, workload, hardware, and available cooling controls before demanding gaming sessions.");
            PowerTip(cooling);
            Tip(cooling,1,"Active workload","Use Task Manager to identify CPU, memory, storage, or GPU activity that may compete with the active game.","Open Task Manager","taskmgr.exe");
            Tip(cooling,2,"Device information","Open System Information for hardware, firmware and driver details.","Open system information","msinfo32.exe");
            Tip(cooling,3,"Manufacturer cooling controls","Find the computer or motherboard utility used to manage supported fan and thermal profiles.","Open installed apps","ms-settings:appsfeatures");
            AddCoolingDiagnostics(cooling);
            AddCoolingHardwarePanel(cooling);
            AddPrerequisitesPage();
            AddActivityPage();
            AddToolsPage();
            AddTipsPage();
            AddPcBoostPage();
            AddWindowsDebloaterPage();
            ApplyCardIcons();
            // These are parallel arrays indexed by page index, with 11 entries each. Every value
            // in EditionPages indexes into them, so each must be below 11.
            string[] names=new[]{"Dashboard","CPU & Performance","Gaming","Windows","Cooling & checks","Prerequisites","Activity & recovery","System tools","Tips","PC Boost","Windows Debloater"};
            string[] glyphs=new[]{"●","◈","▲","◆","❄","+","↶","⚙","★","⚡","▦"};
            // The array is sized for all pages, but only the indexes listed in EditionPages
            // receive a button. The remaining slots stay null, and the selection handler skips
            // them.
            mainNavButtons=new Button[names.Length];
            int[] editionPages=EditionPages;
            int sidebarSupportHeight=126;
            // The panel is 114 high and placed 126 above the body's bottom, leaving 12 px beneath
            // it. Bottom anchoring keeps it there.
            var sidebarSupport=new Panel{Location=new Point(14,body.Height-sidebarSupportHeight),Size=new Size(232,114),Anchor=AnchorStyles.Bottom|AnchorStyles.Left,BackColor=Color.FromArgb(7,31,61)};
            sidebar.Controls.Add(sidebarSupport);
            LabelAt(sidebarSupport,"SUPPORT",12,66,208,15,7,Color.FromArgb(94,184,235));
            var supportEmail=new LinkLabel{Text="support@helpdesk.example",Bounds=new Rectangle(12,83,208,22),Font=new Font("Segoe UI",8F),LinkColor=Color.FromArgb(170,216,255),ActiveLinkColor=Color.White,VisitedLinkColor=Color.FromArgb(170,216,255),BackColor=Color.Transparent,LinkBehavior=LinkBehavior.HoverUnderline};
            supportEmail.LinkClicked+=delegate{LaunchWindows("mailto:support@helpdesk.example");};
            sidebarSupport.Controls.Add(supportEmail);
            LabelAt(sidebarSupport,"THIS PC",12,5,190,16,7,Color.FromArgb(94,184,235));
            LabelAt(sidebarSupport,Environment.MachineName,12,21,208,20,9,Color.White);
            LabelAt(sidebarSupport,"User: "+Environment.UserName,12,43,208,17,8,Color.FromArgb(157,188,218));
            // The card is 84 high and sits 90 above the support panel, leaving a 6 px gap. The nav
            // area's bottom edge is derived from this card's Top.
            var soundtrackPlayer=new Card{Location=new Point(14,sidebarSupport.Top-90),Size=new Size(232,84),Anchor=AnchorStyles.Bottom|AnchorStyles.Left,BackColor=Color.FromArgb(35,26,90),Tag="soundtrack-player-card"};
            sidebar.Controls.Add(soundtrackPlayer);
            LabelAt(soundtrackPlayer,"GARTEMEX MUSIC",9,5,135,16,7,Color.FromArgb(199,177,255));
            soundtrackStatus=LabelAt(soundtrackPlayer,"STARTING AT 15%",9,27,210,14,7,Color.FromArgb(204,215,241));
            // The button and the volume slider both start disabled, and the status text starts out
            // announcing 15%.
            soundtrackMute=ButtonAt(soundtrackPlayer,"DISABLE",150,4,70,22,true);
            soundtrackMute.Font=new Font("Segoe UI Semibold",7.0F,FontStyle.Bold);
            soundtrackMute.Enabled=false;
            SetHelp(soundtrackMute,"Stops the soundtrack. Select Enable to play it again.");
            // When playing, the toggle stops the soundtrack and disables the slider. When muted,
            // it tries Start and clears the muted flag only on success. On failure the state stays
            // muted, and the returned message goes into the button's help text.
            soundtrackMute.Click+=delegate{
                if(!soundtrackMuted)
                {
                    soundtrack.Stop(); soundtrackMuted=true; soundtrackMute.Text="ENABLE"; soundtrackStatus.Text="DISABLED"; soundtrackVolume.Enabled=false;
                    return;
                }
                string message;
                if(soundtrack.Start(out message))
                {
                    soundtrackMuted=false;
                    soundtrackMute.Text="DISABLE";
                    soundtrackVolume.Enabled=true;
                    soundtrackStatus.Text="PLAYING  ·  "+soundtrackVolume.Value.ToString()+"%";
                }
                else
                {
                    soundtrackStatus.Text="AUDIO UNAVAILABLE";
                    SetHelp(soundtrackMute,"The soundtrack could not be started: "+message);
                }
            };
            // Value=15 matches the initial status text. The range is 0 to 100, so the value reads
            // directly as a percentage.
            soundtrackVolume=new TrackBar{Location=new Point(9,43),Size=new Size(211,32),AutoSize=false,Minimum=0,Maximum=100,Value=15,TickStyle=TickStyle.None,SmallChange=1,LargeChange=5,Enabled=false,BackColor=soundtrackPlayer.BackColor,Cursor=Cursors.Hand};
            soundtrackPlayer.Controls.Add(soundtrackVolume);
            SetHelp(soundtrackVolume,"Adjusts the soundtrack volume from 0% to 100%.");
            // The status text changes only while not muted. A failed volume change is reported
            // only while the slider is enabled; while the slider is disabled, a failure leaves the
            // status text untouched.
            soundtrackVolume.ValueChanged+=delegate{
                string message;
                if(soundtrack.SetVolume(soundtrackVolume.Value,out message))
                {
                    if(!soundtrackMuted) soundtrackStatus.Text="PLAYING  ·  "+soundtrackVolume.Value.ToString()+"%";
                }
                else if(soundtrackVolume.Enabled)
                {
                    soundtrackStatus.Text="AUDIO UNAVAILABLE";
                    SetHelp(soundtrackVolume,"The soundtrack volume could not be changed: "+message);
                }
            };
            // The nav area spans from y=164 down to 8 px above the soundtrack card.
            int navTop=164;
            int navButtonHeight=50;
            int navClearance=8;
            int navBottom=soundtrackPlayer.Top-navClearance;
            // Math.Max keeps the area at least 48 px high, about one button, even if the card sits
            // close to navTop.
            var navScrollArea=new Panel{Location=new Point(0,navTop),Size=new Size(sidebar.ClientSize.Width,Math.Max(48,navBottom-navTop)),Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right,BackColor=Color.Transparent,AutoScroll=true};
            sidebar.Controls.Add(navScrollArea);
            // Each button takes 50 px of scroll height, plus 24 px for the 16 px top offset and
            // spare space. With 11 pages this gives 11*50+24=574.
            navScrollArea.AutoScrollMinSize=new Size(0,(navButtonHeight*editionPages.Length)+24);
            // The width leaves room for a vertical scrollbar plus 24 px of margins, with a floor
            // of 120. For example, a 260 px area with a 17 px scrollbar gives 260-17-24=219.
            int navButtonWidth=Math.Max(120,navScrollArea.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-24);
            for(int position=0;position<editionPages.Length;position++)
            {
                // A per-iteration copy gives each click delegate its own page index, since every
                // closure would otherwise share the single loop variable. Here position sets the
                // vertical slot, while captured selects the page.
                int captured=editionPages[position];
                // Buttons are stacked at 16+position*50 and are 46 high, leaving 4 px gaps. Only
                // page 0's button starts selected, matching the tab control's default selection.
                var nav=new SidebarNavButton{Text=glyphs[captured]+"  "+names[captured],TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(16,0,0,0),Location=new Point(12,16+(position*navButtonHeight)),Size=new Size(navButtonWidth,navButtonHeight-4),ForeColor=Color.White,Font=new Font("Segoe UI Semibold",9F),Cursor=Cursors.Hand,Selected=captured==0};
                nav.Click+=delegate{Pages.SelectedIndex=captured;};
                navScrollArea.Controls.Add(nav);
                mainNavButtons[captured]=nav;
                SetHelp(nav,"Opens the "+names[captured]+" page.\nRecommendation: Follow the Dashboard journey when you are unsure where to begin.");
            }
            // Each change sets Selected on every button, so exactly the button for the current
            // page is highlighted. Pages without a button are skipped through the null check.
            Pages.SelectedIndexChanged+=delegate{
                for(int index=0;index<mainNavButtons.Length;index++)
                {
                    var button=mainNavButtons[index] as SidebarNavButton;
                    if(button==null)continue;
                    button.Selected=index==Pages.SelectedIndex; button.ForeColor=Color.White;
                }
                if(Pages.SelectedTab!=null)PulseVisiblePageCards(Pages.SelectedTab);
            };
            // Bringing the bar to the front last keeps it above the body in the form's z-order.
            titleBar.BringToFront();
        }



        /// <summary>
        /// Splits the gaming page into General and GPU panels that share one host. Every control at
        /// Top&gt;=125 moves into General and is shifted up by 125. The host sits at y=145, so a
        /// control at 200 lands at 75 inside General, which is 220 on the page. Controls above 125
        /// stay on the page as its header.
        /// </summary>
        private void AddGamingTabs(TabPage page)
        {
            var host=new Panel{Location=new Point(24,145),Size=new Size(1072,600),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,BackColor=Color.Transparent,Tag="gaming-section-tabs",AccessibleName="general"};
            var general=new BufferedPanel{Location=Point.Empty,Size=host.ClientSize,BackColor=Color.Transparent,Tag="gaming-general-tab"};
            // The matches are copied to an array before removal, because removing controls changes
            // page.Controls during the loop.
            var controls=page.Controls.Cast<Control>().Where(x=>x.Top>=125).ToArray();
            foreach(var control in controls)
            {
                page.Controls.Remove(control);
                control.Top-=125;
                general.Controls.Add(control);
            }
            host.Controls.Add(general);
            // The GPU optimization tab shares the host with General; the strip above switches them.
            var gpu=new BufferedPanel{Location=Point.Empty,Size=host.ClientSize,BackColor=Color.Transparent,Tag="gaming-gpu-tab",Visible=false};
            host.Controls.Add(gpu); AddGpuOptimizationTips(gpu);
            // The strip occupies the 28 px directly above the host, from y=117 to 145. It is added
            // after the filter, so it is not moved into General.
            var strip=new Panel{Location=new Point(host.Left,host.Top-28),Size=new Size(host.Width,28),BackColor=Color.Transparent,Tag="gaming-tabs-strip"};
            page.Controls.Add(strip);
            var generalButton=ButtonAt(strip,"General",0,0,140,26,true); var gpuButton=ButtonAt(strip,"GPU optimization",146,0,170,26,false);
            // The layout skips a pass while the page size is unchanged, so the saved size is cleared.
            Action<bool> show=showGpu=>{host.AccessibleName=showGpu?"gpu":"general";gpu.Visible=showGpu;general.Visible=!showGpu;generalButton.BackColor=showGpu?VisualTheme.SecondaryButton:VisualTheme.PrimaryButton;gpuButton.BackColor=showGpu?VisualTheme.PrimaryButton:VisualTheme.SecondaryButton;gamingLayoutClientSize=Size.Empty;ApplyCompactGamingLayout(page);RefreshResponsivePageScroll(page);};
            generalButton.Click+=delegate{show(false);}; gpuButton.Click+=delegate{show(true);};
            page.Controls.Add(host); host.BringToFront();
            AddGlobalGpuCards(general);
            // The compact layout is applied to General directly once its cards are added, before
            // any tab switch has taken place.
            ApplyCompactGamingLayout(general);
        }

        /// <summary>
        /// Uses a fixed layout: a 72 px intro card, then two 500 px cards side by side at x=18 and
        /// x=536, with an 18 px gap. Each card holds seven numbered rows.
        /// </summary>
        private void AddGpuOptimizationTips(Control page)
        {
            var intro=new Card{Location=new Point(18,18),Size=new Size(1018,72),Tag="gpu-guide-intro"};
            page.Controls.Add(intro);
            var kicker=LabelAt(intro,"GPU OPTIMIZATION GUIDE",18,10,400,18,9,Color.FromArgb(107,187,255)); kicker.Font=new Font("Segoe UI Semibold",9F,FontStyle.Bold);
            LabelAt(intro,"For competitive gaming, around 165 FPS is the sweet spot. More than that is usually unnecessary unless your monitor and game clearly benefit.",18,32,978,30,9,Color.White);

            var nvidia=new Card{Location=new Point(18,104),Size=new Size(500,354),Tag="gpu-guide-nvidia"};
            page.Controls.Add(nvidia);
            LabelAt(nvidia,"NVIDIA CONTROL PANEL",18,12,450,24,13,Color.White).Font=new Font("Segoe UI Semibold",13F,FontStyle.Bold);
            LabelAt(nvidia,"Recommended baseline",18,38,450,18,8,Color.FromArgb(107,187,255));
            AddGpuTip(nvidia,0,"Low Latency Mode","Ultra for competitive games; test On if a game behaves poorly.");
            AddGpuTip(nvidia,1,"Power Management Mode","Prefer maximum performance for the game profile.");
            AddGpuTip(nvidia,2,"Preferred Refresh Rate","Highest available.");
            AddGpuTip(nvidia,3,"Max Frame Rate","Set around 165 FPS as the practical sweet spot.");
            AddGpuTip(nvidia,4,"Vertical Sync","Off for lowest latency; use G-SYNC with an FPS cap when supported.");
            AddGpuTip(nvidia,5,"Texture Filtering - Quality","High performance for the strongest FPS-focused profile.");
            AddGpuTip(nvidia,6,"Shader Cache Size","Driver Default or Unlimited when storage space is not a concern.");

            var amd=new Card{Location=new Point(536,104),Size=new Size(500,354),Tag="gpu-guide-amd"};
            page.Controls.Add(amd);
            LabelAt(amd,"AMD SOFTWARE: ADRENALIN",18,12,450,24,13,Color.White).Font=new Font("Segoe UI Semibold",13F,FontStyle.Bold);
            LabelAt(amd,"Recommended baseline",18,38,450,18,8,Color.FromArgb(107,187,255));
            AddGpuTip(amd,0,"Radeon Anti-Lag","Enabled for lower input latency in GPU-bound games.");
            AddGpuTip(amd,1,"FreeSync + Frame Cap","Enable FreeSync and cap FPS slightly below the monitor refresh rate.");
            AddGpuTip(amd,2,"Wait for Vertical Refresh","Off to avoid normal V-Sync latency; use Enhanced Sync only if needed.");
            AddGpuTip(amd,3,"Radeon Chill","Off for competitive gaming.");
            AddGpuTip(amd,4,"Radeon Boost","Off for better image clarity.");
            AddGpuTip(amd,5,"Texture Filtering Quality","Performance for a small FPS improvement.");
            AddGpuTip(amd,6,"Tessellation / FSR","AMD optimized; use in-game FSR or sharpening when GPU-limited.");
        }

        /// <summary>
        /// Row y is 64+row*40. For the last row (6) that gives 304, so the detail text ends at
        /// 304+14+22=340, inside the 354 px card. The badge shows row+1, so rows read 1 to 7.
        /// </summary>
        private void AddGpuTip(Control host,int row,string title,string detail)
        {
            int y=64+(row*40);
            var number=LabelAt(host,(row+1).ToString(),18,y,24,24,8,Color.White); number.BackColor=Color.FromArgb(31,111,177); number.TextAlign=ContentAlignment.MiddleCenter; number.Font=new Font("Segoe UI Semibold",8F,FontStyle.Bold);
            var heading=LabelAt(host,title,52,y-2,420,16,8,Color.White); heading.Font=new Font("Segoe UI Semibold",8F,FontStyle.Bold);
            LabelAt(host,detail,52,y+14,420,22,7,Color.FromArgb(190,216,239));
        }

        private void WireCaptionDrag(Control control)
        {
            // Only the left button reacts. The capture the pressed control took is released before
            // the message goes to the form's own handle, so the form rather than the control
            // handles the drag that follows.
            control.MouseDown+=delegate(object sender,MouseEventArgs e)
            {
                if(e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(Handle,0xA1,new IntPtr(2),IntPtr.Zero);}
            };
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The region is built only in the normal state and above 40 px in both dimensions, so
            // the 18 px corner rounding always has a rectangle large enough to round. The path is
            // disposed once the Region has been made from it.
            if(WindowState==FormWindowState.Normal && Width>40 && Height>40)
            {
                using(var path=Motion.Round(new Rectangle(0,0,Width,Height),18))Region=new Region(path);
            }
        }

        protected override void WndProc(ref Message m)
        {
            // The flag is read before base.WndProc, so the test uses the state left by earlier
            // messages. A 0x0005 message with WParam 1 arms the flag; the next 0x0005 with any
            // other WParam counts as coming back from minimized.
            bool fromMinimized=m.Msg==0x0005 && minimizedForRestoreRedraw && m.WParam.ToInt32()!=1;
            if(m.Msg==0x0005 && m.WParam.ToInt32()==1) minimizedForRestoreRedraw=true;
            base.WndProc(ref m);
            // The redraw is queued only after base processing, so the form has already handled the
            // message.
            if(fromMinimized)
            {
                minimizedForRestoreRedraw=false;
                QueueRestoreRedraw();
            }
        }

        /// <summary>
        /// The restoreRedrawQueued flag merges repeated requests into one posted callback. The
        /// callback re-checks disposal, visibility and window state, because those can change
        /// before it runs.
        /// </summary>
        private void QueueRestoreRedraw()
        {
            if(restoreRedrawQueued || IsDisposed || !IsHandleCreated) return;
            restoreRedrawQueued=true;
            try
            {
                BeginInvoke(new Action(delegate
                {
                    restoreRedrawQueued=false;
                    if(IsDisposed || Disposing || !IsHandleCreated || !Visible || WindowState==FormWindowState.Minimized) return;

                    // The flags invalidate and erase the whole window, including the frame and all
                    // child windows. RDW_UPDATENOW then paints it immediately rather than waiting
                    // for later paint messages.
                    const uint RDW_INVALIDATE=0x0001, RDW_ERASE=0x0004, RDW_UPDATENOW=0x0100, RDW_ALLCHILDREN=0x0080, RDW_FRAME=0x0400;
                    RedrawWindow(Handle,IntPtr.Zero,IntPtr.Zero,RDW_INVALIDATE | RDW_ERASE | RDW_UPDATENOW | RDW_ALLCHILDREN | RDW_FRAME);
                }));
            }
            catch(InvalidOperationException)
            {
                // If BeginInvoke throws, nothing has been posted, so the flag is cleared to let a
                // later request queue a redraw again.
                restoreRedrawQueued=false;
            }
        }
        #endregion
    }
}
