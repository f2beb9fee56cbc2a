using System.Linq;
using System.Windows.Forms;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        private DebloatOption FindDebloaterFeature(string id) { return debloaterFeatures.FirstOrDefault(f => f.Id == id); }
        // Resetting WSL also turns off Virtual Machine Platform, so that reset gets its own warning.
        private static bool IsWslFeature(DebloatOption f) { return f.Id == "EnableWindowsSubsystemForLinux"; }
        // Matches the Copilot FeatureId in the bundled Features.json; its reset also restores the app.
        private static bool IsCopilotFeature(DebloatOption f) { return f.Id == "DisableCopilot"; }
        // The same Copilot ids DebloaterStoreUri sends to the Store product page.
        private static bool IsCopilotApp(DebloatOption a) { return a.Id == "XP9CXNGPPJ97XX" || a.Id == "Microsoft.Copilot"; }
    }
}
