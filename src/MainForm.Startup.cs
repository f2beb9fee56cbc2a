/*
 * Builds the main window of a tool that sets a Windows maximum CPU frequency and Processor Boost.
 * The constructor sizes a borderless form to the screen's working area, lays out a
 * current-settings card and a frequency card, then calls page, gaming-tab and help setup routines
 * of the same partial class in a fixed order. The Apply, base-limit and Restore buttons all go
 * through Execute with a mode number. The frequency box and the Boost toggle call
 * UpdateCpuPendingState so the Apply button follows the inputs. Load widens and restyles the
 * window, and Shown starts RunStarted, optionally behind a startup cover.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TorlaVo {
public partial class MainForm : Form {
  /// <summary>
  /// Stores the saved settings and controller, creates the shared collections and music player, and
  /// builds every control before any event runs; showStartupCover only decides whether the cover is
  /// added as the last step.
  /// </summary>
  public MainForm(Controller c, CustomerSettings saved, bool showStartupCover) {
    savedSettings = saved;
    controller = c;
    helpTips = new ToolTip(); prerequisiteStatusRefreshes = new List<Action>(); advancedDebloaterChoices = new List<AdvancedDebloatChoice>(); soundtrack = new BackgroundMusicPlayer();
    Text = EditionName;
    FormBorderStyle = FormBorderStyle.None;
    var work = Screen.PrimaryScreen.WorkingArea;
    // The border style was set to None just above, so both frame sizes are 0 here; the checks keep
    // the sizing correct if the border style changes.
    int frameWidth = (FormBorderStyle == FormBorderStyle.None) ? 0 : SystemInformation.FrameBorderSize.Width * 2;
    int frameHeight = (FormBorderStyle == FormBorderStyle.None) ? 0 : SystemInformation.CaptionHeight + SystemInformation.FrameBorderSize.Height * 2;
    // The client area is capped at 1365x1040, shrunk to fit the working area, and never drops
    // below 1 pixel; for example, a 1280x1024 working area with no frame gives 1280x1024.
    ClientSize = new Size(Math.Min(1365, Math.Max(1, work.Width - frameWidth)), Math.Min(1040, Math.Max(1, work.Height - frameHeight)));
    MaximizeBox = false;
    MinimizeBox = true;
    ControlBox = true;
    StartPosition = FormStartPosition.CenterScreen;
    BackColor = Color.FromArgb(21, 191, 255);
    ForeColor = Color.White;
    Padding = new Padding(2);
    Font = new Font("Segoe UI", 10F);
    AutoScaleDimensions = new SizeF(96F, 96F);
    AutoScaleMode = AutoScaleMode.Dpi;
    DoubleBuffered = true;
    // If icon extraction throws, the error is ignored and the form keeps its default icon.
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
    var title = LabelAt(this, "CPU & Performance", 30, 32, 650, 52, 27, Color.White);
    title.Font = new Font("Segoe UI Semibold", 27F, FontStyle.Bold | FontStyle.Italic);
    LabelAt(this, "Prepare Windows for smoother, more responsive gaming.", 32, 83, 680, 27, 11, Color.FromArgb(164, 195, 233));
    var header = LabelAt(this, "FREQUENCY  ·  BOOST  ·  HARDWARE", 725, 28, 345, 25, 9, Color.FromArgb(177, 121, 255));
    header.TextAlign = ContentAlignment.TopRight;
    LabelAt(this, "ACTIVE SETTINGS", 32, 119, 830, 24, 9, Color.FromArgb(107, 187, 255));
    var current = Box(30, 154, 1060, 104);
    currentCard = current;
    LabelAt(current, "CURRENT WINDOWS SETTINGS", 22, 15, 730, 22, 9, Color.FromArgb(156, 182, 213));
    applied = LabelAt(current, "Reading power plan...", 20, 42, 790, 45, 24, Color.White);
    var card = Box(30, 274, 1060, 360);
    frequencyCard = card; LabelAt(card, "Configure CPU Frequency & Boost", 20, 14, 480, 30, 16, Color.White);

    var safety = new Panel { Location = new Point(20,48), Size = new Size(1020,64), BackColor = Color.FromArgb(74,50,101) };
    card.Controls.Add(safety);
    LabelAt(safety, "HOW TO SET A SAFE CPU LIMIT", 14, 7, 340, 18, 9, Color.FromArgb(255,214,112));
    LabelAt(safety, "1. Confirm the detected CPU and base speed.  2. Enter that speed in MHz, or choose 0 for Unlimited.  3. Apply, test a game, and watch temperatures. Restore Original Settings if performance or stability worsens. This is a maximum limit, not a fixed clock.", 14, 28, 990, 32, 8, Color.FromArgb(255,239,196));
    var controls = new Panel { Location = new Point(20,122), Size = new Size(600,146), BackColor = Color.FromArgb(25,76,119) };
    card.Controls.Add(controls);
    LabelAt(controls, "FREQUENCY LIMIT", 14, 10, 270, 20, 9, Color.FromArgb(107,187,255));
    // Accepts 0 to 10000 MHz in steps of 100, and 0 is shown to the user as Unlimited.
    frequency = new NumericUpDown {
      Minimum=0, Maximum=10000, Increment=100, Value=0,
      Location=new Point(14,40), Size=new Size(145,40), Font=new Font("Segoe UI",16F),
      BackColor=Color.FromArgb(10,26,49), ForeColor=Color.White, BorderStyle=BorderStyle.FixedSingle,
      AccessibleName="Maximum frequency in MHz"
    };
    controls.Controls.Add(frequency);
    frequency.ValueChanged += (s,e) => UpdateCpuPendingState();
    // TextChanged fires on each keystroke, before NumericUpDown commits the typed text to Value,
    // so the pending state updates while the user is still typing.
    frequency.TextChanged += (s,e) => UpdateCpuPendingState();
    SetHelp(frequency, "Sets the maximum Windows CPU frequency value in MHz for the active power plan for plugged-in and battery power. Enter 0 for Unlimited.\nRecommendation: Start with the documented base frequency and monitor temperatures.");
    LabelAt(controls, "MHz", 171, 46, 55, 28, 11, Color.FromArgb(210,229,246));
    var quick = ButtonAt(controls, "No frequency ceiling", 314, 40, 268, 40, false);
    // Setting Value to 0 when it is already 0 raises no ValueChanged, so the pending state is
    // refreshed explicitly.
    quick.Click += (s,e) => { frequency.Value = 0; UpdateCpuPendingState(); };
    LabelAt(controls, "Enter 0 for Unlimited. Other values set a Windows frequency ceiling; this does not change CPU voltage or firmware ratios.", 14, 98, 570, 36, 9, Color.FromArgb(210,229,246));
    var cpu = new Panel {
      Location=new Point(635,122), Size=new Size(190,98), BackColor=Color.FromArgb(17,56,91)
    };
    card.Controls.Add(cpu);
    LabelAt(cpu, "DETECTED CPU REFERENCE", 9, 7, 174, 17, 7, Color.FromArgb(107,187,255));
    cpuReferenceText = LabelAt(cpu, "Detecting the processor base frequency...", 9, 26, 174, 42, 8, Color.White);
    cpuValidationText = LabelAt(cpu, "Reference check pending", 9, 69, 174, 25, 7, Color.FromArgb(255,214,112));

    var profiles = new Panel {
      Location=new Point(840,122), Size=new Size(200,98), BackColor=Color.FromArgb(25,92,112)
    };
    card.Controls.Add(profiles);
    LabelAt(profiles, "OPTIONAL EXPERIMENT", 9, 7, 182, 17, 7, Color.FromArgb(123,218,255));
    LabelAt(profiles, "Try the detected base-speed limit with Boost Off. It may reduce heat or power use on some PCs; compare results.", 9, 27, 182, 64, 8, Color.White);

    var boostPanel= new Panel{Location=new Point(635,228),Size=new Size(190,40),BackColor=Color.FromArgb(17,56,91)};
    card.Controls.Add(boostPanel);LabelAt(boostPanel,"Processor Boost",9,12,104,20,9,Color.White);
    boost = new MotionToggle { Appearance=Appearance.Button, Text="BOOST OFF", TextAlign=ContentAlignment.MiddleCenter, FlatStyle=FlatStyle.Flat, Location=new Point(116,4), Size=new Size(70,32), Font=new Font("Segoe UI Semibold",8F), BackColor=Color.FromArgb(35,57,85), AccessibleName="Boost ON or OFF" };
    boostPanel.Controls.Add(boost);
    // Text and colours always follow Checked. While loadingCpuControls is set, programmatic
    // changes neither record a request nor clear the frequency. A user switching Boost on records
    // boostUnlimitedRequested and resets the ceiling to 0 (Unlimited).
    boost.CheckedChanged += (s,e) => { boost.Text = boost.Checked ? "BOOST ON" : "BOOST OFF"; boost.BackColor = boost.Checked ? Color.FromArgb(33,139,255) : Color.FromArgb(35,57,85); boost.FlatAppearance.BorderColor = boost.Checked ? Color.FromArgb(91,230,255) : Color.FromArgb(21,191,255); if (!loadingCpuControls) { boostUnlimitedRequested = boost.Checked; if (boost.Checked) frequency.Value = 0; } UpdateCpuPendingState(); };
    SetHelp(boost, "Allows or disables the processor's manufacturer-controlled Boost behavior. Enabling Boost can increase CPU power use and temperature.\nRecommendation: Monitor CPU temperatures during sustained gaming and keep cooling within the manufacturer's limits.");
    var boostGuide = new Panel { Location=new Point(840,228), Size=new Size(200,40), BackColor=Color.FromArgb(74,50,101) };
    card.Controls.Add(boostGuide);
    LabelAt(boostGuide, "Try Boost Off as an experiment for lower heat or power use. Compare results on this PC.", 8, 4, 184, 32, 7, Color.FromArgb(255,225,173));

    var separator = new Panel { Location=new Point(20,276), Size=new Size(1020,1), BackColor=Color.FromArgb(54,106,156) };
    card.Controls.Add(separator);
    actions = new FlowLayoutPanel { Location=new Point(20,284), Size=new Size(1020,58),
      BackColor=Color.Transparent, FlowDirection=FlowDirection.LeftToRight, WrapContents=false,
      Padding=new Padding(0,3,0,3) };
    card.Controls.Add(actions);
    // Starts disabled and labelled "No Changes" until pending-state updates run.
    applyButton = ActionButton("No Changes", 180, true);
    applyButton.Enabled=false;
    applyButton.Click += (s,e)=> {
      // When the custom-frequency toggle exists and is unchecked, mode 1 runs without reading the
      // MHz box; while that toggle is null, the typed frequency path is used.
      if (cpuCustomFrequencyToggle != null && !cpuCustomFrequencyToggle.Checked) { Execute(1); return; }
      uint parsedFrequency;
      // On input that cannot be parsed, nothing is executed, and only the pending state is
      // refreshed.
      if (!TryFrequencyInput(out parsedFrequency)) { UpdateCpuPendingState(); return; }
      // Writes the parsed value back so Value matches what was typed before Execute(0) runs.
      frequency.Value = parsedFrequency;
      Execute(0);
    };
    baseButton = ActionButton("Set Base Frequency Limit", 230, false);
    baseButton.Click += (s,e)=>{
      // With no known base frequency, ConfirmBase is offered first. The check is repeated because
      // the user may leave it unset, and Execute(2) runs only once a base value exists.
      if (hardware == null || !hardware.BaseMHz.HasValue) {
        ConfirmBase();
        if (hardware == null || !hardware.BaseMHz.HasValue) return;
      }
      Execute(2);
    }; SetHelp(baseButton, "Sets the Windows maximum frequency limit to the verified CPU base reference and turns Processor Boost off. Windows may still run below this limit when workload, power, or temperature requires it; this does not lock the CPU to one constant live clock.\nRecommendation: Try this as a reversible experiment after confirming the detected base reference matches the processor specifications.");
    var restore=ActionButton("Restore Original Settings",200,false);
    // Restore uses mode 3. Refresh bypasses Execute and rereads the current state directly.
    restore.Click += (s,e)=>Execute(3);
    var refresh=ActionButton("Refresh Current Settings",180,false);
    refresh.Click += (s,e)=> RefreshState();
    // A fixed 150x46 label in the actions row, starting as "CURRENT", with no margin so it lines
    // up with the row's 58-pixel height and padding.
    cpuFeedback = new Label { Text="CURRENT", Size=new Size(150,46), Margin=new Padding(0), TextAlign=ContentAlignment.MiddleCenter,
      Font=new Font("Segoe UI Semibold",8F), ForeColor=Color.FromArgb(170,207,238), BackColor=Color.Transparent };
    actions.Controls.Add(cpuFeedback);
    // Placed at y 644, just below the frequency card, which ends at 274 + 360 = 634.
    status = LabelAt(this,"",32,644,1040,42,10,Color.FromArgb(167,190,220));
    // Order matters: the Gaming tab must exist before AddGamingTabs looks it up with First, which
    // throws if it is missing. Help coverage and scrolling are set up after all controls are
    // added. UpdateCpuPendingState runs last so the apply button reflects the finished controls.
    OrganizePages(); AddComputerDetails(); ConfigureScrollFreeViews(); MoveSupportToLastPage(); AddGamingTabs(Pages.TabPages.Cast<TabPage>().First(x=>x.Text=="Gaming")); IntegrateCpuConfiguration(); EnsureHelpCoverage(this); ConfigureResponsivePageScrolling(); UpdateCpuPendingState(); if (showStartupCover) AddStartupCover();
    // Load runs once the window handle exists, which CreateGraphics and Screen.FromControl in the
    // width expansion need. FirstOrDefault here tolerates a missing Gaming tab, unlike First in
    // the constructor.
    Load += (s,e)=> { ExpandRightEdgeByCentimeter(); var g = Pages.TabPages.Cast<TabPage>().FirstOrDefault(x=>x.Text=="Gaming"); if (g != null) ApplyCompactGamingLayout(g); RefreshAllResponsivePageScroll(); ApplyNeonDesign(); CompactNeonWindow(); };
    // The music player is created in the constructor, so it is never null when the form closes;
    // the gaming session is stopped first.
    FormClosing += (s,e)=> { StopGamingSession(true); soundtrack.Dispose(); };
    // RunStarted begins only after the window is first shown, so its work happens with the form
    // and any startup cover already visible.
    Shown += async (s,e)=> { await RunStarted(); };
  }
  /// <summary>
  /// Widens the window by one centimetre at the current DPI, limited by the room to the right of a
  /// centred position, then pins the size. At 96 DPI, 96 / 2.54 rounds to 38 px. A 1369-wide window
  /// on a 1920-wide working area starting at 0 goes to left 275, leaving 276 px on the right, so
  /// its width becomes 1407.
  /// </summary>
  private void ExpandRightEdgeByCentimeter() {
    if (Width <= 0 || Height <= 0) return;
    int pixelsPerCentimeter;
    using (var graphics = CreateGraphics()) pixelsPerCentimeter = Math.Max(1, (int)Math.Round(graphics.DpiX / 2.54F));
    Rectangle work = Screen.FromControl(this).WorkingArea;
    int left = work.Left + Math.Max(0, (work.Width - Width) / 2);
    int rightSpace = Math.Max(0, work.Right - left - Width);
    int additionalWidth = Math.Min(pixelsPerCentimeter, rightSpace);
    if (additionalWidth <= 0) return;
    // Clears the earlier limits so the wider Bounds are not clamped. Setting both limits to the
    // new size afterwards fixes the window at that size.
    MinimumSize = Size.Empty;
    MaximumSize = Size.Empty;
    // A Manual start position keeps the computed location instead of letting centring override it.
    StartPosition = FormStartPosition.Manual;
    // Vertical centring uses the same formula, and a window taller than the working area is
    // aligned to its top.
    Bounds = new Rectangle(left, work.Top + Math.Max(0, (work.Height - Height) / 2), Width + additionalWidth, Height);
    MinimumSize = Size;
    MaximumSize = Size;
  }

  /// <summary>
  /// Covers the client area below a 42-pixel top strip with a 2-pixel side inset, anchored on all
  /// sides so it resizes with the form. Content is centred on height/2. A 1365x1040 client gives a
  /// 1361x996 cover, with the title at y 380 and the ring at x 648, y 432.
  /// </summary>
  private void AddStartupCover() {
    int width = Math.Max(1, ClientSize.Width - 4);
    int height = Math.Max(1, ClientSize.Height - 44);
    var cover = new StartupBackdrop { Location=new Point(2,42), Size=new Size(width,height),
      Anchor=AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
      BackColor=Color.FromArgb(7,12,35) };
    startupCover = cover;
    // Added after all pages exist, so BringToFront places it above every other control on the
    // form.
    Controls.Add(cover); cover.BringToFront();
    var title = LabelAt(cover, "GARTEMEX GAMING&WORK", 0, height/2-118, width, 48, 25, Color.White);
    title.BackColor = Color.Transparent; title.ForeColor = Color.FromArgb(218,201,255);
    title.TextAlign=ContentAlignment.MiddleCenter; title.Font=new Font("Segoe UI Semibold",25F,FontStyle.Bold);
    var ring = new StartupLoadingRing { Size=new Size(64,64), Location=new Point((width-64)/2,height/2-66), BackColor=cover.BackColor };
    cover.Controls.Add(ring);
    var state = LabelAt(cover, "Getting your workspace ready", 0, height/2+10, width, 34, 16, Color.FromArgb(205,223,244));
    state.BackColor=Color.Transparent; state.TextAlign=ContentAlignment.MiddleCenter;
    var detail = LabelAt(cover, "Preparing live hardware and system information…", 0, height/2+52, width, 28, 12, Color.FromArgb(112,181,231));
    detail.BackColor=Color.Transparent; detail.TextAlign=ContentAlignment.MiddleCenter;
    var accent = new Panel { Size=new Size(90,3), Location=new Point((width-90)/2,height/2+92), BackColor=Color.FromArgb(43,196,255) };
    cover.Controls.Add(accent);
  }
  /// <summary>
  /// Repaints only the live meters on the selected tab, and does nothing before the pages exist or
  /// while no tab is selected.
  /// </summary>
  private void RefreshLiveMetersOnStartup() {
    if (Pages == null || Pages.SelectedTab == null) return;
    foreach (var meter in FindLiveMeters(Pages.SelectedTab)) meter.Invalidate();
  }
  /// <summary>
  /// Adds the card to TabPages[1], which throws ArgumentOutOfRangeException unless OrganizePages
  /// has already created at least two pages; that is why the constructor calls it right after
  /// OrganizePages.
  /// </summary>
  private void AddComputerDetails() {
    var card = new Card { Location = new Point(30,648), Size=new Size(1060,230) };
    Pages.TabPages[1].Controls.Add(card);
    LabelAt(card,"Computer overview",20,10,1010,22,12,Color.White);
    cpuIdentity=LabelAt(card,"CPU detection pending...",20,36,1010,30,9,Color.FromArgb(179,199,223));
    // The three buttons are 305 wide at x 20, 334 and 648, leaving 9-pixel gaps.
    var edit=ButtonAt(card,"Edit base reference",20,72,305,30,false);
    // Editing only saves a base reference; the base-limit button later uses it through
    // hardware.BaseMHz.
    edit.Click += (s,e)=>ConfirmBase();
    SetHelp(edit, "Edit the saved base-frequency reference for the CPU detected on this computer. Saving the reference does not apply a power limit.");
    var refreshInfo=ButtonAt(card,"Refresh information",334,72,305,30,false);
    refreshInfo.Click += async (s,e)=>await RefreshComputerInformation();
    var save=ButtonAt(card,"Save system report",648,72,305,30,false);
    save.Click += (s,e)=>SaveSystemReport();
    LabelAt(card,"SYSTEM DETAILS",20,108,490,18,8,Color.FromArgb(107,187,255));
    LabelAt(card,"RECOMMENDATIONS FOR THIS PC",530,108,505,18,8,Color.FromArgb(107,187,255));
    // Both boxes are read-only, have URL detection off and have no scroll bars, so each shows only
    // what fits in its 90-pixel height.
    specifications = new RichTextBox { Location=new Point(20,128), Size=new Size(490,90), ReadOnly=true, BorderStyle=BorderStyle.None,
      BackColor=Color.FromArgb(14,29,51), ForeColor=Color.FromArgb(188,211,237), Font=new Font("Segoe UI",8F),
      Text="Reading specifications when the app opens...", DetectUrls=false, AccessibleName="Computer specifications",
      ScrollBars=RichTextBoxScrollBars.None };
    card.Controls.Add(specifications);
    recommendations = new RichTextBox { Location=new Point(530,128), Size=new Size(505,90), ReadOnly=true, BorderStyle=BorderStyle.None,
      BackColor=Color.FromArgb(14,29,51), ForeColor=Color.FromArgb(188,211,237), Font=new Font("Segoe UI",8F),
      Text="Preparing recommendations...", DetectUrls=false, AccessibleName="Recommendations for this computer",
      ScrollBars=RichTextBoxScrollBars.None };
    card.Controls.Add(recommendations);
  }
}
}
