/*
 * Runs the CPU frequency-limit editor, the Automatic Debloat entry point and the icons drawn on
 * dashboard cards. RefreshState and Execute read or write CPU power settings through controller.
 * They copy the result into the frequency and boost controls while loadingCpuControls is set, then
 * store activeFrequency and activeBoost as the baseline that UpdateCpuPendingState compares user
 * edits against. Automatic Debloat reads an embedded JSON preset, maps each option id onto the
 * form's known options and opens a review dialog. FinishAutomaticPreferences later runs any queued
 * preferences only after the native Windows operation reports success. ApplyCardIcons walks the
 * control tree and adds a CardIcon to each card that is large enough and has a free heading
 * corner.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Reflection;
using System.ComponentModel;
using System.Windows.Forms;

namespace TorlaVo {
public partial class MainForm : Form {

    // Translates user-facing button labels into plain-language help.
    string ButtonHelp(string raw) {
        // Strips the ⚡ and ✔ glyphs and trims, so decorated and plain labels match the same rules;
        // null becomes empty, matches no rule and falls through to the generic message.
        string t = (raw ?? "").Replace("⚡", "").Replace("✔", "").Trim();
        // The lowercase copy is used for matching, while t keeps the original casing for the
        // fallback text on the last line.
        string l = t.ToLowerInvariant();
        // Rules are tested top to bottom and the first match wins, so specific phrases must stay
        // above general ones: "Restore Original" is caught here before the broad "restore" rule
        // near the end, and "Analyze Gaming" before the generic "analyze" rule.
        if (l.Contains("no frequency ceiling")) return "Removes the Windows CPU frequency ceiling for the active power plan for plugged-in and battery power.\nRecommendation: Review CPU temperatures and manufacturer specifications first.";
        if (l.Contains("apply recommended") || l.Contains("confirm base & apply")) return "Applies the confirmed processor base frequency with Processor Boost off.\nRecommendation: Try this as a reversible experiment after checking the detected base reference.";
        if (l.Contains("apply settings")) return "Applies the selected CPU frequency limit and Processor Boost state.\nRecommendation: Change one setting at a time and monitor temperatures while gaming.";
        if (l.Contains("restore original")) return "Restores the CPU power settings saved before GarteMex changed them.\nRecommendation: Use this if temperatures, stability, or performance become worse.";
        if (l.Contains("confirm base frequency")) return "Confirms the processor's documented base frequency for the recommended setup.\nRecommendation: Verify the value with the CPU or computer manufacturer.";
        if (l.Contains("analyze gaming")) return "Checks graphics, display, storage, power, capture, and background activity without changing settings.\nRecommendation: Run this before applying gaming improvements.";
        if (l.Contains("apply selected improvements")) return "Applies only the gaming improvements currently selected above.\nRecommendation: Review every selected item before continuing.";
        if (l.Contains("undo gaming")) return "Restores the gaming settings captured before this session's changes.\nRecommendation: Use this if the new configuration does not suit your games.";
        // Exact equality is used for short labels so that longer labels that merely contain these
        // words fall through to their own rules.
        if (l == "game mode") return "Opens Windows Game Mode settings.\nRecommendation: Keep Game Mode enabled for most gaming systems.";
        if (l.Contains("gpu choice")) return "Opens per-application graphics preferences.\nRecommendation: Assign demanding games to the strongest dedicated GPU.";
        if (l.Contains("refresh rate")) return "Opens advanced display settings.\nRecommendation: Select the highest stable refresh rate supported by the monitor.";
        if (l == "captures") return "Opens Windows background recording and capture settings.\nRecommendation: Disable recording features you do not use while gaming.";
        if (l.Contains("power mode") || l.Contains("windows power settings")) return "Opens Windows power settings.\nRecommendation: Use a performance-focused mode while plugged in for demanding games.";
        if (l.Contains("gpu scheduling")) return "Opens Windows graphics settings for hardware-accelerated GPU scheduling.\nRecommendation: Test this setting with your current GPU driver; results vary by system.";
        if (l.Contains("windowed games")) return "Opens Windows display settings. On Windows 11, turn on Optimizations for windowed games to reduce frame latency in supported DirectX 10/11 windowed or borderless games.\nRecommendation: Enable it only if you play in windowed or borderless mode, then compare the result in your game.";
        if (l == "auto hdr") return "Opens Windows display settings for Auto HDR, which can expand the color range in supported games on HDR-capable displays. It improves visuals, not frame rate.\nRecommendation: Use it only with an HDR-capable display and supported games.";
        if (l.Contains("vrr") || l.Contains("variable refresh")) return "Opens advanced display settings to review supported refresh-rate options. Variable refresh can reduce tearing and improve smoothness when your display and GPU support it; it does not increase game frame rate.\nRecommendation: Use the highest stable refresh rate and enable VRR only when Windows reports support.";
        if (l.Contains("free ram") || l.Contains("clean memory")) return "Releases reclaimable application memory and the Windows file cache.\nRecommendation: Use when RAM usage is high, especially before a demanding game.";
        if (l.Contains("focus assist")) return "Opens notification controls used to reduce interruptions while gaming.\nRecommendation: Allow only important notifications during play.";
        if (l.Contains("startup apps") || l.Contains("open startup")) return "Opens Task Manager's Startup Apps page.\nRecommendation: Disable only applications you recognize and do not need at sign-in.";
        if (l.Contains("analyze windows tune")) return "Checks startup activity, recording, storage, and notification access without changing Windows.\nRecommendation: Analyze first, then apply only supported changes.";
        if (l.Contains("disable background recording")) return "Turns off Windows background game recording for the current user.\nRecommendation: Disable it when you do not record gameplay.";
        if (l.Contains("undo session")) return "Restores the Windows Tune values captured before this session's change.\nRecommendation: Use this if a feature you rely on stops working.";
        if (l.Contains("review cleanup")) return "Returns to the Dashboard cleanup findings.\nRecommendation: Review and deselect anything you want to keep before cleaning.";
        if (l.Contains("scan installed components")) return "Checks which game prerequisites Windows reports as installed or missing.\nRecommendation: Scan before installing or reinstalling any package.";
        // Exact match is required because "reinstall" also contains "install"; each of the two
        // gets its own text.
        if (l == "install") return "Runs the selected prerequisite installer with Windows approval.\nRecommendation: Install only packages marked missing or required by a game.";
        if (l == "reinstall") return "Runs the prerequisite installer again to repair missing or damaged runtime files.\nRecommendation: Reinstall when a game reports a dependency error.";
        if (l.Contains("quick component check")) return "Quickly checks whether Windows has already marked the component store as damaged.\nRecommendation: Start here when Windows or games report unexplained errors.";
        if (l.Contains("deep component scan")) return "Performs a deeper read-only scan of the Windows component store.\nRecommendation: Use this when the quick check is inconclusive.";
        if (l.Contains("repair windows image")) return "Uses Windows DISM repair to restore damaged operating-system components.\nRecommendation: Run a scan first and repair only when corruption is reported.";
        if (l.Contains("verify & repair files")) return "Uses System File Checker to verify and repair protected Windows files.\nRecommendation: Run after the Windows image is healthy or repaired.";
        if (l.Contains("restore latest cleanup")) return "Restores files preserved by the latest GarteMex cleanup session.\nRecommendation: Use this when a recent cleanup removed something you need.";
        if (l.Contains("create restore point")) return "Requests a Windows restore point before larger system changes.\nRecommendation: Create one before advanced tuning or driver changes.";
        if (l.Contains("export diagnostic") || l.Contains("save system report")) return "Saves system information and diagnostic details for review or support.\nRecommendation: Export a report before troubleshooting major issues.";
        // Checked before the plain "refresh" rule, which only matches the exact word or "refresh
        // information".
        if (l.Contains("refresh history")) return "Reloads the saved activity list and recent GarteMex actions.\nRecommendation: Refresh after completing or restoring an action.";
        if (l.Contains("open system protection")) return "Opens Windows System Protection and restore-point settings.\nRecommendation: Confirm protection is enabled before advanced tuning.";
        if (l.Contains("current power plan")) return "Displays the power plan currently reported by Windows.\nRecommendation: Check this before changing performance or battery settings.";
        if (l.Contains("battery health")) return "Creates the Windows battery report.\nRecommendation: Review capacity loss and recent battery usage on laptops.";
        if (l.Contains("energy efficiency")) return "Runs the Windows energy diagnostic and saves its report.\nRecommendation: Close demanding applications first for a clearer result.";
        if (l.Contains("reliability history")) return "Opens Windows Reliability Monitor to review crashes, failed updates, and application errors.\nRecommendation: Check recent failures when a game starts crashing unexpectedly.";
        // Placed after the more specific power-plan and report rules, so only labels not matched
        // above reach these plan activators.
        if (l.Contains("balanced")) return "Activates the Windows Balanced power plan.\nRecommendation: Use for everyday operation and lower power consumption.";
        if (l.Contains("high performance")) return "Activates a performance-focused Windows power plan when available.\nRecommendation: Use while plugged in and monitor temperatures.";
        if (l == "refresh" || l.Contains("refresh information")) return "Reads the latest information from Windows without applying changes.\nRecommendation: Refresh after Windows settings or hardware conditions change.";
        // Generic fallback for analyze buttons; the gaming and Windows Tune analyze labels were
        // already taken above.
        if (l.Contains("analyze")) return "Checks the current setting without changing it.\nRecommendation: Analyze before pressing Apply.";
        // "Apply Settings", "Apply Recommended" and "Apply selected improvements" have already
        // returned above, so this only covers the remaining apply labels.
        if (l == "apply" || l.StartsWith("apply ")) return "Applies this setting to Windows.\nRecommendation: Read the current status first and keep Restore available.";
        // Catch-all for restore-style labels; the named restore actions ("restore original",
        // "restore latest cleanup") matched earlier.
        if (l == "undo" || l.Contains("restore") || l.Contains("re-enable") || l.Contains("revert")) return "Restores the value saved before this session's change.\nRecommendation: Use this if the change causes unwanted behavior.";
        if (l == "cancel") return "Closes this window without saving the pending value.\nRecommendation: Use this when you are unsure about the value entered.";
        // "Save System Report" is handled earlier by the diagnostic rule; other save labels land
        // here.
        if (l.Contains("save")) return "Saves the current information or confirmed value.\nRecommendation: Review the information before saving it.";
        // Unknown labels get a generic sentence that quotes the cleaned label text.
        return "Runs “" + t + "”.\nRecommendation: Review the result before continuing to another action.";
    }

    /// <summary>
    /// Builds a flat MotionButton at an absolute position in host, with colours chosen by primary,
    /// adds it to host and attaches help text derived from the label; callers may overwrite that
    /// help afterwards with SetHelp.
    /// </summary>
    Button ButtonAt(Control host, string text, int x, int y, int w, int h, bool primary) {
        var b = new MotionButton { Text = text, Location = new Point(x,y), Size = new Size(w,h),
            FlatStyle = FlatStyle.Flat, BackColor = primary ? VisualTheme.PrimaryButton : VisualTheme.SecondaryButton,
            ForeColor = Color.White, Cursor = Cursors.Hand,
            Font = new Font("Segoe UI Semibold", 9F) };
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.BorderColor = primary ? VisualTheme.PurpleAccent : VisualTheme.ButtonBorder;
        b.FlatAppearance.MouseOverBackColor = VisualTheme.ButtonHover;
        host.Controls.Add(b);
        SetHelp(b, ButtonHelp(text));
        return b;
    }
    /// <summary>
    /// Action-bar variant with a fixed height of 46 and a right margin of 10; it is placed in the
    /// actions container at location 0,0.
    /// </summary>
    Button ActionButton(string text, int width, bool primary) {
        var b = ButtonAt(actions, text, 0,0,width,46,primary);
        b.Margin = new Padding(0,0,10,0); return b;
    }
    /// <summary>
    /// True only when frequency exists, its trimmed text parses as an unsigned whole number
    /// (negative or decimal text fails) and the number is no larger than frequency.Maximum; on
    /// false, value may still hold a parsed but too-large number, so callers must check the result.
    /// </summary>
    bool TryFrequencyInput(out uint value) {
        value=0; return frequency!=null && uint.TryParse(frequency.Text.Trim(), out value) && value<=(uint)frequency.Maximum;
    }
    /// <summary>
    /// Writes one message chosen in order: bad input, then 0 meaning no ceiling, then an unknown
    /// base, then a comparison. With a base of 2400, an entry of 2400 matches, 3000 is above and
    /// 1800 is below.
    /// </summary>
    void UpdateCpuValidation() {
        if (cpuValidationText == null || frequency == null) return;
        uint value;
        if (!TryFrequencyInput(out value)) { cpuValidationText.Text = "Enter a valid frequency limit."; return; }
        if (value == 0) { cpuValidationText.Text = "No frequency ceiling selected."; return; }
        if (hardware == null || !hardware.BaseMHz.HasValue) { cpuValidationText.Text = "Confirm the documented CPU reference."; return; }
        if (value == hardware.BaseMHz.Value) cpuValidationText.Text = "Matches the detected base reference.";
        else if (value > hardware.BaseMHz.Value) cpuValidationText.Text = "Above base reference — verify the documented maximum.";
        else cpuValidationText.Text = "Below base reference — confirm the intended limit.";
    }
    void UpdateCpuPendingState(){
        // Returns at once while RefreshState or Execute are assigning controls, so their
        // programmatic changes are not treated as user edits.
        if (loadingCpuControls) return; UpdateCpuValidation(); uint target; bool valid=TryFrequencyInput(out target);
        // With the custom toggle present but off, the typed frequency is ignored. The target
        // becomes 0 (no ceiling) when boostUnlimitedRequested is set, otherwise the current
        // activeFrequency, and it counts as valid, so only Boost or battery differences can make
        // the editor dirty.
        if (cpuCustomFrequencyToggle!=null && !cpuCustomFrequencyToggle.Checked) { target=boostUnlimitedRequested?0u:activeFrequency; valid=true; }
        // Reads live Windows values on every call. Battery differs when its Boost value disagrees
        // with the checkbox, or when a frequency is being set (unlimited requested or custom on)
        // and the battery limit differs from target. A failed read counts as no difference.
        try { var live=controller.Read(); batteryCpuDiff=(live.BatteryBoost.HasValue && (int)live.BatteryBoost.Value!=(boost.Checked?1:0)) || ((boostUnlimitedRequested || (cpuCustomFrequencyToggle!=null && cpuCustomFrequencyToggle.Checked)) && live.BatteryFrequency.HasValue && live.BatteryFrequency.Value!=target); } catch { batteryCpuDiff=false; }
        // Example: with a baseline of 2400 MHz and Boost on, unchecking Boost makes 0 differ from
        // activeBoost 1, so the state is dirty even though the frequency is unchanged.
        bool dirty=valid && (target!=activeFrequency || (boost.Checked?1u:0u)!=activeBoost || batteryCpuDiff);
        // The button is enabled only when dirty; its text distinguishes "no changes" from an entry
        // that failed validation.
        if(applyButton!=null){ applyButton.Enabled=dirty; applyButton.Text=dirty?"Apply Settings":(valid?"No Changes":"Check Frequency"); }
        if(cpuFeedback!=null){ cpuFeedback.Text=!valid?"INVALID ENTRY":dirty?"READY TO APPLY":"CURRENT"; cpuFeedback.ForeColor=dirty?Color.FromArgb(123,218,255):(!valid?Color.FromArgb(255,170,150):Color.FromArgb(170,207,238)); }
        // The frequency card pulses only when there is something to apply.
        if(dirty && frequencyCard!=null) frequencyCard.Pulse(Color.FromArgb(72,184,255));
        if(status!=null) status.Text=!valid?"Enter a whole number from 0 to 10000 MHz before applying.":dirty?"Selection ready. Apply Settings saves the selected CPU settings for plugged-in and battery power.":"The controls match the current Windows settings.";
    }
    /// <summary>
    /// Summarises the plugged-in values of the snapshot: Frequency 0 shows as Unlimited, so 3200
    /// with Boost 1 reads "Max limit: 3200 MHz / Boost ON / AC".
    /// </summary>
    void Display(Snapshot s){ applied.Text="Max limit: " + (s.Frequency==0?"Unlimited":s.Frequency+" MHz") + "   /   Boost " + (s.Boost==0?"OFF":"ON") + "   /   AC"; }

    public void RefreshState() {
        try {
            var s=controller.Read(); Display(s);
            // Compares the battery values with the snapshot's own plugged-in values, not with the
            // controls; the frequency part counts only when the custom toggle is on.
            batteryCpuDiff=(s.BatteryBoost.HasValue && (int)s.BatteryBoost.Value!=(s.Boost==0?0:1)) || (cpuCustomFrequencyToggle!=null && cpuCustomFrequencyToggle.Checked && s.BatteryFrequency.HasValue && s.BatteryFrequency.Value!=s.Frequency);
            // The loading flag must wrap every control assignment; otherwise each assignment would
            // call UpdateCpuPendingState and re-read Windows mid-update.
            loadingCpuControls=true;
            // The controls are about to mirror Windows, so any pending request to remove the
            // ceiling is dropped.
            boostUnlimitedRequested=false;
            // The value is clamped to 10000 before it goes into the control.
            frequency.Value=Math.Min(s.Frequency, 10000u);
            boost.Checked=(s.Boost!=0);
            // The baseline is taken from the control after clamping, so a Windows limit of 12000
            // is stored as 10000 and compared that way later.
            activeFrequency=(uint)frequency.Value; activeBoost=(uint)(s.Boost==0?0:1);
            // The flag is cleared before validation so that later user edits are processed again.
            loadingCpuControls=false; UpdateCpuValidation();
            // After a refresh the controls match the plugged-in values, so Apply is offered only
            // to push those values onto differing battery settings.
            if(applyButton!=null){ applyButton.Enabled=batteryCpuDiff; applyButton.Text=batteryCpuDiff?"Apply Settings":"No Changes"; }
            if(cpuFeedback!=null){ cpuFeedback.Text="CURRENT"; cpuFeedback.ForeColor=Color.FromArgb(170,207,238); }
            // Status text marks these as configured limits, not the live CPU speed.
            status.Text="Configured limits (not live CPU speed).";
        } catch(Exception ex){ loadingCpuControls=false; applied.Text="Settings unavailable"; status.Text=ex.Message; }
    }

    /// <summary>
    /// operation 3 restores the original settings, 2 applies the base frequency and needs BaseMHz
    /// (otherwise it returns before anything is disabled), and 1 or any other value applies the
    /// controls. The form is disabled with a wait cursor during the synchronous call and re-enabled
    /// in finally on every path.
    /// </summary>
    void Execute(int operation){ if(operation==2 && (hardware==null || !hardware.BaseMHz.HasValue)) return; Enabled=false; UseWaitCursor=true;
        // For operation 1 the frequency argument is null unless boostUnlimitedRequested is set, in
        // which case it is 0. Other apply codes pass the control's value; Boost is passed as 1 or
        // 0 for every apply.
        try { Snapshot s=operation==3?controller.RestoreOriginal(): operation==2?controller.RestoreBase(hardware.BaseMHz.Value): controller.Apply(operation!=1?(uint?)frequency.Value:(boostUnlimitedRequested?(uint?)0:null),(uint?)(boost.Checked?1:0));
          // Resyncs the controls to the returned snapshot under the loading flag, as RefreshState
          // does, so the assignments do not re-enter UpdateCpuPendingState.
          Display(s); loadingCpuControls=true; boostUnlimitedRequested=false; frequency.Value=Math.Min(s.Frequency, 10000u);
          // A successful call updated both plugged-in and battery settings, so the battery
          // difference is cleared and Apply disabled until the next edit.
          boost.Checked=(s.Boost!=0); activeFrequency=(uint)frequency.Value; activeBoost=(uint)(s.Boost==0?0:1); batteryCpuDiff=false; loadingCpuControls=false; UpdateCpuValidation(); if(applyButton!=null){ applyButton.Enabled=false; applyButton.Text="No Changes"; }
          if(cpuFeedback!=null){ cpuFeedback.Text="APPLIED ✓"; cpuFeedback.ForeColor=Color.FromArgb(104,232,176); }
          status.Text="Saved and verified in Windows. Plugged-in and battery settings updated successfully.";
          currentCard.Pulse(Color.FromArgb(77,221,171));
          // optimizationStep is raised to at least 3 and never lowered here; the history entry
          // appends the new summary text written by Display above.
          optimizationStep=Math.Max(optimizationStep, 3); RecordRecent((operation==3?"Restored original power settings.":operation==2?"Applied the detected base frequency limit with Boost off.":"Applied CPU frequency and Boost together.") + " Current result: " + applied.Text); UpdateJourney();
        } catch(Exception ex){ loadingCpuControls=false; status.Text="Could not apply settings."; if(cpuFeedback!=null){ cpuFeedback.Text="NOT APPLIED"; cpuFeedback.ForeColor=Color.FromArgb(255,170,150); } currentCard.Pulse(Color.FromArgb(244,138,110)); MessageBox.Show(this, ex.Message, "Settings were not applied", MessageBoxButtons.OK, MessageBoxIcon.Error);}
        finally { Enabled=true; UseWaitCursor=false; }
    }

    /// <summary>
    /// Replaces the default background with a gradient over the whole client area at 35 degrees;
    /// the brush is disposed after each paint.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) {
        using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle,
            Color.FromArgb(10,22,43), Color.FromArgb(18,52,95), 35F))
            e.Graphics.FillRectangle(brush, ClientRectangle);
    }

    /// <summary>
    /// True while automatic preferences, a restore or a status check is running, or while an apply
    /// start task or process is still referenced; OpenAutomaticDebloat refuses to open during that
    /// time.
    /// </summary>
    bool DebloaterBusy { get { return automaticPreferencesRunning || debloaterRestoreRunning || debloaterStatusRunning || debloaterApplyStartTask != null || debloaterApplyProcess != null; } }

    /// <summary>
    /// Places the button and its guidance label at fixed coordinates on the debloater page.
    /// </summary>
    void AddAutomaticDebloatButton() {
        automaticDebloatButton=ButtonAt(debloaterPage,"Automatic Debloat",30,720,180,36,true);
        automaticDebloatButton.Font=new Font("Segoe UI Semibold",9F);
        automaticDebloatButton.Click+=delegate { OpenAutomaticDebloat(); };
        automaticDebloatGuidance=LabelAt(debloaterPage,"Not sure which options to choose? Start with Automatic Debloat, then review and adjust the selections before applying.",30,762,550,38,9,Color.FromArgb(190,216,239));
        // Overwrites the generic help that ButtonAt derived from the label.
        SetHelp(automaticDebloatButton,"Opens an editable preset. No changes are applied until you review and confirm your selections.");
    }
    /// <summary>
    /// Builds the review items from the embedded preset in preset order; any problem throws, and
    /// OpenAutomaticDebloat shows it as a warning.
    /// </summary>
    List<AutomaticDebloatItem> LoadAutomaticDebloatItems() {
        // Allows JSON text of up to 4 × 1024 × 1024 = 4,194,304 characters.
        var serializer=new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength=4 * 1024 * 1024 };
        Dictionary<string,object> preset;
        using (Stream stream=typeof(MainForm).Assembly.GetManifestResourceStream("TorlaVo.AutomaticDebloatPreset.json"))
        {
            // A missing embedded resource is reported as an error instead of a null stream being
            // read.
            if (stream==null) throw new InvalidOperationException("The automatic preset is unavailable.");
            using (StreamReader reader=new StreamReader(stream)) preset=serializer.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
        }
        var items=new List<AutomaticDebloatItem>();
        // Duplicates are detected without regard to case, but the prefix checks below are
        // case-sensitive, so "APP:x" would count toward duplicates yet be rejected as unsupported.
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A missing "Options" key throws, and each row is cast to a dictionary, so a row of any
        // other shape also throws.
        foreach (Dictionary<string,object> row in DebloatJsonRows(preset["Options"]))
        {
            string id=DebloatJsonText(row,"Id");
            if (!seen.Add(id)) throw new InvalidOperationException("Duplicate preset option: "+id);
            if (id.StartsWith("feature:",StringComparison.Ordinal))
            {
                // Removes the 8-character "feature:" prefix, so "feature:abc" looks up "abc";
                // lookups use case-sensitive equality and throw if two options share an id.
                string key=id.Substring(8);
                DebloatOption f=debloaterFeatures.SingleOrDefault(x => x.Id==key);
                if (f==null) throw new InvalidOperationException("Unknown Windows option: "+id);
                items.Add(new AutomaticDebloatItem { Id=id, Title=f.Label, Description=f.Description, Section="Windows settings", FeatureIds=new string[] { key } });
            }
            else if (id.StartsWith("app:",StringComparison.Ordinal))
            {
                // Removes the 4-character "app:" prefix; app items carry AppId instead of
                // FeatureIds.
                string key=id.Substring(4);
                DebloatOption f=debloaterApps.SingleOrDefault(x => x.Id==key);
                if (f==null) throw new InvalidOperationException("Unknown app option: "+id);
                items.Add(new AutomaticDebloatItem { Id=id, Title="Remove "+f.Label, Description=f.Description+"\r\nThis removes the app for the chosen account scope. Reinstall it separately if needed.", Section="Remove apps", AppId=key });
            }
            else if (id.StartsWith("advanced:",StringComparison.Ordinal))
            {
                // Removes the 9-character "advanced:" prefix; only choices without a Uri can
                // match.
                string key=id.Substring(9);
                AdvancedDebloatChoice option=advancedDebloaterChoices.SingleOrDefault(x => x.Id==key && x.Uri==null);
                if (option==null) throw new InvalidOperationException("Unknown automatic preference: "+id);
                items.Add(new AutomaticDebloatItem { Id=id, Title=option.Title, Description=option.Description, Section="Windows settings", Preference=option });
            }
            else throw new InvalidOperationException("Unsupported automatic preset option: "+id);
        }
        // Every row became exactly one item, or loading stopped with an exception.
        return items;
    }
    void OpenAutomaticDebloat() {
        // Refuses while another debloater operation is running, so two Windows operations do not
        // overlap.
        if (DebloaterBusy) { MessageBox.Show(this, "Wait for the current Windows operation to finish, then try again.", "Operation in progress"); return; }
        try {
            // The dialog is disposed after use; only OK hands its Plan to
            // ApplyDebloaterSelections, and exceptions from loading or applying are shown as a
            // warning.
            using (var dialog=new AutomaticDebloatDialog(LoadAutomaticDebloatItems()))
            if (dialog.ShowDialog(this)==DialogResult.OK) ApplyDebloaterSelections(dialog.Plan);
        } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Automatic Debloat unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    string FinishAutomaticPreferences(bool nativeSucceeded,Action<AdvancedDebloatChoice> apply=null) {
        // Takes and clears the queued list first, so each queue runs at most once, even when the
        // native step failed or nothing is applied.
        List<AdvancedDebloatChoice> choices=automaticPendingPreferences; automaticPendingPreferences=null;
        // An empty string lets callers append the result unconditionally.
        if (choices==null || choices.Count==0) return "";
        if (!nativeSucceeded) return "\r\nAdditional preferences were not started because the Windows operation did not finish successfully.";
        // automaticPreferencesRunning keeps DebloaterBusy true during the loop, and finally resets
        // it even if something escapes.
        var messages=new List<string>(); automaticPreferencesRunning=true;
        try {
            foreach (AdvancedDebloatChoice c in choices) {
                // Each choice has its own try, so one failure is reported and the rest still run.
                // A supplied apply delegate replaces the default store call and its history entry.
                try {
                    if (apply==null) { AdvancedDebloatStore.Apply(c); RecordRecent("Automatic Debloat · "+c.Title+" · saved preference verified"); }
                    else apply(c);
                    // The success text tells the user to restart the browser and check its
                    // settings, because browser overrides may still apply.
                    messages.Add(c.Title+": saved preference verified. Restart Edge and check its settings; browser overrides may still apply.");
                } catch (Exception ex) { messages.Add(c.Title+": not verified. "+ex.Message); }
            }
        } finally { automaticPreferencesRunning=false; }
        // The leading line break lets the caller append this block to its own message.
        return "\r\nAdditional preference results:\r\n"+string.Join("\r\n",messages);
    }
    /// <summary>
    /// Starts the icon pass from the form itself.
    /// </summary>
    void ApplyCardIcons() { ApplyCardIconsRecursive(this); }
    /// <summary>
    /// Depth-first walk that also descends into cards, so nested cards are decorated too.
    /// </summary>
    void ApplyCardIconsRecursive(Control parent) {
        foreach (Control control in parent.Controls) {
            var card=control as Card;
            if (card!=null) DecorateCard(card);
            ApplyCardIconsRecursive(control);
        }
    }
    void DecorateCard(Card card) {
        // A summary card is a StatusCard 220 to 299 pixels wide and at least 72 tall; a 260×80
        // StatusCard qualifies, while a plain 260×80 Card is skipped below.
        bool summaryCard = card.Width>=220 && card.Width<300 && card.Height>=72 && card is StatusCard;
        // Skips cards that are too narrow (unless summary), shorter than 72, or tagged as a
        // prerequisite row.
        if ((card.Width<300 && !summaryCard) || card.Height<72 || Equals(card.Tag,"prerequisite-row")) return;
        string text="";
        Label topLabel=null;
        foreach (Control control in card.Controls) {
            var label=control as Label;
            if (label==null) continue;
            // Text from labels above y 95 is collected with leading spaces to choose the icon
            // kind.
            if (label.Top<95) text+=" "+label.Text;
            // The heading is the first label, in control order, in the top-left corner; without
            // one no icon is added.
            if (topLabel==null && label.Top<55 && label.Left<120) topLabel=label;
        }
        if (topLabel==null) return;

        // Summary cards get an 18×18 icon at the top-left; others get a 24×24 icon near the
        // top-right, so a 400-wide card gets it at x 365 to 389.
        var bounds=summaryCard ? new System.Drawing.Rectangle(8,6,18,18) : new System.Drawing.Rectangle(card.Width-35,8,24,24);
        // Any visible non-label control in the icon area cancels decoration.
        foreach (Control control in card.Controls)
            if (!(control is Label) && control.Visible && bounds.IntersectsWith(control.Bounds)) return;
        foreach (Control control in card.Controls) {
            var label=control as Label;
            // Only labels in the top 36 pixels that overlap the icon area are adjusted.
            if (label==null || label.Top>=36 || !bounds.IntersectsWith(label.Bounds)) continue;
            if (summaryCard && object.ReferenceEquals(label, topLabel)) {
                // Moves the heading to start 5 pixels after the icon, at x 31 (8 + 18 + 5).
                label.Left=bounds.Right+5;
                int rightLimit=card.Width-10;
                foreach (Control other in card.Controls) {
                    var otherLabel=other as Label;
                    // The heading may extend up to 5 pixels before the nearest label to its right
                    // on the same row (tops within 10 pixels), or to 10 pixels from the card edge,
                    // but never narrower than 55.
                    if (otherLabel==null || object.ReferenceEquals(otherLabel,label) || Math.Abs(otherLabel.Top-label.Top)>10 || otherLabel.Left<=label.Left) continue;
                    rightLimit=Math.Min(rightLimit,otherLabel.Left-5);
                }
                label.Width=Math.Max(55,rightLimit-label.Left);
            } else {
                // Ends the label 7 pixels before the icon: on a 400-wide card, a label at x 20
                // becomes 365 − 7 − 20 = 338 wide. Below 90 pixels the card gets no icon; on
                // summary cards this width is always negative, so any other overlapping label
                // cancels the icon.
                int width=bounds.Left-7-label.Left;
                if (width>=90) label.Width=width; else return;
            }
        }
        // TabStop false keeps the icon out of keyboard navigation, and BringToFront draws it above
        // overlapping controls.
        var icon=new CardIcon(IconKind(text)) { Location=bounds.Location, Size=bounds.Size, TabStop=false };
        card.Controls.Add(icon);
        icon.BringToFront();
    }
    /// <summary>
    /// The first matching rule wins: "GPU frequency" gives Cpu because frequency is tested before
    /// gpu, and "Disk cleanup" gives Storage because only the exact word cleanup gives Cleanup.
    /// Trim is needed because the collected text starts with a space, and the \bram\b pattern stops
    /// words such as "program" from counting as memory.
    /// </summary>
    static CardIconKind IconKind(string text) {
        var t=(text ?? "").ToLowerInvariant();
        if (t.Contains("memory") || System.Text.RegularExpressions.Regex.IsMatch(t, @"\bram\b")) return CardIconKind.Memory;
        if (t.Trim()=="cleanup") return CardIconKind.Cleanup;
        if (t.Contains("cpu") || t.Contains("processor") || t.Contains("frequency")) return CardIconKind.Cpu;
        if (t.Contains("game") || t.Contains("gaming") || t.Contains("gpu")) return CardIconKind.Game;
        if (t.Contains("privacy") || t.Contains("security") || t.Contains("protect")) return CardIconKind.Shield;
        if (t.Contains("cleanup") || t.Contains("clean") || t.Contains("disk") || t.Contains("storage")) return CardIconKind.Storage;
        if (t.Contains("activity") || t.Contains("history") || t.Contains("recovery") || t.Contains("rescue")) return CardIconKind.History;
        if (t.Contains("prerequisite") || t.Contains("runtime") || t.Contains("package")) return CardIconKind.Package;
        if (t.Contains("system") || t.Contains("health") || t.Contains("overview") || t.Contains("scan")) return CardIconKind.System;
        if (t.Contains("performance") || t.Contains("optimization") || t.Contains("impact")) return CardIconKind.Performance;
        return CardIconKind.Settings;
    }
    /// <summary>
    /// Adds a checkbox that starts unchecked, so the editor begins in the mode where typed
    /// frequencies are ignored.
    /// </summary>
    void AddCustomCpuToggle(Card card) {
        cpuCustomFrequencyToggle=new CheckBox { Text="Custom CPU frequency (MHz)", ForeColor=Color.FromArgb(185,222,249), BackColor=Color.Transparent, AutoSize=false, Size=new Size(300,24), Font=new Font("Segoe UI",9F), Checked=false };
        card.Controls.Add(cpuCustomFrequencyToggle);
        // Toggling redoes the page layout through the card's parent, which is cast to TabPage and
        // throws if the parent is anything else. It then recomputes pending state, because the
        // toggle decides whether the typed frequency counts.
        cpuCustomFrequencyToggle.CheckedChanged+=delegate { ApplyCompactPcBoostLayout((TabPage)card.Parent); UpdateCpuPendingState(); };
        SetHelp(cpuCustomFrequencyToggle,"Show custom Windows maximum-frequency controls. Turning this switch on or off only changes the editor; it does not change Windows. When Boost is turned on, Apply also removes the frequency ceiling for plugged-in and battery power.");
    }

}
}
