/*
 * A Blazor page shows the time entries of one day, with a toolbar to step between days, a row of
 * day totals, a timeline, a table of entries and an entry editor. The day comes from the "tag"
 * query value. OnParametersSetAsync parses it and calls LoadAsync, which fetches the rounded
 * current time, the day's entries and its summary. The toolbar buttons never set _day themselves;
 * they change the URL, and the parameter pass reloads the page. Clicking a row or "+ Buchung"
 * fills _editing for EntryEditor, and the editor's Saved callback reloads the day. Changes
 * reported by the shared notifier also trigger a reload, from OnInitialized until Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;
using Pelsavik.Web.Components.Shared;

namespace Pelsavik.Web.Components.Pages;

/// <summary>
/// Reached at "/buchungen", optionally with "?tag=" plus a date in yyyy-MM-dd form, which Go writes
/// and OnParametersSetAsync reads.
/// </summary>
[Route("/buchungen")]
public class Buchungen : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ChangeNotifier Notifier { get; set; } = default!;
    [Inject] private BalanceService Balance { get; set; } = default!;
    [Inject] private TrackingService Tracking { get; set; } = default!;
    [Inject] private EntryService Entries { get; set; } = default!;

    [SupplyParameterFromQuery(Name = "tag")]
    public string? Tag { get; set; }

    private DateOnly _day = Fmt.Today;
    /// <summary>
    /// Stays null until the first LoadAsync finishes, so the render code checks it before reading
    /// any totals.
    /// </summary>
    private DaySummary _summary = null!;
    private List<TimeEntry> _entries = [];
    /// <summary>
    /// A detached copy or new entry handed to EntryEditor; null when nothing has been picked.
    /// </summary>
    private TimeEntry? _editing;
    /// <summary>
    /// The rounded time from the tracking service, used to measure entries that are still running.
    /// </summary>
    private DateTime _now;

    /// <summary>
    /// The sequence numbers are fixed per source position so the renderer can match output between
    /// renders. RenderKpis uses 43–74 and RenderTable uses 80–116, which fills the gaps here, so
    /// new output needs numbers that are not already taken.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Buchungen · Pelsavik")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-head");
        builder.AddMarkupContent(6, "<h1>Buchungen</h1>\r\n    ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "toolbar");

        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(_day.AddDays(-1))));
        builder.AddAttribute(12, "aria-label", "Vorheriger Tag");
        builder.AddMarkupContent(13, "‹");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n        ");

        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "type", "date");
        builder.AddAttribute(17, "value", _day.ToString("yyyy-MM-dd"));
        // An empty or unparseable value from the date input is ignored, and the page stays on the
        // current day.
        builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            if (DateOnly.TryParse(e.Value as string, out var picked))
                Go(picked);
        }));
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n        ");

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "btn");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(_day.AddDays(1))));
        builder.AddAttribute(23, "aria-label", "Nächster Tag");
        builder.AddMarkupContent(24, "›");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n        ");

        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "btn");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(Fmt.Today)));
        // Disabled while today is already shown, since Go would only navigate to the same URL.
        builder.AddAttribute(29, "disabled", _day == Fmt.Today);
        builder.AddContent(30, "Heute");
        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n        ");

        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", "btn primary");
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        builder.AddContent(35, "+ Buchung");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\r\n\r\n");

        builder.OpenElement(37, "section");
        builder.AddAttribute(38, "class", "card");
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "card-head");
        builder.OpenElement(41, "h2");
        builder.AddContent(42, Fmt.Date(_day));
        builder.CloseElement();
        // The first render can happen while LoadAsync is still awaiting, before any summary
        // exists.
        if (_summary is not null)
            RenderKpis(builder);
        builder.CloseElement();
        builder.AddMarkupContent(75, "\r\n    ");

        builder.OpenComponent<DayTimeline>(76);
        builder.AddComponentParameter(77, "Day", _day);
        builder.AddComponentParameter(78, "Entries", (IReadOnlyList<TimeEntry>)_entries);
        builder.CloseComponent();

        if (_entries.Count == 0)
            builder.AddMarkupContent(79, "<p class=\"muted empty\">An diesem Tag gibt es keine Buchungen.</p>");
        else
            RenderTable(builder);

        builder.CloseElement();
        builder.AddMarkupContent(117, "\r\n\r\n");

        builder.OpenComponent<EntryEditor>(118);
        // After the editor saves, the day is loaded again so the table, timeline and totals show
        // the change.
        builder.AddComponentParameter(119, "Saved", EventCallback.Factory.Create(this, LoadAsync));
        builder.AddComponentParameter(120, "Entry", _editing);
        // Whatever the editor reports becomes _editing and is passed back as Entry on the next
        // render.
        builder.AddComponentParameter(121, "EntryChanged", EventCallback.Factory.Create<TimeEntry>(this, value => _editing = value));
        builder.CloseComponent();
    }

    private void RenderKpis(RenderTreeBuilder builder)
    {
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "kpis");

        builder.OpenElement(45, "span");
        builder.AddContent(46, "Beginn ");
        builder.OpenElement(47, "b");
        builder.AddContent(48, Fmt.Time(_summary.FirstStart));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(49, "\r\n                ");

        builder.OpenElement(50, "span");
        builder.AddContent(51, "Ende ");
        builder.OpenElement(52, "b");
        builder.AddContent(53, Fmt.Time(_summary.LastEnd));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\r\n                ");

        builder.OpenElement(55, "span");
        builder.AddContent(56, "Angerechnet ");
        builder.OpenElement(57, "b");
        builder.AddContent(58, Fmt.H(_summary.CreditedMinutes));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\r\n                ");

        builder.OpenElement(60, "span");
        builder.AddContent(61, "Pause ");
        builder.OpenElement(62, "b");
        builder.AddContent(63, Fmt.H(_summary.PauseMinutes));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(64, "\r\n                ");

        builder.OpenElement(65, "span");
        builder.AddContent(66, "Soll ");
        builder.OpenElement(67, "b");
        builder.AddContent(68, Fmt.H(_summary.TargetMinutes));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(69, "\r\n                ");

        builder.OpenElement(70, "span");
        builder.AddContent(71, "Saldo ");
        builder.OpenElement(72, "b");
        // Zero counts as positive, so a balance of 0 gets "pos" and only negative balances get
        // "neg".
        builder.AddAttribute(73, "class", _summary.BalanceMinutes >= 0 ? "pos" : "neg");
        builder.AddContent(74, Fmt.Signed(_summary.BalanceMinutes));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(80, "table");
        builder.AddAttribute(81, "class", "table");
        builder.AddMarkupContent(82, "<thead><tr><th>Zeit</th><th>Projekt</th><th>Tätigkeit</th><th>Notiz</th><th class=\"num\">Dauer</th><th></th></tr></thead>\r\n            ");
        builder.OpenElement(83, "tbody");

        foreach (var e in _entries)
        {
            builder.OpenElement(84, "tr");
            // The class always includes "clickable", plus "is-pause" and "is-running" when those
            // flags are set. The empty slots leave extra spaces in the string.
            builder.AddAttribute(85, "class", $"clickable {(e.IsPause ? "is-pause" : "")} {(e.IsRunning ? "is-running" : "")}");
            // Each row's handler captures its own entry, because C# gives a foreach variable a
            // fresh binding on each pass.
            builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(e)));

            builder.OpenElement(87, "td");
            builder.AddAttribute(88, "class", "nowrap tabular");
            builder.AddContent(89, Fmt.Time(e.Start));
            builder.AddMarkupContent(90, "–");
            builder.AddContent(91, e.IsRunning ? "läuft" : Fmt.Time(e.End));
            builder.CloseElement();
            builder.AddMarkupContent(92, "\r\n                        ");

            builder.OpenElement(93, "td");
            builder.OpenElement(94, "span");
            builder.AddAttribute(95, "class", "swatch");
            // Pauses use the --pause CSS variable. Other entries get a colour from Fmt.ColorFor,
            // with an empty name when the entry has no project.
            builder.AddAttribute(96, "style", "background:" + (e.IsPause ? "var(--pause)" : Fmt.ColorFor(e.Project?.Color, e.Project?.Name ?? "")));
            builder.CloseElement();
            builder.AddContent(97, e.Project?.Name);
            builder.CloseElement();
            builder.AddMarkupContent(98, "\r\n                        ");

            builder.OpenElement(99, "td");
            builder.AddContent(100, e.IsPause ? "Pause" : e.Activity?.Name);
            if (e.IsTravel)
                builder.AddMarkupContent(101, "<span class=\"tag\">Reise</span>");
            if (!e.IsPause && !e.IsCounted)
                builder.AddMarkupContent(102, "<span class=\"tag\">nicht angerechnet</span>");
            // The factor tag appears only for counted entries that are not pauses and whose factor
            // differs from 1 by more than 0.001. A factor of 1.5 shows "× 1.5", a factor of 2
            // shows "× 2", and 1.0005 shows nothing.
            if (!e.IsPause && e.IsCounted && Math.Abs(e.Factor - 1) > 0.001)
            {
                builder.OpenElement(103, "span");
                builder.AddAttribute(104, "class", "tag");
                builder.AddMarkupContent(105, "× ");
                builder.AddContent(106, e.Factor.ToString("0.##"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(107, "\r\n                        ");

            builder.OpenElement(108, "td");
            builder.AddAttribute(109, "class", "muted ellipsis");
            builder.AddContent(110, e.Note);
            builder.CloseElement();
            builder.AddMarkupContent(111, "\r\n                        ");

            builder.OpenElement(112, "td");
            builder.AddAttribute(113, "class", "num tabular");
            // Running entries are measured up to _now, so their duration grows only when the page
            // loads again.
            builder.AddContent(114, Fmt.H(e.Duration(_now).TotalMinutes));
            builder.CloseElement();
            builder.AddMarkupContent(115, "\r\n                        ");
            builder.AddMarkupContent(116, "<td class=\"num\"><span class=\"muted\">✎</span></td>");

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // A missing or invalid tag falls back to today, the same day Go writes as the bare path.
        _day = DateOnly.TryParse(Tag, out var d) ? d : Fmt.Today;
        await LoadAsync();
    }

    /// <summary>
    /// Subscribed once per component instance; Dispose removes the same handler.
    /// </summary>
    protected override void OnInitialized() => Notifier.Changed += OnChanged;

    private async Task LoadAsync()
    {
        // The day is taken before the awaits so the check below can tell whether navigation
        // changed _day in the meantime.
        var day = _day;
        var now = await Tracking.RoundedNowAsync();
        var entries = await Entries.GetDayAsync(day);
        var summary = await Balance.GetDayAsync(day);
        // A slower load of a day the page has left meanwhile keeps its results to itself.
        if (day == _day) (_now, _entries, _summary) = (now, entries, summary);
    }

    /// <summary>
    /// Today maps to the bare path and any other day carries the tag, so each day has a single URL.
    /// Navigating changes the query value, and the framework's parameter pass then runs
    /// OnParametersSetAsync and the reload.
    /// </summary>
    private void Go(DateOnly day) => Nav.NavigateTo(day == Fmt.Today ? "/buchungen" : $"/buchungen?tag={day:yyyy-MM-dd}");

    /// <summary>
    /// Copies the stored fields into a new object, so edits in the editor do not touch the row
    /// object shown in the table. Only the project and activity ids are copied, not the attached
    /// Project and Activity objects.
    /// </summary>
    private void Edit(TimeEntry e) => _editing = new TimeEntry
    {
        Id = e.Id, CreatedUtc = e.CreatedUtc,
        ProjectId = e.ProjectId, ActivityId = e.ActivityId,
        Start = e.Start, End = e.End, Note = e.Note,
        IsPause = e.IsPause, IsProductive = e.IsProductive, IsTravel = e.IsTravel,
        IsCounted = e.IsCounted, Factor = e.Factor,
    };

    /// <summary>
    /// The new entry follows the last finished entry in list order that is not a pause, and takes
    /// its project and activity. For example, if that entry ended at 10:30, the new one runs from
    /// 10:30 to 11:30. With no such entry it runs from 08:00 to 09:00 on the shown day, with empty
    /// ids.
    /// </summary>
    private void Add()
    {
        var last = _entries.LastOrDefault(x => !x.IsPause && x.End is not null);
        var start = last?.End ?? _day.ToDateTime(new TimeOnly(8, 0));
        _editing = new TimeEntry
        {
            Id = Guid.NewGuid(),
            Start = start,
            End = start.AddHours(1),
            ProjectId = last?.ProjectId ?? Guid.Empty,
            ActivityId = last?.ActivityId ?? Guid.Empty,
        };
    }

    /// <summary>
    /// The notifier can fire outside the component's render context. InvokeAsync moves the reload
    /// onto the component's dispatcher, and StateHasChanged is needed because this is not a UI
    /// event callback that re-renders by itself.
    /// </summary>
    private void OnChanged() => InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });

    /// <summary>
    /// Unsubscribing stops the notifier from calling into a page that has been removed.
    /// </summary>
    public void Dispose() => Notifier.Changed -= OnChanged;
}
