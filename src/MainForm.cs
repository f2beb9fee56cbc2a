/*
 * Declares the main window's state as fields of a partial form class, with no methods defined
 * here. It brings in four native functions from user32 and psapi, three constants, and fields for
 * controls, timers, child processes, a background task, lookup tables and flags. Fields without an
 * initializer start at their type's default: null for references, false for bools and 0 for
 * numbers. Readonly fields without an initializer must be assigned in a constructor; those with
 * one keep the same collection instance for the form's lifetime, though its contents can still
 * change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TorlaVo {
    public partial class MainForm : Form {
        /// <summary>
        /// ReleaseCapture gives up the mouse capture held by a window of the calling thread, so
        /// mouse input goes back to normal routing. It returns false if the call fails.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        /// <summary>
        /// SendMessage calls the target window's procedure directly and does not return until that
        /// message has been handled. What the returned IntPtr means depends on the message sent.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// The flags argument selects whether RedrawWindow invalidates, erases and repaints, and
        /// whether painting happens at once. Passing IntPtr.Zero for both the rectangle and the
        /// region covers the whole client area.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool RedrawWindow(IntPtr window, IntPtr updateRect, IntPtr updateRegion, uint flags);
        /// <summary>
        /// EmptyWorkingSet removes as many pages as it can from the given process's working set.
        /// Trimmed pages come back through page faults the next time they are touched, so the drop
        /// in working set can be temporary.
        /// </summary>
        [DllImport("psapi.dll")] private static extern bool EmptyWorkingSet(IntPtr hProcess);
        private const string ServiceGroupingBackup = "Windows Service Grouping";
        private const string FastStartupBackup = "Fast Startup";
        private const int AdaptivePageHeight = 910;
        private Panel advancedDebloaterPanel;
        private Card advancedDebloaterIntro;
        private Button advancedDebloaterTab;
        private ComboBox advancedDebloaterCategory;
        private TextBox advancedDebloaterSearch;
        private FlowLayoutPanel advancedDebloaterRows;
        private Label advancedDebloaterCount;
        private bool advancedDebloaterActive;
        /// <summary>
        /// Readonly with no initializer, so a constructor must create this list; until then it is
        /// null.
        /// </summary>
        private readonly List<AdvancedDebloatChoice> advancedDebloaterChoices;
        private bool minimizedForRestoreRedraw;
        private bool restoreRedrawQueued;
        private HardwareInfo hardware;
        private CustomerSettings savedSettings;
        private Control startupCover;
        private Button applyButton, baseButton, gamingApply, gamingUndo, gamingLaunchButton, memoryClean, windowsTuneApply, windowsTuneUndo, integrityDetailsButton;
        private Label cpuIdentity, cpuReferenceText, cpuValidationText, cpuFeedback, scanProgress, dashboardScanStatus, windowsCleanupSummary;
        private Label nextStepText, systemStatusText, recentChangesText, scanSummaryText, gamingSummary, memoryStatus, windowsTuneStatus, pcPulseText, optimizationImpactText, sidebarStepText;
        private Label integritySummary, integrityPercent;
        private Label[] scanSummaries, scanDetails, scanTimes, windowsCleanupTitles, windowsCleanupInfo, gamingReadinessStatus, gamingImprovementStates, gamingImprovementTitles, integrityStepStates;
        private CheckBox[] scanIncludes, windowsCleanupChecks, gamingChecks;
        private Panel[] gamingReadinessPanels, gamingImprovementPanels, integrityStepPanels;
        private bool[] integrityStepsCompleted;
        private Button[] gamingSessionTools;
        private Card[] scanRows;
        private ScanProgressBar scanBar, memoryBar;
        private RichTextBox scanActivity, activityHistory, rescueHistory, integrityOutput;
        private Label integrityProgressStatus;
        private ProgressBar integrityProgressBar;
        private ScanFinding[] lastScan;
        private WindowsCleanupCategory[] windowsCleanupResults;
        private RichTextBox specifications, recommendations;
        private Process gamingSessionProcess;
        /// <summary>
        /// The type is written out in full because System.Threading is also imported and declares
        /// its own Timer, which would make a bare Timer ambiguous. This Timer raises Tick on the UI
        /// thread, so its handlers can touch controls directly.
        /// </summary>
        private System.Windows.Forms.Timer gamingSessionTimer;
        /// <summary>
        /// Every one of these flags starts false until code sets it.
        /// </summary>
        private bool boostUnlimitedRequested, readingHardware, scanning, gamingSnapshot, gamingAnalyzed, gamingGameModeChanged, gamingCaptureChanged, gamingSessionOwnsSnapshot, loadingCpuControls, windowsTuneSnapshot, integrityRunning, prerequisiteInstalling;
        /// <summary>
        /// Both start at -1, which no zero-based array index can equal. The default of 0 would
        /// instead match the first entry.
        /// </summary>
        private int integrityActiveStep = -1, integrityFailedStep = -1;
        /// <summary>
        /// Unsigned fields start at 0 until assigned, and they can never hold a negative value.
        /// </summary>
        private uint activeFrequency, activeBoost;
        private int optimizationStep;
        private object oldGameModeAuto, oldGameModeAllow, oldCapture, oldTuneCapture, oldTuneCapturePolicy;
        private bool hadGameModeAuto, hadGameModeAllow, hadCapture, hadTuneCapture, hadTuneCapturePolicy;
        private Card currentCard, frequencyCard;
        private Card dashboardScanCard;
        private Control dashboardScannerWorkspace;
        private Control dashboardWindowsCleanupCard;
        private Control dashboardImpactCard;
        private DashboardScanOrb dashboardOrb;
        private Button gamingScanFixBtn;
        private Label ramQuickLabel;
        /// <summary>
        /// Readonly with no initializer, so it is fixed once the constructor assigns it.
        /// </summary>
        private readonly Controller controller;
        private NumericUpDown frequency;
        private CheckBox boost;
        private Label applied, status;
        private FlowLayoutPanel actions;
        private Button[] mainNavButtons;
        private readonly BackgroundMusicPlayer soundtrack;
        private Button soundtrackMute;
        private Label soundtrackStatus;
        private TrackBar soundtrackVolume;
        private bool soundtrackMuted;
        private readonly ToolTip helpTips;
        /// <summary>
        /// Holds callbacks as Action delegates; the list itself must be created in a constructor
        /// because it is readonly and has no initializer.
        /// </summary>
        private readonly List<Action> prerequisiteStatusRefreshes;
        private Button[] integrityCommandButtons;
        private Button integrityAbortButton;
        private string integrityAbortFile;
        private bool batteryCpuDiff;
        private Button automaticDebloatButton;
        private Label automaticDebloatGuidance;
        private List<AdvancedDebloatChoice> automaticPendingPreferences;
        private bool automaticPreferencesRunning;
        private CheckBox cpuCustomFrequencyToggle;
        private Button compactCpuRestore;
        private Button compactCpuRefresh;
        private Button cpuImportantInfo;
        private Card serviceGroupingCard;
        private Label cpuFrequencyHint;
        private Label serviceGroupingState;
        private Button serviceGroupingAnalyze;
        private Button serviceGroupingApply;
        private Button serviceGroupingRestore;
        /// <summary>
        /// The default string comparer is ordinal and case-sensitive, so keys that differ only in
        /// case become separate entries. Reading a missing key through the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, CheckBox> debloaterFeatureChecks = new Dictionary<string, CheckBox>();
        private readonly Dictionary<string, CheckBox> debloaterAppChecks = new Dictionary<string, CheckBox>();
        private readonly Dictionary<string, CheckBox> debloaterAdvancedChecks = new Dictionary<string, CheckBox>();
        private readonly Dictionary<string, RadioButton> debloaterGroupChoices = new Dictionary<string, RadioButton>();
        /// <summary>
        /// Each key maps to its own List of strings, so adding to one key's list does not affect
        /// another key's list.
        /// </summary>
        private readonly Dictionary<string, List<string>> debloaterGroupFeatures = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, List<string>> debloaterSelectedGroups = new Dictionary<string, List<string>>();
        private readonly List<DebloatOption> debloaterFeatures = new List<DebloatOption>();
        private readonly List<DebloatOption> debloaterApps = new List<DebloatOption>();
        private readonly List<Dictionary<string, object>> debloaterGroups = new List<Dictionary<string, object>>();
        private readonly Dictionary<string, string> debloaterStates = new Dictionary<string, string>();
        private FlowLayoutPanel debloaterOptionRows, debloaterAppRows;
        private ComboBox debloaterCategory;
        private TextBox debloaterAppSearch;
        private ComboBox debloaterRemovalScope;
        private CheckBox debloaterRestorePoint;
        private Label debloaterSelectionCount;
        private TabPage debloaterPage;
        private Panel debloaterSettingsPanel, debloaterAppsPanel;
        private Button debloaterSettingsTab, debloaterAppsTab;
        private Button debloaterRefreshStatus;
        private Label debloaterStatusSummary, debloaterApplyProgressText, debloaterManualGuide;
        private ProgressBar debloaterApplyProgress;
        private bool debloaterStatusRunning;
        private bool debloaterStatusCheckedOnce;
        private bool debloaterAppsDirty;
        private bool debloaterAppsActive;
        private Button debloaterApplyButton;
        private Card debloaterSelectionGuide;
        private Panel debloaterReportPanel;
        private Label debloaterReportHeading;
        private Label debloaterReportSummary;
        private Button debloaterReportDetailsButton;
        private TextBox debloaterReportBody;
        /// <summary>
        /// These are fully qualified for the same reason as gamingSessionTimer: System.Threading
        /// also declares a Timer.
        /// </summary>
        private System.Windows.Forms.Timer debloaterApplyTimer;
        private System.Windows.Forms.Timer debloaterAppSearchTimer;
        private System.Windows.Forms.Timer debloaterAppRenderTimer;
        private List<DebloatOption> debloaterAppsToRender;
        /// <summary>
        /// Starts at 0, which is the first position in debloaterAppsToRender once that list is
        /// assigned.
        /// </summary>
        private int debloaterAppRenderIndex;
        private Process debloaterApplyProcess;
        /// <summary>
        /// Stays null until assigned. Reading Result or awaiting the task waits until the Process
        /// value is available.
        /// </summary>
        private Task<Process> debloaterApplyStartTask;
        private string debloaterRunLog;
        private bool debloaterRestoreRunning;
        private Card nvidiaGlobalCard, amdGlobalCard;
        /// <summary>
        /// Control does not override Equals, so keys are compared by reference and each control
        /// instance gets its own entry even if two controls look the same.
        /// </summary>
        private readonly Dictionary<Control, Point> originalContentPositions = new Dictionary<Control, Point>();
        private readonly Dictionary<Control, int> originalContentHeights = new Dictionary<Control, int>();
        /// <summary>
        /// Each tab page maps to a list of views, and each view is itself a list of controls.
        /// </summary>
        private readonly Dictionary<TabPage, List<List<Control>>> contentViews = new Dictionary<TabPage, List<List<Control>>>();
        private readonly Dictionary<TabPage, List<Button>> contentViewButtons = new Dictionary<TabPage, List<Button>>();
        private readonly Dictionary<TabPage, int> responsiveContentWidths = new Dictionary<TabPage, int>();
        private bool scrollFreeViewsReady;
        private bool responsiveScrollRefresh;
        private Control dashboardHeader, dashboardMeters, dashboardMemory;
        private readonly List<Control> dashboardSideCards = new List<Control>();
        private readonly List<Control> dashboardInsights = new List<Control>();
        private readonly List<Control> dashboardIntroduction = new List<Control>();
        private bool gamingLayoutRefreshQueued;
        private Size gamingLayoutClientSize;
        private Card supportFooter;
        private bool gamingLayoutInProgress;
        private readonly Dictionary<Control, Rectangle> integrityLayoutBounds = new Dictionary<Control, Rectangle>();
        /// <summary>
        /// A double rather than an int, so ratios computed from it keep their fractional part.
        /// </summary>
        private double integrityDesignWidth = 1060;
        private bool neonSizing;
        /// <summary>
        /// A HashSet keeps at most one entry per control. Add returns false when the control is
        /// already present, so repeated adds do not create duplicates.
        /// </summary>
        private readonly HashSet<Control> neonObserved = new HashSet<Control>();

        private Button taskPresetButton;
        private Card debloatPresetGlow;
        private Label debloatPresetOrder;
    }
}
