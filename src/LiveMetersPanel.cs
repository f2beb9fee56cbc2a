/*
 * Draws up to eight live metric cells side by side, reading LiveMetrics.Current on each paint. A
 * timer repaints at LiveMetrics.RefreshIntervalMilliseconds while the control is on a visible
 * surface and reports the data's UpdatedAt through RefreshChanged. Each paint first adds a sample
 * per shown row to a per-label history when UpdatedAt has changed. It then draws a compact bar
 * layout, or a card with a history chart when the panel is at least 90 pixels tall.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace TorlaVo
{
    public class LiveMetersPanel : Panel
    {
        /// <summary>
        /// Samples of the clamped percentage per row label, oldest first, at most 40 each. NaN
        /// marks a sample that had no value.
        /// </summary>
        private readonly Dictionary<string, List<float>> history = new Dictionary<string, List<float>>();
        /// <summary>
        /// UpdatedAt of the last sampled snapshot, so repeated paints of one snapshot add no
        /// points.
        /// </summary>
        private DateTime historyStamp;
        private readonly Timer _timer = new Timer { Interval = LiveMetrics.RefreshIntervalMilliseconds };
        private readonly Font _labelFont = new Font("Segoe UI", 7f);
        private readonly Font _valueFont = new Font("Segoe UI Semibold", 10f);
        public event Action<DateTime> RefreshChanged;
        public bool HideIntegratedGpu { get; set; }

        public LiveMetersPanel()
        {
            DoubleBuffered = true;
            BackColor = Color.Transparent;
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            _timer.Tick += (s, e) =>
            {
                // Skip repaints while no visible window contains us.
                if (!Motion.SurfaceVisible(this)) return;
                Invalidate();
                if (RefreshChanged != null)
                    RefreshChanged(LiveMetrics.Current.UpdatedAt);
            };
        }
        /// <summary>
        /// Polling starts only once the control has a window handle.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); _timer.Start(); }
        protected override void Dispose(bool disposing)
        {
            if (disposing) { _timer.Dispose(); _labelFont.Dispose(); _valueFont.Dispose(); }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            List<LiveMetrics.Row> rows = VisibleRows(LiveMetrics.Current.Rows, HideIntegratedGpu);
            // On a new snapshot, only rows that pass the integrated-GPU filter get a sample, so a
            // hidden row's history pauses rather than growing.
            if (historyStamp != LiveMetrics.Current.UpdatedAt)
            {
                historyStamp = LiveMetrics.Current.UpdatedAt;
                foreach (LiveMetrics.Row row in rows)
                {
                    List<float> h;
                    if (!history.TryGetValue(row.Label, out h)) { h = new List<float>(); history[row.Label] = h; }
                    // Values clamp to the 0–100 range, so 112 is stored as 100. A row without a
                    // value adds NaN, which later breaks the chart line at that point.
                    h.Add(row.HasValue ? Math.Max(0f, Math.Min(100f, row.Pct)) : float.NaN);
                    // Drops the oldest sample so only the newest 40 remain.
                    if (h.Count > 40) h.RemoveAt(0);
                }
            }
            // Cells split the width evenly, and Math.Max(1, n) avoids dividing by zero when there
            // are no rows. For example, a 610-pixel panel with 4 rows gives 152-pixel cells, and
            // the 2 leftover pixels stay blank at the right.
            int n = rows.Count, cols = Math.Max(1, n), cellW = Width / cols, cellH = Height;
            for (int i = 0; i < n && i < 8; i++) DrawCell(e.Graphics, rows[i], i * cellW, 0, cellW, cellH);
        }

        public static List<LiveMetrics.Row> VisibleRows(IEnumerable<LiveMetrics.Row> rows, bool hideIntegrated)
        {
            // The integrated-GPU filter runs before the cap of eight, so hiding it can let a ninth
            // row into view.
            return rows.Where(row => !hideIntegrated || !row.IsIntegratedGpu).Take(8).ToList();
        }

        private void DrawCell(Graphics g, LiveMetrics.Row row, int x, int y, int w, int h)
        {
            // Panels at least 90 pixels tall get the card with a chart; shorter ones get the
            // compact label, value and bar.
            if (h >= 90) { DrawConceptCell(g, row, x, y, w, h); return; }
            int left = 10;
            // A vertical divider separates each cell from the one to its left; the first cell has
            // none.
            if (x > 0) using (Pen d = new Pen(Color.FromArgb(40, 107, 156)))
                    g.DrawLine(d, x, y + 6, x, y + h - 12);
            TextRenderer.DrawText(g, row.Label, _labelFont, new Rectangle(x + left, y + 5, w - left * 2, 14),
                Color.FromArgb(167, 190, 220), TextFormatFlags.SingleLine);
            TextRenderer.DrawText(g, row.Value, _valueFont, new Rectangle(x + left, y + 17, w - left * 2, 20),
                Color.White, TextFormatFlags.SingleLine);
            using (Pen d = new Pen(Color.FromArgb(40, 107, 156))) g.DrawLine(d, x + left, y + 38, x + w - left, y + 38);
            int bx = x + left, by = y + 42, bw = w - left * 2, bh = 5;
            using (SolidBrush trk = new SolidBrush(Color.FromArgb(20, 55, 85))) g.FillRectangle(trk, bx, by, bw, bh);
            // The bar scales the clamped percentage to the track width. With bw 130 and Pct 45.6,
            // fill is (int)(130*45.6/100) = 59 pixels. A row with no value leaves the track empty.
            int fill = row.HasValue ? (int)(bw * Math.Max(0f, Math.Min(100f, row.Pct)) / 100f) : 0;
            if (fill > 0) using (SolidBrush cur = new SolidBrush(row.BarColor)) g.FillRectangle(cur, bx, by, fill, bh);
            // The cast truncates toward zero, so 45.6 shows as "45%".
            TextRenderer.DrawText(g, row.HasValue ? (((int)row.Pct) + "%") : "Not reported", _labelFont,
                new Rectangle(x + left, y + 49, w - left * 2, 14), Color.FromArgb(140, 180, 220), TextFormatFlags.SingleLine);
        }

        private void DrawConceptCell(Graphics g, LiveMetrics.Row row, int x, int y, int w, int h)
        {
            Rectangle p = new Rectangle(x + 3, y + 3, w - 8, h - 7);
            using (var path = Motion.Round(p, 8)) using (var br = new LinearGradientBrush(p,
                Color.FromArgb(15, 32, 58), Color.FromArgb(4, 14, 30), 90))
                    g.FillPath(br, path);
            using (var path = Motion.Round(p, 8)) using (var pen = new Pen(Color.FromArgb(42, 91, 139))) g.DrawPath(pen, path);
            // GPU and RAM rows use the purple accent and all others the icon accent; CPU rows get
            // a different glyph.
            Color accent = row.Label.IndexOf("GPU", StringComparison.OrdinalIgnoreCase) >= 0
                           || row.Label.IndexOf("RAM", StringComparison.OrdinalIgnoreCase) >= 0
                ? VisualTheme.PurpleAccent : VisualTheme.IconAccent;
            NeonGlyph.Draw(g, row.Label.IndexOf("CPU", StringComparison.OrdinalIgnoreCase) >= 0
                          ? "pc boost" : "system", new Rectangle(x + 11, y + 10, 24, 24), accent);
            bool network = row.Label == "Network";
            TextRenderer.DrawText(g, network ? "Network · auto scale" : row.Label, _labelFont,
                new Rectangle(x + 42, y + 8, w - 54, 16), Color.FromArgb(178, 207, 237),
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            TextRenderer.DrawText(g, row.Value, _valueFont, new Rectangle(x + 11, y + 30, w - 24, 22), Color.White,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);

            // Chart area inside the card, with its baseline 11 pixels above the card's bottom.
            int left = x + 12, right = x + w - 16, top = y + 54, bottom = y + h - 11;
            using (Pen grid = new Pen(Color.FromArgb(30, 70, 111)))
            {
                g.DrawLine(grid, left, bottom, right, bottom);
            }
            List<float> hv;
            // Fewer than two samples cannot form a line, so a placeholder shows instead.
            if (!history.TryGetValue(row.Label, out hv) || hv.Count < 2)
            {
                TextRenderer.DrawText(g, row.HasValue ? "Collecting live history…" : "Not reported", _labelFont,
                    new Rectangle(left, top, w - 25, 20), Color.FromArgb(125, 164, 200));
                return;
            }
            // Network has no fixed ceiling, so its scale sits 15% above the highest sample. A peak
            // of 40 gives max 46, putting 40 at about 87% of the chart height. The 0.001 floor
            // avoids dividing by zero when every sample is zero or missing; other rows use 100.
            float max = network ? Math.Max(0.001f, hv.Where(v => !float.IsNaN(v)).DefaultIfEmpty(0f).Max() * 1.15f) : 100f;
            List<PointF> line = new List<PointF>();
            for (int i = 0; i < hv.Count; i++)
            {
                float v = hv[i];
                // A missing sample ends the current segment, so gaps show as breaks instead of
                // being bridged.
                if (float.IsNaN(v))
                {
                    DrawHistoryLine(g, line, accent, bottom); line.Clear(); continue;
                }
                // Samples spread evenly by index across the chart. With 40 samples and a 200-pixel
                // span, sample 20 sits 20*200/39 ≈ 102.6 pixels in.
                float fx = left + (float)(i * (right - left)) / Math.Max(1, hv.Count - 1);
                // Y is measured up from the baseline, scaled by max.
                float fy = bottom - v * (bottom - top) / max;
                line.Add(new PointF(fx, fy));
            }
            DrawHistoryLine(g, line, accent, bottom);
        }

        private static void DrawHistoryLine(Graphics g, List<PointF> points, Color accent, int bottom)
        {
            // A segment of a single point, such as one isolated between two gaps, is not drawn.
            if (points.Count < 2) return;
            PointF[] p = points.ToArray();
            using (GraphicsPath fill = new GraphicsPath())
            {
                fill.AddLines(p);
                // Closes the area under the line by dropping to the baseline at the last point and
                // running back along it to the first point's x.
                fill.AddLine(p[p.Length - 1], new PointF(p[p.Length - 1].X, bottom));
                fill.AddLine(new PointF(p[p.Length - 1].X, bottom), new PointF(p[0].X, bottom));
                fill.CloseFigure();
                using (SolidBrush b = new SolidBrush(Color.FromArgb(35, accent)))
                {
                    g.FillPath(b, fill);
                }
            }
            // A wide, faint pen is drawn first, so the thin line on top appears to glow.
            using (Pen glow = new Pen(Color.FromArgb(40, accent), 5)) g.DrawLines(glow, p);
            using (Pen pen = new Pen(accent, 1.5f)) g.DrawLines(pen, p);
        }
    }
}
