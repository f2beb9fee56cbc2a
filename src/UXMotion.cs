// Subtle interaction motion for custom controls. Motion is intentionally brief.
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TorlaVo
{
/// <summary>
/// Drives hover and click animation for one owner control and paints it. A 16 ms timer moves hover
/// toward the pointer state and keeps repainting while the click sweep runs. The owner calls Hover,
/// Fire and Paint, and disposes this object with itself.
/// </summary>
public class ButtonMotion : IDisposable
{
    readonly Control owner;
    /// <summary>
    /// Hover blend from 0 to 1, clamped on every tick so it lands exactly on 0f or 1f and the
    /// equality test that stops the timer can succeed.
    /// </summary>
    float hover;
    /// <summary>
    /// Whether the pointer is over the owner, as last reported through Hover; it is the target that
    /// hover moves toward.
    /// </summary>
    bool over;
    /// <summary>
    /// UTC time of the last Fire; Paint and the tick both measure the 650 ms sweep from it.
    /// </summary>
    DateTime started;
    /// <summary>
    /// True from Fire until a tick sees 650 ms have passed or the surface is hidden; Paint draws
    /// the sweep only while it is set.
    /// </summary>
    bool running;
    readonly Timer timer = new Timer { Interval = 16 };

    public ButtonMotion(Control c) {
        owner = c;
        timer.Tick += delegate {
            // When Motion.SurfaceVisible is false, the animation is dropped: hover snaps to its
            // target and the timer stops, so hidden controls do not keep ticking.
            if (!Motion.SurfaceVisible(owner)) {
                running = false;
                hover = over ? 1f : 0f;
                timer.Stop();
                return;
            }
            // Each tick moves hover 0.13 toward the target, so going from 0 to 1 takes 8 ticks
            // (0.13 × 7 = 0.91, then 1.04 is clamped to 1), about 128 ms at the nominal interval.
            hover = Math.Max(0f, Math.Min(1f,
                hover + (over ? 0.13f : -0.13f)));
            if ((DateTime.UtcNow - started).TotalMilliseconds > 650) {
                running = false;
            }
            owner.Invalidate();
            // The timer stops only once both the sweep has ended and hover has reached its target,
            // so a hover fade that outlasts a sweep, or the reverse, still finishes.
            if (!running && hover == (over ? 1f : 0f)) { timer.Stop(); }
        };
    }
    public void Hover(bool value) {
        over = value;
        // With motion turned off, hover jumps straight to its end value and one repaint shows it.
        if (Motion.Enabled) {
            timer.Start();
        }
        else {
            hover = over ? 1f : 0f; owner.Invalidate();
        }
    }
    public void Fire() {
        // Restarting the clock on every Fire means a second click during a sweep starts the sweep
        // over from the left edge.
        started = DateTime.UtcNow; running = true;
        if (Motion.Enabled) {
            timer.Start();
        }
        owner.Invalidate();
    }

    public void Paint(Graphics g, Color fill, string text, Font font, bool focus, bool enabled) {
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.CompositingQuality = CompositingQuality.HighQuality;
        // The backdrop comes from the parent when it is a Card or a NeonOptionRow, so the rounded
        // corners show the parent's own painting instead of a flat fill.
        var parentCard = owner.Parent as Card;
        var optionRow = owner.Parent as NeonOptionRow;
        if (parentCard != null) { parentCard.PaintChildBackdrop(g, owner); }
        else if (optionRow != null) { optionRow.PaintBackdrop(g, owner); }
        else {
            // Without a special parent: a fixed dark color when there is no parent, the parent's
            // BackColor when it is fully opaque, and otherwise another fixed dark color, since a
            // translucent BackColor cannot be cleared onto.
            g.Clear(owner.Parent == null ? Color.FromArgb(5, 12, 29) :
                owner.Parent.BackColor.A == 255 ? owner.Parent.BackColor :
                Color.FromArgb(10, 24, 45));
        }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A control whose Tag reads "neon-analyze-orb" is drawn as a round button; this branch
        // returns early, so it gets no sweep or rounded border, and the fixed word "Analyze"
        // replaces the text and font passed in.
        if (Convert.ToString(owner.Tag) == "neon-analyze-orb") {
            Rectangle circle = new Rectangle(7, 7, owner.Width - 15, owner.Height - 15);
            // Five haze rings with pen widths 10, 8, 6, 4 and 2 at alpha 10 each overlap, so the
            // glow builds up toward the ring line.
            for ( int i = 5; i >= 1; --i ) {
                using var haze = new Pen(Color.FromArgb(10, VisualTheme.PurpleAccent), i * 2);
                g.DrawEllipse(haze, circle); }
            using var fillBrush = new LinearGradientBrush(circle,
                Color.FromArgb(95, 47, 224), Color.FromArgb(25, 12, 80), 65);
            g.FillEllipse(fillBrush, circle);
            using var ring = new Pen(focus ? Color.White
                : VisualTheme.PurpleAccent, 2);
            g.DrawEllipse(ring, circle);
            using var analyzeFont = new Font("Segoe UI", 14, FontStyle.Bold);
            TextRenderer.DrawText(g, "Analyze", analyzeFont, circle, enabled ? Color.White : Color.Gray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        Rectangle r = new Rectangle(1, 1, owner.Width - 3, owner.Height - 3);
        using var path = Motion.Round(r, 7);
        // The top gradient color is passed hover × 0.10 as its Blend amount, so at full hover the
        // amount is 0.10 and at rest it is 0.
        Color gradientTop = Motion.Blend(fill, VisualTheme.ButtonHover, hover * .10f);
        using (var fillGradient = new LinearGradientBrush(r, gradientTop,
            Motion.Blend(fill, Color.FromArgb(7, 16, 30), .24f), 90))
            g.FillPath(fillGradient, path);
        if (running && Motion.Enabled) {
            // The sweep is clipped to the rounded shape, and the saved state is restored so the
            // border and text that follow are not clipped.
            var state = g.Save(); g.SetClip(path);
            // pos is the sweep progress: 0 at Fire and 1 after 650 ms. It can run past 1 until a
            // tick clears running.
            float pos = (float)(DateTime.UtcNow - started).TotalMilliseconds / 650f;
            // x travels from -110 to the owner's width; for a 200 px wide control, pos 0.5 gives
            // 310 × 0.5 − 110 = 45.
            int x = (int)((owner.Width + 110) * pos) - 110;
            // The alpha falls from 94 to 0 as pos reaches 1 and stays at 0 past it, so the sweep
            // fades out instead of stopping abruptly.
            using (var p = new Pen(Color.FromArgb(
                (int)(94 * (1 - Math.Min(pos, 1))), 181, 155, 255), 18))
                for (int i = 0; i < 3; i++) {
                    // Three slanted 18 px strokes, 30 px apart, each rise from the bottom at x to
                    // the top 35 px further right.
                    g.DrawLine(p, x - i * 30, owner.Height, x + 35 - i * 30, 0);
                }
            g.Restore(state);
        }
        // A focused control gets a ButtonHover border at 1.6 px. Otherwise the base is
        // PurpleAccent for fills whose red channel is above 35 and ButtonBorder for the rest,
        // passed hover × 0.5 as its Blend amount toward ButtonHover, at 1.2 px.
        using (var p = new Pen(focus ? VisualTheme.ButtonHover :
            Motion.Blend(fill.R > 35 ? VisualTheme.PurpleAccent :
                VisualTheme.ButtonBorder, VisualTheme.ButtonHover, hover * .5f),
            focus ? 1.6f : 1.2f)) {
            g.DrawPath(p, path); }
        var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
        var b = owner as ButtonBase;
        // Only a ButtonBase with MiddleLeft alignment gets left-aligned text with 14 px of
        // padding; every other owner, including one that is not a ButtonBase, has its text
        // centered in the border rectangle.
        if (b != null && b.TextAlign == ContentAlignment.MiddleLeft) {
            r = new Rectangle(14, 1, owner.Width - 18, owner.Height - 3);
        }
        else {
            flags = flags | TextFormatFlags.HorizontalCenter;
        }
        TextRenderer.DrawText(g, text, font, r,
            enabled ? Color.White : Color.Gray, flags);
    }
    public void Dispose() {
        timer.Dispose();
    }
}

public class MotionButton : Button
{
    readonly ButtonMotion motion;
    public MotionButton() {
        SetStyle(ControlStyles.AllPaintingInWmPaint| ControlStyles.OptimizedDoubleBuffer
            |ControlStyles.ResizeRedraw|ControlStyles.UserPaint,true);
        // UserPaint with double buffering lets ButtonMotion paint the entire surface; OnPaint does
        // not call the base, so the stock button face is never drawn.
        motion=new ButtonMotion(this);
    }
    protected override void OnMouseEnter(EventArgs e){ base.OnMouseEnter(e);motion.Hover(true); }
    protected override void OnMouseLeave(EventArgs e){ base.OnMouseLeave(e);motion.Hover(false); }
    /// <summary>
    /// Fire runs before the base OnClick, so the sweep is already started when Click handlers run.
    /// </summary>
    protected override void OnClick(EventArgs e){motion.Fire();base.OnClick(e);}
    protected override void OnPaint(PaintEventArgs e){motion.Paint(e.Graphics,BackColor,Text,Font,Focused,Enabled);}
    /// <summary>
    /// After a resize the current Region is removed and disposed, so no outline from the old size
    /// clips the new bounds.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e);Region region=Region;Region=null;if(region!=null)region.Dispose();}
    protected override void Dispose(bool disposing){if(disposing)motion.Dispose();base.Dispose(disposing);}
}

public class SidebarNavButton : Button
{
    bool hover,selected;
    public bool Selected
    {
        get{return selected;}
        set
        {
            // Setting the same value again does nothing, so repeated assignment causes no extra
            // repaint.
            if(selected==value)return;
            selected=value;
            Invalidate();
        }
    }
    public SidebarNavButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint
            | ControlStyles.SupportsTransparentBackColor,true);
        BackColor=Color.Transparent;
        FlatStyle=FlatStyle.Flat;
        FlatAppearance.BorderSize=0;
    }
    protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
    protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
    protected override void OnPaintBackground(PaintEventArgs e){base.OnPaintBackground(e);}
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g=e.Graphics;
        // Use the sidebar's backdrop so navigation rows keep the same art.
        GamingSidebar backdropSource=null;
        // All ancestors are searched, not only the direct parent, so the button still draws the
        // sidebar art when it sits inside nested containers of a GamingSidebar.
        for(Control current=Parent;current!=null;current=current.Parent)
            if(current is GamingSidebar) { backdropSource=(GamingSidebar)current; break; }
        if(backdropSource!=null) backdropSource.PaintNavigationBackdrop(g,this);
        else g.Clear(Color.FromArgb(4,12,26));
        g.SmoothingMode=SmoothingMode.AntiAlias;
        g.PixelOffsetMode=PixelOffsetMode.HighQuality;
        // The highlight rectangle is inset 5 px on each side; the same rectangle is used for the
        // fill, the frame and the hover outline.
        Rectangle r=new Rectangle(5,5,Width-11,Height-11);
        // A fill is drawn only when selected or hovered, and selection wins over hover in the
        // colors chosen.
        if(selected||hover)
            using(GraphicsPath path=Motion.Round(r,8))
            using(LinearGradientBrush brush=new LinearGradientBrush(r,
                selected?Color.FromArgb(13,62,119) : Color.FromArgb(10,30,49),
                selected?Color.FromArgb(55,24,155) : Color.FromArgb(7,22,40),0f)) g.FillPath(brush,path);
        // Selected uses the tight neon frame. Otherwise a faint 1 px outline shows on hover, or on
        // focus when Windows asks for focus cues.
        if(selected) NeonArt.Frame(g,r,VisualTheme.PurpleAccent,true);
        else if(hover||(Focused && ShowFocusCues))
            using(GraphicsPath path=Motion.Round(r,8))
            using(Pen pen=new Pen(Color.FromArgb(105,VisualTheme.IconAccent),1)) g.DrawPath(pen,path);
        // The selection bar is a 2 px rounded stroke at x = 8, running from 12 px below the top to
        // 12 px above the bottom.
        if(selected) using(Pen pen=new Pen(VisualTheme.IconAccent,2))
        { pen.StartCap=pen.EndCap=LineCap.Round; g.DrawLine(pen,8,12,8,Height-12); }
        string text=Text;
        // Text is cut after its first double space: "X  Dashboard" becomes "Dashboard". The
        // remainder is both the glyph key and the label shown.
        int spacing=text.IndexOf("  ");
        if(spacing>=0) text=text.Substring(spacing+2);
        // The 26 × 26 glyph sits at x = 13, centered vertically, and the label starts at x = 49 to
        // the right of it.
        NeonGlyph.Draw(g,text,new Rectangle(13,(Height-26)/2,26,26),
            selected?Color.FromArgb(192,235,255) : Color.FromArgb(139,197,245));
        TextFormatFlags flags=TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine
            |TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis;
        TextRenderer.DrawText(g,text,Font,new Rectangle(49,1,Width-55,Height-2),
            Enabled?Color.FromArgb(233,241,255) : Color.Gray,flags);
    }
}

/// <summary>Checkbox drawn with the shared button motion.</summary>
public class MotionToggle : CheckBox
{
    readonly ButtonMotion motion;
    public MotionToggle() {
        SetStyle(ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint, true);
        // The null check in OnCheckedChanged keeps a change raised before this assignment from
        // touching motion.
        motion=new ButtonMotion(this);
    }
    protected override void OnMouseEnter(EventArgs e){base.OnMouseEnter(e);motion.Hover(true);}
    protected override void OnMouseLeave(EventArgs e){base.OnMouseLeave(e);motion.Hover(false);}
    /// <summary>
    /// Checking or unchecking, by mouse, keyboard or code, starts the same sweep a button click
    /// does.
    /// </summary>
    protected override void OnCheckedChanged(EventArgs e){if(motion!=null)motion.Fire();base.OnCheckedChanged(e);}
    protected override void OnPaint(PaintEventArgs e){motion.Paint(e.Graphics,BackColor,Text,Font,Focused,Enabled);}
    protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e);Region region=Region;Region=null;if(region!=null)region.Dispose();}
    protected override void Dispose(bool disposing){
        if(disposing) motion.Dispose();
        base.Dispose(disposing);
    }
}

public static class NeonArt
{
    /// <summary>
    /// The image is loaded once, on first use. It is null when the resource is missing, and every
    /// painter then draws without it. It is a copy, because a bitmap read from a stream needs
    /// that stream for as long as it is drawn.
    /// </summary>
    static readonly Lazy<Image> artwork=new Lazy<Image>(() => {
        using(var stream=System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("TorlaVo.NeonBackdrop.png"))
        {
            if(stream==null) return null;
            using(var decoded=new Bitmap(stream)) return new Bitmap(decoded);
        }
    });
    /// <summary>
    /// The fallback gradient is always painted first, so the whole area is filled even when the
    /// artwork is missing.
    /// </summary>
    public static void Background(Graphics g,Rectangle bounds)
    {
        using(var fallback=new LinearGradientBrush(bounds,Color.FromArgb(3,9,22),Color.FromArgb(5,12,29),90))
            g.FillRectangle(fallback,bounds);
        Image image=artwork.Value;
        if(image==null) return;
        // The top band height is a third of the height clamped to 200–310 px: 900 gives 300, 1200
        // gives 310, and 450 gives 200.
        int top=Math.Min(310,Math.Max(200,bounds.Height/3));
        // The top 40 % of the image is stretched into the band; a vertical fade to opaque dark
        // then blends the band's lower edge, and a horizontal fade darkens its left side.
        g.DrawImage(image,new Rectangle(0,0,bounds.Width,top),
            new Rectangle(0,0,image.Width,(int)(image.Height*0.40)),GraphicsUnit.Pixel);
        using(var fade=new LinearGradientBrush(new Rectangle(0,0,bounds.Width,top),
            Color.FromArgb(0,3,9,22),Color.FromArgb(255,3,9,22),90))
            g.FillRectangle(fade,0,0,bounds.Width,top);
        using(var left=new LinearGradientBrush(new Rectangle(0,0,bounds.Width,top),
            Color.FromArgb(150,3,9,22),Color.FromArgb(0,3,9,22),0f))
            g.FillRectangle(left,0,0,bounds.Width,top);
        // Below the band, the lower two thirds of the image are stretched over the rest and
        // covered by a scrim at alpha 214. This part is skipped when the band fills the whole
        // height.
        if(bounds.Height>top)
        {
            Rectangle lower=new Rectangle(0,top,bounds.Width,bounds.Height-top);
            g.DrawImage(image,lower,new Rectangle(0,image.Height/3,image.Width,
                image.Height*2/3),GraphicsUnit.Pixel);
            using(SolidBrush scrim=new SolidBrush(Color.FromArgb(214,3,9,22))) g.FillRectangle(scrim,lower);
        }
    }
    public static void Stage(Graphics g,Rectangle bounds)
    {
        Image image=artwork.Value;
        if(image!=null)
            g.DrawImage(image,bounds,new Rectangle(0,image.Height/3,image.Width,
                image.Height*2/3),GraphicsUnit.Pixel);
        // A light scrim at alpha 42 is drawn whether or not the image exists.
        using(SolidBrush scrim=new SolidBrush(Color.FromArgb(42,10,24,48))) g.FillRectangle(scrim,bounds);
        using(Pen line=new Pen(Color.FromArgb(65,126,58,255),1))
        {
            int baseline=bounds.Bottom-10;
            // Five curves share their end points at the sides; each one starts 5 px higher than
            // the last, and its first control and end point lift by 6 and 7 px per step.
            for(int i=0;i<5;i++) g.DrawBezier(line,bounds.Left,baseline-i*5,
                bounds.Left+bounds.Width/3,baseline-60-i*6,
                bounds.Left+bounds.Width*2/3,baseline+20,bounds.Right,baseline-32-i*7);
        }
    }
    public static void Frame(Graphics g,Rectangle bounds,Color accent,bool tight=false)
    {
        // Bounds under 4 px in either direction are skipped.
        if(bounds.Width<4||bounds.Height<4) return;
        // The smoothing mode is set on the caller's Graphics and left as it is afterwards.
        g.SmoothingMode=SmoothingMode.AntiAlias;
        using(GraphicsPath path=Motion.Round(bounds,10))
        {
            // The second gradient color is IconAccent when the accent has more blue than green,
            // and PurpleAccent otherwise.
            Color secondary=accent.B>accent.G?VisualTheme.IconAccent:VisualTheme.PurpleAccent;
            // Glow passes run from widest to narrowest. alpha = 7 + (7 − i) × 3, so i = 7 gives 7
            // and i = 1 gives 25. Normal widths go from 18.5 to 3.5 px; the tight frame uses three
            // passes from 5.5 to 2.5 px.
            for(int i=tight?3:7;i>=1;i--)
            {
                int alpha=7+(7-i)*3;
                using(LinearGradientBrush glow=new LinearGradientBrush(bounds,
                    Color.FromArgb(alpha,accent),Color.FromArgb(alpha,secondary),
                    0f))
                using(Pen pen=new Pen(glow,tight?(i*1.5f+1):(i*2.5f+1))) g.DrawPath(pen,path);
            }
            using(LinearGradientBrush border=new LinearGradientBrush(bounds,
                Color.FromArgb(235,accent),Color.FromArgb(225,secondary),0f))
            using(Pen pen=new Pen(border,1.4f)) g.DrawPath(pen,path);
        }
    }
}

public static class NeonGlyph
{
    public static void Draw(Graphics g,string name,Rectangle box,Color color)
    {
        // The saved state is restored at the end, so the translate and scale that map a 24-unit
        // grid onto box do not leak to the caller.
        GraphicsState state=g.Save();
        g.TranslateTransform(box.X,box.Y);
        g.ScaleTransform(box.Width/24f,box.Height/24f);
        // Keys are tested in order and the first match wins, so a name containing both "cleanup"
        // and "gaming" gets the cleanup mark. "windows" must match exactly, and any other name
        // gets the gear.
        string key=name.ToLowerInvariant();
        for(int layer=2;layer>=0;layer--)
        {
            // Layers 2 and 1 are translucent glow strokes 4.8 and 2.4 units wide at alpha 32;
            // layer 0 draws the crisp 1.45-unit line last, on top of them.
            using(Pen pen=new Pen(layer==0?color:Color.FromArgb(32,color),layer==0?1.45f:layer*2.4f))
            {
                pen.StartCap=pen.EndCap=LineCap.Round;
                pen.LineJoin=LineJoin.Round;
                if(key.Contains("dashboard"))
                {
                    g.DrawLines(pen,new[]{new Point(2,11),new Point(12,3),new Point(22,11)});
                    g.DrawLines(pen,new[]{new Point(5,10),new Point(5,21),new Point(10,21),
                        new Point(10,15),new Point(14,15),new Point(14,21),new Point(19,21),new Point(19,10)});
                }
                else if(key.Contains("debloat")||key.Contains("cleanup"))
                {
                    g.DrawLine(pen,5,6,19,6);
                    g.DrawRectangle(pen,8,3,8,3);
                    g.DrawLines(pen,new[]{new Point(6,7),new Point(7,21),new Point(17,21),new Point(18,7)});
                    g.DrawLine(pen,10,10,10,18);
                    g.DrawLine(pen,14,10,14,18);
                }
                else if(key.Contains("gaming"))
                {
                    using(GraphicsPath path=Motion.Round(new Rectangle(2,6,20,13),5)) g.DrawPath(pen,path);
                    g.DrawLine(pen,6,10,6,15); g.DrawLine(pen,4,12,9,12);
                    g.DrawEllipse(pen,14,10,2,2); g.DrawEllipse(pen,17,13,2,2);
                }
                else if(key=="windows")
                {
                    g.DrawRectangle(pen,3,4,8,7); g.DrawRectangle(pen,13,4,8,7);
                    g.DrawRectangle(pen,3,13,8,7); g.DrawRectangle(pen,13,13,8,7);
                }
                else if(key.Contains("cooling"))
                {
                    g.DrawEllipse(pen,10,10,4,4);
                    for(int i=0;i<4;i++)
                    {
                        // Each blade is drawn under its own saved state, so the 90° rotations
                        // about the center (12, 12) do not add up from blade to blade.
                        GraphicsState blade=g.Save();
                        g.TranslateTransform(12,12); g.RotateTransform(i*90);
                        g.DrawArc(pen,-4,-10,9,9,120,240); g.Restore(blade);
                    }
                }
                else if(key.Contains("activity"))
                {
                    g.DrawArc(pen,3,3,18,18,-50,295);
                    g.DrawLines(pen,new[]{new Point(2,3),new Point(2,9),new Point(8,9)});
                    g.DrawLine(pen,12,6,12,12); g.DrawLine(pen,12,12,17,15);
                }
                else if(key.Contains("prerequisite"))
                {
                    using(GraphicsPath path=Motion.Round(new Rectangle(5,3,15,19),3)) g.DrawPath(pen,path);
                    g.DrawLines(pen,new[]{new Point(8,12),new Point(11,15),new Point(17,8)});
                }
                else if(key.Contains("pc boost"))
                    g.DrawLines(pen,new[]{new Point(15,2),new Point(5,14),new Point(11,14),
                        new Point(9,22),new Point(20,9),new Point(13,9),new Point(15,2)});
                else if(key.Contains("tips"))
                {
                    g.DrawArc(pen,6,2,12,14,145,250);
                    g.DrawLine(pen,9,15,9,19); g.DrawLine(pen,15,15,15,19);
                    g.DrawLine(pen,9,19,15,19); g.DrawLine(pen,10,22,14,22);
                }
                else
                {
                    // Settings and unknown navigation items both use the gear mark.
                    g.DrawEllipse(pen,5,5,14,14); g.DrawEllipse(pen,9,9,6,6);
                    for(int i=0;i<8;i++)
                    {
                        // Eight teeth sit 45° apart, running from radius 8 to 11 around (12, 12);
                        // i = 0 draws from (20, 12) to (23, 12).
                        double a=i*Math.PI/4;
                        g.DrawLine(pen,12+(int)(Math.Cos(a)*8),12+(int)(Math.Sin(a)*8),
                            12+(int)(Math.Cos(a)*11),12+(int)(Math.Sin(a)*11));
                    }
                }
            }
        }
        g.Restore(state);
    }
}

public sealed class NeonBrandLabel:Label
{
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using(Font font=new Font("Segoe UI",26,FontStyle.Bold))
        using(StringFormat format=(StringFormat)StringFormat.GenericTypographic.Clone())
        {
            // The label's own Text is not drawn, because the base OnPaint is never called; the two
            // brand words are fixed.
            e.Graphics.DrawString("Max",font,Brushes.White,0,0,format);
            // "Boost" starts at the measured width of "Max" minus 1 px, closing the gap between
            // the words. Its gradient runs over a 140 px span starting there.
            float width=e.Graphics.MeasureString("Max",font,1000,format).Width-1;
            using(LinearGradientBrush brush=new LinearGradientBrush(new RectangleF(width,0,140,48),
                Color.FromArgb(178,90,255),Color.FromArgb(67,106,255),0f))
                e.Graphics.DrawString("Boost",font,brush,width,0,format);
        }
    }
}
}
