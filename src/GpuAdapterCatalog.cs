using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TorlaVo
{
    /// <summary>
    /// The hardware adapters DXGI exposes, with the LUID in the form the "GPU Engine" counter
    /// instances carry ("0x" high part "_0x" low part).
    /// </summary>
    public static class GpuAdapterCatalog
    {
        [DllImport("dxgi.dll")] static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int EnumAdapters(IntPtr self, uint index, out IntPtr adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetDesc(IntPtr self, IntPtr desc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint Release(IntPtr self);

        public static List<GpuAdapterInfo> Enumerate()
        {
            List<GpuAdapterInfo> adapters = new List<GpuAdapterInfo>();
            Guid iid = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
            IntPtr factory;
            // Without dxgi.dll the list stays empty and LiveMetrics falls back to the WMI names.
            try { if (CreateDXGIFactory1(ref iid, out factory) != 0) return adapters; }
            catch (DllNotFoundException) { return adapters; }
            // DXGI_ADAPTER_DESC1: Description @0, VendorId @256, three SIZE_T memory sizes, then
            // AdapterLuid (low, high) and Flags.
            int luidOffset = 272 + 3 * IntPtr.Size;
            IntPtr desc = Marshal.AllocHGlobal(luidOffset + 16);
            try
            {
                IntPtr adapter;
                // Slot 12 is EnumAdapters1; it fails once the index passes the last adapter.
                for (uint i = 0; GpuNativeLibrary.Slot<EnumAdapters>(factory, 12)(factory, i, out adapter) == 0; i++)
                {
                    int status = GpuNativeLibrary.Slot<GetDesc>(adapter, 10)(adapter, desc);
                    GpuNativeLibrary.Slot<Release>(adapter, 2)(adapter);
                    // Flag 2 is the software adapter (Microsoft Basic Render Driver), which never gets a bar.
                    if (status != 0 || (Marshal.ReadInt32(desc, luidOffset + 8) & 2) != 0) continue;
                    adapters.Add(new GpuAdapterInfo { Name = Marshal.PtrToStringUni(desc), VendorId = (uint)Marshal.ReadInt32(desc, 256),
                        Luid = "0x" + Marshal.ReadInt32(desc, luidOffset + 4).ToString("X8") + "_0x" + Marshal.ReadInt32(desc, luidOffset).ToString("X8") });
                }
            }
            finally { Marshal.FreeHGlobal(desc); GpuNativeLibrary.Slot<Release>(factory, 2)(factory); }
            return adapters;
        }
    }
}
