using System.Reflection;

namespace Pelsavik.Tray;

/// <summary>Eingebettete Ressourcen (Bilder, Icon), gecachte Hilfsfunktionen.</summary>
internal static class Assets
{
    private static readonly Assembly Asm = typeof(Assets).Assembly;
    private static readonly Dictionary<string, Image> Cache = new();
    private static Icon? _appIcon;

    public static Image Image(string name)
    {
        if (Cache.TryGetValue(name, out var img)) return img;
        var stream = Asm.GetManifestResourceStream(name)
            ?? throw new FileNotFoundException($"Ressource {name} fehlt.");
        using (stream)
        using (var src = System.Drawing.Image.FromStream(stream))
        {
            img = new Bitmap(src);              // vom Stream unabhängige Kopie
            Cache[name] = img;
            return img;
        }
    }

    public static Icon AppIcon => _appIcon ??= LoadIcon();
    private static Icon LoadIcon()
    {
        using var s = Asm.GetManifestResourceStream("pelsavik.ico");
        return s is null ? SystemIcons.Application : new Icon(s);
    }

    /// <summary>Version und Copyright (Jahr aus der Systemuhr, nie hart hinterlegt).</summary>
    public static string Version
    {
        get
        {
            var info = Asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                       ?? Asm.GetName().Version?.ToString() ?? "";
            var plus = info.IndexOf('+');
            // Drops build metadata after a '+': for "1.4.2+abc123", plus is 5 and the result is
            // "1.4.2". A string with no '+', or with '+' at index 0, is returned unchanged.
            return plus > 0 ? info[..plus] : info;
        }
    }
    public static string Copyright => $"© 2009–{DateTime.Now.Year} pelsavik Software";
}
