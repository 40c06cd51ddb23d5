/*
 * Bundles a server's identity and time, rounding minutes, a From–To date range, five lists and
 * year data; AppVersion defaults to null.
 */
using System.Collections.Generic;

namespace Pelsavik.Sync;

public record SyncSnapshot(
    int ProtocolVersion, Guid ServerId, string ServerName,
    DateTime ServerNow, DateTime ServerNowUtc, int RoundingMinutes,
    DateOnly From, DateOnly To,
    List<ProjectInfo> Projects, List<ActivityInfo> Activities,
    List<RecentInfo> Recent, List<EntryInfo> Entries, List<DayInfo> Days,
    YearInfo Year, int? AppVersion = null);
