/*
 * Provides two dark-themed containers. GamingPage is a tab page that keeps its horizontal
 * scrollbar hidden and paints a size-cached backdrop bitmap. GamingSidebar caches its layered
 * gradient artwork in a bitmap that is rebuilt only when the size changes. Child controls can call
 * PaintNavigationBackdrop to draw the matching slice of that artwork behind themselves.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TorlaVo
{
   public class GamingPage : TabPage
   {
      public GamingPage()
      {
         DoubleBuffered = true;
         HorizontalScroll.Enabled = false;
         SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
         UpdateStyles();
      }

      /// <summary>
      /// Re-entry guard: ShowScrollBar can itself trigger size and position messages that come back
      /// through WndProc.
      /// </summary>
      bool hidingHorizontal;
      Bitmap backdrop;
      Size backdropSize;

      [DllImport("user32.dll")]
      static extern bool ShowScrollBar(IntPtr window, int bar, bool show);
      [DllImport("uxtheme.dll", CharSet=CharSet.Unicode)]
      static extern int SetWindowTheme(IntPtr window, string subApp, string subIdList);

      void HideHorizontalScroll()
      {
         if(hidingHorizontal || !IsHandleCreated) return;
         hidingHorizontal = true;
         // Bar 0 is the Win32 horizontal scrollbar (SB_HORZ).
         ShowScrollBar(Handle, 0, false);
         hidingHorizontal = false;
      }

      protected override void OnHandleCreated(EventArgs e)
      {
         base.OnHandleCreated(e);
         // Gives the scrollbars the dark Explorer theme. Any exception from the native call is
         // swallowed so handle creation still completes.
         try { SetWindowTheme(Handle, "DarkMode_Explorer", null); } catch { }
         HideHorizontalScroll();
      }
      protected override void OnLayout(LayoutEventArgs e)
      {
         base.OnLayout(e);
         HideHorizontalScroll();
      }
      protected override void WndProc(ref Message message)
      {
         base.WndProc(ref message);
         // WM_SIZE, WM_WINDOWPOSCHANGED and WM_NCPAINT can bring the horizontal bar back, so it is
         // hidden again after each of them.
         if(message.Msg == 0x0005 || message.Msg == 0x0047 || message.Msg == 0x0085) HideHorizontalScroll();
      }

      Bitmap BuildBackdrop(Size size)
      {
         return VisualTheme.BuildBackdrop(size);
      }

      protected override void OnPaintBackground(PaintEventArgs e)
      {
         var rectangle = ClientRectangle;
         if(rectangle.Width < 1 || rectangle.Height < 1) return;
         // The backdrop is rebuilt only when the client size changes; the old bitmap is disposed
         // first. Base painting is never called, so the bitmap alone forms the background.
         if(null == backdrop || backdropSize != rectangle.Size) {
            if(null != backdrop) backdrop.Dispose();
            backdrop = VisualTheme.BuildBackdrop(rectangle.Size);
            backdropSize = rectangle.Size;
         }
         e.Graphics.DrawImageUnscaled(backdrop, 0, 0);
      }
      protected override void Dispose(bool disposing)
      {
         if(disposing && null != backdrop) backdrop.Dispose();
         base.Dispose(disposing);
      }
   }
   public class GamingSidebar : Panel
   {
      Bitmap cachedBackground;
      Size cachedBackgroundSize;

      internal void PaintNavigationBackdrop(Graphics graphics, Control child)
      {
         // Paint the sidebar artwork shifted to the child's position so the
         // child and the sidebar share one unified backdrop.
         var offset = Point.Empty;
         // Sums Left and Top of each control from the child up to the sidebar. A child at (10,
         // 200) inside a panel at (0, 50) gives an offset of (10, 250).
         for(Control current = child; null != current && !object.ReferenceEquals(current, this); current = current.Parent) offset.Offset(current.Left, current.Top);
         var previous = graphics.Save();
         // Shifting by the negative offset makes sidebar pixel (10, 250) land at the child's
         // origin, so the full cached bitmap drawn at 0,0 lines up with the sidebar.
         graphics.TranslateTransform(-offset.X, -offset.Y);
         OnPaintBackground(new PaintEventArgs(graphics, new Rectangle(offset, child.Size)));
         // Restoring puts back the child's own transform for the rest of its painting.
         graphics.Restore(previous);
      }

      public GamingSidebar()
      {
         DoubleBuffered = true;
      }
      protected override void OnPaintBackground(PaintEventArgs e)
      {
         var r = ClientRectangle;
         if(r.Width < 1 || r.Height < 1) return;
         if(null == cachedBackground || cachedBackgroundSize != r.Size) {
            // The new bitmap is built before the old one is touched; if drawing throws, it is
            // disposed and the old cache stays in place.
            var next = new Bitmap(r.Width, r.Height);
            try {
               using(var graphics = Graphics.FromImage(next)) PaintBackgroundArtwork(graphics, r);
            } catch {
               next.Dispose();
               throw;
            }
            var previous = cachedBackground;
            cachedBackground = next;
            cachedBackgroundSize = r.Size;
            // The old bitmap is disposed only after the field points to the new one, so the field
            // never holds a disposed bitmap.
            if(null != previous) previous.Dispose();
         }
         e.Graphics.DrawImageUnscaled(cachedBackground, 0, 0);
      }
      protected override void Dispose(bool disposing)
      {
         if(disposing && null != cachedBackground) {
            cachedBackground.Dispose();
            cachedBackground = null;
         }
         base.Dispose(disposing);
      }
      // Vertical base gradient followed by the blue and purple depth
      // splashes, the right-edge glow and the stroke lines.
      void PaintBackgroundArtwork(Graphics graphics, Rectangle r)
      {
         try {
            using(var gradient = new LinearGradientBrush(r, VisualTheme.SidebarTop, VisualTheme.SidebarBottom, 90f)) graphics.FillRectangle(gradient, r);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The middle band spans y = 160 to Height - 160. The Math.Max(1, …) guards keep every
            // brush rectangle non-empty on small sizes, since LinearGradientBrush rejects zero
            // width or height.
            var mid = new Rectangle(6, 160, Math.Max(1, Width - 12), Math.Max(1, Height - 320));
            using(var art = new LinearGradientBrush(mid, Color.FromArgb(28, 0x27, 0x70, 0xae), Color.FromArgb(22, 0x60, 0x2c, 0xa7), 60f)) graphics.FillRectangle(art, mid);
            using(var accent = new LinearGradientBrush(new Rectangle(Width - 4, 160, 3, Math.Max(1, Height - 320)), Color.FromArgb(135, VisualTheme.IconAccent), Color.FromArgb(135, VisualTheme.PurpleAccent), 90f)) graphics.FillRectangle(accent, Width - 3, 160, 2, Math.Max(1, Height - 320));
            using(var topGlow = new LinearGradientBrush(new Rectangle(15, 160, Math.Max(1, Width - 30), 1), Color.FromArgb(100, VisualTheme.IconAccent), Color.FromArgb(0, VisualTheme.PurpleAccent), 0f)) graphics.FillRectangle(topGlow, 15, 160, Math.Max(1, Width - 30), 1);
            using(var glowPath = new GraphicsPath()) {
               // The ellipse reaches 60 px past the right edge and 90 px beyond the top and
               // bottom. Its gradient centers on the right edge at mid-height and fades to a
               // transparent sidebar color.
               glowPath.AddEllipse(Width - 170, -90, 230, Height + 180);
               using(var glowBrush = new PathGradientBrush(glowPath)) {
                  glowBrush.CenterPoint = new PointF(Width, Height / 2f);
                  glowBrush.CenterColor = Color.FromArgb(44, 0x3c, 0x5b, 0xff);
                  glowBrush.SurroundColors = new[] {Color.FromArgb(0, VisualTheme.SidebarTop.R, VisualTheme.SidebarTop.G, VisualTheme.SidebarTop.B)};
                  graphics.FillPath(glowBrush, glowPath);
               }
            }
            using(var edgePen = new Pen(VisualTheme.Stroke, 1.5f)) graphics.DrawLine(edgePen, Width - 1, 14, Width - 1, Height - 14);
            // A faint diagonal line runs from near the bottom-left (2, Height - 145) down to
            // (Width - 2, Height - 40).
            using(var depth = new Pen(Color.FromArgb(54, 167, 112, 255), 1.5f)) graphics.DrawLine(depth, 2, Height - 145, Width - 2, Height - 40);
         } catch {
            // If any layer fails, the bitmap gets a plain top-color fill, so the cached bitmap is
            // never left partly drawn.
            using(var fallback = new SolidBrush(VisualTheme.SidebarTop)) graphics.FillRectangle(fallback, r);
         }
      }
   }
}
