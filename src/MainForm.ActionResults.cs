using System;
using System.Windows.Forms;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// PcBoostTools reports a failure in the text it returns ("ERROR:", "CANCELLED",
        /// "TIMEOUT:"); an empty reply counts as one too.
        /// </summary>
        static bool ActionReportedFailure(string result)
        {
            return string.IsNullOrWhiteSpace(result) || result.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase) || result.StartsWith("CANCELLED", StringComparison.OrdinalIgnoreCase) || result.StartsWith("TIMEOUT:", StringComparison.OrdinalIgnoreCase);
        }
    }
}
