/*
 * Builds one year's German public holidays for a single state. Nationwide fixed dates and
 * Easter-relative dates come first, with Easter computed by integer arithmetic. State-specific
 * days are then added by two-letter code, some only from a given year. For returns a new
 * date-sorted list on each call. The States table is not read by For.
 */
namespace Pelsavik.Core.Services;

/// <summary>
/// Public German holiday.
/// </summary>
public record Holiday(DateOnly Date, string Name);

/// <summary>
/// Computes German public holidays locally (no vendor dependency).
/// </summary>
public static class GermanHolidays
{
    /// <summary>
    /// Easter Sunday is computed with integer division and remainders only: p is the month and the
    /// final remainder gives the day. For 2024: a=10, g=4, m=5, o=0, so 123/31 gives month 3 and
    /// 123%31+1 gives day 31.
    /// </summary>
    public static DateOnly Easter(int year)
    {
        int a = year % 19, b = year / 100, s = year % 100;
        int c = b / 4, d = b % 4, e = (b + 8) / 25;
        int f = (b - e + 1) / 3;
        int g = (19 * a + b - c - f + 15) % 30;
        int h = s / 4, i = s % 4;
        int m = (32 + 2 * d + 2 * h - g - i) % 7;
        int o = (a + 11 * g + 22 * m) / 451;
        int p = (g + m - 7 * o + 114) / 31, day = (g + m - 7 * o + 114) % 31 + 1;
        return new DateOnly(year, p, day);
    }

    // (code, human name) per state.
    public static readonly (string Code, string Name)[] States =
    {
        ("BW", "Baden-Württemberg"), ("BY", "Bayern"), ("BE", "Berlin"), ("BB", "Brandenburg"),
        ("HB", "Bremen"), ("HH", "Hamburg"), ("HE", "Hessen"), ("MV", "Mecklenburg-Vorpommern"),
        ("NI", "Niedersachsen"), ("NW", "Nordrhein-Westfalen"), ("RP", "Rheinland-Pfalz"),
        ("SL", "Saarland"), ("SN", "Sachsen"), ("ST", "Sachsen-Anhalt"),
        ("SH", "Schleswig-Holstein"), ("TH", "Thüringen"),
    };

    public static List<Holiday> For(int year, string state)
    {
        // Normalize the state code (e.g. "by" -> "BY"); invalid codes simply
        // yield no state-specific holidays (defensive against config typos).
        state = state?.Trim().ToUpperInvariant() ?? "";
        // Moving holidays are day offsets from this Sunday, for example -2, +1, +39 and +50.
        var easter = Easter(year);
        var h = new List<Holiday>
        {
            new(new DateOnly(year, 1, 1), "Neujahr"),
            new(easter.AddDays(-2), "Karfreitag"),
            new(easter.AddDays(1), "Ostermontag"),
            new(new DateOnly(year, 5, 1), "Tag der Arbeit"),
            new(easter.AddDays(39), "Christi Himmelfahrt"),
            new(easter.AddDays(50), "Pfingstmontag"),
            new(new DateOnly(year, 10, 3), "Tag der Deutschen Einheit"),
            new(new DateOnly(year, 12, 25), "1. Weihnachtstag"),
            new(new DateOnly(year, 12, 26), "2. Weihnachtstag"),
        };

        // The match is exact on the normalized code, so an unknown or empty code adds nothing here
        // except Reformationstag in 2017.
        bool Has(params string[] s) => s.Contains(state);

        if (Has("BW", "BY", "ST"))
            h.Add(new Holiday(new DateOnly(year, 1, 6), "Heilige Drei Könige"));
        if ((Has("BE") && year >= 2019) || (Has("MV") && year >= 2023))
            h.Add(new Holiday(new DateOnly(year, 3, 8), "Internationaler Frauentag"));
        if (Has("BW", "BY", "HE", "NW", "RP", "SL"))
            h.Add(new Holiday(easter.AddDays(60), "Fronleichnam"));
        if (Has("SL"))
            h.Add(new Holiday(new DateOnly(year, 8, 15), "Mariä Himmelfahrt"));
        if (Has("TH") && year >= 2019)
            h.Add(new Holiday(new DateOnly(year, 9, 20), "Weltkindertag"));
        // The year==2017 clause adds the holiday for every code, including unknown ones.
        if (Has("BB", "MV", "SN", "ST", "TH") || (Has("HB", "HH", "NI", "SH") && year >= 2018) || year == 2017)
            h.Add(new Holiday(new DateOnly(year, 10, 31), "Reformationstag"));
        if (Has("BW", "BY", "NW", "RP", "SL"))
            h.Add(new Holiday(new DateOnly(year, 11, 1), "Allerheiligen"));
        if (Has("SN"))
        {
            // Steps back from 22 November to the Wednesday on or before it. In 2024, 22 November
            // is a Friday, so this gives 20 November.
            var d = new DateOnly(year, 11, 22);
            while (d.DayOfWeek != DayOfWeek.Wednesday) d = d.AddDays(-1);
            h.Add(new Holiday(d, "Buß- und Bettag"));
        }
        // A sort is needed because state days are appended after the nationwide list, out of date
        // order.
        return h.OrderBy(x => x.Date).ToList();
    }
}
