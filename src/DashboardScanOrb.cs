/*
 * Draws the dashboard's animated scan widgets: a round scan button with a spinning arc, an eased
 * progress bar, a themed backdrop panel and a small loading spinner. Each animated control follows
 * the same loop: a WinForms Timer advances one field and calls Invalidate, and OnPaint redraws
 * from that field. In the orb, the Scanning setter starts or stops the timer. One disk hit test
 * drives the hover cursor, click filtering and the hover colors in paint. The orb's static glow is
 * rendered once into a cached bitmap and reused until the size or ring radius changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TorlaVo
{
   // Radial scan orb: a static gradient halo, a track ring with a rotating
   // arc, a gradient disk and a center label drawn on GDI+ with AntiAlias
   // smoothing.
   public class DashboardScanOrb : Control
   {
      /// <summary>
      /// Rotation offset of the accent arc in degrees, advanced 3.5 per tick and wrapped below 360,
      /// so one turn takes about 103 ticks (roughly 1.65 s at 16 ms).
      /// </summary>
      float phase;
      /// <summary>
      /// Ramps from 0 to 1 in steps of .045 per tick, reaching 1 after 23 ticks when a scan starts
      /// with motion enabled.
      /// </summary>
      float flameOpacity;
      public bool Scanning {
         get { return scanning; }
         set {
            scanning = value;
            // With motion enabled a new scan starts the ramp at 0; with motion disabled nothing
            // animates, so the value is simply 1 while scanning and 0 otherwise.
            flameOpacity = value && TorlaVo.Motion.Enabled ? 0f : (value ? 1f : 0f);
            // The timer runs only for an animated scan; stopping a scan or turning motion off
            // freezes phase where it is.
            if (value && TorlaVo.Motion.Enabled) timer.Start();
            else timer.Stop();
            Invalidate();
         }
      }
      public int Progress { get; set; }
      public bool Completed { get; set; }
      /// <summary>
      /// 16 ms gives roughly 60 frames a second.
      /// </summary>
      Timer timer = new Timer {Interval = 16};
      /// <summary>
      /// mouseGesture and clickAllowed carry state from OnMouseDown to OnClick; over is the last
      /// hover result, so the cursor and repaint change only on transitions.
      /// </summary>
      bool scanning, over, mouseGesture, clickAllowed;
      Bitmap halo;
      /// <summary>
      /// -1 never equals a real radius, so the first EnsureHalo call always builds the bitmap.
      /// </summary>
      int haloRadius = -1;
      // Cached resource handles: the paint handler runs ~60 times a second
      // while the orb spins, so a fresh Font per glyph per frame was pure
      // allocator churn. Text is still drawn with TextRenderer; the fonts
      // are disposed with the control.
      readonly Font scanTitleFont = new Font("Segoe UI Semibold", 16f);
      readonly Font scanProgressFont = new Font("Segoe UI", 7f);
      readonly Font scanStepFont = new Font("Segoe UI Semibold", 7f);

      public DashboardScanOrb()
      {
         // 110 px overall keeps the disk about 74 px across.
         Size = new Size(110, 110);
         Cursor = Cursors.Default;
         // SupportsTransparentBackColor must be set before the next line, because WinForms rejects
         // a transparent BackColor without it.
         SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
         BackColor = Color.Transparent;
         timer.Tick += delegate { if(!TorlaVo.Motion.Enabled || !scanning) return; phase = (phase + 3.5f) % 360f; flameOpacity = Math.Min(1f, flameOpacity + .045f); Invalidate(); };
      }
      float DrawingScale()
      {
         // Scale against a 420x370 reference size, capped at 0.27.
         return Math.Min(0.27f, Math.Min(Width / 420f, Height / 370f));
      }
      bool IsInsideScanButton(Point point)
      {
         // The spinning halo sits behind the disk and is not clickable;
         // only pointer positions over the disk count.
         var center = new Point(Width / 2, Height / 2);
         // At 110 px this is max(34, 37) = 37, and the test below accepts points within 35 px of
         // the center.
         int radius = Math.Max(34, (int)(Math.Min(Width, Height) * .34f));
         int dx = point.X - center.X, dy = point.Y - center.Y;
         return dx * dx + dy * dy <= (radius - 2) * (radius - 2);
      }
      void EnsureHalo(int radius)
      {
         // The radial glow is static; rebuild it only when the drawing size
         // changes, and replace the old bitmap with one clean 32bpp ARGB
         // gradient.
         if(null != halo && halo.Width == Width && halo.Height == Height && haloRadius == radius) return;
         if(null != halo) halo.Dispose();
         halo = null;
         haloRadius = radius;
         if(Width < 1 || Height < 1) return;
         var bitmap = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
         var rectangle = new Rectangle(0, 0, Width, Height);
         var data = bitmap.LockBits(rectangle, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
         try {
            int stride = data.Stride;
            var pixels = new byte[Math.Abs(stride)];
            int cx = Width / 2, cy = Height / 2;
            // The glow begins 2 px outside the ring and fades over half the remaining space,
            // clamped to 1..36 px. At 110 px with ringRadius 44: start = 46, spread = (55 - 46) *
            // 0.5 = 4.5.
            float start = radius + 2f, spread = Math.Max(1f, Math.Min(36f, (Math.Min(cx, cy) - start) * .5f));
            for(int y = 0; y < Height; y++) {
               // Each row buffer is reused, so it is zeroed first; pixels outside the band stay
               // fully transparent.
               Array.Clear(pixels, 0, pixels.Length);
               for(int x = 0; x < Width; x++) {
                  float dx = x - cx, dy = y - cy, distance = (float)Math.Sqrt(dx * dx + dy * dy);
                  if(distance < start || distance > start + spread) continue;
                  float value = (distance - start) / spread;
                  // Alpha falls from 112 at the inner edge to 0 at the outer edge along a 1.35
                  // power curve; halfway out it is about 112 * 0.5^1.35 ≈ 44.
                  int alpha = (int)Math.Round(112.0 * Math.Pow(1f - value, 1.35));
                  if(alpha < 1) continue;
                  int i = x * 4;
                  // Format32bppArgb stores bytes in blue, green, red, alpha order, so this writes
                  // a light violet with straight, not premultiplied, alpha.
                  pixels[i] = 232; pixels[i + 1] = 192; pixels[i + 2] = 255; pixels[i + 3] = (byte)Math.Min(255, alpha);
               }
               // Rows are copied one at a time at y * stride because the stride can include
               // padding beyond Width * 4.
               Marshal.Copy(pixels, 0, IntPtr.Add(data.Scan0, y * stride), pixels.Length);
            }
         } finally { bitmap.UnlockBits(data); }
         halo = bitmap;
      }
      void UpdateHover(Point point)
      {
         bool value = IsInsideScanButton(point);
         if(over != value) {
            over = value;
            Cursor = value ? Cursors.Hand : Cursors.Default;
            Invalidate();
         }
      }
      protected override void OnMouseEnter(EventArgs e)
      {
         base.OnMouseEnter(e);
         UpdateHover(PointToClient(Cursor.Position));
      }
      protected override void OnMouseLeave(EventArgs e)
      {
         base.OnMouseLeave(e);
         over = false;
         Cursor = Cursors.Default;
         Invalidate();
      }
      protected override void OnMouseMove(MouseEventArgs e)
      {
         base.OnMouseMove(e);
         UpdateHover(e.Location);
      }
      protected override void OnMouseDown(MouseEventArgs e)
      {
         // Records that a real mouse press started this click and whether it landed on the disk;
         // OnClick reads both.
         mouseGesture = true;
         clickAllowed = IsInsideScanButton(e.Location);
         base.OnMouseDown(e);
      }
      protected override void OnClick(EventArgs e)
      {
         // A mouse click that started off the disk raises no Click. Clicks without a mouse press,
         // such as keyboard or programmatic ones, leave mouseGesture false and always pass.
         if(!mouseGesture || clickAllowed) base.OnClick(e);
      }
      protected override void OnMouseClick(MouseEventArgs e)
      {
         base.OnMouseClick(e);
         // WinForms raises Click before MouseClick, so the flags are reset only after OnClick has
         // read them.
         mouseGesture = false;
         clickAllowed = false;
      }

      protected override void OnPaint(PaintEventArgs e)
      {
         base.OnPaint(e);
         e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
         var center = new Point(Width / 2, Height / 2);
         float scale = DrawingScale();
         // The cursor is sampled at paint time rather than read from over, so repaints from the
         // timer also pick up the current hover state.
         bool hover = IsInsideScanButton(PointToClient(Cursor.Position));
         // At 110 px the ring radius is 44 and the disk radius 37, leaving the track ring just
         // outside the disk.
         int ringRadius = Math.Max(34, (int)(Math.Min(Width, Height) * .40f));
         int discRadius = Math.Max(28, (int)(Math.Min(Width, Height) * .34f));
         EnsureHalo(ringRadius);
         if(null != halo) e.Graphics.DrawImageUnscaled(halo, 0, 0);
         var ring = new Rectangle(center.X - ringRadius, center.Y - ringRadius, ringRadius * 2, ringRadius * 2);
         using(var track = new Pen(VisualTheme.ScanTrack, Math.Max(5f, 13 * scale))) e.Graphics.DrawArc(track, ring, 0, 360);
         using(var arc = new Pen(VisualTheme.ScanAccent, Math.Max(5f, 13 * scale))) {
            arc.StartCap = LineCap.Round; arc.EndCap = LineCap.Round;
            // While idle, the arc shows completed steps at 90° each, with an 18° minimum: Progress
            // 0 gives 18°, 2 gives 180°, 4 gives a full 360°.
            float sweep = scanning ? 92f : Math.Max(18f, Progress * 90f);
            // Starting at -90° puts the arc at 12 o'clock; while scanning or hovered it is offset
            // by phase, which moves only while the timer runs.
            e.Graphics.DrawArc(arc, ring, scanning || over ? phase - 90f : -90f, sweep);
         }
         var bounds = new Rectangle(center.X - discRadius, center.Y - discRadius, discRadius * 2, discRadius * 2);
         using(var path = TorlaVo.Motion.Round(bounds, discRadius)) {
            using(var gradient = new LinearGradientBrush(path.GetBounds(), hover ? VisualTheme.ButtonHover : VisualTheme.PrimaryButton, hover ? VisualTheme.PurpleAccent : VisualTheme.ScanFill, 45f)) e.Graphics.FillPath(gradient, path);
            using(var border = new Pen(VisualTheme.PurpleAccent, Math.Max(1.5f, 2.5f * scale))) e.Graphics.DrawPath(border, path);
         }
         {
            // Scanning takes priority over Completed, which takes priority over the idle "Scan"
            // label.
            string title = scanning ? "Scanning" : Completed ? "Clean" : "Scan";
            TextRenderer.DrawText(e.Graphics, title, scanTitleFont, new Rectangle(center.X - discRadius, center.Y - 24, discRadius * 2, 48), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            if(scanning) TextRenderer.DrawText(e.Graphics, Progress.ToString() + " of 4", scanProgressFont, new Rectangle(center.X - discRadius, center.Y + 18, discRadius * 2, 20), Color.FromArgb(196, 225, 246), TextFormatFlags.HorizontalCenter);
            // Step labels appear only on large orbs. i = 0..3 places them at -90, 0, 90 and 180
            // degrees (top, right, bottom, left), each 48x16 box centered by the -24/-8 offsets.
            // Labels for steps below Progress turn green.
            if(Width >= 220 && Height >= 220) {
               string[] labels = {"CLEAN", "PERF", "PRIV", "TUNE"};
               // At 300x300 the scale is capped at 0.27 and ringRadius is 120, so this yields
               // max(134, 41) = 134 px.
               int labelRadius = Math.Max(ringRadius + 14, (int)(152 * scale));
               for(int i = 0; i < 4; i++) {
                  double radians = (-90 + i * 90) * Math.PI / 180;
                  int cx = center.X + (int)(Math.Cos(radians) * labelRadius) - 24, cy = center.Y + (int)(Math.Sin(radians) * labelRadius) - 8;
                  Color color = i < Progress ? Color.FromArgb(75, 211, 151) : Color.FromArgb(116, 178, 226);
                  TextRenderer.DrawText(e.Graphics, labels[i], scanStepFont, new Rectangle(cx, cy, 48, 16), color, TextFormatFlags.HorizontalCenter);
               }
            }
         }
      }
      protected override void Dispose(bool disposing)
      {
         // The fonts, the timer and the cached halo belong to this control and are released only
         // on explicit disposal.
         if(disposing) { timer.Dispose(); scanTitleFont.Dispose(); scanProgressFont.Dispose(); scanStepFont.Dispose(); if(null != halo) { halo.Dispose(); halo = null; } }
         base.Dispose(disposing);
      }
   }

   // Horizontal progress track with a gradient fill that eases towards
   // Value, capped at Maximum.
   public class ScanProgressBar : Control
   {
      /// <summary>
      /// Default of 4 matches the four scan steps shown on the orb.
      /// </summary>
      int maximum = 4;
      int value;
      /// <summary>
      /// Animated fill position that trails value.
      /// </summary>
      float shown;
      readonly Timer timer = new Timer {Interval = 16};
      /// <summary>
      /// Clamped to at least 1 so the fill ratio in OnPaint never divides by zero.
      /// </summary>
      public int Maximum { get { return maximum; } set { maximum = Math.Max(1, value); Invalidate(); } }
      /// <summary>
      /// Value is clamped into 0..Maximum, and each assignment restarts the easing timer even when
      /// the value is unchanged.
      /// </summary>
      public int Value { get { return value; } set { this.value = Math.Max(0, Math.Min(maximum, value)); timer.Start(); } }
      public ScanProgressBar()
      {
         Size = new Size(762, 10);
         SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
         // Each tick closes 16% of the remaining gap (0 toward 1: 0.16, then 0.294, then
         // 0.407...). Once within 0.01 it snaps to the exact value and stops the timer.
         timer.Tick += delegate { shown += (value - shown) * .16f; if(Math.Abs(value - shown) < .01f) { shown = value; timer.Stop(); } Invalidate(); };
      }
      protected override void OnPaint(PaintEventArgs e)
      {
         base.OnPaint(e);
         e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
         using(var track = TorlaVo.Motion.Round(new Rectangle(0, 1, Width - 1, Height - 2), Math.Max(2, Height / 2)))
         using(var brush = new SolidBrush(Color.FromArgb(32, 59, 91))) e.Graphics.FillPath(brush, track);
         // For example, a width of 762 with shown = 2 of 4 gives a 380 px fill.
         int fillWidth = (int)((Width - 1) * (shown / maximum));
         // Fills of 2 px or less are skipped because a rounded path that narrow cannot hold its
         // corner radius.
         if(fillWidth > 2) using(var path = TorlaVo.Motion.Round(new Rectangle(0, 1, fillWidth, Height - 2), Math.Max(2, Height / 2)))
            using(var gradient = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, fillWidth), Height), Color.FromArgb(37, 127, 220), Color.FromArgb(54, 211, 241), 0f)) e.Graphics.FillPath(gradient, path);
      }
      protected override void Dispose(bool disposing)
      {
         if(disposing) timer.Dispose();
         base.Dispose(disposing);
      }
   }

   internal sealed class StartupBackdrop : Panel
   {
      public StartupBackdrop()
      {
         // Double buffering avoids flicker while the full artwork is repainted in the background
         // pass.
         DoubleBuffered = true;
      }
      protected override void OnPaintBackground(PaintEventArgs e)
      {
         NeonArt.Background(e.Graphics, ClientRectangle);
      }
   }
   internal sealed class StartupLoadingRing : Control
   {
      readonly Timer timer;
      float angle;
      public StartupLoadingRing()
      {
         timer = new Timer {Interval = 32};
         Size = new Size(44, 44);
         SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
         // 12° every 32 ms gives a full turn in 30 ticks, just under one second.
         timer.Tick += delegate { angle = (angle+12)%360; Invalidate(); };
         // The spinner animates only while visible, so a hidden ring costs no timer ticks.
         VisibleChanged += delegate { if(Visible) timer.Start(); else timer.Stop(); };
      }
      protected override void OnPaint(PaintEventArgs e)
      {
         base.OnPaint(e);
         var g=e.Graphics; g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
         // Radius is 31% of the smaller side, about 13.6 px for the default 44x44 size, which
         // leaves room for the 8 px glow stroke.
         float size=Math.Min(Width,Height),centerX=Width/2f, centerY=Height/2f, radius=size*.31f; RectangleF r=new RectangleF(centerX-radius,centerY-radius,radius*2,radius*2);
         using(var baseRing=new Pen(Color.FromArgb(70,115,101,220),3f)) g.DrawEllipse(baseRing,r);
         // The wide translucent glow and the solid front stroke share the same 105° arc, so the
         // glow reads as a halo around it.
         using(var glow=new Pen(Color.FromArgb(35,80,202,255),8f){StartCap=System.Drawing.Drawing2D.LineCap.Round,EndCap=System.Drawing.Drawing2D.LineCap.Round})
             g.DrawArc(glow,r,angle,105f);
         using(var front=new Pen(Color.FromArgb(220,82,221,255),3.5f){StartCap=System.Drawing.Drawing2D.LineCap.Round,EndCap=System.Drawing.Drawing2D.LineCap.Round})
             g.DrawArc(front,r,angle,105f);
         // A short tail starts 10° past the end of the main arc and runs 45°.
         using(var tail=new Pen(Color.FromArgb(230,180,124,255),2f){StartCap=System.Drawing.Drawing2D.LineCap.Round,EndCap=System.Drawing.Drawing2D.LineCap.Round})
             g.DrawArc(tail,r,angle+115f,45f);
         using(var dot=new SolidBrush(Color.FromArgb(180,157,119,255))) g.FillEllipse(dot,centerX-2,centerY-2,4,4);
      }
      protected override void Dispose(bool disposing)
      {
         if(disposing) timer.Dispose();
         base.Dispose(disposing);
      }
   }
}
