/*
 * Keeps a plain-text activity log and a last-scan summary in a per-user local application data
 * folder, and writes diagnostic reports and integrity logs as timestamped text files. The log and
 * scan helpers swallow I/O errors and return fallback text, while Export and SaveIntegrity let
 * exceptions reach the caller. The file also defines Card, a rounded gradient panel whose border
 * pulses for 700 ms, along with a StatusCard variant and two double-buffered containers. Card
 * picks its painting branch from the string in Tag.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
namespace TorlaVo
{
    public static class ActivityStore{
        /// <summary>
        /// These paths are rebuilt on every access, and all three sit in the same folder.
        /// </summary>
        static string Folder=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarteMex Gaming"); static string HistoryPath=>Path.Combine(Folder,"activity.log"); static string ScanPath=>Path.Combine(Folder,"last-scan.txt");
        /// <summary>
        /// Each entry is one line holding the short local date-time, a separator and the message.
        /// Any failure is ignored, so logging cannot throw to the caller.
        /// </summary>
        public static void Add(string message){try{Directory.CreateDirectory(Folder);File.AppendAllText(HistoryPath,DateTime.Now.ToString("g")+"  ·  "+message+Environment.NewLine);}catch{}}
        /// <summary>
        /// Returns the whole log as one string, or placeholder text when the file is absent or
        /// cannot be read.
        /// </summary>
        public static string History(){try{return File.Exists(HistoryPath)?File.ReadAllText(HistoryPath):"No saved activity yet.";}catch{return "Activity history is unavailable.";}}
        public static void SaveScan(string summary){try{Directory.CreateDirectory(Folder);File.WriteAllText(ScanPath,summary);}catch{}}
        /// <summary>
        /// With no scan file, the fallback text also suggests scanning today.
        /// </summary>
        public static string LastScan(){try{return File.Exists(ScanPath)?File.ReadAllText(ScanPath):"No scan has been completed yet.\nNext recommended scan: today";}catch{return "Saved scan information is unavailable.";}}
        /// <summary>
        /// The report goes to the desktop, followed by two blank lines and the full activity
        /// history. The name has minute resolution, so a second export in the same minute
        /// overwrites the first.
        /// </summary>
        public static string Export(string report){Directory.CreateDirectory(Folder);string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"GarteMex-Gaming-Diagnostic-"+DateTime.Now.ToString("yyyyMMdd-HHmm")+".txt");File.WriteAllText(path,report+Environment.NewLine+Environment.NewLine+History());return path;}
        /// <summary>
        /// Only spaces are replaced. For example, "Disk check" saved at 14:05:09 becomes
        /// Disk-check-&lt;date&gt;-140509.log.
        /// </summary>
        public static string SaveIntegrity(string name,string output){Directory.CreateDirectory(Folder);string safe=name.Replace(" ","-");string path=Path.Combine(Folder,safe+"-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".log");File.WriteAllText(path,output);return path;}
    }
    /// <summary>
    /// started and active track the current border pulse.
    /// </summary>
    public class Card:Panel{DateTime started; bool active;
        // Repaints this card's background beneath the given child control.
        internal void PaintChildBackdrop(Graphics graphics,Control child){
            // Saving the state and shifting by the child's offset paints the card background in
            // the child's coordinates. Restoring it leaves the caller's transform unchanged.
            GraphicsState state=graphics.Save();
            graphics.TranslateTransform(-child.Left,-child.Top);
            OnPaintBackground(new PaintEventArgs(graphics,child.Bounds));
            graphics.Restore(state);
        }
        // When set, only the base background is painted and no border is drawn.
        public bool Flat{get;set;}
        /// <summary>
        /// A 16 ms interval gives roughly 60 repaints per second while a pulse runs.
        /// </summary>
        readonly Timer animation=new Timer{Interval=16}; Color accent=Color.FromArgb(165,139,255);
        /// <summary>
        /// The timer stops after 700 ms, or as soon as motion is disabled, and still repaints once
        /// so the border settles at rest.
        /// </summary>
        public Card(){DoubleBuffered=true;BackColor=Color.FromArgb(12,58,101); animation.Tick+=delegate(object sender,EventArgs e){if(!Motion.Enabled || (DateTime.UtcNow-started).TotalMilliseconds>=700){active=false;animation.Stop();}InvalidatePulseBorder();};}
        /// <summary>
        /// Dashboard-tagged cards ignore pulses. With motion off, active stays false and a single
        /// repaint draws the resting border.
        /// </summary>
        public void Pulse(Color color){if(Convert.ToString(Tag)=="neon-dashboard")return;accent=color;started=DateTime.UtcNow;active=Motion.Enabled;if(active)animation.Start();InvalidatePulseBorder();}
        /// <summary>
        /// Only four edge strips up to 10 px wide are invalidated. For a 300x40 card these are rows
        /// 0-10 and 30-40 plus 10 px columns on each side.
        /// </summary>
        void InvalidatePulseBorder(){int band=Math.Min(10,Height);int side=Math.Min(10,Width);if(Width<1||Height<1)return;Invalidate(new Rectangle(0,0,Width,band));Invalidate(new Rectangle(0,Math.Max(0,Height-band),Width,band));Invalidate(new Rectangle(0,0,side,Height));Invalidate(new Rectangle(Math.Max(0,Width-side),0,side,Height));}
        /// <summary>
        /// The stage tag is checked before Flat, so stage cards draw the stage even when flat. For
        /// neon-dashboard the stage starts 164/548 of the height down: y=164 at 548 px tall, y=82
        /// at 274 px.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e){e.Graphics.Clear(VisualTheme.CardBottom);if(Convert.ToString(Tag)=="neon-analyze-stage"){NeonArt.Stage(e.Graphics,ClientRectangle);return;}if(Flat){base.OnPaintBackground(e);return;} if(Convert.ToString(Tag)=="neon-dashboard"){e.Graphics.Clear(VisualTheme.CardBottom);NeonArt.Stage(e.Graphics,new Rectangle(1,(int)((float)164*Height/548),Width-2,Height-(int)((float)164*Height/548)-1));return;}Rectangle r=new Rectangle(0,0,Width,Height);bool soundTrack=Convert.ToString(Tag)=="soundtrack-player-card";using(GraphicsPath path=Motion.Round(r,16))using(LinearGradientBrush brush=new LinearGradientBrush(r,soundTrack?Color.FromArgb(54,36,123):VisualTheme.CardTop,soundTrack?Color.FromArgb(13,27,56):VisualTheme.CardBottom,22)) e.Graphics.FillPath(brush,path);PaintSurfaceGlow(e,VisualTheme.PurpleAccent,soundTrack?86:75);}
        /// <summary>
        /// progress runs from 0 to 1 over 700 ms. The border blends from accent back to the stroke
        /// color and thins from 3 to 1.35 px. A highlight 26% of the width wide sweeps across the
        /// top, e.g. Width 200 gives w=52 and x=74 at progress 0.5, fading as alpha falls from 230.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e){base.OnPaint(e); if(Flat)return;if(Convert.ToString(Tag)=="neon-dashboard"){NeonArt.Frame(e.Graphics,new Rectangle(1,1,Width-3,(int)((float)150*Height/548)),VisualTheme.IconAccent,false);NeonArt.Frame(e.Graphics,new Rectangle(1,(int)((float)164*Height/548),Width-3,Height-(int)((float)164*Height/548)-2),VisualTheme.PurpleAccent,false);return;}e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;float progress=active?Math.Min(1F,(float)(DateTime.UtcNow-started).TotalMilliseconds/700F):1F;bool soundTrack=Convert.ToString(Tag)=="soundtrack-player-card";using(GraphicsPath path=Motion.Round(new Rectangle(1,1,Width-3,Height-3),15))using(Pen pen=new Pen(soundTrack?VisualTheme.PurpleAccent:Motion.Blend(VisualTheme.Stroke,accent,1f-progress),soundTrack?1.8F:active?3F:1.35f))e.Graphics.DrawPath(pen,path);NeonArt.Frame(e.Graphics,new Rectangle(2,2,Width-5,Height-5),VisualTheme.IconAccent,false);if(active){int w=(int)(Width*.26);int x=(int)((Width+w)*progress)-w;GraphicsState state=e.Graphics.Save();e.Graphics.SetClip(new Rectangle(12,2,Width-24,5));using(SolidBrush b=new SolidBrush(Color.FromArgb((int)(230*(1-progress)),accent)))e.Graphics.FillRectangle(b,x,2,w,4);e.Graphics.Restore(state);}}
        /// <summary>
        /// Cards under 40 px skip the glow. The ellipse sits near the top-right and starts 145 px
        /// above the edge, so only its lower part shows, clipped to the rounded interior.
        /// </summary>
        protected void PaintSurfaceGlow(PaintEventArgs e,Color tint,int alpha){if(Width<40||Height<40)return;GraphicsState state=e.Graphics.Save();using(GraphicsPath clip=Motion.Round(new Rectangle(1,1,Width-3,Height-3),14))e.Graphics.SetClip(clip);Rectangle rect=new Rectangle(Width-250,-145,330,230);using(GraphicsPath path=new GraphicsPath()){path.AddEllipse(rect);using(PathGradientBrush brush=new PathGradientBrush(path)){brush.CenterPoint=new PointF(rect.X+rect.Width*.45f,rect.Y+rect.Height*.55f);brush.CenterColor=Color.FromArgb(alpha,tint);brush.SurroundColors=new[]{Color.FromArgb(0,tint.R,tint.G,tint.B)};e.Graphics.FillPath(brush,path);}}e.Graphics.Restore(state);}
        /// <summary>
        /// The line is a quarter of the width clamped to 52-190 px and centered, e.g. width 400
        /// gives 100 px at x=150. It is transparent at both ends.
        /// </summary>
        protected static void DrawTopAccent(Graphics g,int width){if(width<100)return;int lineWidth=Math.Max(52,Math.Min(190,width/4));int x=(width-lineWidth)/2;Rectangle lineRect=new Rectangle(x,2,lineWidth,3);using(LinearGradientBrush brush=new LinearGradientBrush(lineRect,Color.FromArgb(0,VisualTheme.PurpleAccent),Color.FromArgb(0,VisualTheme.IconAccent),0F)){ColorBlend blend=new ColorBlend(4);blend.Colors=new[]{Color.FromArgb(0,VisualTheme.PurpleAccent),Color.FromArgb(132,VisualTheme.PurpleAccent),Color.FromArgb(112,VisualTheme.IconAccent),Color.FromArgb(0,VisualTheme.IconAccent)};blend.Positions=new[]{0F,.28F,.72F,1F};brush.InterpolationColors=blend;g.FillRectangle(brush,lineRect);}}
        protected override void Dispose(bool disposing){if(disposing)animation.Dispose();base.Dispose(disposing);}
        /// <summary>
        /// Region clips the control to rounded corners and is only reset when both sides exceed 8
        /// px.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e); if(Width>8&&Height>8){using(GraphicsPath path=Motion.Round(new Rectangle(0,0,Width,Height),16))Region=new Region(path);}}
    }
    public class BufferedNavigationTabs:TabControl{public BufferedNavigationTabs(){SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);UpdateStyles();}}
public class BufferedPanel:Panel{public BufferedPanel(){DoubleBuffered=true;SetStyle(ControlStyles.ResizeRedraw|ControlStyles.SupportsTransparentBackColor|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);UpdateStyles();}}
    /// <summary>
    /// Neither override calls the Card base, so pulses, Tag layouts and Flat have no visible effect
    /// here.
    /// </summary>
    public class StatusCard:Card{protected override void OnPaintBackground(PaintEventArgs e){e.Graphics.Clear(VisualTheme.CardBottom);Rectangle r=new Rectangle(0,0,Width,Height);using(GraphicsPath path=Motion.Round(r,13))using(LinearGradientBrush brush=new LinearGradientBrush(r,VisualTheme.StatusTop,VisualTheme.StatusBottom,20F))e.Graphics.FillPath(brush,path);PaintSurfaceGlow(e,VisualTheme.IconAccent,60);}protected override void OnPaint(PaintEventArgs e){e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;using(GraphicsPath path=Motion.Round(new Rectangle(1,1,Width-3,Height-3),12))using(Pen pen=new Pen(VisualTheme.StatusStroke,1))e.Graphics.DrawPath(pen,path);NeonArt.Frame(e.Graphics,new Rectangle(2,2,Width-5,Height-5),VisualTheme.IconAccent,false);}}
}
