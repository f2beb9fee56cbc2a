// Stand-in for Windows' WMI as seen through System.Management: the members GarteMex calls. The
// queries (SELECT props FROM class [WHERE prop = value]) are answered from this Linux machine
// (/proc, /sys, /etc/os-release, DriveInfo) and the host root $GARTEMEX_HOST: the stand-in GPUs in
// gpu/adapters.txt, the services in services.txt, the security products in antivirus.txt, and the
// restore points that the Checkpoint-Computer stand-in keeps in RestorePoints.json.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public abstract class ManagementOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class EnumerationOptions : ManagementOptions
    {
        public bool ReturnImmediately { get; set; }
    }

    public static class ManagementDateTimeConverter
    {
        // DMTF text: yyyyMMddHHmmss.ffffff then the offset from UTC in minutes, e.g. +060.
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime local = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(local.AddMinutes(-int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture)), DateTimeKind.Utc).ToLocalTime();
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        readonly Dictionary<string, object> properties;
        internal ManagementBaseObject(Dictionary<string, object> properties) { this.properties = properties; }
        // Property names are case-insensitive, as in WMI; a property with no value reads as null.
        public object this[string propertyName] { get { object value; properties.TryGetValue(propertyName, out value); return value; } }
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties) { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementBaseObject> items;
        internal ManagementObjectCollection(List<ManagementBaseObject> items) { this.items = items; }
        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(items); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementBaseObject> items;
            int index = -1;
            internal ManagementObjectEnumerator(List<ManagementBaseObject> items) { this.items = items; }
            public ManagementBaseObject Current { get { return items[index]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++index < items.Count; }
            public void Reset() { index = -1; }
            public void Dispose() { }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string scope, query;
        public ManagementObjectSearcher(string queryString) : this(@"root\CIMV2", queryString) { }
        public ManagementObjectSearcher(string scope, string queryString) { this.scope = scope; query = queryString; }
        public ManagementObjectSearcher(string scope, string queryString, EnumerationOptions options) : this(scope, queryString) { }

        public ManagementObjectCollection Get()
        {
            Match q = Regex.Match(query, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'?([^']*?)'?)?\s*$", RegexOptions.IgnoreCase);
            if (!q.Success) throw new ManagementException("Invalid query ");
            return new ManagementObjectCollection(Machine.Rows(scope.ToLowerInvariant(), q.Groups[1].Value.ToLowerInvariant())
                .Where(row => !q.Groups[2].Success || string.Equals(Convert.ToString(new ManagementObject(row)[q.Groups[2].Value], CultureInfo.InvariantCulture), q.Groups[3].Value, StringComparison.OrdinalIgnoreCase))
                .Select(row => (ManagementBaseObject)new ManagementObject(row)).ToList());
        }

        public void Dispose() { }
    }

    static class Machine
    {
        internal static List<Dictionary<string, object>> Rows(string scope, string wmiClass)
        {
            var rows = new List<Dictionary<string, object>>();
            if (scope == @"root\wmi" && wmiClass == "msacpi_thermalzonetemperature")
                // Linux reports millidegrees Celsius; WMI reports tenths of a kelvin.
                foreach (string zone in Dirs("/sys/class/thermal", "thermal_zone*"))
                    if (Read(zone + "/temp") != null) rows.Add(Row("InstanceName", Read(zone + "/type"), "CurrentTemperature", (uint)Math.Round(long.Parse(Read(zone + "/temp")) / 100.0 + 2731.5)));
            if (scope == @"root\securitycenter2" && wmiClass == "antivirusproduct") rows.AddRange(HostLines("antivirus.txt"));
            if (scope == @"root\default" && wmiClass == "systemrestore")
            {
                string file = HostFile("RestorePoints.json");
                object[] points = File.Exists(file) ? new JavaScriptSerializer().Deserialize<object[]>(File.ReadAllText(file)) ?? new object[0] : new object[0];
                // WMI numbers the restore point types; the cmdlet takes their names.
                string[] types = { "APPLICATION_INSTALL", "APPLICATION_UNINSTALL", "", "", "", "", "", "", "", "", "DEVICE_DRIVER_INSTALL", "", "MODIFY_SETTINGS", "CANCELLED_OPERATION" };
                foreach (Dictionary<string, object> point in points.OfType<Dictionary<string, object>>())
                    rows.Add(Row("SequenceNumber", (uint)rows.Count + 1, "Description", point["Description"], "RestorePointType", (uint)Math.Max(0, Array.IndexOf(types, point["RestorePointType"])),
                        "CreationTime", DateTime.Parse((string)point["CreationTime"], CultureInfo.InvariantCulture).ToUniversalTime().ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000"));
            }
            if (scope == @"root\wmi" || scope == @"root\securitycenter2" || scope == @"root\default") return rows;
            if (scope != @"root\cimv2") throw new ManagementException("Invalid namespace ");
            switch (wmiClass)
            {
                case "win32_processor":
                    // One row per physical package; each /proc/cpuinfo block is one logical processor.
                    foreach (var package in File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(b => Field(b, "processor", ":") != null).GroupBy(b => Field(b, "physical id", ":")))
                    {
                        string cpu = package.First(), id = Field(cpu, "processor", ":"), maxKHz = Read("/sys/devices/system/cpu/cpu" + id + "/cpufreq/cpuinfo_max_freq");
                        rows.Add(Row("Name", Field(cpu, "model name", ":"), "Manufacturer", Field(cpu, "vendor_id", ":"),
                            "NumberOfCores", uint.Parse(Field(cpu, "cpu cores", ":") ?? package.Count().ToString()), "NumberOfLogicalProcessors", (uint)package.Count(),
                            "MaxClockSpeed", maxKHz != null ? uint.Parse(maxKHz) / 1000 : (uint)double.Parse(Field(cpu, "cpu MHz", ":") ?? "0", CultureInfo.InvariantCulture),
                            "L2CacheSize", Cache(id, "2"), "L3CacheSize", Cache(id, "3")));
                    }
                    break;
                case "win32_computersystem":
                    rows.Add(Row("Name", Environment.MachineName, "Manufacturer", Dmi("sys_vendor"), "Model", Dmi("product_name"),
                        "SystemType", Environment.Is64BitOperatingSystem ? "x64-based PC" : "X86-based PC", "TotalPhysicalMemory", Memory("MemTotal") * 1024));
                    break;
                case "win32_operatingsystem":
                    rows.Add(Row("Caption", Field(Read("/etc/os-release"), "PRETTY_NAME", "="), "Version", Read("/proc/sys/kernel/osrelease"), "BuildNumber", Field(Read("/etc/os-release"), "VERSION_ID", "="),
                        "OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit", "TotalVisibleMemorySize", Memory("MemTotal"), "FreePhysicalMemory", Memory("MemAvailable")));
                    break;
                case "win32_logicaldisk":
                    // .NET's DriveType numbers are the Win32_LogicalDisk ones (3 = local disk).
                    foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.IsReady))
                        rows.Add(Row("DeviceID", drive.Name, "DriveType", (uint)drive.DriveType, "FileSystem", drive.DriveFormat, "VolumeName", drive.VolumeLabel,
                            "Size", (ulong)drive.TotalSize, "FreeSpace", (ulong)drive.AvailableFreeSpace));
                    break;
                case "win32_diskdrive":
                    foreach (string disk in Dirs("/sys/block", "*").Where(d => Directory.Exists(d + "/device")))
                        rows.Add(Row("Model", Read(disk + "/device/model") ?? Path.GetFileName(disk), "Size", ulong.Parse(Read(disk + "/size")) * 512,
                            "MediaType", Read(disk + "/removable") == "1" ? "Removable Media" : "Fixed hard disk media", "Status", "OK"));
                    break;
                case "win32_videocontroller":
                case "win32_pnpentity":
                    foreach (var adapter in HostLines(Path.Combine("gpu", "adapters.txt")))
                    {
                        var a = new ManagementObject(adapter);
                        rows.Add(wmiClass == "win32_videocontroller" ? adapter : Row("Name", a["Name"], "PNPDeviceID", a["PNPDeviceID"], "DeviceID", a["PNPDeviceID"], "PNPClass", "Display", "Manufacturer", a["AdapterCompatibility"]));
                    }
                    break;
                case "win32_service":
                    rows.AddRange(HostLines("services.txt"));
                    break;
                case "win32_baseboard":
                    if (Dmi("board_vendor") != null || Dmi("board_name") != null)
                        rows.Add(Row("Manufacturer", Dmi("board_vendor"), "Product", Dmi("board_name"), "Version", Dmi("board_version")));
                    break;
                case "win32_bios":
                    if (Dmi("bios_vendor") != null)
                    {
                        DateTime released;
                        rows.Add(Row("Manufacturer", Dmi("bios_vendor"), "SMBIOSBIOSVersion", Dmi("bios_version"), "ReleaseDate",
                            DateTime.TryParseExact(Dmi("bios_date"), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out released) ? released.ToString("yyyyMMdd") + "000000.000000+000" : null));
                    }
                    break;
                case "win32_computersystemproduct":
                    if (Dmi("product_uuid") != null || Dmi("product_name") != null)
                        rows.Add(Row("UUID", Dmi("product_uuid"), "Name", Dmi("product_name"), "Vendor", Dmi("sys_vendor")));
                    break;
                case "win32_networkadapter":
                    foreach (string net in Dirs("/sys/class/net", "*"))
                        rows.Add(Row("Name", Path.GetFileName(net), "NetConnectionID", Path.GetFileName(net), "MACAddress", Read(net + "/address"),
                            "PhysicalAdapter", Directory.Exists(net + "/device"), "Manufacturer", Regex.Match(Read(net + "/device/uevent") ?? "", @"DRIVER=(\S+)").Groups[1].Value));
                    break;
                case "win32_sounddevice":
                    // /proc/asound/cards: " 0 [PCH            ]: HDA-Intel - HDA Intel PCH"
                    foreach (Match card in Regex.Matches(Read("/proc/asound/cards") ?? "", @"^\s*\d+ \[.*\]: (.+?) - (.+)$", RegexOptions.Multiline))
                        rows.Add(Row("Name", card.Groups[2].Value.Trim(), "Manufacturer", card.Groups[1].Value));
                    break;
                case "win32_battery":
                    foreach (string supply in Dirs("/sys/class/power_supply", "*").Where(d => Read(d + "/type") == "Battery"))
                        rows.Add(Row("Name", Read(supply + "/model_name") ?? Path.GetFileName(supply), "EstimatedChargeRemaining", Read(supply + "/capacity") == null ? null : (object)ushort.Parse(Read(supply + "/capacity"))));
                    break;
            }
            return rows;
        }

        static string HostFile(string name) { return Path.Combine(Environment.GetEnvironmentVariable("GARTEMEX_HOST") ?? ".", name); }

        // A host state file: one object per line, TAB-separated Property=Value pairs; # starts a comment.
        static IEnumerable<Dictionary<string, object>> HostLines(string name)
        {
            string file = HostFile(name);
            foreach (string line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#"))
                    yield return line.Split('\t').Where(p => p.Contains('=')).ToDictionary(p => p.Substring(0, p.IndexOf('=')), p => (object)p.Substring(p.IndexOf('=') + 1), StringComparer.OrdinalIgnoreCase);
        }

        static Dictionary<string, object> Row(params object[] pairs)
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < pairs.Length; i += 2) row[(string)pairs[i]] = pairs[i + 1];
            return row;
        }

        static string Read(string path)
        {
            try { return File.ReadAllText(path).Trim(); }
            catch { return null; }
        }

        static string[] Dirs(string path, string pattern) { return Directory.Exists(path) ? Directory.GetFileSystemEntries(path, pattern) : new string[0]; }
        static string Dmi(string name) { return Read("/sys/class/dmi/id/" + name); }

        // The cache of the given level seen by that logical processor, in KB ("2048K" in sysfs).
        static object Cache(string processor, string level)
        {
            foreach (string index in Dirs("/sys/devices/system/cpu/cpu" + processor + "/cache", "index*"))
                if (Read(index + "/level") == level && Read(index + "/type") != "Instruction") return uint.Parse(Read(index + "/size").TrimEnd('K'));
            return null;
        }

        // A /proc/meminfo value in kB.
        static ulong Memory(string key) { return ulong.Parse((Field(Read("/proc/meminfo"), key, ":") ?? "0").Split(' ')[0]); }

        // "key: value" (/proc) or key="value" (os-release) lines.
        static string Field(string text, string key, string separator)
        {
            Match m = Regex.Match(text ?? "", "^" + key + @"\s*" + separator + @"\s*""?(.*?)""?\s*$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
