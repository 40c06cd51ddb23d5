/*
 * Tests MobileSyncService directly on a TestHost whose clock stands at 11 March 2026, 09:00, and
 * the pure helpers PairingLink, SyncProtocol.Json and Timeline. PairedAsync performs a full
 * pairing: create a code, trade it for a token, then authenticate the token to get the
 * PairedDevice that PushAsync needs. Op sets At and AtUtc to the same time. Push sends the ops
 * with DeviceNowUtc equal to the host clock, unless a test overrides it. Each op's result is read
 * back as Applied, Duplicate, Merged or Rejected.
 */
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;
using Pelsavik.Sync;

namespace Pelsavik.Tests;

public class MobileSyncTests
{
    private static readonly DateTime Now = new(2026, 3, 11, 9, 0, 0);

    private static async Task<(TestHost Host, MobileSyncService Sync, PairedDevice Device)> PairedAsync()
    {
        var host = await TestHost.StartAsync(Now);
        var sync = host.Get<MobileSyncService>();
        var code = sync.CreatePairingCode();
        // The code is sent lower-cased and pairing still succeeds, so the code is matched
        // regardless of case.
        var paired = await sync.PairAsync(new PairRequest(code.Code.ToLowerInvariant(), "Pixel", Guid.NewGuid()));
        var device = await sync.AuthenticateAsync(paired!.Token);
        return (host, sync, device!);
    }

    private static SyncOp Op(SyncOpKind kind, DateTime at, Guid entryId) => new()
    {
        Kind = kind, At = at, AtUtc = at, EntryId = entryId, ProjectName = "Alpha", ActivityName = "Design",
    };

    private static PushRequest Push(params SyncOp[] ops) => new(SyncProtocol.Version, Guid.Empty, Now, [.. ops]);

    [Fact]
    public async Task Pairing_code_trades_for_a_token_once()
    {
        var (host, sync, device) = await PairedAsync();
        await using var _ = host;
        Assert.Equal("Pixel", device.Name);
        // After a successful pairing CurrentPairingCode is null, so the code is spent.
        Assert.Null(sync.CurrentPairingCode);
        // A made-up code and an unknown token both yield null rather than an exception.
        Assert.Null(await sync.PairAsync(new PairRequest("ABCDEFGH", "Pixel", Guid.NewGuid())));
        Assert.Null(await sync.AuthenticateAsync("falsch"));

        await sync.RemoveDeviceAsync(device.Id);
        // Removing the only device leaves the device list empty.
        Assert.Empty(await sync.GetDevicesAsync());
    }

    [Fact]
    public async Task Fifth_wrong_code_kills_it_and_an_expired_code_answers_nothing()
    {
        await using var host = await TestHost.StartAsync(Now);
        var sync = host.Get<MobileSyncService>();
        var code = sync.CreatePairingCode();
        // Four wrong attempts leave the code alive. The fifth discards it, and after that even the
        // right code is refused.
        for (var i = 0; i < 4; i++) Assert.Null(await sync.PairAsync(new PairRequest("XXXXXXXX", "P", Guid.NewGuid())));
        Assert.NotNull(sync.CurrentPairingCode);
        Assert.Null(await sync.PairAsync(new PairRequest("XXXXXXXX", "P", Guid.NewGuid())));
        Assert.Null(await sync.PairAsync(new PairRequest(code.Code, "P", Guid.NewGuid())));

        code = sync.CreatePairingCode();
        // Eleven minutes after it was created, a fresh code no longer pairs.
        host.At(Now.AddMinutes(11));
        Assert.Null(await sync.PairAsync(new PairRequest(code.Code, "P", Guid.NewGuid())));
    }

    [Fact]
    public async Task Removed_device_token_stops_working()
    {
        await using var host = await TestHost.StartAsync(Now);
        var sync = host.Get<MobileSyncService>();
        var paired = await sync.PairAsync(new PairRequest(sync.CreatePairingCode().Code, "Pixel", Guid.NewGuid()));
        var device = await sync.AuthenticateAsync(paired!.Token);
        await sync.RemoveDeviceAsync(device!.Id);
        // Removing the device makes its token fail authentication.
        Assert.Null(await sync.AuthenticateAsync(paired.Token));
    }

    [Fact]
    public async Task Push_applies_ops_in_time_order_and_answers_a_resent_op_as_duplicate()
    {
        var (host, sync, device) = await PairedAsync();
        await using var _ = host;
        var first = Guid.NewGuid();
        var second = Guid.NewGuid();
        // The ops are passed out of time order: the stop at 08:00, the Code start at 07:00, and
        // the Design start at 06:02.
        var stop = Op(SyncOpKind.Stop, Now.AddHours(-1), Guid.Empty);
        var start2 = Op(SyncOpKind.Start, Now.AddHours(-2), second) with { ActivityName = "Code" };
        var start1 = Op(SyncOpKind.Start, Now.AddHours(-3).AddMinutes(2), first);

        var response = await sync.PushAsync(device, Push(stop, start2, start1));
        Assert.All(response.Results, r => Assert.Equal(OpOutcome.Applied, r.Outcome));
        var day = await host.Get<EntryService>().GetDayAsync(DateOnly.FromDateTime(Now));
        // Applied by time, the entries are 06:00–07:00 and 07:00–08:00. The Design start is given
        // at 06:02 but lands on 06:00, and the second start ends the first entry.
        Assert.Equal([(Now.AddHours(-3), Now.AddHours(-2)), (Now.AddHours(-2), Now.AddHours(-1))],
            day.Select(e => (e.Start, e.End!.Value)));
        // The push answer carries a fresh snapshot that already contains both entries.
        Assert.Equal(2, response.Snapshot!.Entries.Count);

        // The same op object, and so the same OpId, is sent again and is answered as Duplicate,
        // not applied twice.
        var again = await sync.PushAsync(device, Push(start1));
        Assert.Equal(OpOutcome.Duplicate, again.Results.Single().Outcome);

        // Original is what the phone saw and Changed is its new state. Fields limits the edit to
        // Note and End. The note " Entwurf " is stored trimmed as "Entwurf", and the end moves to
        // 06:30.
        var edit = Op(SyncOpKind.Edit, Now, first) with
        {
            Fields = EntryFields.Note | EntryFields.End,
            Original = new EntryValues(day[0].ProjectId, day[0].ActivityId, day[0].Start, day[0].End, "", false),
            Changed = new EntryValues(day[0].ProjectId, day[0].ActivityId, day[0].Start, Now.AddHours(-2.5), " Entwurf ", false),
        };
        // Deleting the second entry leaves only the edited one on the day.
        var delete = Op(SyncOpKind.Delete, Now, second);
        var result = await sync.PushAsync(device, Push(edit, delete));
        Assert.All(result.Results, r => Assert.Equal(OpOutcome.Applied, r.Outcome));
        var edited = Assert.Single(await host.Get<EntryService>().GetDayAsync(DateOnly.FromDateTime(Now)));
        Assert.Equal(("Entwurf", Now.AddHours(-2.5)), (edited.Note, edited.End!.Value));
        // A push sets LastSyncUtc on the device that sent it.
        Assert.NotNull((await sync.GetDevicesAsync()).Single().LastSyncUtc);
    }

    [Fact]
    public async Task Phone_deletes_a_booking_it_started_and_stopped_itself_in_the_same_push()
    {
        var (host, sync, device) = await PairedAsync();
        await using var _ = host;
        var id = Guid.NewGuid();
        // Start at 08:20, stop at 08:40, and delete at 08:50 of the same id, all in one push. All
        // are applied, so a delete can reach an entry created earlier in the same push.
        var response = await sync.PushAsync(device, Push(Op(SyncOpKind.Start, Now.AddMinutes(-40), id),
            Op(SyncOpKind.Stop, Now.AddMinutes(-20), Guid.Empty), Op(SyncOpKind.Delete, Now.AddMinutes(-10), id)));
        Assert.All(response.Results, r => Assert.Equal(OpOutcome.Applied, r.Outcome));
        Assert.Null(await host.Get<EntryService>().GetAsync(id));
    }

    [Fact]
    public async Task Start_overlapping_a_desktop_entry_is_merged()
    {
        var (host, sync, device) = await PairedAsync();
        await using var _ = host;
        // The desktop booking runs 07:00–10:00 and spans the phone's start at 08:00.
        var desktop = await host.BookAsync("Beta", "Code", Now.AddHours(-2), Now.AddHours(1));

        var response = await sync.PushAsync(device, Push(Op(SyncOpKind.Start, Now.AddHours(-1), Guid.NewGuid())));

        // The result is Merged: the desktop entry is cut at 08:00, and the phone's entry runs to
        // 10:00, the desktop entry's former end.
        Assert.Equal(OpOutcome.Merged, response.Results.Single().Outcome);
        var day = await host.Get<EntryService>().GetDayAsync(DateOnly.FromDateTime(Now));
        Assert.Equal(Now.AddHours(-1), day.Single(e => e.Id == desktop.Id).End);
        Assert.Equal(Now.AddHours(1), day.Single(e => e.Id != desktop.Id).End);
    }

    [Fact]
    public async Task Desktop_keeps_a_field_both_changed_and_a_deleted_entry_cannot_be_edited()
    {
        var (host, sync, device) = await PairedAsync();
        await using var _ = host;
        var entry = await host.BookAsync("Alpha", "Design", Now.AddHours(-2), Now.AddHours(-1));
        // The clock moves to 09:10, where the desktop changes the note to "PC", later than the
        // phone's edit at 09:05.
        host.At(Now.AddMinutes(10));
        entry.Note = "PC";
        await host.Get<EntryService>().SaveAsync(entry);

        var original = new EntryValues(entry.ProjectId, entry.ActivityId, entry.Start, entry.End, "", false);
        var edit = Op(SyncOpKind.Edit, Now.AddMinutes(5), entry.Id) with
        {
            Fields = EntryFields.Note, Original = original, Changed = original with { Note = "Handy" },
        };
        // Both sides changed Note from empty. The desktop's value is kept and the outcome is
        // Merged, not Applied.
        var response = await sync.PushAsync(device, Push(edit) with { DeviceNowUtc = Now.AddMinutes(10) });
        Assert.Equal(OpOutcome.Merged, response.Results.Single().Outcome);
        Assert.Equal("PC", (await host.Get<EntryService>().GetAsync(entry.Id))!.Note);

        var lateDelete = Op(SyncOpKind.Delete, Now.AddMinutes(5), entry.Id);
        // A delete made at 09:05 on an entry the desktop changed at 09:10 is Rejected.
        Assert.Equal(OpOutcome.Rejected, (await sync.PushAsync(device, Push(lateDelete) with { DeviceNowUtc = Now.AddMinutes(10) })).Results.Single().Outcome);

        await host.Get<EntryService>().DeleteAsync(entry.Id);
        var tooLate = edit with { OpId = Guid.NewGuid(), AtUtc = Now.AddHours(1) };
        // The entry is now deleted on the desktop. The edit is resent with a new OpId, so it is
        // not a Duplicate, and it is Rejected.
        Assert.Equal(OpOutcome.Rejected, (await sync.PushAsync(device, Push(tooLate) with { DeviceNowUtc = Now.AddMinutes(10) })).Results.Single().Outcome);
    }

    [Fact]
    public async Task Phone_clock_off_by_more_than_two_minutes_is_corrected()
    {
        var (host, sync, device) = await PairedAsync();
        await using var _ = host;
        // The phone's clock runs one hour ahead. Its start at 09:30 device time lands at 08:30
        // host time, shifted by the gap between DeviceNowUtc and the host's now.
        var fast = Now.AddHours(1);
        var start = Op(SyncOpKind.Start, fast.AddMinutes(-30), Guid.NewGuid());
        await sync.PushAsync(device, Push(start) with { DeviceNowUtc = fast });
        Assert.Equal(Now.AddMinutes(-30), (await host.Get<TrackingService>().GetCurrentAsync())!.Start);
    }

    [Fact]
    public async Task Snapshot_holds_lists_entries_and_days_from_last_month_to_the_end_of_this_one()
    {
        var (host, sync, _) = await PairedAsync();
        await using var __ = host;
        // The 30 January booking lies before the snapshot window but counts for the year figures.
        // The 2 February booking lies inside the window.
        await host.BookAsync("Alpha", "Design", new DateTime(2026, 1, 30, 8, 0, 0), new DateTime(2026, 1, 30, 9, 0, 0));
        await host.BookAsync("Alpha", "Design", new DateTime(2026, 2, 2, 8, 0, 0), new DateTime(2026, 2, 2, 17, 0, 0));
        await host.Get<BalanceService>().BookRangeAsync(new DateOnly(2026, 3, 30), new DateOnly(2026, 3, 30), AbsenceKind.Vacation, 1);

        var snapshot = await sync.GetSnapshotAsync();
        // With now at 11 March, the window runs from 1 February to the end of March.
        Assert.Equal((new DateOnly(2026, 2, 1), new DateOnly(2026, 3, 31)), (snapshot.From, snapshot.To));
        // February 2026 has 28 days and March has 31, which gives 59 day rows.
        Assert.Equal(59, snapshot.Days.Count);
        // Only the 2 February booking falls inside the window.
        Assert.Single(snapshot.Entries);
        Assert.Equal(["Alpha"], snapshot.Projects.Select(p => p.Name));
        Assert.Equal(["Design"], snapshot.Activities.Select(a => a.Name));
        // Both bookings are Alpha/Design, so Recent holds a single item.
        Assert.Single(snapshot.Recent);
        Assert.Equal(1, snapshot.Days.Single(d => d.Date == new DateOnly(2026, 3, 30)).Vacation);
        // 2 February 2026 is a Monday, with a target of 480 minutes.
        Assert.Equal(480, snapshot.Days.Single(d => d.Date == new DateOnly(2026, 2, 2)).TargetMinutes);
        // AccountStart is 30 January, the day of the earliest booking.
        Assert.Equal(new DateOnly(2026, 1, 30), snapshot.Year.AccountStart);
        // Before the window, 30 January (a Friday) has 60 minutes booked against a 480-minute
        // target. 31 January is a Saturday, so the balance is 60 − 480 = −420.
        Assert.Equal(60 - 480, snapshot.Year.OvertimeYearBeforeMinutes);
        // The entitlement is 30 days, and the one vacation day booked for 30 March counts as
        // planned.
        Assert.Equal((30, 1), (snapshot.Year.Vacation!.Entitlement, snapshot.Year.Vacation.Planned));
        Assert.Equal(await sync.GetServerIdAsync(), snapshot.ServerId);
    }
}

public class SyncProtocolTests
{
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 fingerprint in hex. Parsing returns the
    /// fingerprint upper-cased.
    /// </summary>
    private static readonly string Fingerprint = new('a', 64);

    [Fact]
    public void Pairing_link_is_written_and_parsed_back()
    {
        var link = new PairingLink(Guid.NewGuid(), "Büro PC", ["192.168.1.5", "10.0.0.2"], 5281, "ABCD2345", Fingerprint);
        Assert.True(PairingLink.TryParse(link.ToString(), out var parsed));
        Assert.Equal((link.ServerId, "Büro PC", 5281, "ABCD2345", Fingerprint.ToUpperInvariant()),
            (parsed!.ServerId, parsed.ServerName, parsed.Port, parsed.Code, parsed.Fingerprint));
        Assert.Equal(link.Hosts, parsed.Hosts);
    }

    [Theory]
    [InlineData("&h=", "")]
    [InlineData("&c=ABCD2345", "")]
    [InlineData("&p=5281", "&p=0")]
    [InlineData("aaaa", "aaa")]
    public void Pairing_link_with_a_part_missing_or_a_short_fingerprint_is_refused(string part, string replacement)
    {
        var text = new PairingLink(Guid.NewGuid(), "PC", ["10.0.0.2"], 5281, "ABCD2345", Fingerprint).ToString();
        // "&h=" removes the whole host part. The other cases drop the code, set the port to 0, or
        // shorten the fingerprint. Replace changes all sixteen "aaaa" runs, so the fingerprint is
        // cut to 48 characters. Each broken link must fail to parse.
        var broken = part == "&h=" ? text.Replace("&h=10.0.0.2", "") : text.Replace(part, replacement);
        Assert.False(PairingLink.TryParse(broken, out _));
    }

    [Fact]
    public void Json_writes_enums_by_name_and_leaves_nulls_out()
    {
        var json = System.Text.Json.JsonSerializer.Serialize(new OpResult(Guid.Empty, OpOutcome.Merged), SyncProtocol.Json);
        // Property names are camelCase and enums are written by name. The expected text shows only
        // opId and outcome.
        Assert.Equal("{\"opId\":\"00000000-0000-0000-0000-000000000000\",\"outcome\":\"Merged\"}", json);
    }

    /// <summary>
    /// A minimal ITimelineEntry with only Start and End, so Timeline can be driven without the
    /// database.
    /// </summary>
    private sealed class Entry : ITimelineEntry
    {
        public DateTime Start { get; set; }
        public DateTime? End { get; set; }
    }

    [Fact]
    public void Timeline_plans_starts_and_stops()
    {
        var nine = new DateTime(2026, 3, 11, 9, 0, 0);
        var running = new Entry { Start = nine };
        var later = new Entry { Start = nine.AddHours(3), End = nine.AddHours(4) };
        var removed = new List<Entry>();

        // ApplyStart at 10:00 ends the running entry at 10:00. It returns 12:00, the start of the
        // next entry, as the end for the new one.
        var end = Timeline.ApplyStart([running, later], nine.AddHours(1), removed.Add);
        Assert.Equal(nine.AddHours(3), end);
        Assert.Equal(nine.AddHours(1), running.End);

        var same = new Entry { Start = nine.AddHours(5) };
        // A start at the same moment as an open entry removes that entry through the callback and
        // returns null.
        Assert.Null(Timeline.ApplyStart([same], nine.AddHours(5), removed.Add));
        Assert.Same(same, Assert.Single(removed));

        var open = new Entry { Start = nine };
        // ApplyStop closes the open entry at 09:30 and returns it. The second stop finds nothing
        // open and returns null.
        Assert.Same(open, Timeline.ApplyStop([open], nine.AddMinutes(30), removed.Add));
        Assert.Equal(nine.AddMinutes(30), open.End);
        Assert.Null(Timeline.ApplyStop([open], nine.AddHours(2), removed.Add));

        // Round with a 15-minute step takes 7.5 minutes up to 09:15. With step 0 the time is cut
        // to whole minutes: 7 minutes 45 seconds becomes 09:07.
        Assert.Equal(nine.AddMinutes(15), Timeline.Round(nine.AddMinutes(7.5), 15));
        Assert.Equal(nine.AddMinutes(7), Timeline.Round(nine.AddMinutes(7.75), 0));
    }
}
