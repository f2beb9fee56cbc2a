/*
 * Builds several MainForm pieces: a Fast Startup card, two vendor GPU cards and their layout, a
 * proportional shrink of the whole window, and font and control-tree helpers. On the Fast Startup
 * card, the Analyze, On/Off and Restore handlers share the card's labels and buttons through
 * closures. They read, change and roll back the setting through PcBoostTools and BoostBackupStore,
 * and they refresh Restore availability after acting. A returned string counts as success only
 * when it starts with "APPLIED:". LayoutGlobalGpuCards relies on AddGlobalGpuCards having created
 * the cards first.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO.Compression;

namespace TorlaVo
{
    public partial class MainForm : Form
    {
        void AddFastStartupCard(Control host)
        {
            var p = new Panel { Tag = "gaming-boost-card", Cursor = Cursors.Default };
            StyleGamingBoostTile(p); host.Controls.Add(p);
            LabelAt(p, FastStartupBackup, 10, 4, 286, 14, 8, Color.White).Font = new Font("Segoe UI Semibold", 8F);
            var desc = LabelAt(p, "Startup after shutdown", 10, 19, 286, 20, 7, Color.FromArgb(190, 216, 239));
            var state = LabelAt(p, "Select Analyze to check.", 10, 39, 286, 12, 7, Color.FromArgb(167, 190, 220)); state.AutoEllipsis = true;
            var analyze = ButtonAt(p, "Analyze", 10, 47, 80, 20, false);
            var change = ButtonAt(p, "On / Off", 95, 47, 104, 20, false);
            var restore = ButtonAt(p, "Restore", 204, 47, 80, 20, false);
            // On/Off stays disabled until Analyze reads the current state successfully, so a
            // change is only offered after a check.
            change.Enabled = false;
            // Reads a hibernate value saved earlier under "hibernate-setting"; yields null when
            // savedSettings is absent, which counts as no legacy backup.
            Func<string> legacy = () => savedSettings == null ? null : savedSettings.GamingTweak("hibernate-setting");
            Action refreshRestore = () =>
            {
                // Restore is enabled if either a Fast Startup backup exists or a nonblank legacy
                // hibernate value is saved.
                restore.Enabled = BoostBackupStore.Exists(FastStartupBackup) || !string.IsNullOrWhiteSpace(legacy());
            };
            refreshRestore();

            analyze.Click += (s, e) =>
            {
                // On success the state text also becomes the label's help text; on any exception
                // On/Off is disabled again until a later Analyze succeeds.
                try { state.Text = PcBoostTools.ReadFastStartup(); change.Enabled = true; SetHelp(state, state.Text + " Fast Startup applies after shutdown; Restart performs a full restart."); }
                catch (Exception ex) { state.Text = "Unable to check."; change.Enabled = false; MessageBox.Show(this, ex.Message, FastStartupBackup, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                refreshRestore();
            };
            change.Click += (s, e) =>
            {
                var choice = MessageBox.Show(this, "Turn Fast Startup ON or OFF?\r\n\r\nYes = On   ·   No = Off   ·   Cancel = no change\r\n\r\nThis setting applies after shutdown, not Restart. Hibernation support is required for Fast Startup.", FastStartupBackup, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Cancel returns before anything is read or written; Yes means enable and No means
                // disable.
                if (choice == DialogResult.Cancel) return;
                bool turnOn = choice == DialogResult.Yes;
                try
                {
                    // The snapshot is taken before the checks and the change, so the backup holds
                    // the value as it was before this click.
                    var originalSnapshot = PcBoostTools.CaptureFastStartup();
                    // A first captured value that exists with a non-DWord type aborts the change
                    // before anything is written.
                    if (originalSnapshot.Values[0].Exists && originalSnapshot.Values[0].Kind != RegistryValueKind.DWord)
                        throw new InvalidOperationException("The existing Windows setting has an unsupported type.");
                    if (PcBoostTools.FastStartupPolicyPresent())
                        throw new InvalidOperationException("Fast Startup is managed by Windows policy.");
                    // Only enabling needs the hibernation file check; turning the setting off
                    // skips it.
                    if (turnOn && !PcBoostTools.FastStartupHiberfilePresent()) throw new InvalidOperationException("Windows hibernation support could not be verified. Fast Startup was not enabled.");
                    // The backup is stored before applying, so an apply that fails or is
                    // unconfirmed still leaves the prior value restorable.
                    BoostBackupStore.Capture(FastStartupBackup, () => originalSnapshot);
                    string r = PcBoostTools.ApplyFastStartup(turnOn);
                    // Any result without the "APPLIED:" prefix is shown as a warning; only
                    // confirmed results go to the recent list.
                    state.Text = r.StartsWith("APPLIED:") ? (turnOn ? "Setting on · verified." : "Setting off · verified.") : "Change not confirmed.";
                    if (!r.StartsWith("APPLIED:")) MessageBox.Show(this, r, FastStartupBackup, MessageBoxButtons.OK, MessageBoxIcon.Warning); else RecordRecent("Fast Startup: " + r);
                }
                catch (Exception ex) { state.Text = "Change not confirmed."; MessageBox.Show(this, ex.Message, FastStartupBackup, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                refreshRestore();
            };
            restore.Click += (s, e) =>
            {
                bool hasBackup = BoostBackupStore.Exists(FastStartupBackup);
                bool hasLegacy = !string.IsNullOrWhiteSpace(legacy());
                if (!hasBackup && !hasLegacy) return;
                // With only the legacy value present, it is restored; with both present the user
                // chooses below.
                bool useLegacy = !hasBackup && hasLegacy;
                if (hasBackup && hasLegacy)
                {
                    // Yes restores the Fast Startup backup and No restores the legacy Hibernate
                    // value.
                    var choice = MessageBox.Show(this, "Choose what to restore:\r\n\r\nYes = original Fast Startup setting\r\nNo = original Hibernate setting from the previous card\r\nCancel = no change", "Restore", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (choice == DialogResult.Cancel) return;
                    useLegacy = choice == DialogResult.No;
                }
                else if (MessageBox.Show(this, useLegacy ? "Restore the original Hibernate setting saved by the previous card?" : "Restore the original Fast Startup setting?", "Restore", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                try
                {
                    string r;
                    if (useLegacy)
                    {
                        r = PcBoostTools.RestoreHibernateSetting(legacy());
                        // The legacy value is cleared only after a confirmed restore, so a failed
                        // attempt can be retried.
                        if (r.StartsWith("APPLIED:") && savedSettings != null) savedSettings.ClearGamingTweak("hibernate-setting");
                    }
                    else
                    {
                        r = PcBoostTools.RestoreFastStartup(BoostBackupStore.Require<RegistryActionSnapshot>(FastStartupBackup));
                        // The backup is removed only on confirmed success, keeping it available
                        // for another try.
                        if (r.StartsWith("APPLIED:")) BoostBackupStore.Remove(FastStartupBackup);
                    }
                    state.Text = r.StartsWith("APPLIED:") ? "Original setting restored." : "Restore not confirmed.";
                    if (!r.StartsWith("APPLIED:")) MessageBox.Show(this, r, FastStartupBackup, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch (Exception ex) { state.Text = "Restore not confirmed."; MessageBox.Show(this, ex.Message, FastStartupBackup, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                refreshRestore();
            };
            SetHelp(desc, "Fast Startup can reduce startup time after shutdown. It does not apply to Restart or improve gaming FPS.");
        }

        void AddGlobalGpuCards(Control page)
        {
            nvidiaGlobalCard = VendorCard(page, "NVIDIA", Color.FromArgb(150,220,60));
            amdGlobalCard = VendorCard(page, "AMD", Color.FromArgb(255,110,125));
        }

        /// <summary>
        /// The card starts at 500 by 100; LayoutGlobalGpuCards later resizes it and its label and
        /// button widths.
        /// </summary>
        Card VendorCard(Control page, string vendor, Color accent)
        {
            var card = new Card { Tag = "gpu-global-" + vendor, Size = new Size(500, 100) };
            page.Controls.Add(card);
            var title = LabelAt(card, vendor + " GLOBAL SETTINGS", 16, 10, 450, 22, 11, accent);
            title.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
            LabelAt(card, "Optimize your GPU settings for higher gaming performance.", 16, 36, 450, 30, 8, Color.LightSteelBlue);
            var review = ButtonAt(card, "Review " + vendor + " settings", 16, 70, 450, 28, true);
            review.BackColor = Color.FromArgb(43,41,85); review.FlatAppearance.BorderColor = accent;
            // The review dialog is modal and is disposed when it closes.
            review.Click += delegate { using (var profile = new GpuProfileDialog(vendor)) profile.ShowDialog(this); };
            SetHelp(review, "Reads supported " + vendor + " driver options first. Opening this review does not change driver settings.");
            return card;
        }

        void LayoutGlobalGpuCards(Control page, Control optional)
        {
            // Returns when the cards were never built or sit on another page; only the NVIDIA card
            // is checked, since both are created together.
            if (nvidiaGlobalCard == null || !ReferenceEquals(nvidiaGlobalCard.Parent, page)) return;
            int gap = 12;
            // Two cards share the optional control's width with one gap, e.g. width 1012 gives 500
            // each, the second starting 512 pixels right of optional.Left.
            int cardWidth = (optional.Width - gap) / 2;
            // The general tab places the cards near the top; other pages start them at 132.
            int top = Convert.ToString(page.Tag) == "gaming-general-tab" ? 12 : 132;
            Card[] cards = new[] { nvidiaGlobalCard, amdGlobalCard };
            for (int i = 0; i < cards.Length; i++)
            {
                var card = cards[i];
                card.SetBounds(optional.Left + i * (cardWidth + gap), top, cardWidth, 110);
                // Contents keep a 16-pixel margin on each side, hence the width minus 32.
                foreach (Label label in card.Controls.OfType<Label>()) label.Width = cardWidth - 32;
                foreach (Button button in card.Controls.OfType<Button>())
                {
                    button.SetBounds(16, 72, cardWidth - 32, 28);
                    button.Font = new Font("Segoe UI Semibold", 9F);
                }
                foreach (CardIcon icon in card.Controls.OfType<CardIcon>()) icon.Visible = false;
            }
            // Moves the optional control below the 110-high cards with a 12-pixel gap.
            optional.Top = top + 122;
        }

        void ReduceApplicationByCentimeters(float centimeters)
        {
            // Nonpositive amounts and a zero-size client area are ignored.
            if (centimeters <= 0 || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            float factor;
            using (Graphics graphics = CreateGraphics())
            {
                // Centimeters become pixels via DPI / 2.54, e.g. 2 cm at 96 DPI is about 75.6 px;
                // with a 1000x700 client, widthFactor is about 0.924 and heightFactor about 0.892.
                float widthFactor = (ClientSize.Width - centimeters * graphics.DpiX / 2.54F) / ClientSize.Width;
                float heightFactor = (ClientSize.Height - centimeters * graphics.DpiY / 2.54F) / ClientSize.Height;
                // The smaller factor wins and is clamped to 0.78–0.96, so the example above scales
                // by about 0.892.
                factor = Math.Max(0.78F, Math.Min(0.96F, Math.Min(widthFactor, heightFactor)));
            }
            // Size limits are cleared so Scale can shrink the form, then pinned to the new size
            // below.
            MinimumSize = Size.Empty;
            MaximumSize = Size.Empty;
            Scale(new SizeF(factor, factor));
            // Keys are copied first because the dictionary is modified in the loop; scaled widths
            // never drop below the page's current client width.
            foreach (TabPage page in responsiveContentWidths.Keys.ToArray())
                responsiveContentWidths[page] = Math.Max(page.ClientSize.Width, (int)Math.Round(responsiveContentWidths[page] * factor));
            MinimumSize = Size;
            MaximumSize = Size;
            IncreaseGamingAndBoostContent();
            // Only the scroll height is scaled by the same factor; the scroll width is left as it
            // was.
            foreach (TabPage page in Pages.TabPages)
                if (page.AutoScrollMinSize.Height > 0)
                    page.AutoScrollMinSize = new Size(page.AutoScrollMinSize.Width, (int)Math.Round(page.AutoScrollMinSize.Height * factor));
        }

        /// <summary>
        /// Yields every nested control depth-first, each parent before its children, lazily as the
        /// caller enumerates.
        /// </summary>
        IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control nested in Descendants(child)) yield return nested;
            }
        }

        void SetContentFont(Control control, float points)
        {
            Font font = control.Font;
            // Skips creating a new Font when the size already matches exactly.
            if (font.SizeInPoints == points) return;
            control.Font = new Font(font.FontFamily, points, font.Style);
        }

        void SetContentFont(Control control, string family, float points, FontStyle style)
        {
            Font font = control.Font;
            // The family name is compared case-insensitively; a new Font is built only if size,
            // style or family differs.
            if (font.SizeInPoints == points && font.Style == style && string.Equals(font.FontFamily.Name, family, StringComparison.OrdinalIgnoreCase)) return;
            control.Font = new Font(family, points, style);
        }
    }
}
