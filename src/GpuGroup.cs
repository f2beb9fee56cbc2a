/*
 * Keeps one adapter's performance counters together under its identifier. Counter keys match
 * case-insensitively, so names that differ only in letter case share one slot.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace TorlaVo
{
    internal class GpuGroup
    {
        public string Name = "GPU";
        public string Luid = "";
        public bool Static;
        public bool IsNvidia;
        public Dictionary<string, PerformanceCounter> Ctrs = new Dictionary<string, PerformanceCounter>(System.StringComparer.OrdinalIgnoreCase);
    }
}
