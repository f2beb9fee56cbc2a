/*
 * Builds several tab pages of the main form and the helpers they share. The PC Boost page is a
 * two-column grid of setting cards: Analyze runs a detect delegate that gates Apply, Apply saves a
 * backup in BoostBackupStore under the card title and then changes the setting, and Restore reads
 * that backup back. The Tips page is a static grid of numbered advice, and Guide, Page, LabelAt,
 * Tip and Box create tabs, labels and cards. ExtractBundledDebloater unpacks an embedded zip into
 * the local app-data folder once and returns the script path. EnsureHelpCoverage walks the control
 * tree to add fallback tooltips to buttons that have none.
 */
using System;
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.IO;
using System.Reflection;
using System.IO.Compression;

namespace TorlaVo {
public partial class MainForm : Form {

    /// <summary>
    /// Creates the PC Boost tab and fills it with cards through the local add delegate. The card
    /// title is also the BoostBackupStore key, so the same string must be used in the card, in
    /// Capture and in Require, and it must stay stable for backups saved in earlier sessions.
    /// </summary>
    void AddPcBoostPage() {
        TabPage pcBoostPage = Guide("PC Boost", "PC Speed Boost", "Review reversible power, graphics, and Windows settings. Analyze first; apply only what you need.");
        // Next free y position for each column, left and right, both starting at 148; each card
        // moves its column down by 78, so the third card in a column sits at 148 + 2 * 78 = 304.
        int[] colY = { 148, 148 };
        Action<string, string, string, Func<string>, Func<string>, Func<string>, int> add = null;
        // Column 0 places the card at x 30 and any other column value at x 555. Passing a null
        // undoText leaves out the Restore button entirely, and a null undo delegate leaves the
        // button without a click handler.
        add = delegate(string title, string cat, string undoText, Func<string> detect, Func<string> apply, Func<string> undo, int col) {
            int bx = col == 0 ? 30 : 555;
            Card c = new Card { Location = new Point(bx, colY[col]), Size = new Size(505, 72) };
            pcBoostPage.Controls.Add(c);
            Label catLab = LabelAt(c, cat, 14, 4, 340, 14, 7, Color.FromArgb(107, 187, 255)); catLab.Tag = "pc-boost-category";
            Label titleLab = LabelAt(c, title, 14, 18, 340, 18, 10, Color.White); titleLab.Tag = "pc-boost-title";
            Label status = LabelAt(c, "Click Analyze to check current status.", 14, 36, 490, 18, 8, Color.FromArgb(190, 216, 239)); status.Tag = "pc-boost-status";
            // Power Throttling shows a description of its effect in place of the usual prompt to
            // analyze.
            if (title == "Power Throttling") status.Text = "Removes Windows' power-saving limit on background tasks.";
            Button analyzeBtn = ButtonAt(c, "Analyze", 14, 54, 96, 16, false);
            Button applyBtn = null;
            Button undoBtn = null;
            // Apply stays disabled until an Analyze run reports a state that allows it.
            applyBtn = ButtonAt(c, "Apply", 116, 54, 96, 16, true); applyBtn.Enabled = false;
            if (undoText != null) {
                // Restore starts enabled only when a backup for this title was saved earlier,
                // including one saved before the program was restarted.
                undoBtn = ButtonAt(c, "Restore", 218, 54, 80, 16, false); undoBtn.Enabled = BoostBackupStore.Exists(title);
            }
            SetHelp(analyzeBtn, "Checks the current Windows status for " + title + " without changing it.\nRecommendation: Analyze before applying.");
            SetHelp(applyBtn, title == "Power Throttling" ? "Turns off Windows power-saving throttling for background apps. This may increase electricity use, battery drain, and heat.\nRecommendation: Use Analyze first and keep Restore available." : "Applies " + title + ".\nRecommendation: Review the detected status and keep Restore available.");
            if (undoBtn != null) SetHelp(undoBtn, "Runs the restore action for " + title + ". The restore control becomes available after applying this setting and uses a saved backup when one is available, including after restarting GarteMex.\nRecommendation: Restore it if the change causes unwanted behavior.");
            // Holds the latest detect text; the Analyze handler writes it and it lives as long as
            // the card's handlers.
            string last = "";
            analyzeBtn.Click += delegate {
                analyzeBtn.Enabled = false; analyzeBtn.Text = "...";
                // Apply is enabled only when the detect text is not reported as a failure. For
                // Power Throttling it also stays disabled when the text contains "turned off" in
                // any case, because that means the change is already in effect.
                try { last = detect(); status.Text = last; applyBtn.Enabled = !ActionReportedFailure(last) && !(title == "Power Throttling" && last.IndexOf("turned off", StringComparison.OrdinalIgnoreCase) >= 0); }
                catch (Exception ex) { status.Text = "Error: " + ex.Message; applyBtn.Enabled = false; }
                finally { analyzeBtn.Text = "Analyze"; analyzeBtn.Enabled = true; }
            };
            // The result of the apply delegate is always shown and recorded, whether it succeeded
            // or failed. Restore becomes available when an undo delegate exists and either the
            // apply succeeded or a backup was saved before it failed. After a success the button
            // reads "Applied" and stays disabled; after a failure it is enabled again for a retry.
            applyBtn.Click += delegate {
                applyBtn.Enabled = false; applyBtn.Text = "Applying...";
                try { string result = apply(); status.Text = result; bool failed = ActionReportedFailure(result); RecordRecent(title + ": " + result); if (undoBtn != null) undoBtn.Enabled = undo != null && (!failed || BoostBackupStore.Exists(title)); applyBtn.Text = failed ? "Apply" : "Applied"; applyBtn.Enabled = failed; }
                catch (Exception ex) { status.Text = "Error: " + ex.Message; applyBtn.Text = "Apply"; applyBtn.Enabled = true; if (undoBtn != null) undoBtn.Enabled = BoostBackupStore.Exists(title); }
            };
            if (undoBtn != null && undo != null) {
                // A successful restore deletes the stored backup and disables Apply until the next
                // Analyze. Restore itself stays disabled, because there is no longer a backup to
                // restore. After a failure or an exception, Restore is enabled again so the user
                // can retry.
                undoBtn.Click += delegate {
                    undoBtn.Enabled = false; undoBtn.Text = "...";
                    try { string result = undo(); status.Text = result; bool failed = ActionReportedFailure(result); if (!failed) { BoostBackupStore.Remove(title); RecordRecent(title + " restored: " + result); applyBtn.Text = "Apply"; applyBtn.Enabled = false; } else undoBtn.Enabled = true; }
                    catch (Exception ex) { status.Text = "Error: " + ex.Message; undoBtn.Enabled = true; }
                    finally { undoBtn.Text = undoText; }
                };
            }
            // Runs after the card is built, so the next card in the same column lands 78 pixels
            // lower.
            colY[col] += 78;
        };
        // Loads the backups saved in earlier sessions when the page is built. The undo delegates
        // do not use these locals; they fetch the backup by title at click time through Require.
        VisualEffectsSnapshot savedFx = BoostBackupStore.Load<VisualEffectsSnapshot>("Performance Mode Visuals");
        string savedPowerPlan = BoostBackupStore.Load<string>("Ultimate Performance Plan");
        RegistryValueSnapshot savedGpuPower = BoostBackupStore.Load<RegistryValueSnapshot>("GPU Maximum Performance");
        RegistryValueSnapshot savedTransparency = BoostBackupStore.Load<RegistryValueSnapshot>("Disable Transparency Effects");
        RegistryValueSnapshot savedThumbnails = BoostBackupStore.Load<RegistryValueSnapshot>("Enable Thumbnail Previews");
        RegistryValueSnapshot savedForegroundScheduling = BoostBackupStore.Load<RegistryValueSnapshot>("Foreground App Scheduling");
        // LEFT column
        add("Ultimate Performance Plan", "POWER", "Restore",
            delegate { return PcBoostTools.GetPowerPlanStatus(); },
            delegate { savedPowerPlan = BoostBackupStore.Capture("Ultimate Performance Plan", delegate { return PcBoostTools.CaptureActivePowerPlan(); }); return PcBoostTools.ApplyUltimatePlan(); },
            delegate { return PcBoostTools.RestoreActivePowerPlan(BoostBackupStore.Require<string>("Ultimate Performance Plan")); }, 0);
        // As with every card, the apply delegate captures the current state before changing
        // anything, and the undo delegate requires the backup stored under the same title string.
        add("Disable CPU Core Parking", "POWER", "Restore",
            delegate { return PcBoostTools.GetCoreParkingStatus(); },
            delegate { CoreParkingSnapshot saved = BoostBackupStore.Capture("Disable CPU Core Parking", delegate { return PcBoostTools.CaptureCoreParking(); }); return PcBoostTools.ApplyCoreParking(saved); },
            delegate { return PcBoostTools.RestoreCoreParking(BoostBackupStore.Require<CoreParkingSnapshot>("Disable CPU Core Parking")); }, 0);
        add("Foreground App Scheduling", "SYSTEM", "Restore",
            delegate { return PcBoostTools.GetForegroundSchedulingStatus(); },
            delegate { savedForegroundScheduling = BoostBackupStore.Capture("Foreground App Scheduling", delegate { return PcBoostTools.CaptureForegroundScheduling(); }); return PcBoostTools.SetForegroundScheduling(); },
            delegate { return PcBoostTools.RestoreForegroundScheduling(BoostBackupStore.Require<RegistryValueSnapshot>("Foreground App Scheduling")); }, 0);
        add("Disable Xbox Game Bar", "SYSTEM", "Restore",
            delegate { return PcBoostTools.GetGameBarStatus(); },
            delegate { BoostBackupStore.Capture("Disable Xbox Game Bar", delegate { return PcBoostTools.CaptureGameBar(); }); return PcBoostTools.SetGameBar(false); },
            delegate { return PcBoostTools.RestoreGameBar(BoostBackupStore.Require<RegistryActionSnapshot>("Disable Xbox Game Bar")); }, 0);
        // The Power Throttling backup is loaded just before its card, using the same title key as
        // the Capture and Require calls below.
        PowerThrottlingSnapshot savedPowerThrottling = BoostBackupStore.Load<PowerThrottlingSnapshot>("Power Throttling");
        add("Power Throttling", "SYSTEM", "Restore",
            delegate { return PcBoostTools.GetPowerThrottlingStatus(); },
            delegate { savedPowerThrottling = BoostBackupStore.Capture("Power Throttling", delegate { return PcBoostTools.CapturePowerThrottling(); }); return PcBoostTools.SetPowerThrottlingOff(); },
            delegate { return PcBoostTools.RestorePowerThrottling(BoostBackupStore.Require<PowerThrottlingSnapshot>("Power Throttling")); }, 0);
        // RIGHT column
        add("HW GPU Scheduling (HAGS)", "GPU", "Restore",
            delegate { return PcBoostTools.GetHagsStatus(); },
            delegate { BoostBackupStore.Capture("HW GPU Scheduling (HAGS)", delegate { return PcBoostTools.CaptureHags(); }); return PcBoostTools.SetHags(true); },
            delegate { return PcBoostTools.RestoreHags(BoostBackupStore.Require<RegistryActionSnapshot>("HW GPU Scheduling (HAGS)")); }, 1);
        // Analyze returns a fixed note here and does not read the current setting, so the status
        // text does not show the real state.
        add("GPU Maximum Performance", "GPU", "Restore",
            delegate { return "Sets a performance-mode registry hint; use your GPU driver for full control."; },
            delegate { savedGpuPower = BoostBackupStore.Capture("GPU Maximum Performance", delegate { return PcBoostTools.CaptureGpuPowerSetting(); }); return PcBoostTools.SetGpuMaxPerf(); },
            delegate { return PcBoostTools.RestoreGpuPowerSetting(BoostBackupStore.Require<RegistryValueSnapshot>("GPU Maximum Performance")); }, 1);
        // The visuals backup is captured first. Apply then stops with an error text, leaving the
        // visuals unchanged, whenever the captured snapshot's PresetVersion is not 1.
        add("Performance Mode Visuals", "SYSTEM", "Restore",
            delegate { return PcBoostTools.GetVisualEffectsStatus(); },
            delegate { savedFx = BoostBackupStore.Capture("Performance Mode Visuals", delegate { return PcBoostTools.CaptureVisualEffects(); }); if (savedFx.PresetVersion != 1) return "ERROR: Restore the previous visual preset before applying this updated preset."; return PcBoostTools.ApplyPerformanceVisuals(); },
            delegate { return PcBoostTools.RestoreVisualEffects(BoostBackupStore.Require<VisualEffectsSnapshot>("Performance Mode Visuals")); }, 1);
        // The detect delegate turns the boolean state into status text. The check mark appears on
        // the text for the state this card's Apply sets, which here is transparency off.
        add("Disable Transparency Effects", "SYSTEM", "Restore",
            delegate { return PcBoostTools.GetTransparencyEnabled() ? "Transparency effects: On" : "✓ Transparency effects: Off"; },
            delegate { savedTransparency = BoostBackupStore.Capture("Disable Transparency Effects", delegate { return PcBoostTools.CaptureTransparency(); }); return PcBoostTools.SetTransparency(false); },
            delegate { return PcBoostTools.RestoreTransparency(BoostBackupStore.Require<RegistryValueSnapshot>("Disable Transparency Effects")); }, 1);
        // The check mark marks the state this card's Apply sets, which here is thumbnails shown.
        add("Enable Thumbnail Previews", "SYSTEM", "Restore",
            delegate { return PcBoostTools.GetThumbnailPreviewsEnabled() ? "✓ Thumbnails are shown instead of generic icons" : "Generic icons are currently shown instead of thumbnails"; },
            delegate { savedThumbnails = BoostBackupStore.Capture("Enable Thumbnail Previews", delegate { return PcBoostTools.CaptureThumbnailSetting(); }); return PcBoostTools.SetThumbnailPreviews(true); },
            delegate { return PcBoostTools.RestoreThumbnailSetting(BoostBackupStore.Require<RegistryValueSnapshot>("Enable Thumbnail Previews")); }, 1);

    }

    // Tips tab
    void AddTipsPage() {
        // Six groups, each made of a heading at index 0 followed by eight tips, give the 48 tips
        // named in the page heading.
        TabPage t = Guide("Tips", "48 tips for gaming and everyday performance", "Simple, safe checks for smoother games, steadier work, and a more responsive Windows PC.");
        string[][] tips = {
            new[]{
                "WINDOWS & DISPLAY",
                "Turn on Game Mode for games.",
                "Choose the dedicated GPU for demanding games on dual-GPU laptops.",
                "Select your display’s highest supported refresh rate.",
                "Try Windowed Game Optimizations for compatible games.",
                "Enable VRR when both the display and game support it.",
                "Review background recording if you do not use captures.",
                "Use Best performance while plugged in if extra heat is acceptable.",
                "Check Windows Update before troubleshooting system issues.",
            },
            new[]{
                "IN-GAME SETTINGS",
                "Use the monitor’s native resolution, then adjust render scale if needed.",
                "Try the game’s supported DLSS, FSR, or XeSS upscaling option.",
                "Use frame generation only when the game and GPU support it.",
                "Lower ray tracing first if frame rate is too low.",
                "Reduce shadows or reflections for a quick performance test.",
                "Choose texture quality that fits within available GPU memory.",
                "Set a frame-rate cap for steadier frame pacing and temperatures.",
                "Match V-Sync and VRR settings to your display and preference.",
            },
            new[]{
                "REDUCE STUTTER",
                "Install demanding games on an SSD when available.",
                "Keep free space on the Windows and game drives.",
                "After a driver update, allow the game to rebuild shaders.",
                "Avoid routinely clearing the shader cache; it can cause extra stutter.",
                "Update graphics drivers from the GPU maker’s official app or site.",
                "Pause large downloads while playing online games.",
                "Avoid running several scans, installers, or file copies during play.",
                "Update the game when its release notes address your issue.",
            },
            new[]{
                "KEEP THE PC COOL & STABLE",
                "Place a laptop on a hard surface so its vents can breathe.",
                "Keep desktop intake and exhaust vents unobstructed.",
                "Use the PC maker’s supported fan or thermal profile.",
                "Monitor temperatures during a long game, not just at startup.",
                "On laptops, plug in for demanding games and use the proper charger.",
                "Expect high-performance power modes to use more power and heat.",
                "Avoid unverified voltage, clock, or registry tweaks.",
                "If performance drops as the PC heats up, check cooling and airflow.",
            },
            new[]{
                "EVERYDAY PC PERFORMANCE",
                "Disable startup apps you do not need; leave security tools enabled.",
                "Close unused launchers, overlays, and background apps before a game.",
                "Limit browser tabs and video streams during demanding tasks.",
                "Review capture and streaming tools when you are not recording.",
                "Restart after installing drivers or updates when Windows requests it.",
                "Review temporary files before cleanup; keep files you still need.",
                "Install apps and drivers from trusted publishers.",
                "Change one setting at a time and compare the same task before and after.",
            },
            new[]{
                "EXTRA GAMING & WORK TIPS",
                "Save open work before installing updates or restarting Windows.",
                "Pause large downloads or cloud sync during online matches or demanding tasks.",
                "Use a wired network connection when stable, low-latency networking matters.",
                "Check Task Manager to find which resource is busiest before changing settings.",
                "Keep overlays you use; turn off only ones that add clutter or cause issues.",
                "Use the same game scene and settings when comparing performance changes.",
                "Watch frame-time consistency as well as average FPS.",
                "Schedule backups, updates, and large file copies outside important sessions.",
            },
        };
        // Two cards per row. Group i goes in column i % 2 and row i / 2, so group 3 lands at x
        // 565, y 154 + 210 = 364.
        for (int i = 0; i < tips.Length; i++) {
            int bx = 30 + (i % 2) * 535, by = 154 + (i / 2) * 210;
            Card box = new Card { Location = new Point(bx, by), Size = new Size(510, 198) };
            t.Controls.Add(box);
            LabelAt(box, tips[i][0], 16, 10, 478, 20, 9, Color.FromArgb(107, 187, 255));
            for (int j = 1; j < tips[i].Length; j++) {
                // Tips are numbered across all groups as i * 8 + j, which relies on exactly eight
                // tips per group; the first tip of group 2 becomes number 17.
                Label lab = LabelAt(box, string.Format("{0}. {1}", i * 8 + j, tips[i][j]), 14, 32 + (j - 1) * 19, 482, 18, 8, Color.FromArgb(225, 237, 250));
                lab.Tag = "performance-tip";
            }
        }
    }


    /// <summary>
    /// Creates a dark GamingPage with scrolling turned off, appends it to the Pages tab control and
    /// returns it. Pages appear in the order they are created.
    /// </summary>
    TabPage Page(string title) {
        GamingPage t = new GamingPage { Text = title, BackColor = Color.FromArgb(10, 25, 47), ForeColor = Color.White, AutoScroll = false, Padding = new Padding(0) };
        Pages.TabPages.Add(t);
        return t;
    }
    /// <summary>
    /// The debloater tab is built entirely by AddDebloaterOptionsPage.
    /// </summary>
    void AddWindowsDebloaterPage() {
        AddDebloaterOptionsPage();
    }

    /// <summary>
    /// Returns the path of the debloater script, extracting the embedded zip only when the script,
    /// the GUI script or the features file is missing. The root folder is MBG\Debloater under the
    /// LOCALAPPDATA environment variable, or under the special LocalApplicationData folder when
    /// that variable is blank.
    /// </summary>
    static string ExtractBundledDebloater() {
        string local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if (string.IsNullOrWhiteSpace(local)) local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string root = Path.Combine(local, "MBG", "Debloater");
        string fullRoot = Path.GetFullPath(root);
        // The trailing separator stops a sibling folder whose name begins with the same text, such
        // as DebloaterX, from passing the prefix check below.
        string rootBoundary = fullRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string script = Path.Combine(fullRoot, "Win11Debloat-2026.08.24", "Win11Debloat.ps1");
        string ui = Path.Combine(fullRoot, "Win11Debloat-2026.08.24", "Scripts", "GUI", "Show-MainWindow.ps1");
        string features = Path.Combine(fullRoot, "Win11Debloat-2026.08.24", "Config", "Features.json");
        // When all three files already exist, nothing is extracted, so files from an earlier
        // extraction are kept as they are.
        if (File.Exists(script) && File.Exists(ui) && File.Exists(features)) return script;
        Directory.CreateDirectory(fullRoot);
        // Throws when the resource named TorlaVo.Win11Debloat.zip is not embedded in the executing
        // assembly.
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TorlaVo.Win11Debloat.zip")) {
            if (stream == null) throw new InvalidOperationException("The Win11Debloat package is missing from this GarteMex build.");
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read)) {
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    string safe = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string[] parts = safe.Split(Path.DirectorySeparatorChar);
                    // An entry is rejected if its path is rooted, or if any segment is "." or
                    // "..", or if a segment contains a colon. A single rejected entry stops
                    // extraction with an exception, and files written before it are left in place.
                    bool @unsafe = Path.IsPathRooted(safe);
                    foreach (string part in parts) if (part == ".." || part == "." || part.IndexOf(':') >= 0) @unsafe = true;
                    if (@unsafe) throw new InvalidDataException("The bundled Debloater archive contains an invalid path.");
                    string destination = Path.Combine(fullRoot, safe);
                    // Second check on the combined path, compared without regard to case: it must
                    // still begin with the root folder plus a separator.
                    if (!destination.StartsWith(rootBoundary, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The bundled Debloater archive contains an invalid path.");
                    // An entry with an empty Name is a directory entry, so only the folder is
                    // created.
                    if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(destination); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // FileMode.Create overwrites any existing file, so a partial earlier
                    // extraction is replaced file by file.
                    using (Stream source = entry.Open()) using (FileStream target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None)) source.CopyTo(target);
                }
            }
        }
        // After extraction all three required files must exist; otherwise the package counts as
        // incomplete and an exception is thrown.
        if (!File.Exists(script) || !File.Exists(ui) || !File.Exists(features)) throw new InvalidDataException("The bundled Debloater package is incomplete.");
        return script;
    }
    /// <summary>
    /// The heading label at y 34 with size 25 on a TabPage is exactly the case for which LabelAt
    /// creates the shadowed title label.
    /// </summary>
    TabPage Guide(string title, string heading, string intro) {
        TabPage t = Page(title);
        LabelAt(t, heading, 30, 34, 1000, 52, 25, Color.White);
        LabelAt(t, intro, 32, 94, 1000, 46, 11, Color.FromArgb(167, 190, 220));
        return t;
    }
    /// <summary>
    /// Lays out advice cards on a grid of two columns and 184-pixel rows; position 3 goes to x 565,
    /// y 344. The button is added only when action is not null. Clicking it pulses the card and
    /// then passes uri to LaunchWindows.
    /// </summary>
    void Tip(TabPage page, int position, string heading, string body, string action, string uri) {
        int x = 30 + (position % 2) * 535, y = 160 + (position / 2) * 184;
        Card card = new Card { Location = new Point(x, y), Size = new Size(510, 174) };
        page.Controls.Add(card);
        LabelAt(card, heading, 20, 14, 470, 26, 13, Color.White);
        LabelAt(card, body, 20, 48, 470, 74, 9, Color.FromArgb(179, 199, 223));
        if (action != null) ButtonAt(card, action, 20, 132, 470, 30, false).Click += delegate {
            card.Pulse(Color.FromArgb(72, 184, 255)); LaunchWindows(uri);
        };
    }

    /// <summary>
    /// Adds the card to the form's own Controls rather than to a tab page, so the coordinates are
    /// relative to the form.
    /// </summary>
    Card Box(int x, int y, int w, int h) {
        Card b = new Card { Location = new Point(x, y), Size = new Size(w, h) };
        Controls.Add(b);
        return b;
    }
    static Label LabelAt(Control host, string text, int x, int y, int w, int h, float size, Color color) {
        // Big page headings (on a tab page at y 34, size 25) and two fixed titles get the shadowed
        // title label, "GarteMex" gets the brand label, and everything else a plain label.
        Label lab = (host is TabPage && y == 34 && size == 25 || text == "Your PC at a glance" || text == "Let the magic begin") ? new ShadowTitleLabel() : text == "GarteMex" ? new NeonBrandLabel() : new Label();
        // With mnemonics off, an ampersand in the text is drawn as a literal character and is not
        // treated as an access-key marker.
        lab.UseMnemonic = false;
        lab.Text = text; lab.Location = new Point(x, y); lab.Size = new Size(w, h);
        // Shadowed title labels use the Impact font; every other label uses Segoe UI at the given
        // size.
        lab.Font = new Font(lab is ShadowTitleLabel ? "Impact" : "Segoe UI", size); lab.ForeColor = color;
        lab.BackColor = Color.Transparent;
        host.Controls.Add(lab);
        return lab;
    }

    /// <summary>
    /// A null control or blank text is ignored, so any tooltip set earlier stays in place.
    /// </summary>
    void SetHelp(Control control, string text) {
        if (control != null && !string.IsNullOrWhiteSpace(text)) helpTips.SetToolTip(control, text);
    }

    /// <summary>
    /// Depth-first walk over the whole control tree starting at root. Every button without tooltip
    /// text gets the fallback text from ButtonHelp, based on its caption, while tooltips already
    /// set are kept. It recurses into every control, buttons included.
    /// </summary>
    void EnsureHelpCoverage(Control root) {
        foreach (Control c in root.Controls) {
            ButtonBase button = c as ButtonBase;
            if (button != null && string.IsNullOrWhiteSpace(helpTips.GetToolTip(button)))
                SetHelp(button, ButtonHelp(button.Text));
            EnsureHelpCoverage(c);
        }
    }

}
}
