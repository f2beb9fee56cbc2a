/*
 * Runs the form's startup sequence and keeps its hardware specifications and dashboard status up
 * to date. RunStarted starts the soundtrack and live metrics, then loads hardware details and
 * dashboard status at the same time. While the startup cover is shown, it waits for a first
 * metrics sample, fades the window out, hides the cover and fades it back in. Hardware detection
 * and status reading run on worker threads, and their results are written to the controls only if
 * the form still exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        // ===================== STARTUP =====================
        private async Task RunStarted()
        {
            string soundtrackError;
            // If the soundtrack fails to start, both audio controls are disabled and the error
            // goes into the mute button's help text, so the reason can still be seen.
            if (soundtrack.Start(out soundtrackError))
            {
                if (soundtrackStatus != null) soundtrackStatus.Text = "PLAYING  ·  15%";
                if (soundtrackMute != null) soundtrackMute.Enabled = true;
                if (soundtrackVolume != null) soundtrackVolume.Enabled = true;
            }
            else
            {
                if (soundtrackStatus != null) soundtrackStatus.Text = "AUDIO UNAVAILABLE";
                if (soundtrackMute != null)
                {
                    soundtrackMute.Enabled = false;
                    SetHelp(soundtrackMute, "The soundtrack could not be started: " + soundtrackError);
                }
                if (soundtrackVolume != null) soundtrackVolume.Enabled = false;
            }
            LiveMetrics.Start();
            RefreshState();
            // Both tasks are started before either is awaited, so detection and status reading
            // overlap, and WhenAll resumes once both have finished.
            var hardwareTask = LoadHardware();
            var dashboardStatusTask = RefreshDashboardStatus();
            await Task.WhenAll(hardwareTask, dashboardStatusTask);
            // Deliberately inside the startup cover: by the time the window
            // is revealed, the CPU and RAM meters already hold real values.
            if (startupCover != null)
            {
                DateTime giveUp = DateTime.UtcNow.AddSeconds(4.0);
                // An UpdatedAt of DateTime.MinValue is taken to mean no sample has arrived yet.
                // Polling every 100 ms against a four-second limit allows about 40 checks before
                // the cover is removed anyway.
                while (LiveMetrics.Current.UpdatedAt == DateTime.MinValue
                    && DateTime.UtcNow < giveUp && !IsDisposed)
                {
                    await Task.Delay(100);
                }
                if (!IsDisposed)
                {
                    for (int step = 0; step < 5 && !IsDisposed; step++)
                    {
                        // The fade-out steps through opacities 1.0, 0.88, 0.76, 0.64 and 0.52, 25
                        // ms apart.
                        Opacity = 1.0 - step * 0.12;
                        await Task.Delay(25);
                    }
                    if (!IsDisposed)
                    {
                        startupCover.Visible = false;
                        RefreshLiveMetersOnStartup();
                        for (int step = 0; step < 5 && !IsDisposed; step++)
                        {
                            Opacity = 0.52 + step * 0.12;
                            await Task.Delay(25);
                        }
                        Opacity = 1.0;
                    }
                }
            }
            if (!IsDisposed)
            {
                // A short pause after the window appears, before the debloater preload and version
                // check begin.
                await Task.Delay(300);
                PreloadDebloaterStatus();
                CheckForNewVersionOnStartup();
            }
        }

        // ============================================================
        //  LIVE PC METRICS — CPU & RAM meters
        // ============================================================
        private IEnumerable<LiveMetersPanel> FindLiveMeters(Control host)
        {
            // The search is depth-first: each meter is yielded before any meters nested inside it,
            // at every level of the control tree.
            foreach (Control child in host.Controls)
            {
                LiveMetersPanel meter = child as LiveMetersPanel;
                if (meter != null)
                    yield return meter;
                foreach (LiveMetersPanel nested in FindLiveMeters(child))
                    yield return nested;
            }
        }

        private async Task RefreshHardware()
        {
            // The readingHardware flag stops overlapping reads, so a refresh that arrives during a
            // read returns at once.
            if (readingHardware) return;
            readingHardware = true;
            try
            {
                specifications.Text = "Reading specifications from Windows...";
                var h = await Task.Run(() => HardwareInfo.Detect());
                // The form may have closed while detection ran on the worker thread, so no control
                // is touched afterwards.
                if (IsDisposed || Disposing) return;
                if (savedSettings != null && !string.IsNullOrEmpty(h.CpuKey))
                {
                    // A base frequency saved for this CPU key replaces the detected one, and the
                    // source label is changed to match.
                    uint? b = savedSettings.Base(h.CpuKey);
                    if (b.HasValue)
                    {
                        h.BaseMHz = b;
                        h.BaseSource = "Customer-confirmed base frequency";
                    }
                }
                hardware = h;
                specifications.Text = h.Report;
                recommendations.Text = h.Recommendations;
                UpdateBaseDisplay();
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing)
                    specifications.Text = "Specifications could not be loaded. " + ex.Message;
            }
            finally
            {
                // Runs on every exit, including the early return and the catch path, so later
                // refreshes are never blocked.
                readingHardware = false;
            }
        }

        private async void RefreshSpecifications_Click(object sender, EventArgs e)
        {
            await LoadHardware();
        }

        private EventHandler CreateSpecRefreshHandler(RichTextBox spec, RichTextBox advice)
        {
            // After loading, the handler copies the main form's specification and advice text into
            // the two given boxes.
            return async (sender, e) =>
            {
                await LoadHardware();
                spec.Text = specifications.Text;
                advice.Text = recommendations.Text;
            };
        }

        // ===================== HARDWARE =====================
        private Task LoadHardware()
        {
            return RefreshHardware();
        }

        // ============================================================
        //  DASHBOARD
        // ============================================================
        private static Action<DateTime> CreateRefreshedAtUpdater(Label refreshedAt)
        {
            return delegate (DateTime updated)
            {
                // The label may be disposed before the metrics callback fires, so it is checked
                // first.
                if (!refreshedAt.IsDisposed)
                    refreshedAt.Text = LiveMetrics.FormatRefreshLabel(updated);
            };
        }

        private EventHandler CreateFreeRamHandler(Button ramBtn)
        {
            return async delegate (object sender, EventArgs e)
            {
                // The button stays disabled while DoReleaseRam runs on a worker thread, which
                // blocks repeat clicks. The string it returns is then shown.
                ramBtn.Enabled = false;
                ramBtn.Text = "Releasing...";
                ramQuickLabel.Text = "";
                string released = await Task.Run(() => DoReleaseRam());
                ramBtn.Enabled = true;
                ramBtn.Text = "⚡ FREE RAM NOW";
                ramQuickLabel.ForeColor = Color.FromArgb(100, 230, 140);
                ramQuickLabel.Text = "✔  " + released;
            };
        }

        private async void DashboardOrb_Click(object sender, EventArgs e)
        {
            // Clicks are ignored during a scan. The orb's Completed state decides whether this
            // click cleans the findings or starts a scan.
            if (scanning) return;
            if (dashboardOrb.Completed)
                await CleanSelectedFindings();
            else
                await RunScan();
        }

        private async Task RefreshDashboardStatus()
        {
            if (systemStatusText == null) return;
            try
            {
                string status = await Task.Run(() => ReadDashboardStatus());
                if (!IsDisposed && !Disposing)
                {
                    if (string.IsNullOrWhiteSpace(status))
                        status = "Live readings are not available yet.";
                    systemStatusText.Text = status;
                    if (pcPulseText != null)
                    {
                        // Empty lines are dropped before counting. For example, "a\n\nb\nc\nd"
                        // gives four lines, so the pulse shows "a\nb\nc". Text with three lines or
                        // fewer is shown exactly as received.
                        string[] lines = status.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        pcPulseText.Text = lines.Length > 3 ? string.Join("\n", lines, 0, 3) : status;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing)
                {
                    systemStatusText.Text = "Live system status is unavailable.\n" + ex.Message;
                    if (pcPulseText != null)
                        pcPulseText.Text = "Live readings are unavailable on this computer. You can still run the system scan.";
                }
            }
        }
    }
}
