using System.Globalization;

namespace Pelsavik.Web;

/// <summary>Deutsche Anzeigeformate für Minuten, Zeiten, Daten, Beträge und Farben.</summary>
public static class Fmt
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>Minuten als h:mm, gerundet auf ganze Minuten, z. B. 75 → 1:15.</summary>
    public static string H(double minutes)
    {
        var m = (long)Math.Round(Math.Abs(minutes), MidpointRounding.AwayFromZero);
        return (minutes < 0 && m > 0 ? "-" : "") + $"{m / 60}:{m % 60:00}";
    }

    /// <summary>Dezimalstunden mit zwei Stellen, z. B. 75 → 1,25.</summary>
    public static string Dec(double minutes) => (minutes / 60).ToString("0.00", De);

    /// <summary>Im Tabellenformat: uhrzeit (1:15), dezimal (1,25) oder minuten (75).</summary>
    public static string Value(double minutes, string format) => format switch
    {
        "dezimal" => Dec(minutes),
        "minuten" => Math.Round(minutes).ToString("0", De),
        _ => H(minutes),
    };

    /// <summary>Mit Vorzeichen: +1:15, −0:30 (typografisches Minus), 0:00.</summary>
    public static string Signed(double minutes)
    {
        var text = H(Math.Abs(minutes));
        if (text == "0:00") return text;
        return (minutes < 0 ? "−" : "+") + text;
    }

    public static string Time(DateTime? value) => value is { } v ? v.ToString("HH:mm", De) : "–";

    public static string Date(DateOnly date) => date.ToString("dd.MM.yyyy", De);

    /// <summary>Kurz mit Wochentag, z. B. „Mo 09.03.“, mit Jahr „Mo 09.03.26“.</summary>
    public static string DateShort(DateOnly date, bool withYear = false)
        => date.ToString(withYear ? "ddd dd.MM.yy" : "ddd dd.MM.", De);

    public static string Money(decimal? amount) => amount is { } a ? a.ToString("#,##0.00 €", De) : "–";

    /// <summary>
    /// Liest, was <see cref="H"/> und <see cref="Signed"/> schreiben (auch ganze Stunden oder
    /// Dezimalstunden); leer gibt null, Unlesbares ebenso.
    /// </summary>
    public static int? ParseMinutes(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim().Replace('−', '-');
        var sign = 1;
        if (t.StartsWith('-') || t.StartsWith('+'))
        {
            sign = t[0] == '-' ? -1 : 1;
            t = t[1..].Trim();
        }
        var parts = t.Split(':');
        if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.None, De, out var h)
                              && int.TryParse(parts[1], NumberStyles.None, De, out var m) && m < 60)
            return sign * (h * 60 + m);
        if (parts.Length == 1 && double.TryParse(t.Replace('.', ','), NumberStyles.AllowDecimalPoint, De, out var hours))
            return sign * (int)Math.Round(hours * 60);
        return null;
    }

    /// <summary>Montag der Woche.</summary>
    public static DateOnly StartOfWeek(DateOnly date) => date.AddDays(-(((int)date.DayOfWeek + 6) % 7));

    public static string MonthName(int month) => De.DateTimeFormat.GetMonthName(month);

    public static int IsoWeek(DateOnly date) => ISOWeek.GetWeekOfYear(date.ToDateTime(TimeOnly.MinValue));

    /// <summary>
    /// Die gespeicherte Farbe, sonst eine aus dem Namen abgeleitete — ein Name behält so seine
    /// Farbe über Sitzungen hinweg (string.GetHashCode wechselt je Prozess).
    /// </summary>
    public static string ColorFor(string? color, string name)
    {
        if (!string.IsNullOrWhiteSpace(color)) return color;
        uint hash = 2166136261;
        foreach (var c in name) hash = (hash ^ c) * 16777619;
        return HslToHex(hash % 360, 0.55, 0.45);
    }

    private static string HslToHex(double hue, double s, double l)
    {
        var c = (1 - Math.Abs(2 * l - 1)) * s;
        var x = c * (1 - Math.Abs(hue / 60 % 2 - 1));
        var (r, g, b) = (int)(hue / 60) switch
        {
            0 => (c, x, 0d), 1 => (x, c, 0d), 2 => (0d, c, x),
            3 => (0d, x, c), 4 => (x, 0d, c), _ => (c, 0d, x),
        };
        var m = l - c / 2;
        return $"#{(int)Math.Round((r + m) * 255):x2}{(int)Math.Round((g + m) * 255):x2}{(int)Math.Round((b + m) * 255):x2}";
    }
}
