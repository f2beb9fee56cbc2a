using System.Collections.Generic;

namespace TorlaVo
{
    public sealed class GamingAnalysis
    {
        // Keyed by the Gaming page's tile index; only indexes that have a tile may appear.
        public Dictionary<int, string> Statuses = new Dictionary<int, string>();
    }

    public static class GamingOptimizer
    {
        /// <summary>
        /// Reads the tile statuses through MainForm.DetectGamingStatus. Slots 0 and 3 are left out
        /// because they have no tile; the Step 3 selectors show them.
        /// </summary>
        public static GamingAnalysis Analyze()
        {
            string[] all = MainForm.DetectGamingStatus();
            var analysis = new GamingAnalysis();
            foreach (int index in new[] { 1, 2, 4, 5, 6, 7 }) analysis.Statuses[index] = all[index];
            return analysis;
        }
    }
}
