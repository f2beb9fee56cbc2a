/*
 * Lays out a CPU settings card, builds and lays out a service-grouping card that reads, changes
 * and restores a registry threshold, and adds support buttons. The CPU layout reads the
 * custom-frequency toggle to choose a tall (230) or short (140) card and shows or hides the
 * frequency controls to match. The service-grouping layout then copies the position and size of
 * the card passed to it, placing itself alongside. Service grouping keeps a backup under the
 * ServiceGroupingBackup key: Apply captures it before writing, and Restore needs it and deletes it
 * only after a result starting with "APPLIED:".
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TorlaVo {
    public partial class MainForm : Form {
        /// <summary>
        /// Places the card's children, found by field, Tag string or button caption. Width is half
        /// the parent's client width minus 78, with a floor of 320: a 1000-pixel parent gives (1000
        /// - 78) / 2 = 461.
        /// </summary>
        private void LayoutSplitCpuCard(Card card) {
            int width = Math.Max(320, (card.Parent.ClientSize.Width - 78) / 2);
            bool open = cpuCustomFrequencyToggle != null && cpuCustomFrequencyToggle.Checked;
            card.SetBounds(30, 145, width, open ? 230 : 140);

            // Every label is hidden first, so only the tagged labels handled here, plus the boost
            // note and hint shown later, stay visible.
            foreach (Label label in card.Controls.OfType<Label>()) {
                string tag = Convert.ToString(label.Tag);
                label.Visible = false;
                if (tag == "cpu-config-title") {
                    label.Visible = true;
                    label.SetBounds(14, 7, width - 235, 23);
                    label.Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold);
                }
                if (tag == "cpu-config-boost-label") {
                    label.Visible = true;
                    label.SetBounds(14, 36, 128, 20);
                    label.Font = new Font("Segoe UI", 8);
                }
                if (tag == "cpu-config-frequency-label") {
                    label.Visible = open;
                    label.Text = "MAX FREQUENCY";
                    label.SetBounds(14, 90, 105, 20);
                    label.Font = new Font("Segoe UI", 7.5f);
                }
                if (tag == "cpu-config-units") {
                    label.Visible = open;
                    label.Text = "MHz · 0 = unlimited";
                    label.SetBounds(230, 90, width - 240, 20);
                    label.Font = new Font("Segoe UI", 7.5f);
                }
            }
            if (cpuIdentity != null) { cpuIdentity.Visible = false; }
            if (applied != null) { applied.Visible = false; }

            boost.SetBounds(144, 31, 132, 25);
            boost.Font = new Font("Segoe UI Semibold", 8);
            boost.Visible = true;

            // The boost note is created once and found again by its tag on later layouts, so
            // repeated layouts do not add duplicate labels.
            Label boostTemperature = card.Controls.OfType<Label>().FirstOrDefault(l => Convert.ToString(l.Tag) == "cpu-boost-temperature");
            if (boostTemperature == null) {
                boostTemperature = LabelAt(card, "AC + battery. Boost may\r\nincrease CPU temperature.", 284, 32, 150, 28, 8, Color.FromArgb(255, 204, 125));
                boostTemperature.Tag = "cpu-boost-temperature";
                SetHelp(boostTemperature, "Enabling Processor Boost may increase CPU temperature and power consumption. If temperatures become excessive, switch Boost off.");
            }
            boostTemperature.Visible = true;
            // Math.Max keeps the width positive; at the 320 floor it is 320 - 298 = 22.
            boostTemperature.SetBounds(284, 32, Math.Max(1, width - 298), 28);
            boostTemperature.Font = new Font("Segoe UI", 7.5f);

            cpuCustomFrequencyToggle.SetBounds(14, 61, width - 28, 23);
            cpuCustomFrequencyToggle.Font = new Font("Segoe UI", 9);
            frequency.Visible = open;
            frequency.SetBounds(122, 87, 100, 25);
            frequency.Font = new Font("Segoe UI", 10);
            // This button is found by its caption only, so if the caption changes, the lookup
            // fails and layout skips the button.
            Button unlimitedButton = card.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "No frequency ceiling");
            if (unlimitedButton != null) {
                unlimitedButton.Visible = open;
                unlimitedButton.SetBounds(width / 2 + 4, 117, width / 2 - 18, 23);
                unlimitedButton.Font = new Font("Segoe UI Semibold", 7.5f);
            }
            baseButton.Visible = open;
            baseButton.SetBounds(14, 117, width / 2 - 18, 23);
            baseButton.Font = new Font("Segoe UI Semibold", 7.5f);
            // The restore and refresh buttons are cached on the first lookup by their full
            // captions. The cache is needed because their captions are shortened below, after
            // which a caption lookup would no longer match.
            if (compactCpuRestore == null) { compactCpuRestore = card.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Restore Original Settings"); }
            if (compactCpuRefresh == null) { compactCpuRefresh = card.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Refresh Current Settings"); }

            // The hint is created once and then only resized and shown or hidden with the
            // custom-frequency state.
            if (cpuFrequencyHint == null) {
                cpuFrequencyHint = LabelAt(card, "Above base: enable Boost. Below base: set a lower limit and turn Boost off.\r\nActual speed depends on your CPU, workload and power settings.", 14, 145, width - 28, 32, 8, Color.FromArgb(190, 216, 239));
                cpuFrequencyHint.Tag = "cpu-frequency-hint";
            }
            cpuFrequencyHint.Visible = open;
            cpuFrequencyHint.SetBounds(14, 145, width - 28, 32);

            // When the frequency section is open, the action row moves below the hint (177);
            // otherwise it sits directly under the toggle (87).
            int actionY = open ? 177 : 87;
            // Three equal buttons with 4-pixel gaps inside 14-pixel margins: width 461 gives (461
            // - 36) / 3 = 141, placed at x = 14, 159 and 304.
            int buttonWidth = (width - 36) / 3;
            Button[] actionButtons = { applyButton, compactCpuRestore, compactCpuRefresh };
            for (int i = 0; i < actionButtons.Length; i++) { if (actionButtons[i] != null) { actionButtons[i].Visible = true; actionButtons[i].SetBounds(14 + i * (buttonWidth + 4), actionY, buttonWidth, 24); actionButtons[i].Font = new Font("Segoe UI Semibold", 8); } }
            if (compactCpuRestore != null) { compactCpuRestore.Text = "Restore"; }
            if (compactCpuRefresh != null) { compactCpuRefresh.Text = "Refresh"; }

            status.Visible = true;
            // The status line sits 29 pixels under the action row, so it moves with the open or
            // closed state.
            status.SetBounds(14, actionY + 29, width - 28, 20);
            status.Font = new Font("Segoe UI", 7.5f);
            status.AutoEllipsis = true;

            Button details = card.Controls.OfType<Button>().FirstOrDefault(b => Convert.ToString(b.Tag) == "cpu-config-details");
            if (details != null) { details.Text = "PC details"; details.SetBounds(width - 105, 7, 92, 22); details.Font = new Font("Segoe UI Semibold", 7.5f); }
            // The info button and its Click handler are added only on the first layout, so the
            // message box does not open once per layout pass.
            if (cpuImportantInfo == null) {
                cpuImportantInfo = ButtonAt(card, "Important Info", 0, 0, 105, 22, true);
                cpuImportantInfo.Click += (s, e) => MessageBox.Show(this, "BOOST ON — A useful starting point for demanding work.\r\n\r\nBOOST OFF — An option to try for gaming when you want to reduce heat. Compare game performance: some games may run better with Boost on.\r\n\r\nWith strong cooling, you can also try Boost on for gaming. Always monitor CPU temperatures. If the CPU reaches 93–95°C while gaming, turn Boost off and check your cooling. Temperature limits differ by processor; also follow your CPU or PC manufacturer's guidance.", "Important CPU information", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            cpuImportantInfo.SetBounds(width - 216, 7, 105, 22);
            cpuImportantInfo.Font = new Font("Segoe UI Semibold", 7.5f);
            cpuImportantInfo.Visible = true;
            foreach (CardIcon icon in card.Controls.OfType<CardIcon>()) { icon.Visible = false; }
            SetHelp(boost, "Select Processor Boost, then Apply to both plugged-in and battery modes. Boost can increase temperature, power use and battery drain. Turning Boost on also selects an unlimited frequency ceiling.");
        }

        /// <summary>
        /// Creates the service card at fixed bounds that LayoutServiceGroupingCard later replaces.
        /// Apply starts disabled until Analyze succeeds. Restore is enabled only when a stored
        /// backup already exists, so it survives between runs.
        /// </summary>
        private void AddServiceGroupingCard(TabPage page) {
            serviceGroupingCard = new Card();
            serviceGroupingCard.Location = new Point(555, 145);
            serviceGroupingCard.Size = new Size(505, 140);
            serviceGroupingCard.Tag = "service-grouping-card";
            page.Controls.Add(serviceGroupingCard);

            // The backup key doubles as the card title and the dialog caption.
            LabelAt(serviceGroupingCard, ServiceGroupingBackup, 14, 7, 440, 24, 11, Color.White).Tag = "service-title";
            LabelAt(serviceGroupingCard, "Group Windows background services using your RAM capacity. Optional; restart required. Performance can vary.", 14, 35, 440, 36, 8, Color.FromArgb(190, 216, 239)).Tag = "service-description";
            serviceGroupingState = LabelAt(serviceGroupingCard, "Analyze to check the current value.", 14, 77, 440, 24, 8, Color.FromArgb(107, 211, 255));
            serviceGroupingState.AutoEllipsis = true;

            serviceGroupingAnalyze = ButtonAt(serviceGroupingCard, "Analyze", 14, 108, 130, 24, false);
            serviceGroupingApply = ButtonAt(serviceGroupingCard, "Apply", 150, 108, 130, 24, true);
            serviceGroupingRestore = ButtonAt(serviceGroupingCard, "Restore", 286, 108, 130, 24, false);
            serviceGroupingApply.Enabled = false;
            serviceGroupingRestore.Enabled = BoostBackupStore.Exists(ServiceGroupingBackup);

            // Analyze shows the first captured value in KB, or the default text when the value is
            // absent. Apply is allowed only for an absent or DWord value and only while no backup
            // exists, so a second Apply cannot overwrite the original backup. Any read error
            // disables Apply and shows the message.
            serviceGroupingAnalyze.Click += (s, e) => {
                try {
                    RegistryActionSnapshot before = PcBoostTools.CaptureServiceGroupingAction();
                    RegistryValueSnapshot value = before.Values[0];
                    serviceGroupingState.Text = value.Exists ? "Current threshold: " + Convert.ToString(value.Value) + " KB" : "Current threshold: Windows default";
                    serviceGroupingApply.Enabled = (!value.Exists || value.Kind == RegistryValueKind.DWord) && !BoostBackupStore.Exists(ServiceGroupingBackup);
                } catch (Exception ex) { serviceGroupingApply.Enabled = false; serviceGroupingState.Text = "Unable to read this setting: " + ex.Message; }
            };
            serviceGroupingApply.Click += (s, e) => {
                // Enabled is checked again before the confirmation, and any answer other than Yes
                // leaves everything unchanged.
                if (!serviceGroupingApply.Enabled || MessageBox.Show(this, "Adjust Windows service grouping using this PC's RAM capacity?\r\n\r\nThe original value will be backed up for Restore. Restart Windows afterwards. Grouping can reduce service isolation; it does not guarantee better performance.", ServiceGroupingBackup, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { return; }
                try {
                    // The original state is captured before the write. If the capture throws, the
                    // apply step never runs. The finally block re-reads the backup state, so
                    // Restore follows whatever was stored even after a failure.
                    BoostBackupStore.Capture(ServiceGroupingBackup, () => PcBoostTools.CaptureServiceGroupingAction());
                    string result = PcBoostTools.ApplyServiceGroupingAction();
                    serviceGroupingState.Text = result;
                    serviceGroupingApply.Enabled = false;
                    RecordRecent("Windows Service Grouping: " + result);
                } catch (Exception ex) { serviceGroupingState.Text = "Not applied: " + ex.Message; } finally { serviceGroupingRestore.Enabled = BoostBackupStore.Exists(ServiceGroupingBackup); }
            };
            serviceGroupingRestore.Click += (s, e) => {
                try {
                    // Errors from reading the backup or restoring it are caught and shown as
                    // "Restore unavailable".
                    string result = PcBoostTools.RestoreServiceGroupingAction(BoostBackupStore.Require<RegistryActionSnapshot>(ServiceGroupingBackup));
                    serviceGroupingState.Text = result;
                    // The backup is removed only for a result beginning with "APPLIED:", compared
                    // case-insensitively. Any other result keeps it so Restore can be tried again.
                    // After success, Apply stays disabled until the next Analyze.
                    if (result.StartsWith("APPLIED:", StringComparison.OrdinalIgnoreCase)) { BoostBackupStore.Remove(ServiceGroupingBackup); serviceGroupingRestore.Enabled = false; serviceGroupingApply.Enabled = false; }
                    RecordRecent("Windows Service Grouping Restore: " + result);
                } catch (Exception ex) { serviceGroupingState.Text = "Restore unavailable: " + ex.Message; }
            };
            SetHelp(serviceGroupingState, "Changes SvcHostSplitThresholdInKB using a RAM-based threshold. Restart required. Restore recovers the original value or removes it if it was originally absent.");
        }

        /// <summary>
        /// Places this card 18 pixels to the right of the given card, with the same top, width and
        /// height. Returns early if the card has not been built yet.
        /// </summary>
        private void LayoutServiceGroupingCard(Card cpu) {
            if (serviceGroupingCard == null) { return; }
            Card card = serviceGroupingCard;
            card.SetBounds(cpu.Right + 18, cpu.Top, cpu.Width, cpu.Height);
            // Every label is stretched to the card width minus 28-pixel margins; only the title
            // gets the bold font.
            foreach (Label label in card.Controls.OfType<Label>()) { label.Width = card.Width - 28; if (Convert.ToString(label.Tag) == "service-title") { label.Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold); } }
            // Same three-button split as the CPU card: a 461-pixel card gives 141-pixel buttons,
            // placed 32 pixels above the bottom edge.
            int width = (card.Width - 36) / 3;
            Button[] buttons = { serviceGroupingAnalyze, serviceGroupingApply, serviceGroupingRestore };
            for (int i = 0; i < buttons.Length; i++) { buttons[i].SetBounds(14 + i * (width + 4), card.Height - 32, width, 24); buttons[i].Font = new Font("Segoe UI Semibold", 8); }
            foreach (CardIcon icon in card.Controls.OfType<CardIcon>()) { icon.Visible = false; }
        }

        /// <summary>
        /// Adds three 280-pixel buttons in one row with 12-pixel gaps (x = 20, 312, 604), followed
        /// by a plain label with the contact text.
        /// </summary>
        private void AddCustomerSupport(Control host) {
            Button checkUpdates = ButtonAt(host, "Check for Updates", 20, 158, 280, 32, true);
            checkUpdates.Click += (s,e) => LaunchWindows("https://updates.example/downloads");
            Button emailSupport = ButtonAt(host, "Email Support", 312, 158, 280, 32, false);
            emailSupport.Click += (s,e) => LaunchWindows("mailto:support@helpdesk.example");
            Button copySupport = ButtonAt(host, "Copy Support Email", 604, 158, 280, 32, false);
            // If setting the clipboard throws, the error message is shown in the same information
            // box instead of being thrown.
            copySupport.Click += (s,e) => { try { Clipboard.SetText("support@helpdesk.example"); MessageBox.Show(this, "Support email copied.", "Support", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Support", MessageBoxButtons.OK, MessageBoxIcon.Information); } };
            LabelAt(host, "Support: support@helpdesk.example", 20, 198, 880, 24, 9, Color.FromArgb(190, 216, 239));
        }
    }
}
