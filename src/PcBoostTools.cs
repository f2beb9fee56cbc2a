/*
 * Every setting is a list of registry spots: hive prefix, key path and value name. Each setting
 * has Capture, Apply or Set, and Restore methods. Capture reads the current values into snapshots
 * that the caller keeps and later hands back to Restore. Write sets or deletes each value, turns
 * to an elevated PowerShell script when access is denied, and then reads everything back and
 * compares it with Same. The power plan and core parking go through powercfg, whose text is parsed
 * for scheme GUIDs and setting indexes. Try turns exceptions into "ERROR:" strings, so callers
 * branch on the returned prefix.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace TorlaVo
{
    /// <summary>
    /// Reads, changes and restores the Windows settings behind the PC Boost cards and the Gaming
    /// boosts. Changes return "APPLIED: …" only after the new value is read back; failures return
    /// "ERROR: …", "CANCELLED: …" or "TIMEOUT: …".
    /// </summary>
    public static class PcBoostTools
    {
        // Each setting is written as Windows shows it: HKLM\ or HKCU\, the key, then the value name.
        const string Multimedia = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\";
        /// <summary>
        /// Single settings are still one-element arrays, so Read, Write and Status treat every
        /// setting as a list, as they do for the multi-value GamesTask and Visuals.
        /// </summary>
        static readonly string[] Foreground = { @"HKLM\SYSTEM\CurrentControlSet\Control\PriorityControl\Win32PrioritySeparation" };
        static readonly string[] GameBar = { @"HKCU\Software\Microsoft\GameBar\UseNexusForGameBarEnabled" };
        static readonly string[] Throttling = { @"HKLM\SYSTEM\CurrentControlSet\Control\Power\PowerThrottling\PowerThrottlingOff" };
        static readonly string[] Hags = { @"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers\HwSchMode" };
        static readonly string[] GpuPreference = { @"HKCU\Software\Microsoft\DirectX\UserGpuPreferences\DirectXUserGlobalSettings" };
        static readonly string[] Transparency = { @"HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize\EnableTransparency" };
        static readonly string[] IconsOnly = { @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\IconsOnly" };
        /// <summary>
        /// GPU Priority, Priority and Scheduling Category of the Games task, matched position by
        /// position with GamesBoost.
        /// </summary>
        static readonly string[] GamesTask = { Multimedia + @"Tasks\Games\GPU Priority", Multimedia + @"Tasks\Games\Priority", Multimedia + @"Tasks\Games\Scheduling Category" };
        static readonly string[] Responsiveness = { Multimedia + "SystemResponsiveness" };
        static readonly string[] NetworkThrottling = { Multimedia + "NetworkThrottlingIndex" };
        static readonly string[] Hiberboot = { @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Power\HiberbootEnabled" };
        static readonly string[] HiberbootPolicy = { @"HKLM\SOFTWARE\Policies\Microsoft\Windows\System\HiberbootEnabled" };
        static readonly string[] Hibernate = { @"HKLM\SYSTEM\CurrentControlSet\Control\Power\HibernateEnabled" };
        static readonly string[] SvcHostSplit = { @"HKLM\SYSTEM\CurrentControlSet\Control\SvcHostSplitThresholdInKB" };
        // The performance preset (version 1) leaves IconsOnly and EnableTransparency to their own cards.
        static readonly string[] Visuals = {
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects\VisualFXSetting",
            @"HKCU\Control Panel\Desktop\UserPreferencesMask",
            @"HKCU\Control Panel\Desktop\DragFullWindows",
            @"HKCU\Control Panel\Desktop\WindowMetrics\MinAnimate",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\TaskbarAnimations",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\ListviewAlphaSelect",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\ListviewShadow",
            @"HKCU\Software\Microsoft\Windows\DWM\EnableAeroPeek" };
        /// <summary>
        /// Eight entries paired by index with Visuals. Two entries are String values "0" rather
        /// than DWORDs, and Same compares kinds as well as values.
        /// </summary>
        static readonly RegistryValueSnapshot[] PerformanceVisuals = { Dword(3), Value(new byte[] { 0x90, 0x12, 0x03, 0x80, 0x10, 0, 0, 0 }, RegistryValueKind.Binary), Value("0", RegistryValueKind.String), Value("0", RegistryValueKind.String), Dword(0), Dword(0), Dword(0), Dword(0) };
        /// <summary>
        /// The values Apply writes to the Games task: GPU 8, Priority 6 and the "High" category.
        /// </summary>
        static readonly RegistryValueSnapshot[] GamesBoost = { Dword(8), Dword(6), Value("High", RegistryValueKind.String) };
        /// <summary>
        /// The scheme that ApplyUltimatePlan duplicates when no plan with that name is listed.
        /// </summary>
        const string UltimateTemplate = "e9a42b02-d5df-448d-aa00-03f14749eb61";
        /// <summary>
        /// The padding spaces let it sit between a scheme GUID and a value, as in "/setacvalueindex
        /// &lt;guid&gt; SUB_PROCESSOR CPMINCORES 100".
        /// </summary>
        const string Parking = " SUB_PROCESSOR CPMINCORES ";

        // Ultimate Performance Plan
        public static string GetPowerPlanStatus()
        {
            return Try(delegate
            {
                // The greedy group takes the text between the first "(" and the last ")". With no
                // match, the name is empty and the status reads "Active plan: ".
                string name = Regex.Match(Powercfg("/getactivescheme"), @"\((.*)\)").Groups[1].Value;
                return name == "Ultimate Performance" ? "✓ Ultimate Performance plan is active" : "Active plan: " + name;
            });
        }

        /// <summary>
        /// Returns only the lowercase GUID for a later RestoreActivePowerPlan. This call is not
        /// wrapped in Try, so a powercfg failure throws to the caller.
        /// </summary>
        public static string CaptureActivePowerPlan() { return Scheme(Powercfg("/getactivescheme")); }

        public static string ApplyUltimatePlan()
        {
            return Try(delegate
            {
                // A plan left by an earlier Apply is reused instead of adding another copy.
                Match listed = Regex.Match(Powercfg("/list"), @"([0-9a-fA-F-]{36})\s+\(Ultimate Performance\)");
                string scheme;
                if (listed.Success) scheme = listed.Groups[1].Value.ToLowerInvariant();
                else try { scheme = Scheme(Powercfg("-duplicatescheme " + UltimateTemplate)); }
                    catch { return "ERROR: The Ultimate Performance plan is not offered by this Windows edition."; }
                // Activate confirms the switch by reading the active scheme again.
                return Activate(scheme, "Ultimate Performance plan is active.");
            });
        }

        public static string RestoreActivePowerPlan(string schemeGuid) { return Try(delegate { return Activate(schemeGuid, "The original power plan is active again."); }); }

        // Disable CPU Core Parking: minimum unparked cores in % for plugged in (AC) and battery (DC)
        public static string GetCoreParkingStatus()
        {
            return Try(delegate
            {
                CoreParkingSnapshot now = CaptureCoreParking();
                // AC and DC are minimum unparked core percentages; only 100 on both counts as
                // parking off.
                return now.Ac == 100 && now.Dc == 100 ? "✓ Core parking off (100% of cores stay unparked)" : "Core parking: min cores AC " + now.Ac + "% / DC " + now.Dc + "%";
            });
        }

        public static CoreParkingSnapshot CaptureCoreParking() { return ReadParking(Scheme(Powercfg("/getactivescheme"))); }
        /// <summary>
        /// Apply and Restore act on the scheme recorded in the snapshot, even if another plan has
        /// become active since.
        /// </summary>
        public static string ApplyCoreParking(CoreParkingSnapshot saved) { return SetParking(saved.Scheme, 100, 100, "Core parking off: every core stays unparked."); }
        public static string RestoreCoreParking(CoreParkingSnapshot saved) { return SetParking(saved.Scheme, saved.Ac, saved.Dc, "The original core parking setting is back."); }

        // Foreground scheduling (PC Boost card and Gaming tile share the value)
        public static string GetForegroundSchedulingStatus() { return Status(Foreground, 38, "Win32 priority split"); }
        /// <summary>
        /// A single-value snapshot for the PC Boost card. The Gaming methods below wrap the same
        /// value in a GamingRegistrySnapshot, so both act on one registry entry.
        /// </summary>
        public static RegistryValueSnapshot CaptureForegroundScheduling() { return Read(Foreground)[0]; }
        public static string SetForegroundScheduling() { return Write("Win32 priority split set to 38 (short, variable quanta favouring the foreground app).", Foreground, Dword(38)); }
        public static string RestoreForegroundScheduling(RegistryValueSnapshot s) { return Write("The original priority split is back.", Foreground, s); }
        public static GamingRegistrySnapshot CaptureForegroundSchedulingBoost() { return new GamingRegistrySnapshot { Values = Read(Foreground) }; }
        public static string ApplyForegroundSchedulingBoost() { return SetForegroundScheduling(); }
        public static string RestoreForegroundSchedulingBoost(GamingRegistrySnapshot s) { return Write("The original priority split is back.", Foreground, s.Values); }

        // Xbox Game Bar (the Settings › Gaming switch)
        public static string GetGameBarStatus() { return Number(GameBar, 1) != 0 ? "Xbox Game Bar: On" : "✓ Xbox Game Bar: Off"; }
        public static RegistryActionSnapshot CaptureGameBar() { return new RegistryActionSnapshot { Values = Read(GameBar) }; }
        public static string SetGameBar(bool enabled) { return Write("Xbox Game Bar turned " + (enabled ? "on." : "off."), GameBar, Dword(enabled ? 1 : 0)); }
        public static string RestoreGameBar(RegistryActionSnapshot s) { return Write("The original Xbox Game Bar setting is back.", GameBar, s.Values); }

        // Power Throttling ("turned off" appears only when it is off)
        public static string GetPowerThrottlingStatus() { return Number(Throttling, 0) == 1 ? "✓ Power throttling is turned off" : "Power throttling: on (Windows default)"; }
        public static PowerThrottlingSnapshot CapturePowerThrottling()
        {
            string path, name; RegistryKey hive = Locate(Throttling[0], out path, out name);
            // KeyExists records whether the key was there before Apply, so Restore knows whether
            // Apply created it.
            using (RegistryKey key = hive.OpenSubKey(path)) return new PowerThrottlingSnapshot { KeyExists = key != null, PowerThrottlingOff = Read(Throttling)[0] };
        }
        public static string SetPowerThrottlingOff() { return Write("Power throttling turned off for background apps.", Throttling, Dword(1)); }
        public static string RestorePowerThrottling(PowerThrottlingSnapshot s)
        {
            string result = Write("The original power throttling setting is back.", Throttling, s.PowerThrottlingOff);
            // The key Apply created is removed again; an empty key left behind would change nothing.
            string path, name; RegistryKey hive = Locate(Throttling[0], out path, out name);
            // The key is deleted only when it did not exist before and the value was confirmed. A
            // failed delete is ignored.
            if (!s.KeyExists && result.StartsWith("APPLIED:")) try { hive.DeleteSubKey(path, false); } catch { }
            return result;
        }

        // Hardware-accelerated GPU scheduling: HwSchMode 2 = on, 1 = off, absent = driver default
        public static string GetHagsStatus()
        {
            int mode = Number(Hags, 0);
            return mode == 2 ? "✓ Hardware-accelerated GPU scheduling: On" : "Hardware-accelerated GPU scheduling: " + (mode == 1 ? "Off" : "driver default");
        }
        public static RegistryActionSnapshot CaptureHags() { return new RegistryActionSnapshot { Values = Read(Hags) }; }
        public static string SetHags(bool on) { return Write("Hardware-accelerated GPU scheduling turned " + (on ? "on" : "off") + ". Restart Windows to apply.", Hags, Dword(on ? 2 : 1)); }
        public static string RestoreHags(RegistryActionSnapshot s) { return Write("The original GPU scheduling setting is back. Restart Windows to apply.", Hags, s.Values); }

        // GPU Maximum Performance: the global DirectX graphics preference
        public static RegistryValueSnapshot CaptureGpuPowerSetting() { return Read(GpuPreference)[0]; }
        public static string SetGpuMaxPerf()
        {
            RegistryValueSnapshot now = Read(GpuPreference)[0];
            // The other key=value; entries of the same string are kept.
            string others = now.Exists ? Regex.Replace(Convert.ToString(now.Value), @"GpuPreference=[^;]*;?", "") : "";
            return Write("Windows now prefers the high-performance GPU for DirectX apps.", GpuPreference, Value("GpuPreference=2;" + others, RegistryValueKind.String));
        }
        public static string RestoreGpuPowerSetting(RegistryValueSnapshot s) { return Write("The original graphics preference is back.", GpuPreference, s); }

        // Performance Mode Visuals
        public static string GetVisualEffectsStatus()
        {
            RegistryValueSnapshot[] now = Read(Visuals);
            // Counts the positions that equal the preset; for example, 5 matching out of 8 gives
            // "5 of 8 performance settings in place".
            int set = now.Where((v, i) => Same(v, PerformanceVisuals[i])).Count();
            return set == Visuals.Length ? "✓ Performance visual preset is active" : "Visual effects: " + set + " of " + Visuals.Length + " performance settings in place";
        }
        public static VisualEffectsSnapshot CaptureVisualEffects() { return new VisualEffectsSnapshot { PresetVersion = 1, Values = Read(Visuals) }; }
        public static string ApplyPerformanceVisuals() { return Write("Performance visual preset applied. Sign out and back in to see every change.", Visuals, PerformanceVisuals); }
        public static string RestoreVisualEffects(VisualEffectsSnapshot s) { return Write("The original visual effects are back. Sign out and back in to see every change.", Visuals, s.Values); }

        // Transparency (absent = on) and thumbnails (IconsOnly 0 or absent = thumbnails)
        public static bool GetTransparencyEnabled() { return Number(Transparency, 1) != 0; }
        public static RegistryValueSnapshot CaptureTransparency() { return Read(Transparency)[0]; }
        public static string SetTransparency(bool on) { return Write("Transparency effects turned " + (on ? "on." : "off."), Transparency, Dword(on ? 1 : 0)); }
        public static string RestoreTransparency(RegistryValueSnapshot s) { return Write("The original transparency setting is back.", Transparency, s); }
        /// <summary>
        /// A missing IconsOnly reads as 0, meaning thumbnails are shown.
        /// </summary>
        public static bool GetThumbnailPreviewsEnabled() { return Number(IconsOnly, 0) == 0; }
        public static RegistryValueSnapshot CaptureThumbnailSetting() { return Read(IconsOnly)[0]; }
        public static string SetThumbnailPreviews(bool on) { return Write(on ? "Thumbnail previews turned on." : "Generic icons turned on.", IconsOnly, Dword(on ? 0 : 1)); }
        public static string RestoreThumbnailSetting(RegistryValueSnapshot s) { return Write("The original thumbnail setting is back.", IconsOnly, s); }

        // Gaming Step 4 tiles
        public static string ReadGamesSchedulerStatus()
        {
            RegistryValueSnapshot[] now = Read(GamesTask);
            Func<RegistryValueSnapshot, string> shown = v => v.Exists ? Convert.ToString(v.Value) : "default";
            // The check mark appears only when all three values match GamesBoost, for example "✓
            // GPU 8 · Priority 6 · High category".
            return (Matches(now, GamesBoost) ? "✓ " : "") + "GPU " + shown(now[0]) + " · Priority " + shown(now[1]) + " · " + shown(now[2]) + " category";
        }
        public static GamingRegistrySnapshot CaptureGamesSchedulerBoost() { return new GamingRegistrySnapshot { Values = Read(GamesTask) }; }
        public static string ApplyGamesSchedulerBoost() { return Write("Games task set to GPU 8 · Priority 6 · High.", GamesTask, GamesBoost); }
        public static string RestoreGamesSchedulerBoost(GamingRegistrySnapshot s) { return Write("The original Games task values are back.", GamesTask, s.Values); }
        public static string ReadSystemResponsiveness() { return Status(Responsiveness, 10, "System responsiveness"); }
        public static GamingRegistrySnapshot CaptureResponsivenessBoost() { return new GamingRegistrySnapshot { Values = Read(Responsiveness) }; }
        public static string ApplySystemResponsivenessBoost() { return Write("System responsiveness set to 10.", Responsiveness, Dword(10)); }
        public static string RestoreSystemResponsivenessBoost(GamingRegistrySnapshot s) { return Write("The original system responsiveness is back.", Responsiveness, s.Values); }
        // 0xFFFFFFFF turns throttling off; Windows' default index is 10.
        public static string ReadNetworkThrottlingStatus() { return Number(NetworkThrottling, 10) == -1 ? "✓ Network throttling: off" : Status(NetworkThrottling, -1, "Network throttling index"); }
        public static GamingRegistrySnapshot CaptureNetworkThrottlingBoost() { return new GamingRegistrySnapshot { Values = Read(NetworkThrottling) }; }
        /// <summary>
        /// The unchecked cast writes the int -1, which the registry stores as the DWORD 0xFFFFFFFF.
        /// </summary>
        public static string ApplyNetworkThrottlingBoost() { return Write("Network throttling turned off.", NetworkThrottling, Dword(unchecked((int)0xFFFFFFFF))); }
        public static string RestoreNetworkThrottlingBoost(GamingRegistrySnapshot s) { return Write("The original network throttling is back.", NetworkThrottling, s.Values); }

        // Fast Startup
        public static string ReadFastStartup()
        {
            RegistryValueSnapshot now = Read(Hiberboot)[0];
            // A missing HiberbootEnabled is shown as Windows' default, On.
            return "Fast Startup: " + (!now.Exists ? "Windows default (On)" : Convert.ToInt64(now.Value) != 0 ? "On" : "Off");
        }
        public static RegistryActionSnapshot CaptureFastStartup() { return new RegistryActionSnapshot { Values = Read(Hiberboot) }; }
        /// <summary>
        /// Reports only whether the policy value exists, not what it holds.
        /// </summary>
        public static bool FastStartupPolicyPresent() { return Read(HiberbootPolicy)[0].Exists; }
        public static bool FastStartupHiberfilePresent()
        {
            // True when HibernateEnabled is 1 or a hiberfil.sys file sits at the root of the
            // system drive.
            return Number(Hibernate, 0) == 1 || File.Exists(Path.Combine((Environment.GetEnvironmentVariable("SystemDrive") ?? "") + "\\", "hiberfil.sys"));
        }
        public static string ApplyFastStartup(bool on) { return Write("Fast Startup turned " + (on ? "on." : "off."), Hiberboot, Dword(on ? 1 : 0)); }
        public static string RestoreFastStartup(RegistryActionSnapshot s) { return Write("The original Fast Startup setting is back.", Hiberboot, s.Values); }
        public static string RestoreHibernateSetting(string legacyValue)
        {
            // The removed hibernate card saved the original as on/off or 1/0.
            string v = (legacyValue ?? "").Trim().ToLowerInvariant();
            // Anything other than the four accepted forms is rejected before powercfg runs.
            if (v != "1" && v != "0" && v != "on" && v != "off") return "ERROR: The saved hibernate setting is not recognised.";
            int on = v == "1" || v == "on" ? 1 : 0;
            return Try(delegate
            {
                Powercfg("/hibernate " + (on == 1 ? "on" : "off"));
                // Confirmed by reading HibernateEnabled. A missing value reads as 0, so turning
                // hibernation off is confirmed when the value is absent.
                return Number(Hibernate, 0) == on ? "APPLIED: Hibernation turned " + (on == 1 ? "on." : "off.") : "ERROR: Windows did not confirm the hibernate setting.";
            });
        }

        // Service grouping: services share svchost processes while RAM is below the threshold.
        public static RegistryActionSnapshot CaptureServiceGroupingAction() { return new RegistryActionSnapshot { Values = Read(SvcHostSplit) }; }
        public static string ApplyServiceGroupingAction()
        {
            // The threshold is this PC's RAM in KB; for example, 16 GiB is 17,179,869,184 bytes,
            // which gives 16,777,216 KB.
            ulong kb = new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / 1024;
            return Write("Threshold set to " + kb + " KB (this PC's RAM). Restart Windows to apply.", SvcHostSplit, Dword(unchecked((int)kb)));
        }
        public static string RestoreServiceGroupingAction(RegistryActionSnapshot s) { return Write("The original service grouping is back. Restart Windows to apply.", SvcHostSplit, s.Values); }

        // Elevated runners
        public static string RunTaskPreset(string script) { return RunElevated(script, Timeout.Infinite); }
        public static string RunDebloaterRestoreScript(string script) { return RunElevated(script, Timeout.Infinite); }
        public static string WriteAdvancedPreference(string path, string name, RegistryValueSnapshot wanted)
        {
            // The caller's own hive by SID, since the approving administrator may be another account.
            return Try(delegate { return Elevated(@"HKEY_USERS\" + WindowsIdentity.GetCurrent().User.Value + "\\" + path, name, wanted); });
        }

        /// <summary>
        /// Callers detect failure by the "ERROR: " prefix, not by exceptions.
        /// </summary>
        static string Try(Func<string> action)
        {
            try { return action(); }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }

        static RegistryValueSnapshot Dword(int value) { return Value(value, RegistryValueKind.DWord); }
        /// <summary>
        /// Snapshots built here always have Exists set, so Write creates or sets the value rather
        /// than deleting it.
        /// </summary>
        static RegistryValueSnapshot Value(object value, RegistryValueKind kind) { return new RegistryValueSnapshot { Exists = true, Value = value, Kind = kind }; }

        /// <summary>
        /// For "HKCU\Control Panel\Desktop\DragFullWindows", path becomes "Control Panel\Desktop",
        /// name becomes "DragFullWindows" and the hive is CurrentUser. Any spot not starting with
        /// HKLM goes to CurrentUser.
        /// </summary>
        static RegistryKey Locate(string spot, out string path, out string name)
        {
            int first = spot.IndexOf('\\'), last = spot.LastIndexOf('\\');
            path = spot.Substring(first + 1, last - first - 1);
            name = spot.Substring(last + 1);
            return spot.StartsWith("HKLM") ? Registry.LocalMachine : Registry.CurrentUser;
        }

        static RegistryValueSnapshot[] Read(string[] spots)
        {
            return spots.Select(delegate(string spot)
            {
                string path, name;
                using (RegistryKey key = Locate(spot, out path, out name).OpenSubKey(path))
                {
                    // Existence is checked by name, as AdvancedDebloatStore.Read does.
                    bool exists = key != null && key.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase);
                    // DoNotExpandEnvironmentNames keeps %VAR% text as stored, so a Restore writes
                    // it back unchanged. A missing value gets DWord as a placeholder kind, which
                    // Same ignores.
                    return new RegistryValueSnapshot { Exists = exists, Value = exists ? key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) : null, Kind = exists ? key.GetValueKind(name) : RegistryValueKind.DWord };
                }
            }).ToArray();
        }

        // The first value as a number; absent reads as Windows' default.
        static int Number(string[] spots, int absent)
        {
            RegistryValueSnapshot now = Read(spots)[0];
            // The unchecked cast turns a stored 0xFFFFFFFF, read as 4294967295, into -1.
            return now.Exists ? unchecked((int)Convert.ToInt64(now.Value)) : absent;
        }

        static string Status(string[] spots, int best, string label)
        {
            RegistryValueSnapshot now = Read(spots)[0];
            // A stored 38 gives "✓ Win32 priority split: 38". A missing value gives "Win32
            // priority split: Windows default".
            return (now.Exists && Convert.ToInt64(now.Value) == best ? "✓ " : "") + label + ": " + (now.Exists ? Convert.ToString(now.Value) : "Windows default");
        }

        // A backup read back from JSON holds numbers as int or long and arrays as ArrayList, so each
        // kind gets the type the registry expects.
        static object Normalize(RegistryValueSnapshot v)
        {
            switch (v.Kind)
            {
                case RegistryValueKind.DWord: return unchecked((int)Convert.ToInt64(v.Value));
                case RegistryValueKind.QWord: return Convert.ToInt64(v.Value);
                // Any enumerable of numbers becomes a byte[], so a backup's list and a live byte
                // array compare and write alike.
                case RegistryValueKind.Binary: return ((IEnumerable)v.Value).Cast<object>().Select(b => Convert.ToByte(b)).ToArray();
                case RegistryValueKind.MultiString: return ((IEnumerable)v.Value).Cast<object>().Select(s => Convert.ToString(s)).ToArray();
                default: return v.Value;
            }
        }

        static bool Same(RegistryValueSnapshot a, RegistryValueSnapshot b)
        {
            // Two absent values are equal whatever their kind. Present values must share the kind,
            // and arrays are compared element by element.
            return a.Exists == b.Exists && (!a.Exists || (a.Kind == b.Kind && StructuralComparisons.StructuralEqualityComparer.Equals(Normalize(a), Normalize(b))));
        }

        static bool Matches(RegistryValueSnapshot[] now, RegistryValueSnapshot[] wanted)
        {
            // True only when every position of now equals the same position of wanted.
            return now.Where((v, i) => Same(v, wanted[i])).Count() == wanted.Length;
        }

        // Writes each value (an absent one is deleted), then reads them all back.
        static string Write(string done, string[] spots, params RegistryValueSnapshot[] wanted)
        {
            // A backup whose count differs from the spots, such as 7 values for the 8 Visuals
            // entries, or one holding a null, is rejected before anything is written.
            if (wanted == null || wanted.Length != spots.Length || wanted.Contains(null)) return "ERROR: The saved backup does not match this setting.";
            return Try(delegate
            {
                for (int i = 0; i < spots.Length; i++)
                {
                    string path, name; RegistryKey hive = Locate(spots[i], out path, out name);
                    try
                    {
                        // CreateSubKey makes any missing keys along the path. An absent snapshot
                        // deletes the value, and a missing key or value is no error.
                        if (wanted[i].Exists) using (RegistryKey key = hive.CreateSubKey(path)) key.SetValue(name, Normalize(wanted[i]), wanted[i].Kind);
                        else using (RegistryKey key = hive.OpenSubKey(path, true)) if (key != null) key.DeleteValue(name, false);
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException)
                    {
                        // Without administrator rights the value is written with the user's approval.
                        string elevated = Elevated(hive.Name + "\\" + path, name, wanted[i]);
                        // A cancelled, timed-out or failed elevated write ends the loop and
                        // returns its own message.
                        if (!elevated.StartsWith("APPLIED:")) return elevated;
                    }
                }
                // All values are read back after every write, so the result reflects the registry
                // itself.
                return Matches(Read(spots), wanted) ? "APPLIED: " + done : "ERROR: Windows did not confirm the change.";
            });
        }

        static string Elevated(string key, string name, RegistryValueSnapshot wanted)
        {
            // hive.Name gives the full hive name, such as HKEY_CURRENT_USER, which the Registry::
            // provider path needs.
            string k = Ps("Registry::" + key), n = Ps(name);
            // New-Item -Force would empty an existing key, so it runs only for a missing one.
            string script = "$ErrorActionPreference='Stop'\r\n" + (wanted.Exists
                ? "if(!(Test-Path -LiteralPath " + k + ")){New-Item -Path " + k + " -Force|Out-Null}\r\nNew-ItemProperty -LiteralPath " + k + " -Name " + n + " -PropertyType " + wanted.Kind + " -Value " + Ps(Normalize(wanted)) + " -Force|Out-Null"
                : "Remove-ItemProperty -LiteralPath " + k + " -Name " + n + " -ErrorAction SilentlyContinue");
            // The script's output is not inspected. Only "CANCELLED" changes the message, and
            // other failures throw to the caller's Try.
            try { return RunElevated(script, 60000) == "CANCELLED" ? "CANCELLED: Administrator approval was cancelled." : "APPLIED: " + name + " written with administrator approval."; }
            catch (TimeoutException) { return "TIMEOUT: Windows did not finish the change within a minute."; }
        }

        // A PowerShell literal: text single-quoted with inner quotes doubled, arrays as @(…).
        static string Ps(object value)
        {
            // For example, it's becomes 'it''s', a byte[] {1, 2} becomes @(1,2) and the number 38
            // becomes 38.
            if (value is string) return "'" + ((string)value).Replace("'", "''") + "'";
            if (value is Array) return "@(" + string.Join(",", ((Array)value).Cast<object>().Select(Ps)) + ")";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs a script in PowerShell with administrator approval. The runas verb allows no
        /// redirection, so a wrapper writes the output (or the error) to files. Returns the output,
        /// or exactly "CANCELLED" when approval is declined; a failing script throws.
        /// </summary>
        static string RunElevated(string script, int wait)
        {
            // A fresh GUID per call gives each run its own four temp files, so concurrent runs do
            // not overwrite each other.
            string stem = Path.Combine(Path.GetTempPath(), "GarteMex-" + Guid.NewGuid().ToString("N"));
            string inner = stem + ".ps1", wrapper = stem + "-run.ps1", output = stem + ".out", error = stem + ".err";
            try
            {
                // With a BOM, Windows PowerShell 5.1 reads the files as UTF-8.
                File.WriteAllText(inner, script, new UTF8Encoding(true));
                // The wrapper merges all of the inner script's streams into the .out file. A
                // thrown error writes its message to the .err file and exits with 1.
                File.WriteAllText(wrapper, "try { & " + Ps(inner) + " *>&1 | Out-File -LiteralPath " + Ps(output) + " -Encoding UTF8; $c=0 } catch { $_.Exception.Message | Out-File -LiteralPath " + Ps(error) + " -Encoding UTF8; $c=1 }; exit $c", new UTF8Encoding(true));
                ProcessStartInfo info = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + wrapper + "\"") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                using (Process process = Process.Start(info))
                {
                    if (!process.WaitForExit(wait)) throw new TimeoutException("PowerShell did not finish in time.");
                    // A non-zero exit becomes an exception carrying the .err text, or the exit
                    // code when there is none.
                    if (process.ExitCode != 0) throw new InvalidOperationException(File.Exists(error) ? File.ReadAllText(error).Trim() : "PowerShell exited with code " + process.ExitCode + ".");
                }
                // A script that produces no output file returns an empty string.
                return File.Exists(output) ? File.ReadAllText(output) : "";
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return "CANCELLED"; }
            finally { foreach (string file in new[] { inner, wrapper, output, error }) try { File.Delete(file); } catch { } }
        }

        static string Powercfg(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("powercfg.exe", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (Process process = Process.Start(info))
            {
                // Both streams are read to the end before WaitForExit, so the full text is
                // available for parsing or for the error message.
                string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit throws with the combined error and output text, which Try turns
                // into an "ERROR:" string.
                if (process.ExitCode != 0) throw new InvalidOperationException("powercfg " + arguments + ": " + (error + output).Trim());
                return output;
            }
        }

        static string Scheme(string text)
        {
            // Takes the first 36-character run of hex digits and hyphens, lowercased so it
            // compares equal with GUIDs stored earlier.
            Match m = Regex.Match(text, "[0-9a-fA-F-]{36}");
            if (!m.Success) throw new InvalidOperationException("Windows did not report a power plan.");
            return m.Value.ToLowerInvariant();
        }

        static string Activate(string scheme, string done)
        {
            Powercfg("/setactive " + scheme);
            // The switch counts only when the re-read active scheme equals the requested one,
            // ignoring case.
            return Scheme(Powercfg("/getactivescheme")) == scheme.ToLowerInvariant() ? "APPLIED: " + done : "ERROR: Windows did not confirm the active power plan.";
        }

        static CoreParkingSnapshot ReadParking(string scheme)
        {
            string text = Powercfg("/query " + scheme + Parking);
            Func<string, uint> index = delegate(string power)
            {
                // A line "Current AC Power Setting Index: 0x00000064" yields 0x64, which is 100.
                Match m = Regex.Match(text, "Current " + power + @" Power Setting Index:\s*0x([0-9a-fA-F]+)");
                if (!m.Success) throw new InvalidOperationException("Windows did not report the core parking setting.");
                return Convert.ToUInt32(m.Groups[1].Value, 16);
            };
            return new CoreParkingSnapshot { Scheme = scheme, Ac = index("AC"), Dc = index("DC") };
        }

        static string SetParking(string scheme, uint ac, uint dc, string done)
        {
            return Try(delegate
            {
                Powercfg("/setacvalueindex " + scheme + Parking + ac);
                Powercfg("/setdcvalueindex " + scheme + Parking + dc);
                // Windows applies changed values of the active plan once it is set active again.
                if (Scheme(Powercfg("/getactivescheme")) == scheme) Powercfg("/setactive " + scheme);
                CoreParkingSnapshot now = ReadParking(scheme);
                // APPLIED is returned only when the re-read AC and DC indexes equal the requested
                // ones.
                return now.Ac == ac && now.Dc == dc ? "APPLIED: " + done : "ERROR: Windows did not confirm the core parking setting.";
            });
        }
    }
}
