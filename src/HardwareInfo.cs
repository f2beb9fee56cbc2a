/*
 * Builds a readable hardware inventory and a set of tuning tips by running WMI queries one after
 * another through Read. Detect creates the result object. Each Read call appends a titled section
 * to one shared StringBuilder, and an optional callback copies chosen values (CPU name, memory
 * size, refresh rate, free-space ratio) into that result. Right after the CPU section, the CPU
 * name is matched against KnownBase's model tables. Once every section is written,
 * BuildRecommendations turns the collected figures into advice text. A failing query only changes
 * its own section's text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;

namespace TorlaVo
{
    public class HardwareInfo
    {
        public string CpuName = "Unavailable";
        /// <summary>
        /// Base clock in MHz from KnownBase. It stays null when the CPU is unrecognised, when no
        /// CPU is reported, or when more than one package is found.
        /// </summary>
        public uint? BaseMHz;
        /// <summary>
        /// Every reported CPU name, each followed by a '|' separator, so two packages give two
        /// names and two separators.
        /// </summary>
        public string CpuKey = "";
        /// <summary>
        /// Describes where BaseMHz came from. Detect replaces this default only for a matched
        /// single CPU or for multiple packages.
        /// </summary>
        public string BaseSource = "Base frequency needs confirmation";
        public double TotalMemoryGiB;
        public string Report = "Reading computer specifications...";
        public string Recommendations = "Preparing recommendations...";
        /// <summary>
        /// Largest refresh rate across all video controllers, or 0 when none reported a value that
        /// parses.
        /// </summary>
        public uint HighestRefresh;
        /// <summary>
        /// Smallest free-space percentage across fixed disks. It starts at 100, so the first real
        /// disk can only lower it or keep it.
        /// </summary>
        public double LowestFreePercent = 100;
        /// <summary>
        /// Number of video controller entries returned; a value above one adds the GPU assignment
        /// tip.
        /// </summary>
        public int GraphicsCount;

        /// <summary>
        /// Returns the base frequency in MHz for recognised non-PRO AMD Ryzen and Intel models, or
        /// null. Each block holds parallel suffix and freq arrays, and the first suffix that
        /// matches as a whole word, ignoring case, wins. Example: "AMD Ryzen 7 7840HS" misses the
        /// first table, then matches index 5 of the second table and returns 3800.
        /// </summary>
        public static uint? KnownBase(string name)
        {
            bool amd = name.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0;
            bool intel = name.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Core(TM)", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Core i", StringComparison.OrdinalIgnoreCase) >= 0;
            bool ryzen = name.IndexOf("Ryzen", StringComparison.OrdinalIgnoreCase) >= 0;
            // A case-insensitive substring test, so these three letters anywhere in the name set
            // the flag and skip all AMD tables.
            bool pro = name.IndexOf("PRO", StringComparison.OrdinalIgnoreCase) >= 0;
            // A name with neither vendor marker returns null before any regex runs.
            if (!amd && !intel) return null;
            if (amd && ryzen && !pro)
            {
                string[] suffix = { "8945HS", "8845HS", "8840HS", "8840U", "8645HS", "8640HS", "8640U", "8540U", "8440U" };
                uint[] freq = { 4000, 3800, 3300, 3300, 4300, 3500, 3500, 3200, 3000 };
                // The word boundaries keep a shorter suffix from matching inside a longer one:
                // "7900" does not match "7900X" because the X continues the word.
                for (int i = 0; i < suffix.Length; i++)
                    if (Regex.IsMatch(name, @"\b" + suffix[i] + @"\b", RegexOptions.IgnoreCase)) return freq[i];
            }
            if (amd && ryzen && !pro)
            {
                string[] suffix = { "7945HX", "7845HX", "7745HX", "7645HX", "7940HS", "7840HS", "7840U", "7735HS", "7735U", "7730U", "7640HS", "7640U", "7535HS", "7535U", "7530U", "7440U", "7340U", "7240U" };
                uint[] freq = { 2500, 2300, 2300, 2300, 4000, 3800, 3800, 3200, 3200, 2000, 4300, 4300, 3300, 3300, 2000, 2700, 2200, 2300 };
                for (int i = 0; i < suffix.Length; i++)
                    if (Regex.IsMatch(name, @"\b" + suffix[i] + @"\b", RegexOptions.IgnoreCase)) return freq[i];
            }
            if (amd && ryzen && !pro)
            {
                string[] suffix = { "7950X", "7900X", "7900", "7800X3D", "7700X", "7700", "7600X", "7600" };
                uint[] freq = { 4500, 4700, 3700, 4200, 4700, 3800, 4700, 3800 };
                for (int i = 0; i < suffix.Length; i++)
                    if (Regex.IsMatch(name, @"\b" + suffix[i] + @"\b", RegexOptions.IgnoreCase)) return freq[i];
            }
            if (amd && ryzen && !pro)
            {
                string[] suffix = { "6980HX", "6900HX", "6800H", "6800HS", "6800U", "6600H", "6600HS", "6600U" };
                uint[] freq = { 3300, 3300, 3200, 3200, 2700, 3300, 3300, 2900 };
                for (int i = 0; i < suffix.Length; i++)
                    if (Regex.IsMatch(name, @"\b" + suffix[i] + @"\b", RegexOptions.IgnoreCase)) return freq[i];
            }
            if (amd && ryzen && !pro)
            {
                string[] suffix = { "5980HX", "5900HX", "5800H", "5800HS", "5800U", "5600H", "5600HS", "5600U", "5500U", "5300U" };
                uint[] freq = { 3300, 3300, 3200, 3000, 1900, 3300, 3000, 2300, 2100, 2600 };
                for (int i = 0; i < suffix.Length; i++)
                    if (Regex.IsMatch(name, @"\b" + suffix[i] + @"\b", RegexOptions.IgnoreCase)) return freq[i];
            }
            if (amd && ryzen && !pro)
            {
                string[] suffix = { "5950X", "5900X", "5800X3D", "5800X", "5800", "5700X", "5600X", "5600", "5500", "5300G" };
                uint[] freq = { 3400, 3700, 3400, 3800, 3800, 3400, 3700, 3500, 3600, 4000 };
                for (int i = 0; i < suffix.Length; i++)
                    if (Regex.IsMatch(name, @"\b" + suffix[i] + @"\b", RegexOptions.IgnoreCase)) return freq[i];
            }
            // The Intel tables need the exact i-series model token. For "Intel(R) Core(TM)
            // i7-12700K", the first two Intel tables miss and the third returns 3600.
            if (intel)
            {
                string[] suffix = { "i9-14900K", "i9-14900KF", "i9-14900", "i9-14900F", "i7-14700K", "i7-14700KF", "i7-14700", "i7-14700F", "i5-14600K", "i5-14600KF", "i5-14500", "i5-14400", "i5-14400F" };
                uint[] freq = { 3200, 3200, 2000, 2000, 3400, 3400, 2100, 2100, 3500, 3500, 3000, 2500, 2500 };
                for (int i = 0; i < suffix.Length; i++)
                    if (Regex.IsMatch(name, @"\b" + suffix[i] + @"\b", RegexOptions.IgnoreCase)) return freq[i];
            }
            if (intel)
            {
                string[] suffix = { "i9-13900K", "i9-13900KF", "i9-13900", "i9-13900F", "i7-13700K", "i7-13700KF", "i7-13700", "i7-13700F", "i5-13600K", "i5-13600KF", "i5-13500", "i5-13400", "i5-13400F", "i3-13100", "i3-13100F" };
                uint[] freq = { 3000, 3000, 2000, 2000, 3400, 3400, 2100, 2100, 3500, 3500, 2500, 2500, 2500, 3400, 3400 };
                for (int i = 0; i < suffix.Length; i++)
                    if (Regex.IsMatch(name, @"\b" + suffix[i] + @"\b", RegexOptions.IgnoreCase)) return freq[i];
            }
            if (intel)
            {
                string[] suffix = { "i9-12900K", "i9-12900KF", "i9-12900", "i9-12900F", "i7-12700K", "i7-12700KF", "i7-12700", "i7-12700F", "i5-12600K", "i5-12600KF", "i5-12500", "i5-12400", "i5-12400F", "i3-12100", "i3-12100F" };
                uint[] freq = { 3200, 3200, 2400, 2400, 3600, 3600, 2100, 2100, 3700, 3700, 3000, 2500, 2500, 3300, 3300 };
                for (int i = 0; i < suffix.Length; i++)
                    if (Regex.IsMatch(name, @"\b" + suffix[i] + @"\b", RegexOptions.IgnoreCase)) return freq[i];
            }
            // Any name that no table matched returns null.
            return null;
        }

        /// <summary>
        /// Runs every inventory query in a fixed order and returns the filled result. The CPU
        /// section must come first, because the base lookup right after it uses the count and name
        /// that its callback recorded.
        /// </summary>
        public static HardwareInfo Detect()
        {
            StringBuilder report = new StringBuilder();
            HardwareInfo result = new HardwareInfo();
            // Counts processor packages seen by the CPU callback. At zero, the default name and
            // base source are left as they are.
            int cpus = 0;

            Read("CPU", "Win32_Processor", new string[] { "Name", "Manufacturer", "NumberOfCores", "NumberOfLogicalProcessors", "MaxClockSpeed", "L2CacheSize", "L3CacheSize" },
                new string[] { "Model", "Manufacturer", "Cores", "Logical processors", "Windows-reported maximum (MHz; not confirmed base)", "L2 cache (KB)", "L3 cache (KB)" }, report, item =>
                {
                    cpus++;
                    result.CpuName = Value(item["Name"]);
                    result.CpuKey += result.CpuName + "|";
                });
            // With exactly one package, the base is looked up. With more than one, the lookup is
            // skipped and the name is replaced, because CpuName holds only the last package's
            // name.
            if (cpus == 1)
            {
                result.BaseMHz = KnownBase(result.CpuName);
                if (result.BaseMHz != null) result.BaseSource = "Manufacturer specification for exact CPU model";
            }
            else if (cpus > 1)
            {
                result.CpuName = "Multiple CPU packages";
                result.BaseSource = "Multiple CPU packages: confirm a shared ceiling";
            }

            Read("COMPUTER", "Win32_ComputerSystem", new string[] { "Manufacturer", "Model", "SystemType", "TotalPhysicalMemory" },
                new string[] { "Manufacturer", "Model", "System type", "Usable physical memory (bytes)" }, report, item =>
                {
                    ulong memory;
                    // Converts bytes to GiB by dividing by 2^30, so 17179869184 becomes 16.0. A
                    // value that fails to parse leaves 0, and 0 later suppresses both memory tips.
                    if (ulong.TryParse(Value(item["TotalPhysicalMemory"]), out memory)) result.TotalMemoryGiB = memory / 1073741824.0;
                });
            Read("MEMORY MODULES", "Win32_PhysicalMemory", new string[] { "DeviceLocator", "Manufacturer", "PartNumber", "Capacity", "ConfiguredClockSpeed" },
                new string[] { "Slot", "Manufacturer", "Part number", "Capacity (bytes)", "Configured speed (Windows reported)" }, report, null);
            Read("GRAPHICS", "Win32_VideoController", new string[] { "Name", "DriverVersion", "VideoProcessor",
                "CurrentHorizontalResolution", "CurrentVerticalResolution", "CurrentRefreshRate" },
                new string[] { "Adapter", "Driver", "Processor", "Reported width (pixels)", "Reported height (pixels)", "Reported refresh rate (Hz)" }, report, item =>
                {
                    result.GraphicsCount++;
                    uint hz;
                    // Keeps the maximum across adapters. A value that fails to parse is ignored.
                    if (uint.TryParse(Value(item["CurrentRefreshRate"]), out hz)) result.HighestRefresh = Math.Max(result.HighestRefresh, hz);
                });
            Read("PHYSICAL DRIVES", "Win32_DiskDrive", new string[] { "Model", "InterfaceType", "MediaType", "Size" },
                new string[] { "Model", "Interface", "Media type", "Capacity (bytes)" }, report, null);
            // DriveType=3 limits the query to local fixed disks, so removable and network drives
            // never affect LowestFreePercent.
            Read("DRIVE SPACE", "Win32_LogicalDisk WHERE DriveType=3", new string[] { "DeviceID", "FileSystem", "Size", "FreeSpace" },
                new string[] { "Drive", "File system", "Capacity (bytes)", "Free space (bytes)" }, report, item =>
                {
                    double total, free;
                    // Zero or unparseable sizes are skipped, which avoids dividing by zero.
                    // Example: 50 free out of 500 gives 10, and 10 triggers the low-space tip.
                    if (double.TryParse(Value(item["Size"]), out total) && double.TryParse(Value(item["FreeSpace"]), out free) && total > 0)
                        result.LowestFreePercent = Math.Min(result.LowestFreePercent, free * 100.0 / total);
                });
            Read("MONITORS", "Win32_DesktopMonitor", new string[] { "Name", "MonitorManufacturer", "MonitorType" },
                new string[] { "Name", "Manufacturer", "Type" }, report, null);
            Read("WINDOWS", "Win32_OperatingSystem", new string[] { "Caption", "Version", "BuildNumber", "OSArchitecture" },
                new string[] { "Edition", "Version", "Build", "Architecture" }, report, null);
            Read("MOTHERBOARD", "Win32_BaseBoard", new string[] { "Manufacturer", "Product", "Version" },
                new string[] { "Manufacturer", "Product", "Version" }, report, null);
            Read("BIOS", "Win32_BIOS", new string[] { "Manufacturer", "SMBIOSBIOSVersion", "ReleaseDate" },
                new string[] { "Manufacturer", "Version", "Release date" }, report, null);
            Read("NETWORK ADAPTERS", "Win32_NetworkAdapter WHERE PhysicalAdapter=True", new string[] { "Name", "Manufacturer" },
                new string[] { "Adapter", "Manufacturer" }, report, null);
            Read("AUDIO", "Win32_SoundDevice", new string[] { "Name", "Manufacturer" }, new string[] { "Device", "Manufacturer" }, report, null);
            Read("BATTERY", "Win32_Battery", new string[] { "Name", "EstimatedChargeRemaining" },
                new string[] { "Battery", "Reported charge (%)" }, report, null);
            report.AppendLine("Details are reported by Windows and device firmware. Missing data is shown as unavailable.\r\nThis is an inventory, not live temperature or clock monitoring. Dedicated GPU memory is not inferred from Windows' limited legacy memory field.");
            result.Report = report.ToString();
            // Runs last because it reads every field the callbacks filled.
            result.Recommendations = BuildRecommendations(result);
            return result;
        }

        /// <summary>
        /// Builds advice paragraphs from the detected figures, with a blank line between tips. The
        /// base-frequency, storage and closing tips are always added; the GPU, refresh and memory
        /// tips depend on thresholds.
        /// </summary>
        private static string BuildRecommendations(HardwareInfo info)
        {
            List<string> tips = new List<string>();
            if (info.BaseMHz != null)
                tips.Add("Use the detected base reference when comparing a custom frequency ceiling during games. This CPU's reference is " + info.BaseMHz.Value + " MHz base reference.");
            else tips.Add("Confirm the processor base frequency from its manufacturer's specification before applying Base Clock + Boost OFF.");
            if (info.GraphicsCount > 1)
                tips.Add("Multiple graphics adapters were detected. Assign demanding games to the high-performance GPU in Windows Graphics settings.");
            // 120 Hz or more counts as high refresh. HighestRefresh stays 0 when nothing parsed,
            // so this tip is then skipped.
            if (info.HighestRefresh >= 120)
                tips.Add("A high-refresh display was detected (up to " + info.HighestRefresh + " Hz reported). Use a sustainable in-game FPS cap and compare frame times and temperature.");
            // If no fixed disk was read, LowestFreePercent keeps its default of 100 and lands in
            // the reassuring branch.
            if (info.LowestFreePercent < 15)
                tips.Add("A drive has less than 15% free space. Review Storage settings and remove files you recognize before large updates or game installs.");
            else tips.Add("Storage headroom looks reasonable from the values Windows reported. Keep roughly 15-20% free when practical.");
            // A value of zero means memory was not reported, so neither memory tip is added.
            if (info.TotalMemoryGiB > 0 && info.TotalMemoryGiB < 16)
                tips.Add("Less than 16 GiB of usable memory was reported. Close heavy background apps before demanding games or creative work.");
            else if (info.TotalMemoryGiB >= 16)
                tips.Add("The reported memory capacity is suitable for general gaming. Remove unnecessary startup apps if background usage remains high.");
            tips.Add("Change one setting at a time. Compare the same workload, and use temperature, effective clocks and frame times to judge the result.");
            return string.Join("\r\n\r\n", tips.ToArray());
        }

        /// <summary>
        /// Turns a WMI value into trimmed invariant-culture text. It substitutes "Unavailable" for
        /// null, so callers can compare against that marker.
        /// </summary>
        private static string Value(object value) { return value == null ? "Unavailable" : Convert.ToString(value, CultureInfo.InvariantCulture).Trim(); }

        /// <summary>
        /// Writes one titled section for a WMI query. It writes a block of labelled lines per
        /// returned object, a placeholder when no objects come back, or an unavailable line on any
        /// error. properties and labels are parallel arrays, and source may carry a WHERE clause
        /// placed after FROM. When visit is given, it sees each object before that object's lines
        /// are written.
        /// </summary>
        private static void Read(string title, string source, string[] properties, string[] labels, StringBuilder output, Action<ManagementObject> visit)
        {
            output.AppendLine(title);
            int count = 0;
            try
            {
                EnumerationOptions options = new EnumerationOptions();
                // A five-second timeout limits how long each query may wait before the catch
                // writes the unavailable line.
                options.Timeout = TimeSpan.FromSeconds(5);
                options.ReturnImmediately = true;
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT " + string.Join(",", properties) + " FROM " + source, options))
                using (ManagementObjectCollection items = searcher.Get())
                    foreach (ManagementObject item in items)
                        using (item)
                        {
                            // visit runs before printing. An exception thrown by a callback
                            // therefore also reaches the catch and ends the section after partial
                            // output.
                            count++; if (visit != null) visit(item);
                            for (int i = 0; i < properties.Length; i++)
                            {
                                string text = Value(item[properties[i]]);
                                ulong bytes;
                                // A label ending in "(bytes)" with a numeric value is shown in GiB
                                // with up to two decimals, so 536870912000 prints as "500 GiB".
                                // The " (bytes)" suffix is dropped from the printed label.
                                if (labels[i].EndsWith("(bytes)") && ulong.TryParse(text, out bytes))
                                    text = (bytes / 1073741824.0).ToString("0.##", CultureInfo.InvariantCulture) + " GiB";
                                // ReleaseDate arrives as WMI datetime text. A value that cannot be
                                // converted is printed unchanged.
                                if (properties[i] == "ReleaseDate" && text != "Unavailable")
                                    try { text = ManagementDateTimeConverter.ToDateTime(text).ToString("yyyy-MM-dd"); } catch { }
                                output.AppendLine("  " + labels[i].Replace(" (bytes)", "") + ": " + text);
                            }
                            output.AppendLine();
                        }
                // Tells a successful query with no results apart from a failed one.
                if (count == 0) output.AppendLine("  Not present or not reported.");
            }
            catch { output.AppendLine("  Unavailable: Windows did not provide this information."); }
            // This trailing blank line is written in every case and separates the sections.
            output.AppendLine();
        }
    }
}
