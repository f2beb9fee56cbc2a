/*
 * Bundles three independent helpers for a Windows desktop tool. The first is a bounded update
 * check that fetches a small JSON document and reports a version only when it is newer than the
 * running assembly. The second is a palette with routines that paint backgrounds, arcs and edge
 * ornaments onto a Graphics. The third is a disk cleanup flow that runs Scan, then Clean with a
 * selection array parallel to the scanned categories, then CleanWithDism if the result asks for
 * it. Scan fills each category with file paths and byte totals. Clean hands the recorded paths to
 * RescueCenter.Store and leaves Windows-managed categories to an elevated DISM run.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Management;
using System.Collections;
using System.Text;
using System.Reflection;

namespace TorlaVo
{
// Update checks are best-effort: short timeout and bounded body.
public static class UpdateChecker
{
    public static Version ParseNewer(string json, Version current)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > 4096 || current == null) return null;
        try
        {
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            Dictionary<string, object> update = serializer.Deserialize<Dictionary<string, object>>(json);
            object value; Version v;
            if (update == null || !update.TryGetValue("version", out value) || !Version.TryParse(Convert.ToString(value), out v) || v.Build < 0) return null;
            return v.CompareTo(new Version(current.Major, current.Minor, Math.Max(0, current.Build))) > 0 ? v : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// Performs one GET and returns ParseNewer's result against the executing assembly's version.
    /// It returns null on any failure, including timeouts, non-200 statuses and bodies over 4096
    /// characters.
    /// </summary>
    public static Version Check()
    {
        try {
            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(
                "https://updates.example/app-update.json");
            request.Timeout = 5000; request.ReadWriteTimeout = 5000;
            // Redirects are not followed, so a 3xx reply fails the status check below instead of
            // reaching another host.
            request.AllowAutoRedirect = false; request.UserAgent = "GarteMex-Update-Check";
            using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse()) {
                // ContentLength is -1 when the server omits it, which passes this test; the read
                // loop below then enforces the size limit.
                if (response.StatusCode != System.Net.HttpStatusCode.OK || response.ContentLength > 4096) return null;
                using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8)) {
                    // The buffer holds one character more than the limit, so an oversized body
                    // fills it to 4097 and is detected, while a body of exactly 4096 characters is
                    // still accepted.
                    char[] buffer = new char[4096 + 1]; int total = 0, n;
                    while (total < buffer.Length && (n = reader.Read(buffer, total, buffer.Length - total)) > 0) total += n;
                    return total > 4096 ? null : ParseNewer(new string(buffer, 0, total), Assembly.GetExecutingAssembly().GetName().Version);
                }
            }
        }
        catch { return null; }
    }
}
/// <summary>
/// Wraps an array of RegistryValueSnapshot entries; nothing here initializes the field, so readers
/// must allow for null.
/// </summary>
public sealed class RegistryActionSnapshot
{
    public RegistryValueSnapshot[] Values;
}



/// <summary>
/// Shared palette and painting routines; every color is built with FromArgb(r, g, b) and is
/// therefore fully opaque, while translucency comes from the pens each routine creates.
/// </summary>
public static class VisualTheme
{
    public static readonly Color CardTop = Color.FromArgb(25, 49, 80);
    public static readonly Color CardBottom = Color.FromArgb(12, 29, 53);
    public static readonly Color StatusTop = Color.FromArgb(22, 46, 77);
    public static readonly Color StatusBottom = Color.FromArgb(13, 31, 56);
    public static readonly Color Stroke = Color.FromArgb(56, 126, 177);
    public static readonly Color StatusStroke = Color.FromArgb(48, 116, 171);
    public static readonly Color IconAccent = Color.FromArgb(55, 219, 255);
    public static readonly Color SidebarTop = Color.FromArgb(3, 9, 21);
    public static readonly Color SidebarBottom = Color.FromArgb(4, 12, 26);
    public static readonly Color PurpleAccent = Color.FromArgb(155, 103, 255);
    public static readonly Color SelectedNav = Color.FromArgb(42, 28, 120);
    public static readonly Color PrimaryButton = Color.FromArgb(69, 35, 189);
    public static readonly Color SecondaryButton = Color.FromArgb(17, 40, 69);
    public static readonly Color ButtonBorder = Color.FromArgb(40, 115, 166);
    public static readonly Color ButtonHover = Color.FromArgb(137, 78, 255);
    public static readonly Color ScanTrack = Color.FromArgb(32, 22, 80);
    public static readonly Color ScanAccent = Color.FromArgb(173, 100, 255);
    public static readonly Color ScanFill = Color.FromArgb(36, 14, 105);
    public static readonly Color ScanEdge = Color.FromArgb(114, 199, 255);
    /// <summary>
    /// Renders the background into a new bitmap that the caller owns and must dispose. Width and
    /// height are raised to at least 1 because a Bitmap cannot have a zero dimension, so a
    /// collapsed control still gets a 1x1 image.
    /// </summary>
    public static Bitmap BuildBackdrop(Size size)
    {
        Bitmap image = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
        using (Graphics g = Graphics.FromImage(image))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Rectangle area = new Rectangle(Point.Empty, image.Size);
            NeonArt.Background(g, area);
        }
        return image;
    }
    /// <summary>
    /// Paints a soft radial glow. The gradient runs from the full color at a center shifted to 55%
    /// of the width out to the same RGB at alpha 0 on the ellipse edge, so it fades with no hard
    /// rim.
    /// </summary>
    private static void DrawGlow(Graphics g, Size size, Rectangle bounds, Color color)
    {
        using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            path.AddEllipse(bounds);
            using (System.Drawing.Drawing2D.PathGradientBrush brush =
                new System.Drawing.Drawing2D.PathGradientBrush(path))
            {
                brush.CenterPoint = new PointF(bounds.X + bounds.Width * .55f, bounds.Y + bounds.Height * .5f);
                brush.CenterColor = color;
                brush.SurroundColors = new Color[] { Color.FromArgb(0, color.R, color.G, color.B) };
                g.FillPath(brush, path);
            }
        }
    }

    /// <summary>
    /// Tiles outline hexagons over the area. Row height is 0.86 of the pitch, and odd rows shift by
    /// half a pitch so the cells interlock. Starting at -1 and running two past the last whole cell
    /// covers the partial cells at every edge. With pitch 40, rows are 34 apart and each hexagon
    /// spans 35 by 30, leaving gaps of 5 and 4 pixels.
    /// </summary>
    private static void DrawHexagons(Graphics g, Size size, int alpha, int pitch)
    {
        int rowHeight = (int)(pitch * .86f);
        using (Pen pen = new Pen(Color.FromArgb(alpha, 38, 139, 194), 1f))
        {
            for (int row = -1; row < size.Height / rowHeight + 2; row++)
                for (int col = -1; col < size.Width / pitch + 2; col++)
                {
                    // In C# -1 % 2 is -1, so row -1 counts as odd and is shifted like the other
                    // odd rows.
                    int x = col * pitch + (row % 2 == 0 ? 0 : pitch / 2), y = row * rowHeight;
                    int w = pitch - 5, h = rowHeight - 4;
                    Point[] points = new Point[] {
                        new Point(x + w / 4, y), new Point(x + 3 * w / 4, y), new Point(x + w, y + h / 2),
                        new Point(x + 3 * w / 4, y + h), new Point(x + w / 4, y + h), new Point(x, y + h / 2) };
                    g.DrawPolygon(pen, points);
                }
        }
    }
    /// <summary>
    /// Draws two stepped lines that mirror each other. One starts at the left edge at a fifth of
    /// the height, rises to an eighth and ends at mid-width. The other starts at the right edge at
    /// four fifths, drops to seven eighths and ends at mid-width.
    /// </summary>
    private static void DrawTrace(Graphics g, Size size, Color color)
    {
        using (Pen pen = new Pen(color, 1.2f))
        {
            g.DrawLines(pen, new Point[] {
                new Point(0, size.Height / 5), new Point(size.Width / 5, size.Height / 5),
                new Point(size.Width / 5, size.Height / 8), new Point(size.Width / 2, size.Height / 8) });
            g.DrawLines(pen, new Point[] {
                new Point(size.Width, size.Height * 4 / 5), new Point(size.Width * 4 / 5, size.Height * 4 / 5),
                new Point(size.Width * 4 / 5, size.Height * 7 / 8), new Point(size.Width / 2, size.Height * 7 / 8) });
        }
    }
    /// <summary>
    /// Draws two faint concentric arc pairs anchored to the top-right and bottom-left corners; the
    /// negative offsets put most of each ellipse outside the area, so only a sweep crosses the
    /// corner.
    /// </summary>
    private static void DrawPremiumArcs(Graphics g, Size size)
    {
        int width = size.Width, height = size.Height;
        using (Pen outer = new Pen(Color.FromArgb(30, 126, 101, 255), 1.4f))
        using (Pen inner = new Pen(Color.FromArgb(18, 85, 114, 235), 1.0f))
        {
            g.DrawArc(outer, new Rectangle(width - 360, -175, 510, 360), 18, 125);
            g.DrawArc(inner, new Rectangle(width - 320, -137, 430, 285), 18, 125);
            g.DrawArc(outer, new Rectangle(-250, height - 282, 405, 330), 198, 126);
            g.DrawArc(inner, new Rectangle(-216, height - 244, 326, 260), 198, 126);
        }
    }
    /// <summary>
    /// Same geometry as DrawPremiumArcs, with higher alpha and slightly thicker pens so the arcs
    /// read more strongly.
    /// </summary>
    private static void DrawPreviewVioletArcs(Graphics g, Size size)
    {
        int width = size.Width, height = size.Height;
        using (Pen outer = new Pen(Color.FromArgb(54, 126, 101, 255), 1.6f))
        using (Pen inner = new Pen(Color.FromArgb(29, 85, 114, 235), 1.1f))
        {
            g.DrawArc(outer, new Rectangle(width - 360, -175, 510, 360), 18, 125);
            g.DrawArc(inner, new Rectangle(width - 320, -137, 430, 285), 18, 125);
            g.DrawArc(outer, new Rectangle(-250, height - 282, 405, 330), 198, 126);
            g.DrawArc(inner, new Rectangle(-216, height - 244, 326, 260), 198, 126);
        }
    }
    /// <summary>
    /// Returns false when the named manifest resource is absent or cannot be decoded or drawn, so
    /// the caller can paint a fallback; true means the image was stretched to fill bounds.
    /// </summary>
    public static bool DrawEmbeddedBackground(Graphics g, Rectangle bounds, string resourceName)
    {
        try {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) return false;
                using (Image background = Image.FromStream(stream)) g.DrawImage(background, bounds);
            }
            return true;
        } catch {
            return false;
        }
    }
    /// <summary>
    /// Stacks motifs down both side edges every 104 pixels, starting above the top and running 75
    /// past the bottom so partial motifs bleed off both ends. The right column is mirrored and
    /// shifted half a step (52 pixels) so the two sides alternate.
    /// </summary>
    public static void DrawTribalEdgeBands(Graphics g, Size size)
    {
        int spacing = 104;
        for (int y = -8; y < size.Height + 75; y += spacing)
        {
            DrawTribalMotif(g, new Point(13, y), .34f, false);
            DrawTribalMotif(g, new Point(size.Width - 13, y + spacing / 2), .34f, true);
        }
    }
    /// <summary>
    /// Draws one motif in its own coordinate space, centered on the origin and 140 units tall, so
    /// at scale .34 it is about 48 pixels high. A negative X scale mirrors it. The graphics state
    /// is saved first and restored at the end so the translate and scale do not leak into later
    /// drawing.
    /// </summary>
    private static void DrawTribalMotif(Graphics g, Point center, float scale, bool mirror)
    {
        System.Drawing.Drawing2D.GraphicsState saved = g.Save();
        g.TranslateTransform(center.X, center.Y);
        g.ScaleTransform(mirror ? -scale : scale, scale);
        using (Pen blue = new Pen(Color.FromArgb(88, 177, 151, 255), 1.7f))
        using (Pen faint = new Pen(Color.FromArgb(49, 154, 127, 250), 1.15f))
        {
            blue.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
            faint.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
            Point[] diamond = new Point[] {
                new Point(0,-70), new Point(20,-48), new Point(10,-35), new Point(31,-13), new Point(14,0), new Point(31,14),
                new Point(10,35), new Point(20,48), new Point(0,70), new Point(-20,48), new Point(-10,35), new Point(-31,14),
                new Point(-14,0), new Point(-31,-13), new Point(-10,-35), new Point(-20,-48), new Point(0,-70) };
            g.DrawLines(blue, diamond);
            g.DrawLines(faint, new Point[] { new Point(0,-52), new Point(12,-37), new Point(0,-22), new Point(12,-8), new Point(0,7), new Point(12,22), new Point(0,37), new Point(0,52) });
            g.DrawLines(faint, new Point[] { new Point(-12,-37), new Point(-27,-23), new Point(-10,-17), new Point(-24,-3), new Point(-12,7), new Point(-27,22), new Point(-10,28), new Point(-20,42) });
            g.DrawLines(faint, new Point[] { new Point(12,-37), new Point(27,-23), new Point(10,-17), new Point(24,-3), new Point(12,7), new Point(27,22), new Point(10,28), new Point(20,42) });
            g.DrawLines(blue, new Point[] { new Point(-7,-57), new Point(0,-64), new Point(7,-57) });
            g.DrawLines(blue, new Point[] { new Point(-7,57), new Point(0,64), new Point(7,57) });
        }
        g.Restore(saved);
    }
}
/// <summary>
/// One cleanup bucket produced by Scan: Files and Bytes accumulate during measuring, and
/// WindowsManaged marks buckets that Clean leaves to DISM instead of touching files.
/// </summary>
public sealed class WindowsCleanupCategory
{
    public string Name;
    public string Description;
    public bool WindowsManaged;
    public long Bytes;
    public List<string> Files = new List<string>();
    /// <summary>
    /// Formats Bytes with binary units and invariant culture. 1,572,864 bytes shows as "1.5 MiB",
    /// and anything under 1 MiB, zero included, shows in KiB, so 0 gives "0.0 KiB".
    /// </summary>
    public string SizeText
    {
        get {
            if (Bytes >= 1073741824L) return (Bytes / 1073741824.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " GiB";
            if (Bytes >= 1048576L) return (Bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MiB";
            return (Bytes / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " KiB";
        }
    }
}
/// <summary>
/// Counts from one Clean call. Moved and Bytes cover stored files, Skipped covers files that Store
/// refused or that threw, and NeedsDismCleanup tells the caller to run CleanWithDism.
/// </summary>
public sealed class WindowsCleanupResult
{
    public int Moved, Skipped;
    public long Bytes;
    public bool NeedsDismCleanup;
}
public static class WindowsCleanup
{
    /// <summary>
    /// Builds the fixed category list and measures the file-based ones. Clean and the caller's
    /// selection array depend on this order by index, so reordering the list means updating the
    /// Measure calls below. The first two categories are Windows-managed and never measured, so
    /// they keep zero bytes and no files.
    /// </summary>
    public static WindowsCleanupCategory[] Scan()
    {
        string local = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        string windows = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
        string programData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        WindowsCleanupCategory[] categories = new WindowsCleanupCategory[] {
            New("Device driver packages", "Older driver packages retained by Windows.", true),
            New("Windows Update cleanup", "Superseded update components managed by Windows.", true),
            New("Temporary internet files", "Temporary web content stored for the current user.", false),
            New("Offline webpages", "Legacy offline web and WebCache data.", false),
            New("Thumbnails", "Windows Explorer thumbnail cache files.", false),
            New("DirectX shader cache", "Compiled graphics shader cache files.", false),
            New("Temporary files", "Temporary files created by Windows and applications.", false),
            New("Delivery Optimization files", "Cached Windows delivery content.", false),
            New("Microsoft Defender Antivirus", "Temporary Defender scan and history data.", false),
            New("Windows error reports and diagnostics", "Crash reports and diagnostic archives.", false)};
        Measure(categories[2], new string[] { Path.Combine(local, "Microsoft", "Windows", "INetCache") }, null);
        Measure(categories[3], new string[] { Path.Combine(local, "Microsoft", "Windows", "WebCache") }, null);
        // Only files whose names start with the prefix are collected, so the rest of the Explorer
        // folder is left out.
        Measure(categories[4], new string[] { Path.Combine(local, "Microsoft", "Windows", "Explorer") }, "thumbcache");
        Measure(categories[5], new string[] { Path.Combine(local, "D3DSCache"), Path.Combine(local, "AMD", "DxCache"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "NVIDIA", "PerDriverVersion", "DXCache") }, null);
        Measure(categories[6], new string[] { Path.GetTempPath(), Path.Combine(windows, "Temp") }, null);
        Measure(categories[7], new string[] { Path.Combine(windows, "SoftwareDistribution", "DeliveryOptimization", "Cache") }, null);
        Measure(categories[8], new string[] { Path.Combine(programData, "Microsoft", "Windows Defender", "Scans", "History") }, null);
        Measure(categories[9], new string[] { Path.Combine(local, "Microsoft", "Windows", "WER"), Path.Combine(programData, "Microsoft", "Windows", "WER") }, null);
        return categories;
    }
    private static WindowsCleanupCategory New(string name, string description, bool managed)
    { return new WindowsCleanupCategory { Name = name, Description = description, WindowsManaged = managed }; }
    /// <summary>
    /// Walks each existing root depth-first with an explicit stack and adds matching files to the
    /// category. The 20000-file cap counts across all roots of one category and stops both the
    /// listing and the walk. Files and Bytes are appended to, so measuring the same category twice
    /// double-counts; Scan avoids this by creating fresh categories each time.
    /// </summary>
    private static void Measure(WindowsCleanupCategory category, string[] roots, string prefix)
    {
        foreach (string root in roots)
        {
            if (!Directory.Exists(root)) continue;
            Stack<string> directories = new Stack<string>();
            directories.Push(root);
            while (directories.Count > 0 && category.Files.Count < 20000)
            {
                string current = directories.Pop();
                try {
                    // The continue also skips the push of children below, so a protected
                    // directory's whole subtree is left out.
                    if (CleanupProtection.IsProtected(current)) continue;
                    foreach (string file in Directory.GetFiles(current)) {
                        if (category.Files.Count >= 20000) break;
                        try {
                            if (CleanupProtection.IsProtected(file)) continue;
                            FileInfo info = new FileInfo(file);
                            if (prefix != null && !info.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                            category.Files.Add(info.FullName); category.Bytes += info.Length;
                        } catch {}
                    }
                } catch {}
                // Children are listed even when reading this directory's files failed, so one
                // unreadable folder does not hide its subfolders.
                try { foreach (string child in Directory.GetDirectories(current)) directories.Push(child); } catch {}
            }
        }
    }
    /// <summary>
    /// Hands each file of every selected file-based category to RescueCenter.Store within one
    /// session from Begin. The selected array is indexed in parallel with categories and must be at
    /// least as long. Paths come from the earlier scan, so files gone since then are passed over
    /// without counting.
    /// </summary>
    public static WindowsCleanupResult Clean(WindowsCleanupCategory[] categories, bool[] selected)
    {
        WindowsCleanupResult result = new WindowsCleanupResult();
        string rescue = RescueCenter.Begin();
        // The serial is taken before each Store call and advances even when that call fails or
        // throws, so every attempt in a session gets a distinct number.
        int serial = 0;
        for (int c = 0; c < categories.Length; c++)
        {
            if (!selected[c]) continue;
            WindowsCleanupCategory category = categories[c];
            // Windows-managed cleanup is handed to DISM with explicit administrator approval.
            if (category.WindowsManaged) { result.NeedsDismCleanup = true; continue; }
            foreach (string file in category.Files) {
                // A file that is already gone (the Cleanup area may have moved it) is passed over.
                if (!File.Exists(file)) continue;
                try { long bytes; if (RescueCenter.Store(rescue, file, serial++, out bytes)) { result.Moved++; result.Bytes += bytes; } else result.Skipped++; }
                catch { result.Skipped++; }
            }
        }
        return result;
    }
    /// <summary>
    /// Runs DISM component cleanup elevated and returns its captured output or a status sentence. A
    /// shell-executed elevated process cannot have its output redirected, so PowerShell writes it
    /// to a uniquely named temp log. The log is read back and then deleted in finally.
    /// </summary>
    public static string CleanWithDism()
    {
        string log = "";
        try
        {
            log = Path.Combine(Path.GetTempPath(), "GarteMex-Dism-" + Guid.NewGuid().ToString("N") + ".log");
            string dism = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "dism.exe");
            // Single quotes are doubled, for the log path typographic ones too, because the paths
            // sit inside PowerShell single-quoted strings.
            string command = "& '" + dism.Replace("'", "''") + "' /Online /Cleanup-Image /StartComponentCleanup 2>&1 | Out-File -LiteralPath " + MainForm.DebloaterPsQuote(log) + " -Encoding UTF8";
            // Embedded double quotes are backslash-escaped so the whole command survives as one
            // -Command argument; the runas verb needs UseShellExecute and brings up the elevation
            // prompt.
            ProcessStartInfo info = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + command.Replace("\"", "\\\"") + "\"") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Minimized };
            // Waits at most 600000 ms, which is ten minutes, and does not stop the process
            // afterwards.
            using (Process process = Process.Start(info)) process.WaitForExit(600000);
            // An absent or blank log yields the generic completion message.
            return File.Exists(log) ? (File.ReadAllText(log).Trim().Length > 0 ? File.ReadAllText(log).Trim() : "Component cleanup completed.") : "Component cleanup completed.";
        }
        catch (System.ComponentModel.Win32Exception) { return "Administrator approval was cancelled."; }
        catch (Exception ex) { return "Component cleanup could not run: " + ex.Message; }
        finally { try { if (log.Length > 0 && File.Exists(log)) File.Delete(log); } catch {} }
    }
}
}
