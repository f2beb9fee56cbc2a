/*
 * Samples CPU, GPU, memory, disk and network load on background threads and publishes each result
 * by swapping a new Snapshot into Current. Start launches Loop once. Loop runs Init to find
 * counters and adapters, primes the rate counters, and starts helper threads for nvidia-smi and
 * ACPI temperature. It then rebuilds the snapshot once per interval, refreshing the GPU inventory
 * when it is due. The helper threads write volatile int fields that Build reads, with -1 meaning
 * no reading. GPU rows are grouped by the adapter LUID parsed from GPU Engine counter instance
 * names, with WMI fallbacks for names, usage and temperature that are cached under one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TorlaVo
{
    /// <summary>
    /// All state is static, so there is one sampler per process. Start begins sampling, Current is
    /// read by the UI, and the format helpers and IsKnownIntegratedGpu are usable without starting
    /// anything.
    /// </summary>
    public static class LiveMetrics
    {
        // Sampling / refresh timing in one place so the live tab stays consistent
        public const int RefreshIntervalMilliseconds = 1000;

        // ----- Background sampling ------------------------------------------
        // A single background thread owns all counter objects and nvidia-smi
        // calls, and the UI thread just reads the latest snapshot.
        private static bool _started = false;
        /// <summary>
        /// Counter for total processor time. It stays null if creating it fails in Init, and Build
        /// then emits a "Not reported" CPU row.
        /// </summary>
        private static System.Diagnostics.PerformanceCounter _cpu = null;
        /// <summary>
        /// Reports the processor frequency in MHz. Build shows it only when the value is finite and
        /// between 0 and 20000.
        /// </summary>
        private static System.Diagnostics.PerformanceCounter _cpuFrequency = null;
        private static bool _gpuCountersAvailable = false;
        /// <summary>
        /// Set by Init once at least one network interface counter was created; when false, Build
        /// emits a "Not reported" network row.
        /// </summary>
        private static bool _netOk = false;
        /// <summary>
        /// OS-visible memory in kilobytes, read once in Init. If it stays zero, the RAM percentage
        /// falls back to 0.
        /// </summary>
        private static long _totalRamKb = 0;
        /// <summary>
        /// Sum of installed module capacities in GiB. Zero means unknown, and the RAM label then
        /// falls back to the visible total.
        /// </summary>
        private static double _installedRamGb = 0;
        /// <summary>
        /// Ordered list that Build walks on every tick. RefreshGpuCounters clears and rebuilds it
        /// on each pass, so its order decides which NVIDIA group gets which nvidia-smi index.
        /// </summary>
        private static readonly List<GpuGroup> _gpuGroups = new List<GpuGroup>();
        /// <summary>
        /// Keeps groups alive across refreshes so counters for engine instances that still exist
        /// are reused, not recreated. Groups whose LUID no longer has instances are disposed and
        /// removed.
        /// </summary>
        private static readonly Dictionary<string, GpuGroup> _gpuByLuid = new Dictionary<string, GpuGroup>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Parallel to _gpuNameIsNv, index for index, and capped at eight entries. In the
        /// positional fallback the Nth counter LUID takes the Nth name here.
        /// </summary>
        private static readonly List<string> _gpuNames = new List<string>();
        private static readonly List<bool> _gpuNameIsNv = new List<bool>();
        /// <summary>
        /// Short display names keyed by adapter LUID from enumeration; these decide which counter
        /// groups get a name.
        /// </summary>
        private static readonly Dictionary<string, string> _gpuNamesByLuid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, bool> _gpuNvidiaByLuid = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Short labels of adapters recognised as integrated. Build compares row labels against
        /// this set, which is why it stores ShortGpu output.
        /// </summary>
        private static readonly HashSet<string> _integratedGpuLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When non-empty, this set filters counter LUIDs and is the authoritative list of cards.
        /// When empty, RefreshGpuCounters switches to positional naming from the WMI name list.
        /// </summary>
        private static HashSet<string> _dxgiAdapterLuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at MinValue so the first loop pass refreshes. Each refresh then moves it five
        /// seconds ahead.
        /// </summary>
        private static DateTime _nextGpuRefresh = DateTime.MinValue;
        /// <summary>
        /// Guards both WMI caches, so a usage query and a temperature query never run at the same
        /// time.
        /// </summary>
        private static readonly object _gpuWmiLock = new object();
        /// <summary>
        /// Timestamps of the last cache fills. MinValue forces a query on the first call.
        /// </summary>
        private static DateTime _gpuWmiReadAt = DateTime.MinValue;
        private static DateTime _gpuSensorReadAt = DateTime.MinValue;
        /// <summary>
        /// Utilization per adapter LUID, summed over engines and capped at 100. The whole
        /// dictionary is replaced on refresh, never edited in place.
        /// </summary>
        private static Dictionary<string, float> _gpuWmiUsage = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Temperature in °C keyed by NormalizeGpuModel output.
        /// </summary>
        private static Dictionary<string, int> _gpuWmiTemperatures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds at most two physical disks, chosen in Init.
        /// </summary>
        private static List<DiskSlot> _disks = new List<DiskSlot>();
        private static List<System.Diagnostics.PerformanceCounter> _netCounters = new List<System.Diagnostics.PerformanceCounter>();
        /// <summary>
        /// Readings for nvidia-smi indices 0 and 1, set to -1 until a valid line arrives. They are
        /// volatile so Build's thread sees writes from the NvSmi thread without a lock.
        /// </summary>
        private static volatile int _nvSmPct0 = -1, _nvSmPct1 = -1, _nvSmTemp0 = -1, _nvSmTemp1 = -1;
        /// <summary>
        /// Highest plausible ACPI thermal zone reading in °C, or -1 when there is none.
        /// </summary>
        private static volatile int _cpuTempC = -1;

        /// <summary>
        /// Replaced whole each tick by a single reference assignment, so readers always get a
        /// complete snapshot. Until the first build it is empty with UpdatedAt at MinValue, which
        /// FormatRefreshLabel shows as waiting.
        /// </summary>
        public static Snapshot Current = new Snapshot();

        // One-time start of the background sampling thread.
        public static void Start()
        {
            // Makes repeated calls no-ops, so only one worker thread ever runs Loop.
            if (_started) return;
            _started = true;
            Thread worker = new Thread(new ThreadStart(Loop));
            // A background thread does not keep the process alive when the UI exits.
            worker.IsBackground = true;
            worker.Name = "LiveMetrics";
            worker.Start();
        }

        private static void Loop()
        {
            // Init failures are swallowed. Fields that stay null or empty later show as "Not
            // reported" rows instead of stopping the thread.
            try { Init(); } catch { }
            // Rate-based counters return 0 on their first NextValue. One read now means Build's
            // first read, a full interval later, yields a real value.
            try { if (_cpu != null) _cpu.NextValue(); } catch { }
            try { if (_cpuFrequency != null) _cpuFrequency.NextValue(); } catch { }
            // Only groups with counters are primed; static groups have none.
            for (int gi = 0; gi < _gpuGroups.Count; gi++)
                if (!_gpuGroups[gi].Static)
                    foreach (System.Diagnostics.PerformanceCounter c in _gpuGroups[gi].Ctrs.Values) { try { c.NextValue(); } catch { } }
            // Disk and network counters are primed the same way, for the same reason.
            for (int di = 0; di < _disks.Count; di++)
                try { if (_disks[di].Counter != null) _disks[di].Counter.NextValue(); } catch { }
            foreach (System.Diagnostics.PerformanceCounter c in _netCounters) { try { c.NextValue(); } catch { } }

            // Decides once, from the groups found by Init, whether to run the nvidia-smi poller.
            // An NVIDIA adapter that appears only in a later refresh does not start it.
            try
            {
                bool hasNv = false;
                for (int gi = 0; gi < _gpuGroups.Count; gi++) if (_gpuGroups[gi].IsNvidia) { hasNv = true; break; }
                if (hasNv) { Thread tNv = new Thread(new ThreadStart(NvidiaSmiLoop)); tNv.IsBackground = true; tNv.Name = "NvSmi"; tNv.Start(); }
            }
            catch { }
            // The temperature thread is always started. It writes -1 itself when no thermal zone
            // reports.
            try { Thread tTemp = new Thread(new ThreadStart(CpuTempLoop)); tTemp.IsBackground = true; tTemp.Name = "CpuTemp"; tTemp.Start(); } catch { }

            // Waiting one interval before the first Build gives the primed counters a full
            // sampling window.
            Thread.Sleep(RefreshIntervalMilliseconds);
            while (true)
            {
                // The GPU inventory is rechecked at most every five seconds; between refreshes
                // Build reuses the same groups and counters.
                if (DateTime.UtcNow >= _nextGpuRefresh)
                {
                    try { RefreshGpuCounters(); } catch { }
                }
                // If Build throws, Current keeps the previous snapshot, so the UI shows stale data
                // rather than nothing.
                try { Current = Build(); } catch { }
                Thread.Sleep(RefreshIntervalMilliseconds);
            }
        }

        /// <summary>
        /// Runs an nvidia-smi query once per interval and writes the parsed utilization and
        /// temperature for indices 0 and 1 into the volatile fields.
        /// </summary>
        private static void NvidiaSmiLoop()
        {
            try
            {
                string exe = null;
                try { exe = LocateNvidiaSmi(); } catch { }
                // With no working executable the thread ends and the fields stay -1, so Build
                // relies on counters and WMI.
                if (exe == null) return;
                while (true)
                {
                    try
                    {
                        ProcessStartInfo psi = new ProcessStartInfo();
                        psi.FileName = exe;
                        // With no header and no units, each output line is bare comma-separated
                        // numbers, for example "0, 37, 61" for index 0, 37% and 61 °C.
                        psi.Arguments = "--query-gpu=index,utilization.gpu,temperature.gpu --format=csv,noheader,nounits";
                        psi.UseShellExecute = false;
                        psi.RedirectStandardOutput = true;
                        psi.RedirectStandardError = true;
                        psi.CreateNoWindow = true;
                        string result = null;
                        System.Diagnostics.Process p = null;
                        try { p = System.Diagnostics.Process.Start(psi); } catch { }
                        if (p != null)
                        {
                            // Read both pipes on background threads and bound the
                            // wait so a full stderr pipe cannot stall this loop.
                            Thread stderrReader = new Thread(new ThreadStart(delegate
                            {
                                try { p.StandardError.ReadToEnd(); } catch { }
                            }));
                            // The stderr reader is never joined; draining it only keeps the child
                            // process from blocking.
                            stderrReader.IsBackground = true;
                            try { stderrReader.Start(); } catch { }

                            // Written by the stdout reader thread and read here only after Join,
                            // so a reader that has not finished leaves it null.
                            string captured = null;
                            Thread stdoutReader = new Thread(new ThreadStart(delegate
                            {
                                try { captured = p.StandardOutput.ReadToEnd(); } catch { }
                            }));
                            stdoutReader.IsBackground = true;
                            try
                            {
                                stdoutReader.Start();
                                // If stdout has not closed within four seconds, the process is
                                // killed, which ends the pipe. The reader then gets one more
                                // interval to finish, and the result may be null.
                                if (!stdoutReader.Join(4000))
                                {
                                    try { if (!p.HasExited) p.Kill(); } catch { }
                                    stdoutReader.Join(RefreshIntervalMilliseconds);
                                }
                                result = captured;
                            }
                            catch { }
                            // Kills again in case the process outlived its output, then disposes
                            // it so handles do not pile up once per interval.
                            try { if (!p.HasExited) p.Kill(); } catch { }
                            try { p.WaitForExit(500); } catch { }
                            try { p.Dispose(); } catch { }
                        }
                        if (result != null)
                        {
                            // A line like "1, 250, 130" gives index 1 with utilization clamped to
                            // 100, and the temperature 130 is rejected so _nvSmTemp1 keeps its old
                            // value. Indices other than 0 and 1 are ignored, and malformed lines
                            // are skipped.
                            foreach (string line in result.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                string[] parts = line.Split(new char[] { ',' });
                                if (parts.Length < 2) continue;
                                int idx, util;
                                if (!int.TryParse(parts[0].Trim(), out idx)) continue;
                                if (!int.TryParse(parts[1].Trim(), out util)) continue;
                                util = util < 0 ? 0 : (util > 100 ? 100 : util);
                                if (idx == 0) _nvSmPct0 = util; else if (idx == 1) _nvSmPct1 = util;
                                if (parts.Length >= 3)
                                {
                                    int tempC;
                                    // Temperatures outside 1–119 °C are dropped, leaving the
                                    // previous reading in place.
                                    if (int.TryParse(parts[2].Trim(), out tempC) && tempC > 0 && tempC < 120)
                                    {
                                        if (idx == 0) _nvSmTemp0 = tempC; else if (idx == 1) _nvSmTemp1 = tempC;
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                    // Sleeps in its own try, so an error during parsing still waits one interval
                    // before the next run.
                    try { Thread.Sleep(RefreshIntervalMilliseconds); } catch { }
                }
            }
            catch { }
        }

        // Probe candidate nvidia-smi locations and return the first that yields
        // a zero exit code.
        private static string LocateNvidiaSmi()
        {
            // Full paths come first. The bare name goes last and is started without a file check,
            // so it resolves through the system's executable search.
            string[] candidates = new string[] {
                "C:\\Program Files\\NVIDIA Corporation\\NVSMI\\nvidia-smi.exe",
                "C:\\Windows\\System32\\nvidia-smi.exe",
                "nvidia-smi"
            };
            foreach (string cand in candidates)
            {
                // A candidate containing a path separator must exist on disk; a bare name skips
                // this check.
                if ((cand.Contains("\\") || cand.Contains("/")) && !File.Exists(cand)) continue;
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = cand;
                    psi.Arguments = "--version";
                    psi.UseShellExecute = false;
                    psi.RedirectStandardOutput = true;
                    psi.RedirectStandardError = true;
                    psi.CreateNoWindow = true;
                    System.Diagnostics.Process p = null;
                    // If starting the process fails, the loop moves on to the next candidate.
                    try { p = System.Diagnostics.Process.Start(psi); } catch { continue; }
                    if (p == null) continue;
                    bool ok = false;
                    try
                    {
                        // Both pipes are drained on their own threads so the --version output
                        // cannot fill a pipe and block the child.
                        Thread stdoutReader = new Thread(new ThreadStart(delegate { try { p.StandardOutput.ReadToEnd(); } catch { } }));
                        Thread stderrReader = new Thread(new ThreadStart(delegate { try { p.StandardError.ReadToEnd(); } catch { } }));
                        stdoutReader.IsBackground = true; stderrReader.IsBackground = true;
                        stdoutReader.Start(); stderrReader.Start();
                        // A candidate counts only if it exits within three seconds with code 0. A
                        // timeout or a nonzero code moves on.
                        if (p.WaitForExit(3000) && p.ExitCode == 0) ok = true;
                        try { if (!p.HasExited) p.Kill(); } catch { }
                        stdoutReader.Join(RefreshIntervalMilliseconds); stderrReader.Join(RefreshIntervalMilliseconds);
                    }
                    catch { }
                    try { if (!p.HasExited) p.Kill(); } catch { }
                    try { p.Dispose(); } catch { }
                    if (ok) return cand;
                }
                catch { }
            }
            // Null tells NvidiaSmiLoop that no candidate worked.
            return null;
        }

        /// <summary>
        /// Polls ACPI thermal zones every three seconds and publishes the hottest plausible one as
        /// the CPU temperature.
        /// </summary>
        private static void CpuTempLoop()
        {
            try
            {
                while (true)
                {
                    try
                    {
                        // Stays -1 when no zone passes the range filter, which hides the CPU
                        // temperature label.
                        int best = -1;
                        using (ManagementObjectSearcher sr = new ManagementObjectSearcher("root\\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
                        using (ManagementObjectCollection coll = sr.Get())
                        {
                            foreach (ManagementObject m in coll)
                            {
                                try
                                {
                                    // The value is read as tenths of a kelvin. For example, 3032
                                    // becomes 303.2 − 273.15 = 30.05, and the int cast truncates
                                    // it to 30.
                                    int c = (int)(Convert.ToDouble(m["CurrentTemperature"]) / 10.0 - 273.15);
                                    // Keeps the highest reading between 20 and 109 °C, discarding
                                    // implausible zones.
                                    if (c > best && c >= 20 && c < 110) best = c;
                                }
                                catch { }
                                finally { if (m != null) ((IDisposable)m).Dispose(); }
                            }
                        }
                        // Reached only when the query succeeded. A failed query keeps the previous
                        // value, while a query with no valid zones resets it to -1.
                        _cpuTempC = best;
                    }
                    catch { }
                    try { Thread.Sleep(3000); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills the static inventories once. Its order matters: adapter names and LUIDs must exist
        /// before RefreshGpuCounters, which uses them to name and filter counter groups.
        /// </summary>
        private static void Init()
        {
            // The _Total instance aggregates all logical processors into one percentage.
            try { _cpu = new System.Diagnostics.PerformanceCounter("Processor", "% Processor Time", "_Total"); } catch { }
            try { _cpuFrequency = new System.Diagnostics.PerformanceCounter("Processor Information", "Actual Frequency", "_Total"); } catch { }
            try
            {
                foreach (GpuAdapterInfo adapter in GpuAdapterCatalog.Enumerate())
                {
                    // Some laptops have both Intel and NVIDIA adapters exposed by
                    // DXGI. Mark only a known integrated (Intel or AMD Radeon)
                    // graphics controller as integrated, never a discrete card.
                    if (IsKnownIntegratedGpu(adapter.Name)) _integratedGpuLabels.Add(ShortGpu(adapter.Name));
                    // Every enumerated LUID is stored, whether or not it has counters. This lets
                    // RefreshGpuCounters list counter-less adapters as static rows.
                    _dxgiAdapterLuids.Add(adapter.Luid);
                    // Stores the ShortGpu label so later label comparisons, such as the integrated
                    // check, match the text shown in rows.
                    _gpuNamesByLuid[adapter.Luid] = ShortGpu(adapter.Name);
                    _gpuNvidiaByLuid[adapter.Luid] = adapter.IsNvidia;
                    _gpuNames.Add(ShortGpu(adapter.Name));
                    _gpuNameIsNv.Add(adapter.IsNvidia);
                    // Stops after eight adapters. LUIDs past that point never enter
                    // _dxgiAdapterLuids, so their counters are filtered out later.
                    if (_gpuNames.Count >= 8) break;
                }
            }
            catch { }
            // Runs only when enumeration gave no names. It fills only the positional lists and
            // leaves _dxgiAdapterLuids empty, which is what selects positional naming in
            // RefreshGpuCounters.
            if (_gpuNames.Count == 0)
                try
                {
                    using (ManagementObjectSearcher vsr = new ManagementObjectSearcher("root\\CIMV2", "SELECT Name FROM Win32_VideoController"))
                    using (ManagementObjectCollection vcoll = vsr.Get())
                    {
                        foreach (ManagementObject m in vcoll)
                        {
                            try
                            {
                                string g = Convert.ToString(m["Name"]);
                                if (string.IsNullOrWhiteSpace(g)) continue;
                                string l = g.ToLowerInvariant();
                                // Adapters whose names mark them as basic, remote or virtual are
                                // skipped, so they never take a positional slot.
                                if (l.Contains("basic display") || l.Contains("remote desktop") || l.Contains("vmware") || l.Contains("virtualbox") || l.Contains("vbox") || l.Contains("hyper-v") || l.Contains("indirect display") || l.Contains("virtual")) continue;
                                if (IsKnownIntegratedGpu(g)) _integratedGpuLabels.Add(ShortGpu(g));
                                // The vendor is guessed from substrings of the name; this flag
                                // later decides whether nvidia-smi values apply.
                                _gpuNames.Add(ShortGpu(g)); _gpuNameIsNv.Add(l.Contains("nvidia") || l.Contains("geforce") || l.Contains("quadro") || l.Contains("tesla"));
                                if (_gpuNames.Count >= 8) break;
                            }
                            finally { if (m != null) ((IDisposable)m).Dispose(); }
                        }
                    }
                }
                catch { }
            // Builds the first GPU groups so Loop can prime their counters. It sits outside any
            // try here, so an exception from it ends Init before RAM, disk and network setup.
            RefreshGpuCounters();
            try
            {
                using (ManagementObjectSearcher osr = new ManagementObjectSearcher("root\\CIMV2", "SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem"))
                using (ManagementObjectCollection ocoll = osr.Get())
                {
                    // Each row overwrites the total, so with several rows the last one wins.
                    foreach (System.Management.ManagementObject m in ocoll) using (m) _totalRamKb = System.Convert.ToInt64(m["TotalVisibleMemorySize"]);
                }
            }
            catch { }
            try
            {
                long installedBytes = 0;
                using (ManagementObjectSearcher msr = new ManagementObjectSearcher("root\\CIMV2", "SELECT Capacity FROM Win32_PhysicalMemory"))
                using (ManagementObjectCollection mcoll = msr.Get())
                {
                    // A null Capacity counts as zero instead of failing the whole sum.
                    foreach (System.Management.ManagementObject m in mcoll) using (m) installedBytes += Convert.ToInt64(m["Capacity"] ?? 0);
                }
                // Two 8589934592-byte modules give 17179869184 / 1073741824 = 16.0 GiB.
                if (installedBytes > 0) _installedRamGb = installedBytes / 1073741824.0;
            }
            catch { }
            try
            {
                // The _Total instance is skipped, and the first two remaining instances are kept
                // in the order the category returns them.
                System.Diagnostics.PerformanceCounterCategory pc = new System.Diagnostics.PerformanceCounterCategory("PhysicalDisk");
                string[] names = pc.GetInstanceNames();
                int n = 0;
                foreach (string nm in names)
                {
                    if (nm == "_Total") continue;
                    if (n >= 2) break;
                    // n advances only when the counter was created, so a failing instance does not
                    // use up one of the two slots.
                    try { _disks.Add(new DiskSlot { Name = ShortDisk(nm), Counter = new System.Diagnostics.PerformanceCounter("PhysicalDisk", "% Disk Time", nm) }); n++; } catch { }
                }
            }
            catch { }
            try
            {
                System.Diagnostics.PerformanceCounterCategory pc = new System.Diagnostics.PerformanceCounterCategory("Network Interface");
                string[] names = pc.GetInstanceNames();
                foreach (string nm in names)
                {
                    string n = nm.ToLowerInvariant();
                    // Loopback, tunnel, virtual and similar interfaces are excluded by substring;
                    // every remaining interface is summed into one network row.
                    if (n.Contains("loopback") || n.Contains("isatap") || n.Contains("teredo") || n.Contains("vmware") || n.Contains("virtualbox") || n.Contains("vbox") || n.Contains("hyper-v") || n.Contains("vethernet") || n.Contains("bluetooth") || n.Contains("wan miniport") || n.Contains("microsoft wi-fi direct") || n.Contains("tap-") || n.Contains("tunnel") || n.Contains("pseudo")) continue;
                    try { _netCounters.Add(new System.Diagnostics.PerformanceCounter("Network Interface", "Bytes Total/sec", nm)); } catch { }
                }
                _netOk = _netCounters.Count > 0;
            }
            catch { }
        }

        /// <summary>
        /// Reads every counter once and returns rows in a fixed order: CPU, each GPU group, RAM,
        /// the disks, then network. Any row that cannot be read becomes a "Not reported" row with
        /// HasValue false, so each section keeps its place.
        /// </summary>
        private static Snapshot Build()
        {
            Snapshot snap = new Snapshot();
            try
            {
                // Throwing routes a missing counter into the same fallback row as a failed read.
                if (_cpu == null) throw new InvalidOperationException("CPU counter unavailable");
                float pct = _cpu.NextValue();
                string clocks = "";
                // 3400 MHz becomes " · 3.40 GHz"; out-of-range or failed readings leave the clock
                // text empty.
                try { if (_cpuFrequency != null) { float mhz = _cpuFrequency.NextValue(); if (!float.IsNaN(mhz) && !float.IsInfinity(mhz) && mhz > 0 && mhz < 20000) clocks = " · " + (mhz / 1000f).ToString("0.00") + " GHz"; } } catch { }
                string tempLabel = _cpuTempC > 0 ? " · " + _cpuTempC + "°C" : "";
                // The bar is capped at 100, while the text shows the truncated raw percentage.
                snap.Rows.Add(new Row { Label = "CPU", Pct = Math.Min(100, pct), Value = (int)pct + "%" + clocks + tempLabel, BarColor = Color.FromArgb(0, 180, 255) });
            }
            catch
            {
                snap.Rows.Add(new Row { Label = "CPU", Pct = 0, Value = "Not reported", BarColor = Color.FromArgb(0, 180, 255), HasValue = false });
            }
            // Marks where the GPU rows begin, so the integrated flag below is applied only to
            // them.
            int gpuStart = snap.Rows.Count;
            {
                // The first NVIDIA group in _gpuGroups order takes nvidia-smi index 0, and every
                // later NVIDIA group reads the index-1 fields.
                int nvIdx = 0;
                for (int gi = 0; gi < _gpuGroups.Count; gi++)
                {
                    GpuGroup g = _gpuGroups[gi];
                    int pNv = g.IsNvidia ? (nvIdx == 0 ? _nvSmPct0 : _nvSmPct1) : -1;
                    int temp = g.IsNvidia ? (nvIdx == 0 ? _nvSmTemp0 : _nvSmTemp1) : -1;
                    if (g.IsNvidia) nvIdx++;
                    // When nvidia-smi gave no temperature, it is looked up by name in the
                    // hardware-monitor WMI data.
                    if (temp <= 0) temp = ReadExternalGpuTemperature(g.Name);
                    string tempLabel = temp > 0 ? " · " + temp + "°C" : "";
                    // Static groups have no counters, so usage comes from nvidia-smi, then WMI,
                    // and otherwise shows as "Not reported" while keeping any temperature.
                    if (g.Static)
                    {
                        if (g.IsNvidia && pNv >= 0) snap.Rows.Add(new Row { Label = g.Name, Pct = pNv, Value = pNv + "%" + tempLabel, BarColor = Color.FromArgb(0, 220, 140) });
                        else
                        {
                            float wmiUsage;
                            if (TryReadWmiGpuUsage(g.Luid, out wmiUsage)) snap.Rows.Add(new Row { Label = g.Name, Pct = wmiUsage, Value = (int)wmiUsage + "%" + tempLabel, BarColor = Color.FromArgb(0, 220, 140) });
                            else snap.Rows.Add(new Row { Label = g.Name, Pct = 0, Value = "Not reported" + tempLabel, BarColor = Color.FromArgb(0, 220, 140), HasValue = false });
                        }
                    }
                    else
                    {
                        // Utilization is summed over the group's engine instances. For example, 3D
                        // at 40 plus video decode at 15 gives 55; the sum is capped at 100 below.
                        float sum = 0;
                        bool any = false;
                        foreach (System.Diagnostics.PerformanceCounter c in g.Ctrs.Values)
                        {
                            try { sum += c.NextValue(); any = true; }
                            catch { }
                        }
                        // WMI is used only when every counter in the group threw.
                        if (!any)
                        {
                            float wmiUsage;
                            if (TryReadWmiGpuUsage(g.Luid, out wmiUsage)) { sum = wmiUsage; any = true; }
                        }
                        if (!any) snap.Rows.Add(new Row { Label = g.Name, Pct = 0, Value = "Not reported" + tempLabel, BarColor = Color.FromArgb(0, 220, 140), HasValue = false });
                        else
                        {
                            float p = Math.Min(100f, sum);
                            // For NVIDIA groups a valid nvidia-smi reading replaces the summed
                            // counter value.
                            if (g.IsNvidia && pNv >= 0) p = pNv;
                            snap.Rows.Add(new Row { Label = g.Name, Pct = p, Value = (int)p + "%" + tempLabel, BarColor = Color.FromArgb(0, 220, 140) });
                        }
                    }
                }
                // A row is marked integrated if its label was recorded by Init or matches the
                // model patterns directly.
                foreach (Row r in snap.Rows.Skip(gpuStart))
                    r.IsIntegratedGpu = _integratedGpuLabels.Contains(r.Label) || IsKnownIntegratedGpu(r.Label);
            }
            try
            {
                // Free memory is queried on every tick, while the total comes from Init.
                long freeKb = 0;
                using (ManagementObjectSearcher fsr = new ManagementObjectSearcher("root\\CIMV2", "SELECT FreePhysicalMemory FROM Win32_OperatingSystem"))
                using (ManagementObjectCollection fcoll = fsr.Get())
                {
                    foreach (System.Management.ManagementObject m in fcoll) using (m) freeKb = System.Convert.ToInt64(m["FreePhysicalMemory"]);
                }
                // With 16777216 KB total and 4194304 KB free, used is 12582912 KB, so the bar is
                // 75% and usedMb is 12288.
                float pct = _totalRamKb > 0 ? (_totalRamKb - freeKb) * 100f / _totalRamKb : 0;
                long usedMb = (_totalRamKb - freeKb) / 1024;
                double gbTotalUsable = _totalRamKb / 1048576.0;
                // Prefer the installed module capacity over the OS-visible total.
                double gbTotal = _installedRamGb > 0 ? _installedRamGb : gbTotalUsable;
                // Those numbers render as "12.0 / 16.0 GB usable". The label shows installed
                // capacity, which can exceed the usable figure.
                snap.Rows.Add(new Row { Label = "RAM (" + FormatRamCapacity(gbTotal) + " GB installed)", Pct = Math.Min(100, pct), Value = FormatRamCapacity(usedMb / 1024.0) + " / " + FormatRamCapacity(gbTotalUsable) + " GB usable", BarColor = Color.FromArgb(160, 80, 255) });
            }
            catch
            {
                snap.Rows.Add(new Row { Label = "RAM", Pct = 0, Value = "Not reported", BarColor = Color.FromArgb(160, 80, 255), HasValue = false });
            }
            foreach (DiskSlot disk in _disks)
            {
                try
                {
                    if (disk.Counter == null) throw new InvalidOperationException("Disk counter unavailable");
                    float pct = disk.Counter.NextValue();
                    // The bar is capped at 100 while the text shows the raw truncated value.
                    snap.Rows.Add(new Row { Label = disk.Name, Pct = Math.Min(100, pct), Value = (int)pct + "%", BarColor = Color.FromArgb(255, 150, 32) });
                }
                catch
                {
                    snap.Rows.Add(new Row { Label = disk.Name, Pct = 0, Value = "Not reported", BarColor = Color.FromArgb(255, 150, 32), HasValue = false });
                }
            }
            // Without counters the network row is still added, so the row layout stays stable.
            if (!_netOk || _netCounters.Count == 0)
            {
                snap.Rows.Add(new Row { Label = "Network", Pct = 0, Value = "Not reported", BarColor = Color.FromArgb(80, 210, 128), HasValue = false });
            }
            else
                try
                {
                    // gotNet turns true if any interface reads successfully; failing interfaces
                    // add nothing.
                    float bytesPerSec = 0; bool gotNet = false;
                    foreach (System.Diagnostics.PerformanceCounter c in _netCounters)
                    {
                        try { bytesPerSec += c.NextValue(); gotNet = true; } catch { }
                    }
                    if (!gotNet) throw new InvalidOperationException("Network counters unavailable");
                    // Bytes per second divided by 1048576. For example, 2621440 B/s gives 2.5,
                    // shown as "2.5 MB/s" with a bar of 2.5 / 125 × 100 = 2%.
                    float mbps = bytesPerSec / (1024 * 1024);
                    float pct = Math.Min(100, (mbps / 125f) * 100f);
                    // Below 1024 B/s the text shows "0 KB/s"; 51200 B/s shows "50 KB/s"; from 1
                    // onward it uses one decimal.
                    string val = bytesPerSec < 1024 ? "0 KB/s" : (mbps < 1 ? ((int)(bytesPerSec / 1024) + " KB/s") : (mbps.ToString("0.0") + " MB/s"));
                    snap.Rows.Add(new Row { Label = "Network", Pct = pct, Value = val, BarColor = Color.FromArgb(80, 210, 128) });
                }
                catch
                {
                    snap.Rows.Add(new Row { Label = "Network", Pct = 0, Value = "Not reported", BarColor = Color.FromArgb(80, 210, 128), HasValue = false });
                }

            // Local time, which FormatRefreshLabel formats for the UI.
            snap.UpdatedAt = DateTime.Now;
            return snap;
        }

        /// <summary>
        /// Formats to one decimal in the current culture, so 15.7 may appear as "15,7" on some
        /// systems.
        /// </summary>
        public static string FormatRamCapacity(double gib)
        {
            return gib.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// MinValue marks a snapshot that Build never filled, as in the initial Current.
        /// </summary>
        public static string FormatRefreshLabel(DateTime updated)
        {
            if (updated == DateTime.MinValue)
                return "Waiting for first hardware refresh…";
            // Uses a 24-hour clock with seconds, for example "Last refreshed 14:05:09".
            return "Last refreshed " + updated.ToString("HH:mm:ss");
        }

        /// <summary>
        /// Rebuilds GPU groups from the GPU Engine instance list. It disposes counters whose
        /// instances vanished, creates counters for new ones, and then orders _gpuGroups by the
        /// adapter inventory. Init calls it, and Loop calls it again whenever _nextGpuRefresh has
        /// passed.
        /// </summary>
        private static void RefreshGpuCounters()
        {
            string[] inst = new string[0];
            _gpuCountersAvailable = false;
            // If the category cannot be read, inst stays empty, so no counter groups survive and
            // only static adapter entries remain.
            try { System.Diagnostics.PerformanceCounterCategory pc = new System.Diagnostics.PerformanceCounterCategory("GPU Engine"); inst = pc.GetInstanceNames(); _gpuCountersAvailable = true; }
            catch { }

            Dictionary<string, List<string>> luidToInstances = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            List<string> luidOrder = new List<string>();
            foreach (string i in inst)
            {
                string luid = ExtractLuid(i);
                if (string.IsNullOrEmpty(luid)) continue;
                // With an adapter inventory present, instances for unknown LUIDs are ignored.
                if (_dxgiAdapterLuids.Count > 0 && !_dxgiAdapterLuids.Contains(luid)) continue;
                // luidOrder keeps first-seen order, which the positional fallback depends on.
                if (!luidToInstances.ContainsKey(luid)) { luidToInstances[luid] = new List<string>(); luidOrder.Add(luid); }
                // Caps each adapter at 80 instances, which bounds how many counters are open per
                // GPU.
                if (luidToInstances[luid].Count < 80) luidToInstances[luid].Add(i);
            }

            HashSet<string> keep = new HashSet<string>(luidToInstances.Keys, StringComparer.OrdinalIgnoreCase);
            List<string> retire = new List<string>();
            // Groups whose LUID has no instances this pass have their counters disposed and are
            // removed. Adapters among them come back as static entries further down.
            foreach (KeyValuePair<string, GpuGroup> entry in _gpuByLuid)
                if (!keep.Contains(entry.Key))
                {
                    try { foreach (System.Diagnostics.PerformanceCounter c in entry.Value.Ctrs.Values) c.Dispose(); } catch { }
                    retire.Add(entry.Key);
                }
            foreach (string key in retire) _gpuByLuid.Remove(key);

            for (int s = 0; s < luidOrder.Count; s++)
            {
                string luid = luidOrder[s];
                GpuGroup g;
                // Existing groups are reused so their counters, already primed, keep giving
                // deltas.
                if (!_gpuByLuid.TryGetValue(luid, out g)) { g = new GpuGroup { Luid = luid }; _gpuByLuid[luid] = g; }
                string name; 
                if (_gpuNamesByLuid.TryGetValue(luid, out name))
                {
                    g.Name = name;
                    g.IsNvidia = _gpuNvidiaByLuid.ContainsKey(luid) && _gpuNvidiaByLuid[luid];
                }
                else if (_dxgiAdapterLuids.Count == 0)
                {
                    // In the WMI-name fallback, the Nth counter LUID is given the Nth WMI name.
                    // LUIDs beyond the name list are skipped and not kept as groups.
                    int probeIdx = luidOrder.IndexOf(luid);
                    // The LUID's position picks the name. With three counter LUIDs and two names,
                    // the third LUID's group is removed and gets no row.
                    if (probeIdx >= _gpuNames.Count) { _gpuByLuid.Remove(luid); continue; }
                    g.Name = _gpuNames[probeIdx];
                    g.IsNvidia = _gpuNameIsNv[probeIdx];
                }
                else continue;
                // Reconciles the counters with the current instance list by disposing those that
                // are gone and adding those that are new. Creation failures are skipped.
                HashSet<string> want = new HashSet<string>(luidToInstances[luid], StringComparer.OrdinalIgnoreCase);
                List<string> drop = new List<string>();
                foreach (KeyValuePair<string, System.Diagnostics.PerformanceCounter> entry in g.Ctrs)
                    if (!want.Contains(entry.Key)) drop.Add(entry.Key);
                foreach (string key in drop) { try { g.Ctrs[key].Dispose(); } catch { } g.Ctrs.Remove(key); }
                foreach (string i in luidToInstances[luid])
                {
                    if (!g.Ctrs.ContainsKey(i))
                        try { g.Ctrs.Add(i, new System.Diagnostics.PerformanceCounter("GPU Engine", "Utilization Percentage", i)); } catch { }
                }
                // A group with no counters becomes static and relies on nvidia-smi or WMI for
                // usage.
                g.Static = (g.Ctrs.Count == 0);
            }

            // The list is cleared only after all counter work is done, since Build reads it on
            // this same thread.
            _gpuGroups.Clear();
            // DXGI/WDDM is the authoritative adapter inventory. The GPU Engine
            // performance-counter inventory can omit a static display adapter
            // while still containing counters for another GPU; never expose
            // those counter-only groups as separate cards.
            foreach (string adapterLuid in _dxgiAdapterLuids)
            {
                // Adapters without counter groups get a static group so they still show a row.
                // Adapters with no stored name are skipped.
                GpuGroup group;
                if (!_gpuByLuid.TryGetValue(adapterLuid, out group))
                {
                    string adapterName;
                    if (!_gpuNamesByLuid.TryGetValue(adapterLuid, out adapterName)) continue;
                    group = new GpuGroup { Name = adapterName, Luid = adapterLuid, Static = true, IsNvidia = _gpuNvidiaByLuid.ContainsKey(adapterLuid) && _gpuNvidiaByLuid[adapterLuid] };
                    _gpuByLuid[adapterLuid] = group;
                }
                _gpuGroups.Add(group);
            }
            // Without an adapter inventory, counter groups come in first-seen order, followed by
            // name-only groups for the remaining WMI names.
            if (_dxgiAdapterLuids.Count == 0)
            {
                foreach (string existingLuid in luidOrder)
                {
                    GpuGroup group;
                    if (_gpuByLuid.TryGetValue(existingLuid, out group)) _gpuGroups.Add(group);
                }
                // These groups have no Luid, so TryReadWmiGpuUsage rejects them. They show "Not
                // reported" unless nvidia-smi supplies a value.
                for (int missing = _gpuGroups.Count; missing < _gpuNames.Count; missing++)
                    _gpuGroups.Add(new GpuGroup { Name = _gpuNames[missing], Static = true, IsNvidia = missing < _gpuNameIsNv.Count && _gpuNameIsNv[missing] });
            }
            // Schedules the next inventory check five seconds from now.
            _nextGpuRefresh = DateTime.UtcNow.AddSeconds(5);
        }

        /// <summary>
        /// Looks up summed engine utilization for one adapter from WMI. It runs at most one query
        /// every two seconds and serves calls in between from the cache.
        /// </summary>
        private static bool TryReadWmiGpuUsage(string luid, out float value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(luid)) return false;
            lock (_gpuWmiLock)
            {
                // A failed query still stores an empty dictionary and stamps the time, so it is
                // not retried for two seconds.
                if (DateTime.UtcNow - _gpuWmiReadAt > TimeSpan.FromSeconds(2))
                {
                    Dictionary<string, float> usage = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT Name,UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine"))
                        using (ManagementObjectCollection collection = searcher.Get())
                        {
                            foreach (ManagementObject item in collection)
                            {
                                try
                                {
                                    string instance = Convert.ToString(item["Name"]);
                                    string adapter = ExtractLuid(instance);
                                    double raw;
                                    // Instances without a LUID or without a parsable number are
                                    // skipped.
                                    if (string.IsNullOrEmpty(adapter) || !double.TryParse(Convert.ToString(item["UtilizationPercentage"]), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out raw)) continue;
                                    float previous;
                                    usage.TryGetValue(adapter, out previous);
                                    // Values add up per adapter and are capped at 100 as they go;
                                    // for example, 30 + 50 + 40 gives 100. Negative values count
                                    // as 0.
                                    usage[adapter] = Math.Min(100f, previous + (float)Math.Max(0d, raw));
                                }
                                finally { if (item != null) ((IDisposable)item).Dispose(); }
                            }
                        }
                    }
                    catch { }
                    _gpuWmiUsage = usage;
                    _gpuWmiReadAt = DateTime.UtcNow;
                }
                // An unknown LUID returns false, which the caller treats as "Not reported".
                if (!_gpuWmiUsage.TryGetValue(luid, out value)) return false;
                value = Math.Max(0f, Math.Min(100f, value));
                return true;
            }
        }

        /// <summary>
        /// Looks up a GPU temperature by model name from hardware-monitor WMI namespaces. It
        /// refreshes at most every four seconds under the shared lock, and -1 means no match.
        /// </summary>
        private static int ReadExternalGpuTemperature(string gpuName)
        {
            if (string.IsNullOrWhiteSpace(gpuName)) return -1;
            lock (_gpuWmiLock)
            {
                if (DateTime.UtcNow - _gpuSensorReadAt > TimeSpan.FromSeconds(4))
                {
                    Dictionary<string, int> temperatures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    // Both namespaces are read into one dictionary; a missing namespace just
                    // throws into the catch and is skipped.
                    foreach (string ns in new string[] { "root\\LibreHardwareMonitor", "root\\OpenHardwareMonitor" })
                    {
                        try
                        {
                            // Pairs of (Name, Identifier) used to find which hardware owns each
                            // sensor.
                            List<Tuple<string, string>> hardware = new List<Tuple<string, string>>();
                            using (ManagementObjectSearcher hs = new ManagementObjectSearcher(ns, "SELECT Name,Identifier FROM Hardware"))
                            using (ManagementObjectCollection hc = hs.Get())
                            {
                                foreach (ManagementObject o in hc) using (o) hardware.Add(Tuple.Create(Convert.ToString(o["Name"]), Convert.ToString(o["Identifier"])));
                            }
                            using (ManagementObjectSearcher sr = new ManagementObjectSearcher(ns, "SELECT Name,Identifier,Parent,SensorType,Value FROM Sensor"))
                            using (ManagementObjectCollection coll = sr.Get())
                            {
                                foreach (ManagementObject m in coll)
                                {
                                    try
                                    {
                                        if (!string.Equals(Convert.ToString(m["SensorType"]), "Temperature", StringComparison.OrdinalIgnoreCase)) continue;
                                        string parent = Convert.ToString(m["Parent"]);
                                        string id = Convert.ToString(m["Identifier"]);
                                        string sensorName = Convert.ToString(m["Name"]);
                                        // The owner is the first hardware whose identifier equals
                                        // the sensor's Parent, or a prefix of the sensor's
                                        // identifier.
                                        Tuple<string, string> owner = hardware.FirstOrDefault(h => !string.IsNullOrWhiteSpace(h.Item2) && (string.Equals(h.Item2, parent, StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrWhiteSpace(id) && id.StartsWith(h.Item2, StringComparison.OrdinalIgnoreCase))));
                                        if (owner == null || string.IsNullOrWhiteSpace(owner.Item1)) continue;
                                        double raw;
                                        // Readings that do not parse, or fall outside 0–125, are
                                        // ignored.
                                        if (!double.TryParse(Convert.ToString(m["Value"]), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out raw) || raw < 0 || raw > 125) continue;
                                        string gpuKey = NormalizeGpuModel(owner.Item1);
                                        int observed = (int)Math.Round(raw);
                                        int existing;
                                        // The first reading per model is kept unless a later
                                        // sensor has "core" in its name, which replaces it.
                                        if (!temperatures.TryGetValue(gpuKey, out existing) || sensorName.IndexOf("core", StringComparison.OrdinalIgnoreCase) >= 0) temperatures[gpuKey] = observed;
                                    }
                                    finally { if (m != null) ((IDisposable)m).Dispose(); }
                                }
                            }
                        }
                        catch { }
                    }
                    _gpuWmiTemperatures = temperatures;
                    _gpuSensorReadAt = DateTime.UtcNow;
                }
                // Exact key match comes first, then a prefix match either way on keys of five or
                // more characters. For example, "rtx4070" matches the key "rtx4070laptop".
                string normalized = NormalizeGpuModel(gpuName);
                if (normalized.Length == 0) return -1;
                int value = 0;
                foreach (KeyValuePair<string, int> pair in _gpuWmiTemperatures)
                    if (pair.Key.Length > 0 && string.Equals(normalized, pair.Key, StringComparison.OrdinalIgnoreCase)) { value = pair.Value; break; }
                if (value == 0)
                    foreach (KeyValuePair<string, int> pair in _gpuWmiTemperatures)
                        if (pair.Key.Length >= 5 && (normalized.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase) || pair.Key.StartsWith(normalized, StringComparison.OrdinalIgnoreCase))) { value = pair.Value; break; }
                // Zero means nothing was found, so it maps to -1 like a miss.
                return value > 0 ? value : -1;
            }
        }

        /// <summary>
        /// Reduces a model name to a compact key. For example, "NVIDIA GeForce RTX 3060 (TM)"
        /// splits into nvidia, geforce, rtx, 3060 and tm, drops the ignored words, and returns
        /// "rtx3060".
        /// </summary>
        private static string NormalizeGpuModel(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string[] ignored = new string[] { "nvidia", "geforce", "amd", "radeon", "intel", "graphics", "processor", "gpu", "tm", "ltd", "inc", "corporation", "(r)", "(tm)" };
            string[] tokens = value.ToLowerInvariant().Split(new char[] { ' ', '\t', '(', ')', '[', ']', '-', '_', '/', '\\', ',' }, StringSplitOptions.RemoveEmptyEntries).Where(x => !ignored.Contains(x) && x.Any(char.IsLetterOrDigit)).ToArray();
            return string.Join("", tokens);
        }

        /// <summary>
        /// Returns the text between "_luid_" and the following "_phys_", or the rest of the string
        /// when "_phys_" is absent. It returns an empty string when "_luid_" is absent, and callers
        /// skip that.
        /// </summary>
        private static string ExtractLuid(string inst)
        {
            int luidPos = inst.IndexOf("_luid_");
            if (luidPos < 0) return "";
            int physPos = inst.IndexOf("_phys_", luidPos);
            // physPos can only be -1 here, since "_phys_" cannot begin at luidPos.
            if (physPos <= luidPos) return inst.Substring(luidPos + 6);
            return inst.Substring(luidPos + 6, physPos - (luidPos + 6));
        }

        // Integrated GPUs are matched by explicit model-name patterns, because
        // driver/vendor text alone cannot distinguish integrated from discrete adapters.
        public static bool IsKnownIntegratedGpu(string name)
        {
            // Null becomes empty and never matches. Stripping (R) and (TM) first lets "AMD
            // Radeon(TM) Graphics" match the Radeon pattern.
            string normalized = Regex.Replace(name ?? "", @"\(R\)|\(TM\)", "", RegexOptions.IgnoreCase).Trim();
            // "Radeon 780M Graphics", "Intel UHD 770" and "Intel Arc 140V" match, while "Radeon RX
            // 7600" and "Arc A770" do not. The Intel UHD, HD, Iris and Graphics branch is not
            // anchored at the end.
            return Regex.IsMatch(normalized, @"^(AMD\s+)?Radeon\s*(\d+\s+Graphics|Graphics|Vega(\s+\d+)?(\s+Graphics)?|[6789]\d\dM(\s+Graphics)?)$|^(Intel\s+)?(UHD|HD|Iris|Graphics)\b|^(Intel\s+)?Arc\s+(Graphics|\d{3}[VT](\s+Graphics)?)$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Shortens an adapter name to a row label. For example, "NVIDIA GeForce RTX 4070 Laptop
        /// GPU" becomes "RTX 4070 Laptop". An empty result becomes "GPU".
        /// </summary>
        private static string ShortGpu(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "GPU";
            string n = name.Trim();
            n = System.Text.RegularExpressions.Regex.Replace(n, "\\s+", " ");
            n = System.Text.RegularExpressions.Regex.Replace(n, "\\(R\\)|\\(TM\\)", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            n = System.Text.RegularExpressions.Regex.Replace(n, "\\b(NVIDIA|AMD|Intel)\\b\\s*", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
            n = System.Text.RegularExpressions.Regex.Replace(n, "\\bGeForce\\b\\s*", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
            n = System.Text.RegularExpressions.Regex.Replace(n, "\\bGraphics(\\s+Processor)?\\b", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
            n = System.Text.RegularExpressions.Regex.Replace(n, "\\bGPU\\b\\s*$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
            n = System.Text.RegularExpressions.Regex.Replace(n, "\\s+", " ").Trim();
            // "AMD Radeon(TM) Graphics" is stripped down to "Radeon", so it is restored to "Radeon
            // Graphics".
            if (n.Equals("Radeon", StringComparison.OrdinalIgnoreCase) && name.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0) n = "Radeon Graphics";
            // Intel names regain their vendor prefix. For example, "Intel(R) UHD Graphics 770"
            // becomes "Intel UHD 770", which IsKnownIntegratedGpu still matches.
            if (name.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 && (n.StartsWith("Iris", StringComparison.OrdinalIgnoreCase) || n.StartsWith("UHD", StringComparison.OrdinalIgnoreCase) || n.StartsWith("HD", StringComparison.OrdinalIgnoreCase) || n.StartsWith("Arc", StringComparison.OrdinalIgnoreCase))) n = "Intel " + n;
            if (n.Length == 0) n = "GPU";
            // Labels longer than 22 characters are cut to 21 and end with an ellipsis.
            return n.Length > 22 ? n.Substring(0, 21).TrimEnd() + "…" : n;
        }

        /// <summary>
        /// Keeps the text before the first space. For example, "0 C:" becomes "Disk 0", and a name
        /// without a space is used whole.
        /// </summary>
        private static string ShortDisk(string inst)
        {
            string s = inst.Trim();
            int brk = s.IndexOf(' ');
            string num = brk > 0 ? s.Substring(0, brk) : s;
            return "Disk " + num;
        }

        /// <summary>
        /// One bar in the live view. Pct sets the fill, most paths keep it within 0–100, and Value
        /// is the display text.
        /// </summary>
        public class Row
        {
            public float Pct;
            public Color BarColor;
            public bool IsIntegratedGpu;
            public string Label = "";
            public string Value = "";
            /// <summary>
            /// False marks a "Not reported" row, which always has Pct set to 0.
            /// </summary>
            public bool HasValue = true;
        }

        /// <summary>
        /// Rows appear in Build's fixed order. UpdatedAt stays at MinValue until Build fills a
        /// snapshot.
        /// </summary>
        public class Snapshot
        {
            public List<Row> Rows = new List<Row>();
            public DateTime UpdatedAt = DateTime.MinValue;
        }
    }
}
