/*
 * Reads and changes global GPU driver settings through a driver interface, with one implementation
 * over an NVIDIA library and one over an AMD library. GpuDriverTransaction reads the current state
 * and rejects a request unless the GPU identity and every reviewed value still match. It then
 * writes each edit, commits once, reads again and marks each edit verified or needing attention.
 * GpuNativeLibrary loads the vendor DLL, turns exported or vtable function pointers into
 * delegates, and builds the identity string from WMI. Both drivers acquire native handles in their
 * constructors and give them up in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace TorlaVo
{
    public static class GpuDriverTransaction
    {
        /// <summary>
        /// All validation runs before the first write, so a stale review, a changed GPU or a
        /// malformed request throws without changing anything. An unavailable driver's report is
        /// returned for any operation.
        /// </summary>
        public static GpuDriverReport Execute(IGpuProfileDriver driver, GpuDriverRequest request)
        {
            GpuDriverReport report = driver.Read();
            if (!report.Available) return report;
            if (request.Operation == "read") return report;
            if (request.Operation != "apply" && request.Operation != "restore") throw new InvalidDataException("Unknown operation");
            if (request.Identity != report.Identity) throw new InvalidOperationException("GPU identity changed");
            // One to 100 edits with no repeated key are accepted.
            if (request.Edits == null || request.Edits.Count == 0 || request.Edits.Count > 100 || request.Edits.Select(x => x.Key).Distinct().Count() != request.Edits.Count)
                throw new InvalidDataException("Invalid selection");

            foreach (GpuSettingEdit edit in request.Edits)
            {
                // The row must be supported and its current value must still match what was
                // reviewed. Apply also needs the request's target to equal the row's desired
                // value, and restore needs a saved original.
                GpuSettingRow row = report.Rows.SingleOrDefault(x => x.Key == edit.Key && x.Supported);
                if (row == null || !GpuPresetCatalog.Same(row.Current, edit.Expected)) throw new InvalidOperationException("Settings changed since review");
                if (request.Operation == "apply" && row.Desired != edit.Desired) throw new InvalidDataException("Unexpected target value");
                if (request.Operation == "restore" && edit.Original == null) throw new InvalidDataException("Missing original value");
            }

            // Write failures are recorded per setting instead of aborting, so later edits still
            // run and Commit is reached.
            List<string> attempts = new List<string>();
            foreach (GpuSettingEdit edit in request.Edits)
            {
                GpuSettingRow row = report.Rows.Single(x => x.Key == edit.Key);
                GpuSettingValue value = request.Operation == "restore" ? edit.Original
                    : new GpuSettingValue { Exists = true, Value = row.Desired };
                try
                {
                    driver.Write(row, value);
                    attempts.Add(row.Title + ": submitted");
                }
                catch (Exception ex) { attempts.Add(row.Title + ": not changed (" + ex.Message + ")"); }
            }
            driver.Commit();

            // Verification uses a fresh read: the row must exist, be supported and match existence
            // and value. A restore must also match the predefined flag and location, so an equal
            // number stored differently needs attention.
            GpuDriverReport after = driver.Read();
            after.Success = true;
            foreach (GpuSettingEdit edit in request.Edits)
            {
                GpuSettingRow row = after.Rows.SingleOrDefault(x => x.Key == edit.Key);
                GpuSettingValue expected = request.Operation == "restore" ? edit.Original
                    : new GpuSettingValue { Exists = true, Value = edit.Desired };
                bool verified = row != null && row.Supported && row.Current.Exists == expected.Exists
                    && (!expected.Exists || row.Current.Value == expected.Value)
                    && (request.Operation != "restore" || row.Current.Predefined == expected.Predefined && row.Current.Location == expected.Location);
                if (!verified) after.Success = false;
                after.Results.Add((row == null ? edit.Key : row.Title) + (verified ? ": verified" : ": needs attention"));
            }
            after.Technical = string.Join("\r\n", attempts);
            after.Message = after.Success ? "Selected driver values were verified. Restart your games to use the changes."
                : "Some changes could not be verified. Your original settings remain saved for Restore.";
            return after;
        }
    }

    static class GpuNativeLibrary
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)] public static extern IntPtr GetProcAddress(IntPtr module, string name);

        public static IntPtr Load(string file)
        {
            // Only a 64-bit process continues. The library is loaded by its full path in the
            // system directory.
            if (IntPtr.Size != 8) throw new InvalidOperationException("64-bit Windows is required");
            IntPtr module = LoadLibraryEx(Path.Combine(Environment.SystemDirectory, file), IntPtr.Zero, 0x00000800);
            if (module == IntPtr.Zero) throw new InvalidOperationException("Vendor driver library unavailable");
            return module;
        }

        /// <summary>
        /// A null pointer, such as a missing export or an id the library does not resolve, throws
        /// instead of yielding a delegate.
        /// </summary>
        public static T Function<T>(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) throw new InvalidOperationException("Driver function unavailable");
            return (T)(object)Marshal.GetDelegateForFunctionPointer(ptr, typeof(T));
        }

        public static T Slot<T>(IntPtr obj, int slot)
        {
            if (obj == IntPtr.Zero) throw new InvalidOperationException("Driver interface unavailable");
            // Treats obj as an interface pointer whose first field is its vtable; entry slot sits
            // at slot times the pointer size. Example: slot 7 in a 64-bit process is read at byte
            // 56 of the vtable.
            return Function<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), slot * IntPtr.Size));
        }

        /// <summary>
        /// Identity is the vendor plus the PNP device IDs of each controller whose name contains
        /// the vendor text, sorted ordinally so WMI enumeration order does not change it. Any
        /// vendor other than "NVIDIA" matches on "AMD". Throws when none match.
        /// </summary>
        public static string Identity(string vendor)
        {
            List<string> ids = new List<string>();
            using (ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT Name,PNPDeviceID FROM Win32_VideoController"))
            using (ManagementObjectCollection rows = search.Get())
                foreach (ManagementObject row in rows)
                {
                    string name = Convert.ToString(row["Name"]);
                    if (name.IndexOf(vendor == "NVIDIA" ? "NVIDIA" : "AMD", StringComparison.OrdinalIgnoreCase) >= 0)
                        ids.Add(Convert.ToString(row["PNPDeviceID"]));
                }
            if (ids.Count == 0) throw new InvalidOperationException("Matching GPU not detected");
            ids.Sort(StringComparer.Ordinal);
            return vendor + "|" + String.Join("|", ids);
        }
    }

    public sealed class NvidiaProfileDriver : IGpuProfileDriver, IDisposable
    {
        const int Size = 12320, IdOffset = 4100, TypeOffset = 4104, LocationOffset = 4108, PredefinedOffset = 4112, CurrentOffset = 8220;
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr Query(uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Init();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Create(out IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Session(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Reset(IntPtr session, IntPtr profile, uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Base(IntPtr session, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Get(IntPtr session, IntPtr profile, uint id, IntPtr setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Set(IntPtr session, IntPtr profile, IntPtr setting);
        readonly Query query;
        IntPtr session, profile;
        readonly string identity;
        /// <summary>
        /// The library is entered through one export; every other function is obtained by passing a
        /// numeric id to it.
        /// </summary>
        T Api<T>(uint id) { return GpuNativeLibrary.Function<T>(query(id)); }

        static void Ok(int code) { if (code != 0) throw new InvalidOperationException("NVAPI status " + code); }

        public NvidiaProfileDriver()
        {
            // Identity comes first, so a machine without an NVIDIA controller fails before the
            // library loads. If Reload fails, Dispose gives up the session created just before.
            identity = GpuNativeLibrary.Identity("NVIDIA");
            IntPtr library = GpuNativeLibrary.Load("nvapi64.dll");
            query = GpuNativeLibrary.Function<Query>(GpuNativeLibrary.GetProcAddress(library, "nvapi_QueryInterface"));
            Ok(Api<Init>(0x0150E828)());
            Ok(Api<Create>(0x0694D52E)(out session));
            try { Reload(); }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Read calls this every time, so session and profile are reacquired before each read.
        /// </summary>
        private void Reload()
        {
            Ok(Api<Session>(0x375DBD6B)(session));
            Ok(Api<Base>(0xDA8466A0)(session, out profile));
        }

        /// <summary>
        /// Returns zeroed unmanaged memory holding a header value at offset 0 and the setting id at
        /// IdOffset; each caller frees it in a finally.
        /// </summary>
        static IntPtr Buffer(uint id)
        {
            IntPtr pointer = Marshal.AllocHGlobal(Size);
            Marshal.Copy(new byte[Size], 0, pointer, Size);
            Marshal.WriteInt32(pointer, 0x00013020);
            Marshal.WriteInt32(pointer, IdOffset, (int)id);
            return pointer;
        }

        public GpuDriverReport Read()
        {
            Reload();
            GpuDriverReport report = new GpuDriverReport { Vendor = "NVIDIA", Identity = identity, Available = true, Success = true,
                Message = "Global driver settings read. Review your choices before applying." };
            foreach (GpuSettingRow row in GpuPresetCatalog.Nvidia())
            {
                IntPtr pointer = Buffer(row.Id);
                try
                {
                    int status = Api<Get>(0x73BF8338)(session, profile, row.Id, pointer);
                    if (status == 0 && Marshal.ReadInt32(pointer, TypeOffset) == 0)
                    {
                        row.Current = new GpuSettingValue { Exists = true, Value = (uint)Marshal.ReadInt32(pointer, CurrentOffset),
                            Predefined = Marshal.ReadInt32(pointer, PredefinedOffset) != 0, Location = (uint)Marshal.ReadInt32(pointer, LocationOffset) };
                        row.Supported = true;
                        row.State = row.Current.Predefined || row.Current.Location != 0 ? "Driver default" : "Custom global value";
                    }
                    else if (status == unchecked((int)0xFFFFFF60))
                    {
                        row.Current = new GpuSettingValue(); row.Supported = true; row.State = "Not set globally";
                    }
                    else
                    {
                        // Other failures keep the row in the report but deselected, so it is not
                        // offered for change.
                        row.State = "Unavailable in this driver"; row.Selected = false;
                    }
                    report.Rows.Add(row);
                }
                finally { Marshal.FreeHGlobal(pointer); }
            }
            return report;
        }

        public void Write(GpuSettingRow row, GpuSettingValue value)
        {
            // A value that should not exist or has a non-zero location goes to the first
            // Reset-shaped function, which also accepts the status Read treats as not set. A
            // predefined value goes to the second one. Anything else is written as type 0 with its
            // number at CurrentOffset. Example: restoring an original captured as not set takes
            // the first branch.
            if (!value.Exists || value.Location != 0)
            {
                int reset = Api<Reset>(0xE4A26362)(session, profile, row.Id);
                if (reset != unchecked((int)0xFFFFFF60)) Ok(reset);
                return;
            }
            if (value.Predefined) { Ok(Api<Reset>(0x53F0381E)(session, profile, row.Id)); return; }
            IntPtr pointer = Buffer(row.Id);
            try
            {
                Marshal.WriteInt32(pointer, TypeOffset, 0);
                Marshal.WriteInt32(pointer, CurrentOffset, unchecked((int)value.Value));
                Ok(Api<Set>(0x577DD202)(session, profile, pointer));
            }
            finally { Marshal.FreeHGlobal(pointer); }
        }

        public void Commit() { Ok(Api<Session>(0xFCBC7E14)(session)); }
        public void Dispose()
        {
            // Zeroing session makes a second Dispose do nothing.
            if (session != IntPtr.Zero) { Api<Session>(0xDAD9CFF8)(session); session = IntPtr.Zero; }
        }
    }

    public sealed class AmdProfileDriver : IGpuProfileDriver, IDisposable
    {
        /// <summary>
        /// Version, Init and Terminate are plain exports; the StdCall delegates are interface
        /// methods whose first argument is the interface pointer itself.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Version(out ulong version);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Init(ulong version, out IntPtr system);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Terminate();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Ptr(IntPtr self, out IntPtr value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint UInt(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int At(IntPtr self, uint index, out IntPtr value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Feature(IntPtr self, IntPtr gpu, out IntPtr value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int ReadInt(IntPtr self, out int value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int ReadBool(IntPtr self, out byte value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetInt(IntPtr self, int value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetBool(IntPtr self, byte value);
        IntPtr system, services;
        Terminate terminate;
        /// <summary>
        /// Keys are "adapterIndex:settingKey"; owned records every acquired pointer for Dispose.
        /// </summary>
        readonly Dictionary<string, IntPtr> features = new Dictionary<string, IntPtr>();
        readonly List<IntPtr> owned = new List<IntPtr>();
        readonly string identity;

        static void Ok(int code) { if (code != 0) throw new InvalidOperationException("ADLX status " + code); }
        void Own(IntPtr p) { if (p != IntPtr.Zero) owned.Add(p); }

        public AmdProfileDriver()
        {
            identity = GpuNativeLibrary.Identity("AMD");
            IntPtr module = GpuNativeLibrary.Load("amdadlx64.dll");
            ulong version;
            // The version the library reports is passed back to initialization; terminate is kept
            // so Dispose can end the session.
            Ok(GpuNativeLibrary.Function<Version>(GpuNativeLibrary.GetProcAddress(module, "ADLXQueryFullVersion"))(out version));
            terminate = GpuNativeLibrary.Function<Terminate>(GpuNativeLibrary.GetProcAddress(module, "ADLXTerminate"));
            Ok(GpuNativeLibrary.Function<Init>(GpuNativeLibrary.GetProcAddress(module, "ADLXInitialize"))(version, out system));
            try
            {
                // Interfaces come from fixed vtable slots: services from slot 7 of system, the
                // adapter list from slot 1, and its count from slot 3. Anything but exactly one
                // adapter throws, so feature keys always begin "0:".
                Ok(GpuNativeLibrary.Slot<Ptr>(system, 7)(system, out services)); Own(services);
                IntPtr list;
                Ok(GpuNativeLibrary.Slot<Ptr>(system, 1)(system, out list)); Own(list);
                uint adapters = GpuNativeLibrary.Slot<UInt>(list, 3)(list);
                if (adapters != 1) throw new InvalidOperationException("Automatic global changes require one AMD adapter; review multi-adapter settings in AMD Software.");
                for (uint a = 0; a < adapters; a++)
                {
                    IntPtr gpu; Ok(GpuNativeLibrary.Slot<At>(list, 11)(list, a, out gpu)); Own(gpu);
                    foreach (GpuSettingRow setting in GpuPresetCatalog.Amd())
                    {
                        IntPtr feature;
                        // The catalog row's Id serves as the vtable slot on services that returns
                        // this setting's feature interface. Features reporting support through
                        // slot 3 are kept; others go to the slot-1 call Dispose makes for owned
                        // pointers.
                        int status = GpuNativeLibrary.Slot<Feature>(services, (int)setting.Id)(services, gpu, out feature);
                        if (status != 0 || feature == IntPtr.Zero) continue;
                        byte supported;
                        if (GpuNativeLibrary.Slot<ReadBool>(feature, 3)(feature, out supported) == 0 && supported != 0)
                        {
                            Own(feature); features.Add(a + ":" + setting.Key, feature);
                        }
                        else GpuNativeLibrary.Slot<UInt>(feature, 1)(feature);
                    }
                }
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Mode keys hold an integer; the others are flags handled as a byte.
        /// </summary>
        static bool IsMode(string key) { return key == "aa" || key == "tess" || key == "vsync"; }
        static int ReadSlot(string key) { return key == "vsync" ? 5 : 4; }
        static int WriteSlot(string key)
        {
            switch (key)
            {
                case "frtc": case "boost": return 7;
                case "chill": return 8;
                case "aa": return 7;
                case "aniso": case "tess": case "vsync": return 6;
                default: return 5;
            }
        }

        /// <summary>
        /// Reports only features collected at construction; no interfaces are acquired here.
        /// </summary>
        public GpuDriverReport Read()
        {
            GpuDriverReport report = new GpuDriverReport { Vendor = "AMD", Identity = identity, Available = true, Success = true,
                Message = "Supported global Radeon settings read. Game profiles may override them." };
            foreach (KeyValuePair<string, IntPtr> item in features)
            {
                string key = item.Key.Substring(item.Key.IndexOf(':') + 1);
                GpuSettingRow row = GpuPresetCatalog.Amd().Single(x => x.Key == key);
                // Example: "0:chill" gives key "chill", row key "0:chill" and device "AMD adapter
                // 1", appended to the title. Write looks up features by the prefixed key.
                row.Key = item.Key; row.Device = "AMD adapter " + (int.Parse(item.Key.Substring(0, item.Key.IndexOf(':'))) + 1);
                row.Title += " · " + row.Device;
                int value;
                if (IsMode(key)) Ok(GpuNativeLibrary.Slot<ReadInt>(item.Value, ReadSlot(key))(item.Value, out value));
                else { byte enabled; Ok(GpuNativeLibrary.Slot<ReadBool>(item.Value, 4)(item.Value, out enabled)); value = enabled; }
                row.Current = new GpuSettingValue { Exists = true, Value = (uint)value };
                row.Supported = true; row.State = "Available";
                report.Rows.Add(row);
            }
            // Catalog settings with no collected feature are still listed, deselected, so the user
            // sees them as unavailable.
            foreach (GpuSettingRow template in GpuPresetCatalog.Amd())
            {
                if (features.Keys.Any(x => x.EndsWith(":" + template.Key))) continue;
                template.Selected = false;
                template.State = "Unavailable on this GPU / driver";
                report.Rows.Add(template);
            }
            return report;
        }

        public void Write(GpuSettingRow row, GpuSettingValue value)
        {
            // Every AMD row reads back as existing, so a backup with Exists false is rejected;
            // predefined and location are not used here.
            if (!value.Exists) throw new InvalidOperationException("Invalid AMD backup");
            IntPtr feature = features[row.Key];
            string key = row.Key.Substring(row.Key.IndexOf(':') + 1);
            if (IsMode(key)) Ok(GpuNativeLibrary.Slot<SetInt>(feature, WriteSlot(key))(feature, unchecked((int)value.Value)));
            else Ok(GpuNativeLibrary.Slot<SetBool>(feature, WriteSlot(key))(feature, (byte)value.Value));
        }

        public void Commit() { }
        public void Dispose()
        {
            // Pointers are handed to slot 1 in reverse order of acquisition, each failure
            // swallowed so the rest still run. terminate runs once, since system is then zeroed.
            for (int i = owned.Count - 1; i >= 0; i--)
            {
                try { GpuNativeLibrary.Slot<UInt>(owned[i], 1)(owned[i]); } catch { }
            }
            owned.Clear();
            if (system != IntPtr.Zero) { terminate(); system = IntPtr.Zero; }
        }
    }
}
