using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TorlaVo.Tests
{
    public class WindowTests
    {
        [Fact]
        public void StartsAndOpensEveryPageFromTheSidebar()
        {
            var w = Window.Instance;
            // Start-up read the active plan into the CPU card.
            w.WaitFor(() => w.Form.Controls.Count > 0 && !Window.Text(w.Form).Contains("Reading power plan..."));
            foreach (string name in new[] { "Dashboard", "Windows Debloater", "Gaming", "Windows", "Cooling & checks", "Activity & recovery", "Prerequisites", "System tools", "PC Boost", "Tips" })
            {
                TabPage page = w.Open(name);
                Assert.True(w.Do(() => Window.Controls<Card>(page).Count(c => c.Visible) > 0), name + " shows no card.");
            }
            Assert.Empty(w.Errors);
        }
    }
}
