/*
 * Measures physical memory through the VisualBasic ComputerInfo class into a MemorySnapshot that
 * carries a ready-made summary line. DiskSlot pairs a disk counter with the name shown on its
 * meter.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.VisualBasic.Devices;

namespace TorlaVo
{
    public class MemorySnapshot
    {
        public double LoadPercent;
        public long TotalBytes, AvailableBytes;
        public string Summary;
    }

    public static class MemoryCleaner
    {
        public static MemorySnapshot Measure()
        {
            ComputerInfo info = new ComputerInfo();
            MemorySnapshot snapshot = new MemorySnapshot { TotalBytes = (long)info.TotalPhysicalMemory, AvailableBytes = (long)info.AvailablePhysicalMemory };
            long used = snapshot.TotalBytes - snapshot.AvailableBytes;
            // A total of 0 gives a 0% load instead of dividing by zero. With 16 GiB total and 4
            // GiB available: 12 GiB used, 75%, and the summary "12.0 GiB of 16.0 GiB in use (75%)
            // ·  4.0 GiB available".
            snapshot.LoadPercent = snapshot.TotalBytes == 0 ? 0 : 100.0 * used / snapshot.TotalBytes;
            snapshot.Summary = Gib(used) + " of " + Gib(snapshot.TotalBytes) + " in use (" + (int)snapshot.LoadPercent + "%)  ·  " + Gib(snapshot.AvailableBytes) + " available";
            return snapshot;
        }

        /// <summary>
        /// Divides by 2^30 and formats with the invariant culture, so the decimal separator is
        /// always a dot.
        /// </summary>
        static string Gib(long bytes) { return (bytes / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GiB"; }
    }

    // One "% Disk Time" counter of LiveMetrics, with the short drive name shown on its meter.
    internal class DiskSlot
    {
        public string Name = "Disk";
        public PerformanceCounter Counter;
    }
}
