/*
 * Reads a JSON request naming a vendor and a list of setting edits, runs it through a
 * vendor-specific profile driver and writes a JSON report to standard output. A separate bridge
 * class extracts an embedded helper executable, passes it a request file in this same JSON shape
 * and reads its report back. Main and GpuProfileBridge share the request and report types defined
 * here, and both cap JSON at 4 MiB through JavaScriptSerializer. The catalog supplies default rows
 * for each vendor and a value comparison. On either side, failures become a report with a
 * user-facing message instead of escaping as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace TorlaVo {
    public static class GpuDriverWorker {
        public static void Main(string[] args) {
            var json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
            GpuDriverReport report;
            try {
                // Exactly one argument is accepted: the path of a request file of at most
                // 1,048,576 bytes. A missing file makes FileInfo.Length throw, which reaches the
                // same catch as these explicit checks.
                if (args.Length != 1 || new FileInfo(args[0]).Length > 1048576L)
                    throw new InvalidDataException("Invalid request");
                var request = json.Deserialize<GpuDriverRequest>(File.ReadAllText(args[0]));
                // Vendor matching is exact and case-sensitive, so only the two literal strings
                // pass. A request file holding JSON null fails here with a NullReferenceException,
                // which the catch also turns into a report.
                if (request.Vendor != "NVIDIA" && request.Vendor != "AMD")
                    throw new InvalidDataException("Unknown vendor");
                IGpuProfileDriver driver = request.Vendor == "NVIDIA"
                    ? (IGpuProfileDriver)new NvidiaProfileDriver()
                    : new AmdProfileDriver();
                // The driver is disposed when Execute returns or throws, before the report is
                // serialized.
                using (driver) report = GpuDriverTransaction.Execute(driver, request);
            }
            catch (Exception ex) {
                // Any failure yields a report whose Available and Success stay false and whose
                // Rows and Results stay empty. It carries the fixed message and the full exception
                // text in Technical.
                report = new GpuDriverReport {
                    Message = "These settings are not available right now. No successful changes were confirmed. Refresh and check the matching graphics driver.",
                    Technical = ex.ToString()
                };
            }
            // No trailing newline is written, and Main returns normally even for error reports, so
            // the exit code stays 0 and a caller must inspect the report content.
            Console.Write(json.Serialize(report));
        }
    }
    /// <summary>
    /// Snapshot of one driver setting; when Exists is false, Same ignores Value, Location and
    /// Predefined.
    /// </summary>
    public sealed class GpuSettingValue {
        public uint Value;
        public uint Location;
        public bool Exists;
        public bool Predefined;
    }
    /// <summary>
    /// Id holds the vendor-specific identifier, Desired the value the preset targets, and Selected
    /// whether the row starts checked.
    /// </summary>
    public sealed class GpuSettingRow {
        public string Key, Title, Description, Target, Device, State;
        public uint Id, Desired;
        public bool Supported, Selected;
        public GpuSettingValue Current;
    }
    public sealed class GpuDriverReport {
        public string Vendor, Identity, Message, Technical;
        public bool Available, Success;
        public List<GpuSettingRow> Rows = new List<GpuSettingRow>();
        public List<string> Results = new List<string>();
    }
    public sealed class GpuSettingEdit {
        public string Key;
        public GpuSettingValue Expected, Original;
        public uint Desired;
    }
    public sealed class GpuDriverRequest {
        public string Vendor, Identity, Operation;
        public List<GpuSettingEdit> Edits = new List<GpuSettingEdit>();
    }
    public sealed class GpuProfileBackup {
        public string Vendor, Identity;
        public List<GpuSettingEdit> Edits = new List<GpuSettingEdit>();
    }
    public static class GpuPresetCatalog {
        public static List<GpuSettingRow> Nvidia() {
            return new List<GpuSettingRow> {
                NvidiaRow("power","Power management",274197361,1,"Prefer maximum performance","Optional. May increase heat, fan activity and power use; benefits depend on the workload.",false),
                NvidiaRow("texture","Texture filtering quality",13510289,20,"High performance","Trades some texture quality for performance in applicable games.",true),
                NvidiaRow("trilinear","Trilinear optimization",3066610,1,"On","Texture-filtering optimization; impact varies by game and graphics API.",true),
                NvidiaRow("fps","Max Frame Rate",277041154,0,"Off","Removes the global driver frame cap. Game-specific and in-game caps can still apply.",true),
                NvidiaRow("vsync","Vertical Sync",11041231,138504007,"Off","Optional raw-FPS choice. Can cause tearing and change VRR behavior.",false),
                NvidiaRow("aa","Antialiasing mode",276757595,0,"Application-controlled","Lets the game control antialiasing rather than forcing a driver override.",true),
                NvidiaRow("fxaa","Driver FXAA",276089202,0,"Off","Disables driver FXAA; does not disable every in-game antialiasing method.",true),
                NvidiaRow("mfaa","Driver MFAA",10011052,0,"Off","Disables the driver multi-frame sampled antialiasing option.",true),
                NvidiaRow("thread","Threaded optimization",549528094,0,"Auto","Lets the driver choose rather than forcing this setting on globally.",true),
                NvidiaRow("rbar","rBAR - Enable",983226,1,"Enabled","Profile-controlled Resizable BAR behavior. Requires compatible hardware, firmware and driver support. This does not enable BIOS ReBAR or guarantee that games use it. May regress some games.",false)
            };
        }
        /// <summary>
        /// Every row gets the same Device label, and Selected comes from the check argument.
        /// </summary>
        static GpuSettingRow NvidiaRow(string key,string title,uint id,uint value,string target,string description,bool check) {
            return new GpuSettingRow { Key=key,Title=title,Id=id,Desired=value,Target=target,Description=description,Selected=check,Device="Global driver profile" };
        }
        public static List<GpuSettingRow> Amd() {
            return new List<GpuSettingRow> {
                AmdRow("chill","Radeon Chill",4,0,"Off","Stops dynamic driver FPS limiting. Does not remove in-game caps.",true),
                AmdRow("frtc","Frame Rate Target Control",9,0,"Off","Disables this driver frame-rate limiter where supported.",true),
                AmdRow("aa","Antialiasing mode",10,0,"Application-controlled","Lets each game manage its own antialiasing.",true),
                AmdRow("morph","Morphological antialiasing",11,0,"Off","Disables additional morphological antialiasing where supported.",true),
                AmdRow("aniso","Anisotropic filtering override",12,0,"Application-controlled","Disables the driver's forced filtering level; games keep their own setting.",true),
                AmdRow("tess","Tessellation mode",13,0,"AMD optimized","Keeps the vendor-optimized mode rather than forcing a low global limit.",true),
                AmdRow("antilag","Radeon Anti-Lag",3,1,"On","Optional responsiveness feature; not a guaranteed FPS increase. Can interact with other Radeon features.",false),
                AmdRow("boost","Radeon Boost",5,1,"On","Optional dynamic-resolution feature in supported games; can reduce image quality during movement.",false),
                AmdRow("enhanced","Enhanced Sync",7,1,"On","Optional presentation setting. Test compatibility and frame pacing in your games.",false),
                AmdRow("vsync","Wait for Vertical Refresh",8,0,"Always off","Optional, primarily OpenGL-related control. Can cause tearing; not a universal DirectX V-Sync override.",false)
            };
        }
        /// <summary>
        /// Unlike NvidiaRow, Device is left null, and the slot number is stored in Id.
        /// </summary>
        static GpuSettingRow AmdRow(string key,string title,uint slot,uint value,string target,string desc,bool check) {
            return new GpuSettingRow { Key=key,Title=title,Id=slot,Desired=value,Target=target,Description=desc,Selected=check };
        }
        /// <summary>
        /// Null on either side is never a match, even when both are null. Two missing settings
        /// always match: Exists=false with Value 5 equals Exists=false with Value 9, while two
        /// existing values that differ only in Location do not.
        /// </summary>
        public static bool Same(GpuSettingValue a, GpuSettingValue b) {
            return a != null && b != null && a.Exists == b.Exists && (!a.Exists || (a.Value==b.Value && a.Predefined==b.Predefined && a.Location==b.Location));
        }
    }
    public static class GpuProfileBridge {
        static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength=4*1024*1024 };
        public static GpuDriverReport Run(GpuDriverRequest request) {
            // A GUID in "N" format (32 hex digits, no dashes) gives each run its own folder, so
            // concurrent runs do not share the helper or the request file.
            string dir = Path.Combine(Path.GetTempPath(), "GarteMex-GPU-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "GpuSettingsBridge.exe"), req = Path.Combine(dir, "request.json");
            try {
                // The helper is copied out of the assembly's embedded resources on every run. The
                // inner using closes the written file before the process is started.
                using (var s = typeof(GpuProfileBridge).Assembly.GetManifestResourceStream("TorlaVo.GpuSettingsBridge.exe"))
                {
                    if (s == null) throw new InvalidOperationException("Driver helper missing");
                    using (var f = File.Create(exe)) s.CopyTo(f);
                }
                File.WriteAllText(req, json.Serialize(request));
                // The request path is quoted so that a temp path containing spaces stays a single
                // argument.
                var psi=new System.Diagnostics.ProcessStartInfo(exe, "\""+req+"\"") { UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true };
                using (var p=System.Diagnostics.Process .Start(psi)) {
    // Both streams are drained asynchronously before waiting. Otherwise a child that fills an
    // unread pipe buffer would block and never exit within the wait.
    var output=p.StandardOutput.ReadToEndAsync(); var error=p.StandardError.ReadToEndAsync();
    // After 30 s the helper is killed and given up to 5 s to end. Kill errors are ignored, and the
    // timeout is raised as a failure either way.
    if (!p.WaitForExit(30000)) { try{p.Kill();p.WaitForExit(5000);}catch{} throw new TimeoutException("Driver worker timeout; settings may need review"); }
string report=output.GetAwaiter().GetResult();
// A non-zero exit or blank output counts as failure, and the standard error text is appended to
// the exception message that gets logged.
if (p.ExitCode!=0 || string.IsNullOrWhiteSpace(report)) throw new InvalidOperationException("Driver helper exited without a report. "+error.GetAwaiter().GetResult());
// Only the Technical text of a successful report is logged; the deserialized report is returned as
// is.
var r=json.Deserialize<GpuDriverReport>(report); if(r==null) throw new InvalidOperationException("Missing driver report"); Log(r.Technical); return r; }
            }
            catch(Exception ex) {
                Log(ex.ToString());
                // The fallback report carries only Vendor and Message, so Available and Success
                // default to false.
                return new GpuDriverReport { Vendor=request.Vendor, Message="The driver could not confirm this operation. Refresh to check the current values; saved originals remain available for Restore." };
            }
            finally { try { File.Delete(req); File.Delete(exe); Directory.Delete(dir); } catch{} }
        }
        /// <summary>
        /// Appends each value under a local timestamp in the sortable yyyy-MM-ddTHH:mm:ss format.
        /// Blank values are skipped, and any I/O error is swallowed so logging cannot make Run
        /// fail.
        /// </summary>
        static void Log(string value) {
            if (string.IsNullOrWhiteSpace(value)) return;
            try {
                string d=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarteMex Gaming","GPU Diagnostics");
                Directory.CreateDirectory(d);
                File.AppendAllText(Path.Combine(d,"driver-settings.log"), DateTime.Now.ToString("s")+"\r\n"+value+"\r\n");
            } catch {}
        }
    }
}
