using System.Drawing.Drawing2D;
using Pelsavik.Web;

namespace Pelsavik.Tray;

/// <summary>Farben und Symbole des Trays, passend zur Verwaltung.</summary>
internal static class TrayIcons
{
    /// <summary>Das Petrol der Verwaltung (--accent).</summary>
    public static readonly Color Accent = Color.FromArgb(0x0f, 0x76, 0x6e);

    private static readonly Dictionary<TrayState, Icon> Icons = new();

    /// <summary>Die gespeicherte Farbe, sonst dieselbe, die die Verwaltung aus dem Namen ableitet.</summary>
    public static Color ParseColor(string? color, string name)
    {
        try
        {
            return ColorTranslator.FromHtml(Fmt.ColorFor(color, name));
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            // A stored value that is no colour falls back to the name's colour.
            return ColorTranslator.FromHtml(Fmt.ColorFor(null, name));
        }
    }

    /// <summary>Ein kleines abgerundetes Farbfeld, wie die Farbmarken der Verwaltung.</summary>
    public static void DrawSwatch(Graphics g, Rectangle bounds, Color color)
    {
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = new GraphicsPath();
        var r = Math.Max(1, Math.Min(bounds.Width, bounds.Height) / 3);
        path.AddArc(bounds.X, bounds.Y, 2 * r, 2 * r, 180, 90);
        path.AddArc(bounds.Right - 2 * r, bounds.Y, 2 * r, 2 * r, 270, 90);
        path.AddArc(bounds.Right - 2 * r, bounds.Bottom - 2 * r, 2 * r, 2 * r, 0, 90);
        path.AddArc(bounds.X, bounds.Bottom - 2 * r, 2 * r, 2 * r, 90, 90);
        path.CloseFigure();
        using var brush = new SolidBrush(color);
        g.FillPath(brush, path);
        g.SmoothingMode = smoothing;
    }

    /// <summary>Das Symbol im Infobereich: grün läuft, orange Pause, rot nichts gebucht.</summary>
    public static Icon For(TrayState state)
    {
        if (Icons.TryGetValue(state, out var icon)) return icon;
        var image = Assets.Image(state switch
        {
            TrayState.Active => "state_gn.png",
            TrayState.Paused => "state_or.png",
            _ => "state_rd.png"
        });
        using var bitmap = new Bitmap(image, new Size(16, 16));
        // The icon keeps its own copy of the pixels, so the bitmap can go.
        using var handle = Icon.FromHandle(bitmap.GetHicon());
        return Icons[state] = (Icon)handle.Clone();
    }
}
