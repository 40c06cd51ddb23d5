using System.Net.Sockets;

namespace Pelsavik.Sync;

/// <summary>Plan startu nowego wpisu: wpis do zamknięcia (lub usunięcia) i koniec nowego wpisu.</summary>
public record StartPlan<T>(T? Truncate, bool RemoveTruncated, DateTime? NewEnd) where T : class, ITimelineEntry;

/// <summary>Zasady zamykania poprzedniego wpisu przy starcie nowego.</summary>
public static class Timeline
{
    /// <summary>Zwraca wpis, którego okres obejmuje bieżącą chwilę (<c>Start &lt;= at &lt; End</c>).</summary>
    public static T? Covering<T>(IEnumerable<T> entries, DateTime at) where T : class, ITimelineEntry =>
        entries.Where(e => e.Start <= at && (e.End is null || e.End > at))
            .OrderByDescending(e => e.Start).FirstOrDefault();

    /// <summary>
    /// Wyznacza wpis trwający w chwili <paramref name="at"/>, to, czy należy go usunąć (zaczął się
    /// nie wcześniej niż <paramref name="at"/>), oraz koniec nowego wpisu: koniec trwającego wpisu
    /// lub początek najbliższego późniejszego wpisu, jeśli ten jest wcześniejszy.
    /// </summary>
    public static StartPlan<T> PlanStart<T>(IReadOnlyCollection<T> entries, DateTime at) where T : class, ITimelineEntry
    {
        // Covering needs Start <= at, so RemoveTruncated is true only when Start equals at;
        // setting End = at would leave a zero-length entry.
        var covering = Covering(entries, at);
        var future = entries.Where(e => e.Start > at && e != covering).OrderBy(e => e.Start).FirstOrDefault();

        var end = covering != null ? covering.End : future?.Start;
        // The new end is the earlier of the covering end and the next start. Example: covering
        // 9:00–12:00, start at 10:00, next entry at 11:00 gives 11:00. It stays null when nothing
        // bounds it, so the new entry is open.
        if (future != null && (end is null || end > future.Start)) end = future.Start;
        return new StartPlan<T>(covering, covering != null && covering.Start >= at, end);
    }

    /// <summary>
    /// Zamyka wpis trwający w chwili <paramref name="at"/> (albo usuwa go, gdy zaczął się nie
    /// wcześniej niż <paramref name="at"/>) i zwraca koniec nowego wpisu wg <see cref="PlanStart{T}"/>.
    /// </summary>
    public static DateTime? ApplyStart<T>(IReadOnlyCollection<T> entries, DateTime at, Action<T> remove) where T : class, ITimelineEntry
    {
        var plan = PlanStart(entries, at);
        var truncate = plan.Truncate;

        if (truncate != null)
        {
            // Removal is left to the caller; only End is changed here.
            if (plan.RemoveTruncated) remove(truncate);
            else truncate.End = at;
        }

        return plan.NewEnd;
    }

    /// <summary>
    /// Zamyka wpis trwający w chwili <paramref name="at"/> albo usuwa go, gdy zaczął się nie
    /// wcześniej niż <paramref name="at"/>. Zwraca ten wpis.
    /// </summary>
    public static T? ApplyStop<T>(IReadOnlyCollection<T> entries, DateTime at, Action<T> remove) where T : class, ITimelineEntry
    {
        var covering = Covering(entries, at);
        if (covering is null) return default;
        if (covering.Start >= at) remove(covering);
        else covering.End = at;
        return covering;
    }

    /// <summary>Zaokrągla do najbliższej wielokrotności <paramref name="minutes"/>; bez zaokrąglania (&lt;= 0) obcina do pełnej minuty.</summary>
    public static DateTime Round(DateTime value, int minutes)
    {
        // Drops seconds and smaller units, e.g. 10:07:45 becomes 10:07.
        if (minutes <= 0) return new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerMinute, value.Kind);
        var step = TimeSpan.FromMinutes(minutes).Ticks;
        // Adding half a step rounds to nearest, with ties going up: with 15, 10:07 gives 10:00,
        // while 10:07:30 and 10:08 give 10:15. Kind is kept.
        return new DateTime((value.Ticks + step / 2) / step * step, value.Kind);
    }
}

/// <summary>
/// Narzędzia gniazda UDP. Na Windows wyłącza zgłaszanie odebranego ICMP „port unreachable”
/// jako błędu gniazda.
/// </summary>
public static class Udp
{
    // SIO_UDP_CONNRESET = _WSAIOW(IOC_VENDOR, 12).
    private const int SioUdpConnReset = unchecked((int)0x9800000C);

    public static void IgnoreConnectionReset(UdpClient udp)
    {
        // Nothing is done on other systems.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // A four-byte zero input turns the reporting off; if the call fails, the socket is
            // used unchanged.
            udp.Client.IOControl(SioUdpConnReset, new byte[4], null);
        }
        catch (SocketException) { }
        catch (PlatformNotSupportedException) { }
    }
}
