using Microsoft.EntityFrameworkCore;
using Pelsavik.Core.Data;
using Pelsavik.Core.Model;
using Pelsavik.Sync;

namespace Pelsavik.Core.Services;

/// <summary>
/// Serves the paired phone's API. Tokens are random, the DESKTOP is the only authority: a
/// push is replayed op by op in order, and a conflict surfaces as an outcome the phone shows,
/// it is never retried. Every op carries a client id the server remembers, so a push that was
/// applied but lost before its answer arrived is not applied twice. The answer carries a fresh
/// snapshot.
/// </summary>
public class MobileSyncService
{
    /// <summary>
    /// How long a printed code stays good. Deliberately longer than it looks it should need:
    /// the code is allowed to wait until it is read off the laptop screen.
    /// </summary>
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

    private const int MaxFailedAttempts = 5;
    /// <summary>
    /// 32 symbols without I, O, 0 and 1, so an 8-character code has 32^8 = 2^40 possibilities.
    /// </summary>
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Serializes pushes: each one reads, decides and writes over the same entries.
    /// </summary>
    private readonly SemaphoreSlim _pushLock = new(1, 1);
    private readonly IDbContextFactory<PelsavikDb> _db;
    private readonly SettingsService _settings;
    private readonly CurrentUser _user;
    private readonly TrackingService _tracking;
    private readonly BalanceService _balance;
    private readonly ChangeNotifier _notifier;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Guards _code and _failed, which the UI thread and incoming pair requests both touch.
    /// </summary>
    private readonly Lock _lock = new();
    private PairingCode? _code;
    private int _failed;

    public MobileSyncService(IDbContextFactory<PelsavikDb> dbFactory, SettingsService settings, CurrentUser user,
        TrackingService tracking, BalanceService balance, ChangeNotifier notifier, TimeProvider clock)
    {
        _db = dbFactory;
        _settings = settings;
        _user = user;
        _tracking = tracking;
        _balance = balance;
        _notifier = notifier;
        _clock = clock;
    }

    /// <summary>Fires after the list of paired phones changed, for all UI that shows it.</summary>
    public event Action? DevicesChanged;

    public string ServerName => Environment.MachineName;

    /// <summary>
    /// Identifies THIS program install, so a phone can tell a second PC apart from the same one
    /// reinstalled. Created lazily and kept in the settings.
    /// </summary>
    public async Task<Guid> GetServerIdAsync()
    {
        var settings = await _settings.LoadAsync();
        // The id is stored in "N" form, 32 hex digits without dashes, which TryParse reads back.
        if (Guid.TryParse(settings.ServerId, out var id)) return id;
        id = Guid.NewGuid();
        settings.ServerId = id.ToString("N");
        await _settings.SaveAsync(settings);
        return id;
    }

    // ---------------------------------------------------------------- pairing code

    /// <summary>Create a fresh code for the settings screen to show.</summary>
    public PairingCode CreatePairingCode()
    {
        var chars = new char[8];
        for (var i = 0; i < chars.Length; i++)
            chars[i] = CodeAlphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(CodeAlphabet.Length)];
        var code = new string(chars);

        lock (_lock)
        {
            _code = new PairingCode(code, _clock.GetUtcNow().UtcDateTime + CodeLifetime);
            _failed = 0;
            return _code;
        }
    }

    /// <summary>The code currently waiting, null once it ran out.</summary>
    public PairingCode? CurrentPairingCode
    {
        // A code whose expiry equals the current time already counts as run out.
        get { lock (_lock) return _code is { ExpiresUtc: var until } && until > _clock.GetUtcNow().UtcDateTime ? _code : null; }
    }

    /// <summary>Throw the code away without waiting for it to run out.</summary>
    public void CancelPairing()
    {
        lock (_lock) _code = null;
    }

    /// <summary>
    /// The only unauthenticated call there is. It just trades the code for a token, so it only
    /// answers while a code is actually on display, and a handful of wrong guesses kills it. The
    /// compare is constant-time.
    /// </summary>
    public async Task<PairResponse?> PairAsync(PairRequest request)
    {
        PairingCode? code;
        lock (_lock)
        {
            code = CurrentPairingCode;
            if (code is null) return null;

            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(code.Code),
                    System.Text.Encoding.UTF8.GetBytes((request.Code ?? "").Trim().ToUpperInvariant())))
            {
                // The fifth wrong guess discards the code. Only CreatePairingCode resets the
                // counter, so a further guess needs a new code on screen.
                if (++_failed >= MaxFailedAttempts) _code = null;
                return null;
            }
            // A code works for one pairing only.
            _code = null;
        }

        // 256 random bits encoded without padding: URL- and header-safe.
        var token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        await using var db = await _db.CreateDbContextAsync();
        // A phone that sends no id gets a new one, so each such pairing creates a separate device.
        var deviceId = request.DeviceId == Guid.Empty ? Guid.NewGuid() : request.DeviceId;
        // Unfiltered, so a phone removed earlier and now paired again revives its old row instead
        // of colliding on the same key.
        var device = await db.PairedDevices.IgnoreQueryFilters().FirstOrDefaultAsync(d => d.Id == deviceId);
        if (device is null)
        {
            device = new PairedDevice { Id = deviceId };
            db.PairedDevices.Add(device);
        }
        device.IsDeleted = false;
        device.Name = string.IsNullOrWhiteSpace(request.DeviceName) ? "Handy" : request.DeviceName.Trim();
        // Only the hash is stored, and re-pairing replaces it, so the phone's previous token stops
        // matching.
        device.TokenHash = Hash(token);
        await db.SaveChangesAsync();

        DevicesChanged?.Invoke();
        return new PairResponse(await GetServerIdAsync(), ServerName, token);
    }

    // ---------------------------------------------------------------- tokens

    /// <summary>The paired device a presented token belongs to, or null.</summary>
    public async Task<PairedDevice?> AuthenticateAsync(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var hash = Hash(token);
        await using var db = await _db.CreateDbContextAsync();
        return await db.PairedDevices.AsNoTracking().FirstOrDefaultAsync(d => d.TokenHash == hash);
    }

    public async Task<List<PairedDevice>> GetDevicesAsync()
    {
        await using var db = await _db.CreateDbContextAsync();
        return await db.PairedDevices.AsNoTracking().OrderBy(d => d.Name).ToListAsync();
    }

    /// <summary>The phone is kept as a tombstone, so its token stops working right away.</summary>
    public async Task RemoveDeviceAsync(Guid id)
    {
        await using var db = await _db.CreateDbContextAsync();
        var device = await db.PairedDevices.FirstOrDefaultAsync(x => x.Id == id);
        if (device is null) return;
        db.PairedDevices.Remove(device);
        await db.SaveChangesAsync();
        DevicesChanged?.Invoke();
    }

    /// <summary>Tokens are 32 random bytes, so a fast hash is enough: there is nothing to brute-force.</summary>
    private static string Hash(string token) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));

    // ---------------------------------------------------------------- push

    /// <summary>
    /// Replay the phone's buffer in the order of its times. An op that cannot be applied is
    /// answered with its outcome, not retried. A remembered op id makes a lost answer safe to resend.
    /// </summary>
    public async Task<PushResponse> PushAsync(PairedDevice device, PushRequest request)
    {
        var results = new List<OpResult>();
        // One push at a time: this is read-decide-write over the same entries and has to see
        // its own earlier work.
        await _pushLock.WaitAsync();
        try
        {
        // Read once, so every log row and LastSyncUtc of this push carry the same time.
        var nowUtc = _clock.GetUtcNow().UtcDateTime;
        // What the phone recorded on its own clock is corrected, not taken at face value: a
        // phone an hour fast would otherwise push an op an hour into the future.
        var skew = nowUtc - DateTime.SpecifyKind(request.DeviceNowUtc, DateTimeKind.Utc);
        // Differences under two minutes count as ordinary clock drift and are ignored. A phone 90
        // seconds fast is taken as is; one 61 minutes fast gets every At and AtUtc moved back 61
        // minutes.
        if (skew.Duration() < TimeSpan.FromMinutes(2)) skew = TimeSpan.Zero;

        var rounding = (await _settings.LoadAsync()).RoundingMinutes;
        var changed = false;

        // The sort uses the uncorrected times, which is fine because every op gets the same skew.
        // The index tie-break keeps ops with equal times in the order the phone sent them.
        foreach (var op in request.Ops.Select((o, i) => (o, i)).OrderBy(x => x.o.At).ThenBy(x => x.i).Select(x => x.o))
        {
            // Each op gets its own context, so tracked state from one op cannot leak into the
            // next. Ops saved before a failing one stay applied.
            await using var db = await _db.CreateDbContextAsync();

            // The same op twice (a lost answer) is reported as a duplicate, not applied again.
            if (await db.SyncOpLogs.AnyAsync(l => l.OpId == op.OpId))
            {
                results.Add(new OpResult(op.OpId, OpOutcome.Duplicate, null));
                continue;
            }

            // Only the times are corrected. The OpId logged below is the one the phone sent, so a
            // resend still finds it.
            var fixedOp = op with { At = op.At + skew, AtUtc = DateTime.SpecifyKind(op.AtUtc, DateTimeKind.Utc) + skew };
            // The op's writes are the phone's, made at its time: only later writes on the PC
            // make a delete or an edit from the phone lose.
            db.ModifiedUtc = fixedOp.AtUtc;

            OpResult result;
            try
            {
                result = op.Kind switch
                {
                    SyncOpKind.Start => await ApplyStartAsync(db, fixedOp, rounding),
                    SyncOpKind.Stop => await ApplyStopAsync(db, fixedOp, rounding),
                    SyncOpKind.Edit => await ApplyEditAsync(db, fixedOp),
                    SyncOpKind.Delete => await ApplyDeleteAsync(db, fixedOp),
                    _ => new OpResult(op.OpId, OpOutcome.Rejected, "Unbekannte Änderung."),
                };
            }
            // A refused op is an answer for the phone, not an error of the push. Its unsaved
            // changes are dropped so the log entry below still saves.
            catch (ArgumentException ex)
            {
                // Without the clear, SaveChanges for the log would also write whatever the refused
                // op had half changed.
                db.ChangeTracker.Clear();
                result = new OpResult(op.OpId, OpOutcome.Rejected, ex.Message);
            }

            db.SyncOpLogs.Add(new SyncOpLog
            {
                OpId = op.OpId,
                DeviceId = device.Id,
                AppliedUtc = nowUtc,
                Outcome = result.Outcome.ToString(),
                Message = result.Message,
            });
            await db.SaveChangesAsync();

            // Duplicates and refused ops change nothing the desktop shows.
            if (result.Outcome is OpOutcome.Applied or OpOutcome.Merged) changed = true;
            results.Add(result);
        }

        await using (var db = await _db.CreateDbContextAsync())
        {
            var mine = await db.PairedDevices.FirstOrDefaultAsync(x => x.Id == device.Id);
            if (mine is not null) mine.LastSyncUtc = nowUtc;
            // The log is bounded, with a long grace period instead of "forever".
            var cutoff = nowUtc.AddDays(-90);
            // This runs at once against the database, apart from SaveChanges below. An op id
            // logged more than 90 days ago is no longer recognised as a duplicate.
            await db.SyncOpLogs.Where(l => l.AppliedUtc < cutoff).ExecuteDeleteAsync();
            await db.SaveChangesAsync();
        }

        // Raised while the lock is still held, so listeners see the push's writes complete.
        if (changed) _notifier.Notify();
        }
        finally
        {
            _pushLock.Release();
        }

        // This is raised on every push, even one that changed no entries, because LastSyncUtc
        // moved.
        DevicesChanged?.Invoke();
        return new PushResponse(results, await GetSnapshotAsync());
    }

    private async Task<OpResult> ApplyStartAsync(PelsavikDb db, SyncOp op, int rounding)
    {
        // The phone's own op, recorded twice because it pushed before its answer arrived.
        if (await db.TimeEntries.IgnoreQueryFilters().AnyAsync(e => e.Id == op.EntryId))
            return new OpResult(op.OpId, OpOutcome.Duplicate, null);

        var project = await ResolveProjectAsync(db, op);
        var activity = await ResolveActivityAsync(db, op);
        var at = Timeline.Round(op.At, rounding);
        // Every entry still running at the new start, or ending after it, is handed to the writer.
        var others = await db.TimeEntries.Where(e => e.UserId == _user.Id && (e.End == null || e.End > at)).ToListAsync();
        // The callback lets the writer drop entries through this context, so the removals save
        // together with the new entry.
        var clippedTo = Timeline.ApplyStart(others, at, e => db.TimeEntries.Remove(e));
        // Entries the new start cut short no longer carry a last-seen marker.
        foreach (var e in others.Where(e => !e.IsDeleted)) e.LastSeen = null;

        db.TimeEntries.Add(new TimeEntry
        {
            Id = op.EntryId,
            UserId = _user.Id,
            ProjectId = project.Id,
            ActivityId = activity.Id,
            Start = at,
            End = clippedTo,
            // A clipped entry is final; an open one is marked as seen now.
            LastSeen = clippedTo != null ? null : _tracking.Now,
            Note = string.IsNullOrWhiteSpace(op.Note) ? null : op.Note.Trim(),
            IsPause = op.IsPause,
            IsProductive = !op.IsPause && activity.IsProductive,
            IsTravel = !op.IsPause && activity.IsTravel,
            IsCounted = !op.IsPause && activity.IsCounted,
            Factor = activity.Factor,
        });
        await db.SaveChangesAsync();

        // Merged only when the new entry was itself cut short by one that already existed.
        // Otherwise the start went in as sent.
        return clippedTo is not null && others.Count > 0
            ? new OpResult(op.OpId, OpOutcome.Merged, $"Am PC ging es um {clippedTo:HH:mm} mit einer anderen Buchung weiter.")
            : new OpResult(op.OpId, OpOutcome.Applied, null);
    }

    /// <summary>
    /// Ends whatever runs at the stop time, through the same writer a start uses.
    /// </summary>
    private async Task<OpResult> ApplyStopAsync(PelsavikDb db, SyncOp op, int rounding)
    {
        var at = Timeline.Round(op.At, rounding);
        var others = await db.TimeEntries.Where(e => e.UserId == _user.Id
            && (e.End == null || e.End > at)).ToListAsync();
        var target = Timeline.ApplyStop(others, at, e => db.TimeEntries.Remove(e));
        // The stopped entry is final, so it no longer carries a last-seen marker.
        if (target != null) target.LastSeen = null;
        await db.SaveChangesAsync();
        return new OpResult(op.OpId, OpOutcome.Applied, null);
    }

    /// <summary>
    /// Edits are per field: a field the desktop did not touch since the phone read it is taken;
    /// one it did touch keeps the desktop's value unless the phone's edit is the later one, and
    /// the phone is told.
    /// </summary>
    private async Task<OpResult> ApplyEditAsync(PelsavikDb db, SyncOp op)
    {
        if (op.Original is null || op.Changed is null)
            return new OpResult(op.OpId, OpOutcome.Rejected, "Unvollständige Änderung.");

        // Unfiltered, so an entry the desktop deleted is found and reported as deleted instead of
        // as missing.
        var entry = await db.TimeEntries.IgnoreQueryFilters().FirstOrDefaultAsync(e => e.Id == op.EntryId && e.UserId == _user.Id);
        if (entry is null || entry.IsDeleted)
            return new OpResult(op.OpId, OpOutcome.Rejected, "Die Buchung wurde am PC gelöscht.");

        // op.AtUtc has already been corrected for the phone's clock skew.
        var phoneIsLater = op.AtUtc > DateTime.SpecifyKind(entry.ModifiedUtc, DateTimeKind.Utc);
        var kept = new List<string>();
        var refile = false;

        bool Wins<T>(EntryFields field, T current, T original, string label)
        {
            if (!op.Fields.HasFlag(field)) return false;
            // A phone edit whose AtUtc equals the desktop's ModifiedUtc is not later, so the
            // desktop keeps any field it changed.
            if (EqualityComparer<T>.Default.Equals(current, original) || phoneIsLater) return true;
            kept.Add(label);
            return false;
        }

        // A project or an activity the desktop has deleted in the meantime reads as absent,
        // and the whole edit is refused.
        if (Wins(EntryFields.Project, entry.ProjectId, op.Original.ProjectId, "Projekt"))
        {
            if (!await db.Projects.AnyAsync(p => p.Id == op.Changed.ProjectId))
                throw new ArgumentException("Das Projekt gibt es am PC nicht mehr.");
            entry.ProjectId = op.Changed.ProjectId;
        }

        if (Wins(EntryFields.Activity, entry.ActivityId, op.Original.ActivityId, "Tätigkeit"))
        {
            if (!await db.Activities.AnyAsync(a => a.Id == op.Changed.ActivityId))
                throw new ArgumentException("Die Tätigkeit gibt es am PC nicht mehr.");
            // Refiling is needed only when the activity really differs, not when the phone resent
            // the same id.
            refile = entry.ActivityId != op.Changed.ActivityId;
            entry.ActivityId = op.Changed.ActivityId;
        }
        if (Wins(EntryFields.Start, entry.Start, op.Original.Start, "Beginn")) entry.Start = op.Changed.Start;
        // An ended entry no longer carries a last-seen marker.
        if (Wins(EntryFields.End, entry.End, op.Original.End, "Ende"))
        {
            entry.End = op.Changed.End;
            if (entry.End != null) entry.LastSeen = null;
        }
        // A null note and an empty note count as the same original value.
        if (Wins(EntryFields.Note, entry.Note ?? "", op.Original.Note ?? "", "Notiz"))
            entry.Note = string.IsNullOrWhiteSpace(op.Changed.Note) ? null : op.Changed.Note.Trim();
        if (Wins(EntryFields.Pause, entry.IsPause, op.Original.IsPause, "Pause"))
        {
            // The or keeps a refile an activity change already asked for.
            refile |= entry.IsPause != op.Changed.IsPause;
            entry.IsPause = op.Changed.IsPause;
        }

        // This is checked only after every field is taken, so an edit that moves start and end
        // together is judged on the final pair. The throw lands in the push's catch, which drops
        // the fields already set here.
        if (entry.End is { } end && end < entry.Start)
            throw new ArgumentException("Das Ende liegt vor dem Beginn.");

        // A changed activity, or an entry turned into or out of a pause, takes its flags and
        // factor afresh from the activity.
        if (refile)
        {
            var activity = await db.Activities.FirstAsync(x => x.Id == entry.ActivityId);
            entry.IsProductive = !entry.IsPause && activity.IsProductive;
            entry.IsTravel = !entry.IsPause && activity.IsTravel;
            entry.IsCounted = !entry.IsPause && activity.IsCounted;
            entry.Factor = activity.Factor;
        }

        await db.SaveChangesAsync();
        return kept.Count == 0
            ? new OpResult(op.OpId, OpOutcome.Applied, null)
            : new OpResult(op.OpId, OpOutcome.Merged, $"{string.Join(", ", kept)} wurde inzwischen am PC geändert, der Wert vom PC bleibt.");
    }

    /// <summary>
    /// The op carries the name too, so an activity the server does not know is found by its name
    /// or created, keeping the phone's id where it is free.
    /// </summary>
    private static async Task<Activity> ResolveActivityAsync(PelsavikDb db, SyncOp op)
    {
        if (op.ActivityId is { } id)
        {
            var existing = await db.Activities.FirstOrDefaultAsync(a => a.Id == id);
            if (existing is not null) return existing;
        }

        var name = op.ActivityName?.Trim();
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("Keine Tätigkeit gewählt.");

        // An existing activity with the same name is reused instead of creating a second one.
        var found = await db.Activities.FirstOrDefaultAsync(a => a.Name == name);
        if (found is not null) return found;

        var created = new Activity { Name = name };
        // Unscoped: a soft-deleted row with this id still holds its key, and reusing it would
        // fail the insert.
        if (op.ActivityId is { } newId && !await db.Activities.IgnoreQueryFilters().AnyAsync(a => a.Id == newId))
            created.Id = newId;
        db.Activities.Add(created);
        await db.SaveChangesAsync();
        return created;
    }

    private static async Task<Project> ResolveProjectAsync(PelsavikDb db, SyncOp op)
    {
        if (op.ProjectId is { } id)
        {
            var existing = await db.Projects.FirstOrDefaultAsync(p => p.Id == id);
            if (existing is not null) return existing;
        }

        var name = op.ProjectName?.Trim();
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("Kein Projekt gewählt.");

        var found = await db.Projects.FirstOrDefaultAsync(p => p.Name == name);
        if (found is not null) return found;

        var created = new Project { Name = name };
        if (op.ProjectId is { } newId && !await db.Projects.IgnoreQueryFilters().AnyAsync(p => p.Id == newId))
            created.Id = newId;
        db.Projects.Add(created);
        await db.SaveChangesAsync();
        return created;
    }

    /// <summary>
    /// Entries are deleted the same way the desktop deletes them. One the desktop changed after
    /// the phone deleted it is kept, and the phone is told.
    /// </summary>
    private async Task<OpResult> ApplyDeleteAsync(PelsavikDb db, SyncOp op)
    {
        var entry = await db.TimeEntries.FirstOrDefaultAsync(e => e.Id == op.EntryId && e.UserId == _user.Id);
        // An entry not found counts as already gone, so the phone stops resending the delete.
        if (entry is null) return new OpResult(op.OpId, OpOutcome.Applied, null);

        // A write from the desktop that the phone has not pulled yet: deletion loses to it, so
        // neither side loses time the other one just recorded.
        if (entry.ModifiedUtc > op.AtUtc)
            return new OpResult(op.OpId, OpOutcome.Rejected, "Die Buchung wurde nach dem Löschen am PC geändert und bleibt erhalten.");

        db.TimeEntries.Remove(entry);
        await db.SaveChangesAsync();
        return new OpResult(op.OpId, OpOutcome.Applied, null);
    }

    // ---------------------------------------------------------------- pull

    /// <summary>
    /// Everything the phone needs to show the app on its own: the lists, and the entries and day
    /// balances from the start of last month to the end of this one.
    /// </summary>
    public async Task<SyncSnapshot> GetSnapshotAsync()
    {
        var settings = await _settings.LoadAsync();
        var now = _clock.GetLocalNow();
        var today = DateOnly.FromDateTime(now.DateTime);
        // In any month, from is the 1st of the month before and to is the last day of this month.
        // In January, from falls in December of the year before.
        var from = new DateOnly(today.Year, today.Month, 1).AddMonths(-1);
        var to = new DateOnly(today.Year, today.Month, 1).AddMonths(1).AddDays(-1);
        var fromDt = from.ToDateTime(TimeOnly.MinValue);
        // This is the midnight after to, used as an exclusive bound.
        var toDt = to.AddDays(1).ToDateTime(TimeOnly.MinValue);

        await using var db = await _db.CreateDbContextAsync();
        var projects = await db.Projects.AsNoTracking().Include(p => p.Customer).OrderBy(p => p.Name)
            .Select(p => new ProjectInfo(p.Id, p.Name, p.Customer != null ? p.Customer.Name : null, p.Color, p.ShowInSelection))
            .ToListAsync();
        var activities = await db.Activities.AsNoTracking().Include(a => a.Group).OrderBy(a => a.Name)
            .Select(a => new ActivityInfo(a.Id, a.Name, a.Group != null ? a.Group.Name : null, a.ShowInSelection, a.IsCounted, a.Factor))
            .ToListAsync();

        var entries = await db.TimeEntries.AsNoTracking()
            .Where(e => e.UserId == _user.Id && e.Start < toDt && (e.End == null || e.End > fromDt))
            .OrderBy(e => e.Start)
            .Select(e => new EntryInfo(e.Id, e.ProjectId, e.ActivityId, e.Start, e.End, e.Note, e.IsPause, e.IsCounted, e.Factor))
            .ToListAsync();

        var recent = (await _tracking.GetRecentAsync(settings.RecentCount))
            .Select(r => new RecentInfo(r.ProjectId, r.ActivityId)).ToList();

        var firstDay = await _balance.GetFirstDayAsync();
        var period = await _balance.GetPeriodAsync(from, to);
        var days = period.Days.Select(d =>
            (firstDay is not { } f || d.Date < f)
                // Nothing is counted before the first counted day, nor at all while none is set;
                // the absences still show.
                ? new DayInfo(d.Date, 0, 0, d.Record?.Vacation ?? 0, d.Record?.Illness ?? 0, d.Record?.PublicHoliday ?? 0)
                : new DayInfo(d.Date, d.TargetMinutes, d.AbsenceCreditMinutes, d.Record?.Vacation ?? 0, d.Record?.Illness ?? 0, d.Record?.PublicHoliday ?? 0)).ToList();

        // Overtime of this year before the page, and of the years before unless overtime is kept per year.
        var yearStart = new DateOnly(today.Year, 1, 1);
        double overtimeThisYear = 0, overtimeBefore = 0;
        if (firstDay is { } f2)
        {
            // Overtime this year runs from the later of the first counted day and 1 January up to
            // the day before from. In January and February, from is not after that start, so this
            // stays 0.
            var effective = f2 > yearStart ? f2 : yearStart;
            if (effective < from)
                overtimeThisYear = (await _balance.GetPeriodAsync(effective, from.AddDays(-1))).Balance;
            // With overtime kept per year, earlier years never carry into the figure.
            if (!settings.OvertimePerYear && f2 < yearStart)
                overtimeBefore = (await _balance.GetPeriodAsync(f2, yearStart.AddDays(-1))).Balance;
        }
        var vacation = await _balance.GetVacationAsync(today.Year, settings.VacationPerYear, today);
        var year = new YearInfo(today.Year,
            new VacationInfo(vacation.Year, vacation.Entitlement, vacation.CarryOver, vacation.Corrections, vacation.Taken, vacation.Planned),
            overtimeThisYear, overtimeBefore, settings.OvertimePerYear, firstDay);

        return new SyncSnapshot(SyncProtocol.Version, await GetServerIdAsync(), ServerName, now.DateTime, _clock.GetUtcNow().UtcDateTime,
            settings.RoundingMinutes, from, to, projects, activities, recent, entries, days, year);
    }
}
