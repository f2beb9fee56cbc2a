using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TorlaVo.Tests
{
    // The main window as Program.Main builds it once the licence check has passed, running on its
    // own UI thread for the whole test run; tests act on it through Do, Click and WaitFor.
    public sealed class Window : IDisposable
    {
        public static Window Instance { get { lock (typeof(Window)) return instance ?? (instance = new Window()); } }
        static Window instance;
        public MainForm Form;
        public readonly CustomerSettings Settings = CustomerSettings.Open();
        // What Program.Main would write to crash.log.
        public readonly List<Exception> Errors = new List<Exception>();
        readonly Thread ui;

        Window()
        {
            // The program starts in the host root (stubs/host), but the runner moves to the tests' folder.
            System.IO.Directory.SetCurrentDirectory(Environment.GetEnvironmentVariable("GARTEMEX_HOST"));
            var ready = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                Application.ThreadException += (s, e) => { lock (Errors) Errors.Add(e.Exception); };
                Form = new MainForm(new Controller(new WindowsPower(), Settings), Settings, true);
                Form.Shown += (s, e) => ready.Set();
                Application.Run(Form);
            });
            // Mono waits at exit for a UI thread that still runs its loop, so the loop is ended first.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { Form.BeginInvoke((Action)Application.ExitThread); ui.Join(10000); };
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(ready.WaitOne(120000), "The main window was not shown.");
            // Start-up is over when the cover that hides the first layout has gone.
            WaitFor(() => !Controls<Control>(Form).Any(c => c.GetType().Name == "StartupBackdrop" && c.Visible), 120);
        }

        public T Do<T>(Func<T> work) { return (T)Form.Invoke(work); }
        public void Do(Action work) { Form.Invoke(work); }
        // Clicks without waiting, since a click may open a modal dialog.
        public void Click(Button button) { Form.BeginInvoke((Action)button.PerformClick); }
        public void Click(string text, Control root = null) { Click(Button(text, root)); }

        public void WaitFor(Func<bool> condition, int seconds = 60)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!Do(condition))
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("The window did not reach the expected state.");
                Thread.Sleep(100);
            }
        }

        public static IEnumerable<T> Controls<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T) yield return (T)child;
                foreach (T nested in Controls<T>(child)) yield return nested;
            }
        }

        public Button Button(string text, Control root = null)
        {
            return Do(() => Controls<Button>(root ?? Form).First(b => b.Text == text));
        }

        // Opens a page from its sidebar button and returns it.
        public TabPage Open(string page)
        {
            // A sidebar button only selects its page, so the click can run to its end here.
            Do(() => Controls<Button>(Form).First(b => b.Text.EndsWith("  " + page)).PerformClick());
            WaitFor(() => Form.Pages.SelectedTab != null && Form.Pages.SelectedTab.Visible);
            return Do(() => Form.Pages.SelectedTab);
        }

        public TabPage Page(string text) { return Do(() => Form.Pages.TabPages.Cast<TabPage>().First(p => p.Text == text)); }

        // Answers the next modal dialog (a message box or the program's own dialog) whose text
        // contains the given words, and returns the words it showed.
        public string Answer(string contains, DialogResult result, int seconds = 60)
        {
            string shown = null;
            WaitFor(() =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible && Text(f).Contains(contains));
                if (dialog == null) return false;
                shown = Text(dialog);
                dialog.DialogResult = result;
                return true;
            }, seconds);
            return shown;
        }

        public static string Text(Control root)
        {
            // Mono's message box draws its text itself and keeps it in a private field.
            var message = root.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return root.Text + "\n" + (message == null ? "" : message.GetValue(root) + "\n") + string.Join("\n", Controls<Control>(root).Where(c => c.Visible || c is Label).Select(c => c.Text));
        }

        public void Dispose() { }
    }
}
