/*
 * Builds the advanced part of the main form's debloater page and keeps the whole page's layout in
 * step with it. A catalog of choices is filled first. Preference entries carry a relative key
 * path, a value name and a number or text to store. Guide entries carry only a settings or web
 * address. AddAdvancedDebloaterTab builds the catalog, creates a hidden panel with a category
 * filter, search box, count label and scrolling row list, and wires filter, search and refresh
 * changes to RenderAdvancedDebloater. ShowAdvancedDebloater switches between this panel and the
 * other two tabs, and LayoutAdvancedDebloaterPanel recomputes the page geometry on resize and on
 * show.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TorlaVo {
    public partial class MainForm : Form {
        /// <summary>
        /// Appends a preference choice: Path and Name locate the value, Value is the integer to
        /// store, and the edge flag is kept as given. Uri is left unset, which is what tells these
        /// entries apart from guides. Each call appends, so calling the catalog builder twice would
        /// list every entry twice.
        /// </summary>
        void AddAdvancedPreference(string id, string category, string title, string description, string path, string name, int value, bool edge) { advancedDebloaterChoices.Add(new AdvancedDebloatChoice { Id = id, Category = category, Title = title, Description = description, Path = path, Name = name, Value = value, Edge = edge }); }
        /// <summary>
        /// Appends a guide choice that only records an address to open. Path, Name and Value stay
        /// at their defaults, so a guide stores nothing itself. ms-settings: addresses open a
        /// Windows Settings page; https ones open a web page.
        /// </summary>
        void AddAdvancedGuide(string id, string category, string title, string description, string uri) { advancedDebloaterChoices.Add(new AdvancedDebloatChoice { Id = id, Category = category, Title = title, Description = description, Uri = uri }); }
        /// <summary>
        /// Fills advancedDebloaterChoices in display order. The category strings used here are the
        /// only source of the filter list built later, so a new category only needs a new entry
        /// here. Entries come in three groups: integer preferences, two text preferences built
        /// inline, then guides.
        /// </summary>
        void BuildAdvancedDebloaterCatalog() {
            // Shared relative key for the two browser entries below. Both are the only entries
            // passed true for the edge flag, and both store 0.
            string edge = @"Software\Policies\Microsoft\Edge\Recommended";
            AddAdvancedPreference("edge-background", "Background Apps", "Stop Edge background activity", "Recommend closing Edge background apps with the last window. Background notifications may stop. Edge can override recommended preferences.", edge, "BackgroundModeEnabled", 0, true);
            AddAdvancedPreference("edge-startup", "Background Apps", "Turn off Edge startup boost", "Reduce Edge preloading at sign-in to limit background browser activity. The first browser launch may take longer.", edge, "StartupBoostEnabled", 0, true);
            // Outside the browser key every preference passes false for the edge flag. The value
            // written is the integer after the value name. Here 0 pairs with a title that turns
            // the feature off.
            AddAdvancedPreference("restart-apps", "Background Apps", "Stop apps reopening after sign-in", "Turn off automatic reopening of restartable apps for this Windows account. Existing startup entries are managed separately.", @"Software\Microsoft\Windows NT\CurrentVersion\Winlogon", "RestartApps", 0, false);
            AddAdvancedPreference("recent-files", "Explorer", "Hide recent files in Quick Access", "Hide recently used files in File Explorer's Home/Quick Access. This does not delete files or clear their history.", @"Software\Microsoft\Windows\CurrentVersion\Explorer", "ShowRecent", 0, false);
            AddAdvancedPreference("frequent-folders", "Explorer", "Hide frequent folders in Quick Access", "Hide frequently visited folders in File Explorer's Home/Quick Access. Pinned folders and actual files remain available.", @"Software\Microsoft\Windows\CurrentVersion\Explorer", "ShowFrequent", 0, false);
            // Shared key for the four Explorer "Advanced" entries that follow. Values differ per
            // entry: AutoCheckSelect stores 1 to show the checkboxes, while the other three store
            // 0.
            string advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
            AddAdvancedPreference("selection-checkboxes", "Explorer", "Show file-selection checkboxes", "Make selecting multiple files easier without changing their contents. Restore returns your original Explorer preference.", advanced, "AutoCheckSelect", 1, false);
            AddAdvancedPreference("merge-conflicts", "Explorer", "Show folder merge confirmations", "Show folder-merge confirmation prompts for clearer control when copying folders.", advanced, "HideMergeConflicts", 0, false);
            AddAdvancedPreference("navigation-expansion", "Explorer", "Stop automatic navigation-pane expansion", "Keep the folder tree from expanding automatically as you browse. This does not remove folders or disable indexing.", advanced, "NavPaneExpandToCurrentFolder", 0, false);
            AddAdvancedPreference("restore-folders", "Background Apps", "Stop reopening Explorer folders at sign-in", "Turn off reopening previous File Explorer windows when signing in. Startup apps and restartable applications are separate controls.", advanced, "PersistBrowsers", 0, false);
            // A 1 here pairs with an opt-out title, so the stored number does not always mean
            // "off". Read each entry's value together with its title and value name.
            AddAdvancedPreference("language-list", "Privacy", "Limit website access to Windows language preferences", "Opt out of using the Windows language list for locally relevant website content. Websites can still use other language signals.", @"Control Panel\International\User Profile", "HttpAcceptLanguageOptOut", 1, false);
            AddAdvancedPreference("autoplay", "Windows Features", "Turn off AutoPlay", "Stop automatic AutoPlay prompts for removable media for this Windows account. Existing organizational policies remain unchanged.", @"Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers", "DisableAutoplay", 1, false);
			// These two entries are built with an initializer because they set TextValue to the
			// string "1" and no integer Value, which AddAdvancedPreference cannot express. Path is
			// the bare key name "Environment" rather than a Software path. The descriptions tell
			// the user to sign out and back in before new tools pick up the variable.
			advancedDebloaterChoices.Add(new AdvancedDebloatChoice { Id = "dotnet-telemetry", Category = "Developer Privacy", Title = "Opt out of .NET CLI telemetry", Description = "Save the documented telemetry opt-out for this Windows account. It affects .NET SDK command-line usage, not ordinary .NET applications. Sign out and back in before starting new developer tools.", Path = "Environment", Name = "DOTNET_CLI_TELEMETRY_OPTOUT", TextValue = "1" });
			advancedDebloaterChoices.Add(new AdvancedDebloatChoice { Id = "powershell-telemetry", Category = "Developer Privacy", Title = "Opt out of PowerShell 7 telemetry", Description = "Save the documented opt-out for this Windows account. It applies to new PowerShell 7 processes, not Windows PowerShell 5.1. Sign out and back in before starting a new shell.", Path = "Environment", Name = "POWERSHELL_TELEMETRY_OPTOUT", TextValue = "1" });
            // From here on every entry is a guide. Several of them share a category with
            // preference entries above, such as Background Apps, Privacy and Explorer, so the
            // category filter mixes both kinds.
            AddAdvancedGuide("startup-apps", "Background Apps", "Manage startup apps", "Review startup impact and disable only apps you do not need at sign-in. Undo each change in Windows Settings.", "ms-settings:startupapps");
            AddAdvancedGuide("background-permissions", "Background Apps", "Review background app permissions", "In Windows 11, select an installed app's Advanced options to manage supported background permissions. Desktop apps may use their own settings.", "ms-settings:appsfeatures");
            // Web-address guides are stored exactly like settings-page guides; only the Uri scheme
            // differs.
            AddAdvancedGuide("edge-sleeping", "Browser Settings", "Sleeping tabs and site exceptions", "Use Edge's performance settings to sleep idle tabs and exclude sites that must stay active. Availability depends on your browser version.", "https://support.microsoft.com/en-us/microsoft-edge/learn-about-performance-features-in-microsoft-edge-7b36f363-2119-448a-8de6-375cfd88ab25");
            AddAdvancedGuide("edge-shopping", "Browser Settings", "Edge shopping assistance", "Review shopping suggestions in Edge. Turn off the feature there if you do not use price and coupon assistance.", "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/EdgeShoppingAssistantEnabled");
            AddAdvancedGuide("edge-import", "Browser Settings", "Browser data import at launch", "Review Edge's import preferences. Automatic import can bring history and other browser data into Edge.", "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/ImportOnEachLaunch");
            // The same Uri may appear on more than one guide, as with several browser entries
            // below. Only Id distinguishes them, and every Id in this method is distinct.
            AddAdvancedGuide("edge-newtab", "Browser Settings", "New-tab links and recommendations", "Review Edge's new-tab page layout and turn off content or quick links you do not want. Use the page's settings button.", "https://support.microsoft.com/en-us/microsoft-edge");
            AddAdvancedGuide("edge-sync", "Browser Settings", "Browser sign-in and synchronization", "Choose which browser data synchronizes. Disabling sync can affect access to passwords, favorites and settings on other devices.", "https://support.microsoft.com/en-us/microsoft-edge/sign-in-to-sync-microsoft-edge-across-devices-e6ffa79b-ed52-aa32-47e2-5d5597fe4674");
            AddAdvancedGuide("clipboard-sync", "Privacy", "Clipboard history and cloud sync", "Review clipboard history and sharing between devices. Normal copy and paste remains independent of these options.", "ms-settings:clipboard");
            AddAdvancedGuide("app-camera", "Privacy", "Camera permissions", "Review which supported apps can access your camera. Windows handles permission changes and their reversal.", "ms-settings:privacy-webcam");
            AddAdvancedGuide("app-microphone", "Privacy", "Microphone permissions", "Review app microphone access. Keep access enabled for voice chat, recording and other apps you use.", "ms-settings:privacy-microphone");
            AddAdvancedGuide("app-location", "Privacy", "Location permissions", "Review location services and per-app permissions. Turning location off can affect maps and location-based features.", "ms-settings:privacy-location");
            AddAdvancedGuide("app-notifications", "Privacy", "Notifications and Do Not Disturb", "Choose priority notifications and app alerts instead of disabling every notification. Available controls depend on Windows version.", "ms-settings:notifications");
            AddAdvancedGuide("app-voice", "Privacy", "Voice activation permissions", "Review voice activation, including lock-screen access where supported. Preserve assistants and accessibility functions you use.", "ms-settings:privacy-voiceactivation");
            AddAdvancedGuide("app-documents", "Privacy", "Documents access permissions", "Review which supported apps can access your Documents library. Desktop-app enforcement differs from packaged apps.", "ms-settings:privacy-documents");
            AddAdvancedGuide("app-pictures", "Privacy", "Pictures access permissions", "Review supported apps' access to the Pictures library without deleting photos.", "ms-settings:privacy-pictures");
            AddAdvancedGuide("app-videos", "Privacy", "Videos access permissions", "Review supported apps' access to the Videos library without deleting recordings.", "ms-settings:privacy-videos");
            AddAdvancedGuide("app-filesystem", "Privacy", "File-system access permissions", "Review supported app permissions. This does not restrict every traditional desktop program.", "ms-settings:privacy-broadfilesystemaccess");
            AddAdvancedGuide("app-account", "Privacy", "Account information permissions", "Review access to your account name, picture and related information for supported apps.", "ms-settings:privacy-accountinfo");
            AddAdvancedGuide("app-contacts", "Privacy", "Contacts permissions", "Review contact access. Changes can affect mail, messaging and contact-sync applications.", "ms-settings:privacy-contacts");
            AddAdvancedGuide("app-calendar", "Privacy", "Calendar permissions", "Review calendar access for supported apps. Keep access for scheduling apps you use.", "ms-settings:privacy-calendar");
            AddAdvancedGuide("app-diagnostics", "Privacy", "App diagnostic information access", "Review whether apps can access diagnostic information about other apps. This is separate from Windows diagnostic-data settings.", "ms-settings:privacy-appdiagnostics");
            AddAdvancedGuide("speech", "Privacy", "Online speech recognition", "Review online speech recognition separately from microphone permissions. Voice typing and related features can be affected.", "ms-settings:privacy-speech");
            AddAdvancedGuide("typing", "Privacy", "Inking and typing personalization", "Review your personal typing dictionary and personalization preferences in Windows.", "ms-settings:privacy-speechtyping");
            AddAdvancedGuide("diagnostics", "Privacy", "Diagnostic data and feedback", "Review optional diagnostics and feedback frequency using controls available for this Windows edition.", "ms-settings:privacy-feedback");
            AddAdvancedGuide("general-privacy", "Privacy", "Advertising and general privacy", "Take control of Windows privacy preferences and personalized advertising where available.", "ms-settings:privacy-general");
            AddAdvancedGuide("activity", "Privacy", "Activity history", "Review saved activity history and clear it only if you choose. Clearing history cannot be undone.", "ms-settings:privacy-activityhistory");
            // Cleanup guides only open the relevant page. Their descriptions warn that deletions
            // done there cannot be undone through this program.
            AddAdvancedGuide("storage-sense", "Cleanup", "Storage Sense schedules and exclusions", "Choose cleanup timing and review Recycle Bin and Downloads retention before enabling automatic deletion.", "ms-settings:storagepolicies");
            AddAdvancedGuide("temporary-files", "Cleanup", "Review temporary files", "Choose cleanup categories in Windows. Do not remove Downloads or previous Windows installations unless you intend to lose those files or rollback options.", "ms-settings:storagesense");
            AddAdvancedGuide("optional-features", "Windows Features", "Review optional Windows components", "Review installed optional features individually. Removing a component can affect games, applications or language tools that depend on it.", "ms-settings:optionalfeatures");
            AddAdvancedGuide("delivery-bandwidth", "Windows Features", "Update download and upload limits", "Review Delivery Optimization bandwidth controls. Limits can slow updates; Windows Update remains enabled.", "ms-settings:delivery-optimization-advanced");
            AddAdvancedGuide("search-indexing", "Windows Features", "Search indexing and excluded folders", "Review indexed locations and exclude large folders you do not need to search. Keep the Windows Search service enabled.", "ms-settings:search");
            AddAdvancedGuide("cross-device", "Windows Features", "Phone Link and cross-device options", "Review phone integration and keep connections you use. This opens Windows settings rather than removing an application.", "ms-settings:mobile-devices");
            AddAdvancedGuide("start-menu", "Explorer", "Start menu recommendations", "Review Start recommendations and recently added or used apps using the controls available on your Windows version.", "ms-settings:personalization-start");
            AddAdvancedGuide("taskbar", "Explorer", "Taskbar items and visibility", "Review taskbar search, widgets and other buttons. This changes appearance, not the underlying drivers or kernel.", "ms-settings:taskbar");
            AddAdvancedGuide("app-downloads", "Privacy", "Downloads-folder permissions", "Review supported apps' access to Downloads. This permission review does not delete downloaded files.", "ms-settings:privacy-downloadsfolder");
            AddAdvancedGuide("app-email", "Privacy", "Email permissions", "Review access to email information for supported apps. Keep access for mail applications you use.", "ms-settings:privacy-email");
            AddAdvancedGuide("app-callhistory", "Privacy", "Call-history permissions", "Review supported apps' access to call history without deleting that history.", "ms-settings:privacy-callhistory");
            AddAdvancedGuide("app-phonecalls", "Privacy", "Phone-call permissions", "Review apps' permission to make phone calls where the device supports this feature.", "ms-settings:privacy-phonecalls");
            AddAdvancedGuide("app-messaging", "Privacy", "Messaging permissions", "Review supported apps' messaging access. Keep access for messaging and phone-integration features you use.", "ms-settings:privacy-messaging");
            AddAdvancedGuide("app-music", "Privacy", "Music-library permissions", "Review supported apps' music-library access without deleting audio files or changing GarteMex music.", "ms-settings:privacy-musiclibrary");
            AddAdvancedGuide("app-tasks", "Privacy", "Task-list permissions", "Review which supported apps can access task lists and reminders.", "ms-settings:privacy-tasks");
            AddAdvancedGuide("app-radios", "Privacy", "App radio-control permissions", "Review apps' permission to control radios. This does not disable Bluetooth, Wi-Fi hardware or their drivers.", "ms-settings:privacy-radios");
            AddAdvancedGuide("app-otherdevices", "Privacy", "Other-device permissions", "Review communication with unpaired devices where supported. Keep connectivity required by apps you use.", "ms-settings:privacy-customdevices");
            AddAdvancedGuide("app-downloads-auto", "Privacy", "Automatic file downloads", "Review apps blocked from automatically downloading online-only files. Available choices depend on installed apps and cloud storage.", "ms-settings:privacy-automaticfiledownloads");
            AddAdvancedGuide("app-notificationaccess", "Privacy", "App notification-access permissions", "Review app access to notifications. This is distinct from choosing which apps may show alerts.", "ms-settings:privacy-notifications");
            AddAdvancedGuide("app-screencapture", "Privacy", "Screenshot and recording permissions", "Review supported apps' access to screen capture. Do not block capture apps or overlays you need.", "ms-settings:privacy-graphicscaptureprogrammatic");
            AddAdvancedGuide("search-permissions", "Privacy", "Search permissions and search history", "Review Windows Search permissions, cloud content and history in Windows. Clearing history is optional and cannot be undone.", "ms-settings:search-permissions");
            // Guides for other applications follow the same pattern as the Windows ones.
            AddAdvancedGuide("office-privacy", "Application Privacy", "Office connected experiences and privacy", "Review Office privacy options in an Office app's Account Privacy settings. Turning off connected experiences can affect online features; the exact choices depend on your subscription and administrator.", "https://learn.microsoft.com/en-us/microsoft-365-apps/privacy/overview-privacy-controls");
            AddAdvancedGuide("vscode-telemetry", "Developer Privacy", "Visual Studio Code telemetry", "Review the telemetry setting in VS Code. Extension telemetry may need separate controls. The documentation explains the supported setting.", "https://code.visualstudio.com/docs/configure/telemetry");
            AddAdvancedGuide("visualstudio-privacy", "Developer Privacy", "Visual Studio usage-data preferences", "Review Visual Studio's documented privacy and feedback preferences. This does not stop diagnostic services or remove installed components.", "https://learn.microsoft.com/en-us/visualstudio/ide/visual-studio-experience-improvement-program");
            AddAdvancedGuide("firefox-privacy", "Browser Settings", "Firefox data collection and privacy", "Review Firefox's data-collection settings and website tracking protection in the browser. Changes remain under your control.", "https://support.mozilla.org/en-US/kb/firefox-data-collection-and-use");
            AddAdvancedGuide("chrome-privacy", "Browser Settings", "Chrome privacy and tracking settings", "Review Chrome's privacy settings. Keep security protections enabled; disable only optional preferences you understand.", "https://support.google.com/chrome/answer/114836");
            AddAdvancedGuide("browser-cleanup", "Cleanup", "Review browser cache and history cleanup", "Use your browser's own cleanup choices. Keep saved passwords, cookies and sessions unless you intend to remove them; deletion cannot be restored by GarteMex.", "https://support.microsoft.com/en-us/microsoft-edge/view-and-delete-browser-history-in-microsoft-edge-00cf7943-a9e1-975a-a33d-ac10ce454ca4");
            AddAdvancedGuide("edge-tracking", "Browser Settings", "Edge tracking prevention", "Review the tracking-prevention level and site exceptions. Strict protection can affect how some websites work.", "https://support.microsoft.com/en-us/microsoft-edge/learn-about-tracking-prevention-in-microsoft-edge-5ac125e8-9b90-8d59-fa2c-7f2e9a44d869");
            AddAdvancedGuide("edge-cookies", "Browser Settings", "Edge cookies and site permissions", "Review cookies and per-site access rather than removing browser components. Blocking cookies can affect website sign-in and sessions.", "https://support.microsoft.com/en-us/microsoft-edge");
            // This is the last catalog entry. The category filter is built from whatever has been
            // added by the end of this method.
            AddAdvancedGuide("edge-autofill", "Browser Settings", "Browser autofill and payment suggestions", "Review address and payment autofill in Edge. Turning autofill off is different from deleting stored details.", "https://support.microsoft.com/en-us/microsoft-edge");
        }
        /// <summary>
        /// Creates the advanced tab button, panel and its controls, then wires events. It must run
        /// after debloaterPage, the settings and apps tab buttons and debloaterRefreshStatus exist,
        /// because it attaches handlers to them. The catalog has to be filled first because the
        /// category list is derived from it.
        /// </summary>
        void AddAdvancedDebloaterTab() {
            BuildAdvancedDebloaterCatalog();
            // The position and size given here are only initial. LayoutAdvancedDebloaterPanel
            // later moves this button into the third slot of the tab row.
            advancedDebloaterTab = ButtonAt(debloaterPage, "Advanced Debloater", 450, 240, 230, 38, false);
            // The panel starts hidden and is shown only by ShowAdvancedDebloater(true). Its
            // initial bounds are replaced on every layout pass.
            advancedDebloaterPanel = new Panel { Location = new Point(30, 282), Size = new Size(1060, 380), BackColor = Color.FromArgb(7, 28, 53), Visible = false };
            debloaterPage.Controls.Add(advancedDebloaterPanel);
            advancedDebloaterCategory = new ComboBox { Location = new Point(12, 10), Size = new Size(225, 28), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(8, 44, 78), ForeColor = Color.White, Font = new Font("Segoe UI", 9) };
            // "All categories" is added before the sorted names, so it is always index 0
            // regardless of how the category names sort.
            advancedDebloaterCategory.Items.Add("All categories");
            // Distinct removes the repeats that come from many entries sharing a category, and
            // OrderBy sorts the remaining names alphabetically. For example, the many Privacy
            // entries yield a single "Privacy" item.
            foreach (string category in advancedDebloaterChoices.Select(x => x.Category).Distinct().OrderBy(x => x)) advancedDebloaterCategory.Items.Add(category);
            advancedDebloaterSearch = new TextBox { Location = new Point(250, 10), Size = new Size(300, 28), BackColor = Color.FromArgb(8, 44, 78), ForeColor = Color.White, Font = new Font("Segoe UI", 9), AccessibleName = "Search Advanced Debloater settings" };
            SetHelp(advancedDebloaterSearch, "Search options by name, description or category. Clear the text to show all matching options.");
            // The count label starts empty; its text is not set in this method.
            advancedDebloaterCount = LabelAt(advancedDebloaterPanel, "", 565, 12, 470, 24, 8, Color.FromArgb(190, 216, 239));
            advancedDebloaterPanel.Controls.Add(advancedDebloaterCategory); advancedDebloaterPanel.Controls.Add(advancedDebloaterSearch);
            // A single top-down column with wrapping off means each choice takes a full-width row.
            // AutoScroll adds a vertical scroll bar once the rows exceed the height.
            advancedDebloaterRows = new FlowLayoutPanel { Location = new Point(12, 52), Size = new Size(1032, 320), AutoScroll = true, WrapContents = false, FlowDirection = FlowDirection.TopDown, BackColor = Color.FromArgb(7, 28, 53) };
            advancedDebloaterPanel.Controls.Add(advancedDebloaterRows);
            // Row widths depend on the list's client width, so they are recomputed whenever the
            // list resizes, including after a layout pass.
            advancedDebloaterRows.SizeChanged += delegate { SizeAdvancedRows(); };
            debloaterPage.SizeChanged += delegate { LayoutAdvancedDebloaterPanel(); }; // keep both tab sections inside the visible client area
            // Both the filter and the search box rebuild the rows on every change. Each keystroke
            // therefore triggers a full render.
            advancedDebloaterCategory.SelectedIndexChanged += delegate { RenderAdvancedDebloater(); };
            advancedDebloaterSearch.TextChanged += delegate { RenderAdvancedDebloater(); };
            // Setting the index after the handler is attached raises SelectedIndexChanged, since
            // the index moves from -1 to 0. That causes one render while the panel is still
            // hidden.
            advancedDebloaterCategory.SelectedIndex = 0;
            advancedDebloaterTab.Click += delegate { ShowAdvancedDebloater(true); };
            // Either of the other two tabs hides the advanced view. These handlers only call
            // ShowAdvancedDebloater(false); they do not themselves show the settings or apps
            // panel.
            debloaterSettingsTab.Click += delegate { ShowAdvancedDebloater(false); };
            debloaterAppsTab.Click += delegate { ShowAdvancedDebloater(false); };
            // The refresh button is shared with the other tabs. It re-renders the advanced rows
            // only while the advanced view is active, so refreshing elsewhere does not rebuild a
            // hidden list.
            debloaterRefreshStatus.Click += delegate { if (advancedDebloaterActive) RenderAdvancedDebloater(); };
        }
        /// <summary>
        /// Switches the advanced view on or off. advancedDebloaterActive records the current state,
        /// and the refresh handler reads it.
        /// </summary>
        void ShowAdvancedDebloater(bool show) {
            advancedDebloaterActive = show;
            advancedDebloaterPanel.Visible = show;
            advancedDebloaterTab.BackColor = show ? Color.FromArgb(13, 130, 205) : Color.FromArgb(17, 70, 112);
            // The restore-point option, apply button, manual guide and selection count belong to
            // the settings and apps tabs. They are hidden while the advanced view shows and made
            // visible again when it closes.
            foreach (Control c in new Control[] { debloaterRestorePoint, debloaterApplyButton, debloaterManualGuide, debloaterSelectionCount }) c.Visible = !show;
			// The selection guide stays visible in both states. Only its position is adjusted
			// afterwards.
			debloaterSelectionGuide.Visible = true;
            // Only showing does the extra work. Hiding leaves the settings and apps panels'
            // visibility and tab colours as they are.
            if (show) {
                debloaterSettingsPanel.Visible = false;
                debloaterAppsPanel.Visible = false;
                debloaterSettingsTab.BackColor = Color.FromArgb(17, 70, 112); debloaterAppsTab.BackColor = Color.FromArgb(17, 70, 112);
                // The advanced panel shares its bounds with the other tab panels, so it is brought
                // to the front to sit above them.
                advancedDebloaterPanel.BringToFront();
                // Layout runs before render so the rows are created inside a list that already has
                // its final size.
                LayoutAdvancedDebloaterPanel();
                RenderAdvancedDebloater();
            }
            UpdateDebloaterSelectionGuidePosition(); // keep the persistent guide above any active panel
        }
        /// <summary>
        /// Lays out the intro, selection guide, tab row, tab panels, footer and the advanced
        /// panel's own controls from the page's client size. Every position is derived from panelX,
        /// panelTop, panelWidth and panelHeight, so all three tab panels end up with identical
        /// bounds.
        /// </summary>
        void LayoutAdvancedDebloaterPanel() {
            // Layout is skipped while neonSizing is set or the window is minimized, so sizes are
            // not taken from a minimized client area. The next resize or show lays the page out
            // again.
            if (neonSizing || WindowState == FormWindowState.Minimized) return;
            // The page's SizeChanged handler can fire before the advanced controls exist.
            // Returning here avoids touching them.
            if (advancedDebloaterPanel == null || advancedDebloaterRows == null) return;
            const int minWidth = 390;
            // The panel stretches to the page's right edge minus a 24-pixel margin, and is never
            // narrower than 390. For example, a client width of 1200 with Left 30 gives 1146,
            // while a width of 400 gives 346 and is clamped to 390.
            int panelWidth = Math.Max(minWidth, debloaterPage.ClientSize.Width - advancedDebloaterPanel.Left - 24);
            int panelX = advancedDebloaterPanel.Left;
            // The intro height is fixed at 70 because the intro labels below are placed relative
            // to it.
            advancedDebloaterIntro.Height = 70;
            // The selection guide sits 8 pixels below the intro with a fixed height of 68. Each
            // label inside it is widened to end 20 pixels short of the guide's right edge.
            debloaterSelectionGuide.SetBounds(panelX, advancedDebloaterIntro.Bottom + 8, panelWidth, 68);
            foreach (Label l in debloaterSelectionGuide.Controls.OfType<Label>()) l.Width = panelWidth - l.Left - 20;
            int tabTop = debloaterSelectionGuide.Bottom + 8;
            // Vertical chain: intro, then guide, then tab row, then panel, each separated by 8
            // pixels. With the intro's bottom at 150 and 38-pixel tabs, the guide spans 158 to
            // 226, tabTop is 234 and panelTop is 280.
            int panelTop = tabTop + debloaterSettingsTab.Height + 8;
            // The panel takes the remaining height minus 175 pixels, with a floor of 245. A client
            // height of 800 with panelTop 280 gives 345, and a height of 600 gives 145, so the
            // floor of 245 applies.
            int panelHeight = Math.Max(245, debloaterPage.ClientSize.Height - panelTop - 175); // reserves the visible preset and restore area
            advancedDebloaterPanel.SetBounds(panelX, panelTop, panelWidth, panelHeight);
            // The settings and apps panels get the same bounds as the advanced panel, which lets
            // the tabs swap without shifting the footer. Each is skipped if it is still null.
            foreach (Panel tabPanel in new[] { debloaterSettingsPanel, debloaterAppsPanel }) if (tabPanel != null) {
                tabPanel.SetBounds(panelX, panelTop, panelWidth, panelHeight);
                foreach (Control control in tabPanel.Controls) {
                    // Inside those panels a flow list fills the remaining width and height, while
                    // any other nested panel is only widened. FlowLayoutPanel is tested first
                    // because it also derives from Panel.
                    if (control is FlowLayoutPanel) { control.Width = panelWidth - control.Left - 12; control.Height = panelHeight - control.Top - 8; }
                    else if (control is Panel) control.Width = panelWidth - control.Left - 12;
                }
            }
            int footerTop = panelTop + panelHeight + 10; // utilities sit beneath the panel, never beside it
            // The footer rows are offsets from footerTop: the restore option is at +0, the count
            // and progress text at +28, the presets from +50, and the action buttons at +80. The
            // selection count and the progress text share the +28 row.
            debloaterRestorePoint.SetBounds(panelX + 4, footerTop, Math.Max(320, panelWidth - 360), 26);
            debloaterSelectionCount.SetBounds(panelX + 4, footerTop + 28, Math.Max(300, panelWidth - 360), 22);
            debloaterApplyProgressText.SetBounds(panelX + 4, footerTop + 28, panelWidth - 310, 24);
            // The progress bar is pinned 290 pixels from the panel's right edge with a fixed width
            // of 280. The progress text stops at panelWidth - 310, leaving a 20-pixel gap before
            // it.
            debloaterApplyProgress.SetBounds(panelX + panelWidth - 290, footerTop + 31, 280, 14);
            if (debloatPresetGlow != null) {
                // The preset box is capped at 435 pixels wide and shrinks with narrow panels. Its
                // heading is inset by 12 pixels on each side.
                debloatPresetGlow.SetBounds(panelX, footerTop + 50, Math.Min(435, panelWidth), 97);
                debloatPresetOrder.SetBounds(panelX + 12, footerTop + 56, Math.Min(415, panelWidth - 24), 20);
            }
            // Besides placing the button and guidance label, this resets the guidance text on
            // every layout pass. Any other text assigned to that label is replaced here.
            if (automaticDebloatButton != null) { automaticDebloatButton.SetBounds(panelX + 12, footerTop + 80, 180, 36); automaticDebloatGuidance.SetBounds(panelX + 12, footerTop + 122, Math.Min(410, panelWidth - 24), 20); automaticDebloatGuidance.Text = "Review your selections before applying."; }
            if (taskPresetButton != null) taskPresetButton.SetBounds(panelX + 200, footerTop + 80, 220, 36);
            // The glow box is sent behind and the preset controls brought in front of it. Without
            // this they could be drawn underneath the box they overlap.
            if (debloatPresetGlow != null) { debloatPresetGlow.SendToBack(); debloatPresetOrder.BringToFront(); automaticDebloatButton.BringToFront(); automaticDebloatGuidance.BringToFront(); taskPresetButton.BringToFront(); }
            // The apply button and manual guide are right-aligned, 350 pixels wide, against the
            // panel's right edge. The guide sits just above the button.
            debloaterApplyButton.SetBounds(panelX + panelWidth - 350, footerTop + 80, 350, 40);
            debloaterManualGuide.SetBounds(panelX + panelWidth - 350, footerTop + 58, 350, 20);
            // The report panel, when present, starts 163 pixels below footerTop, beneath the
            // preset box, which ends at +147.
            if (debloaterReportPanel != null) debloaterReportPanel.Top = footerTop + 163;
            // The three tabs share the width evenly, capped at 230 each, with 8-pixel gaps. For a
            // 1146-pixel panel that is min(230, 376) = 230. For 390 it is (390 - 16) / 3 = 124
            // after integer division.
            int tabWidth = Math.Min(230, (panelWidth - 16) / 3);
            debloaterSettingsTab.SetBounds(panelX, tabTop, tabWidth, debloaterSettingsTab.Height);
            debloaterAppsTab.SetBounds(panelX + tabWidth + 8, tabTop, tabWidth, debloaterAppsTab.Height);
            // The advanced tab takes the third slot, two tab widths plus two gaps from panelX.
            // This replaces its initial position from AddAdvancedDebloaterTab.
            advancedDebloaterTab.SetBounds(panelX + 2 * (tabWidth + 8), tabTop, tabWidth, advancedDebloaterTab.Height);
            // Page labels that sit above the intro are widened so their right edge lines up with
            // the panel's right edge, with a minimum width of 100. AutoEllipsis truncates them
            // with an ellipsis instead of clipping.
            foreach (Label subtitle in debloaterPage.Controls.OfType<Label>().Where(x => advancedDebloaterIntro != null && x.Top < advancedDebloaterIntro.Top)) { subtitle.Width = Math.Max(100, panelWidth + advancedDebloaterPanel.Left - subtitle.Left); subtitle.AutoEllipsis = true; }
            if (advancedDebloaterIntro != null) {
                // The refresh button and card icon are placed from the right edge, in intro-local
                // coordinates. Ellipsis labels keep text from running under them.
                advancedDebloaterIntro.Width = panelWidth; debloaterRefreshStatus.SetBounds(panelWidth - 140, 5, 128, 23);
                foreach (CardIcon i in advancedDebloaterIntro.Controls.OfType<CardIcon>()) i.Bounds = new Rectangle(panelWidth - 174, 5, 24, 24);
                foreach (Label l in advancedDebloaterIntro.Controls.OfType<Label>()) { // keep descriptions clear of the action button
                    l.AutoEllipsis = true;
                    // The status summary is pinned to the intro's bottom line and skips the label
                    // rules below.
                    if (ReferenceEquals(l, debloaterStatusSummary)) { l.SetBounds(12, advancedDebloaterIntro.Height - 19, panelWidth - 24, 17); continue; }
                    // The heading label is recognised by its exact text and kept clear of the
                    // right-hand icon and button. Every other intro label gets the fixed
                    // description text and the second line. Renaming the heading text would
                    // therefore overwrite it with the description.
                    if (l.Text == "IN-APP WINDOWS OPTIONS") l.SetBounds(12, 7, panelWidth - 204, 18);
                    else { l.Text = "Review optional Windows settings and apps. You choose which changes to apply."; l.SetBounds(12, 28, panelWidth - 24, 22); }
                }
            }
            // The category filter takes a third of the usable width, clamped between 140 and 225,
            // and the search box gets the rest. For a 390 panel: (390 - 36) / 3 = 118, raised to
            // 140, leaving 214 for search. For a 1146 panel the filter is capped at 225.
            int categoryWidth = Math.Min(225, Math.Max(140, (panelWidth - 36) / 3));
            advancedDebloaterCategory.SetBounds(12, 10, categoryWidth, 28);
            advancedDebloaterSearch.SetBounds(categoryWidth + 24, 10, panelWidth - categoryWidth - 36, 28);
            // The count label moves to its own line under the filter and search box. This replaces
            // its initial placement beside the search box.
            advancedDebloaterCount.SetBounds(12, 43, panelWidth - 24, 20);
            // The row list fills the panel below the count label, leaving a 12-pixel margin on
            // each side.
            advancedDebloaterRows.SetBounds(12, 68, panelWidth - 24, panelHeight - 80);
            // Rows are resized directly as well, because the list's SizeChanged does not fire when
            // its size comes out unchanged.
            SizeAdvancedRows();
            // Runs last, once the guide and panels have their final bounds.
            UpdateDebloaterSelectionGuidePosition();
        }
        /// <summary>
        /// Each row's width is the list's client width minus the vertical scroll bar width and 8
        /// pixels, with a minimum of 200. Subtracting the scroll bar whether or not it is shown
        /// keeps rows from triggering a horizontal scroll bar once the list overflows.
        /// </summary>
        void SizeAdvancedRows() { if (advancedDebloaterRows == null) return; foreach (Control c in advancedDebloaterRows.Controls) c.Width = Math.Max(200, advancedDebloaterRows.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 8); }
	}
}
