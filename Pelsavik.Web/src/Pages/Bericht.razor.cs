/*
 * Renders a printable report page at /bericht with five report kinds chosen in a toolbar, a period
 * picker and a print button. Opening the page, picking a period, switching kind, changing the
 * project or toggling the lifetime box each end in LoadAsync. LoadAsync reloads the time entries
 * for the period or for all time and, for the work-time kind, the per-day balance rows.
 * BuildRenderTree then draws the header and one table chosen by _kind from the loaded _list or
 * _days. Entry durations in the project, detail, day and lifetime tables all pass through Minutes,
 * which clips entries to the period unless a project lifetime is shown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;
using Pelsavik.Web.Components.Shared;

namespace Pelsavik.Web.Components.Pages;

/// <summary>
/// Berichte (Statistikbereich, Seite 2 der Matrix) mit dem Toolbar-Muster
/// des Masters: Art da, Zeitraum da (datumsgenau) und der Druck.
/// </summary>
[Route("/bericht")]
public class Bericht : ComponentBase
{
    /// <summary>
    /// The order here is the order of the toolbar buttons. The keys are also the accepted values of
    /// the art query parameter and the cases in BuildRenderTree; the default case there draws the
    /// work-time table, so "arbeitszeit" has no case of its own.
    /// </summary>
    private static readonly (string Key, string Label)[] Kinds =
    [
        ("arbeitszeit", "Arbeitszeitreport"),
        ("tage", "Tagesreport"),
        ("projekte", "Projekte"),
        ("detail", "Projekte Detail"),
        ("lebenslauf", "Projekt-Lebenslauf"),
    ];

    /// <summary>
    /// Both are read once in OnInitializedAsync. An art value that is not among the Kinds keys is
    /// ignored, and a projekt value switches on the whole-lifetime view for that project.
    /// </summary>
    [SupplyParameterFromQuery(Name = "art")] public string? Art { get; set; }
    [SupplyParameterFromQuery(Name = "projekt")] public Guid? Projekt { get; set; }

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private CurrentUser Me { get; set; } = default!;
    [Inject] private CatalogService Catalog { get; set; } = default!;
    [Inject] private BalanceService Balance { get; set; } = default!;
    [Inject] private TrackingService Tracking { get; set; } = default!;
    [Inject] private EntryService Entries { get; set; } = default!;

    /// <summary>
    /// Period mode passed to and returned by PeriodPicker; it starts as month and, together with
    /// today, sets the initial _from and _to.
    /// </summary>
    private string _mode = "monat";
    private string _kind = "arbeitszeit";
    /// <summary>
    /// Both dates are inclusive days of the report. Queries and Minutes extend _to to the following
    /// midnight.
    /// </summary>
    private DateOnly _from, _to;
    /// <summary>
    /// Project for the lifetime report, null until one is chosen; it is set from the query or the
    /// select, and picking the empty option sets it back to null.
    /// </summary>
    private Guid? _project;
    /// <summary>
    /// When true and the kind is lebenslauf, LoadAsync ignores _from and _to and Minutes counts
    /// whole durations; choosing a new period turns it off.
    /// </summary>
    private bool _wholeLife;
    /// <summary>
    /// Projects offered in the lifetime select, loaded once at initialization.
    /// </summary>
    private List<Project> _projects = [];
    /// <summary>
    /// Entries from the last load with pauses included; Work and RenderLifeTable filter the pauses
    /// out themselves.
    /// </summary>
    private List<TimeEntry> _list = [];
    /// <summary>
    /// Per-day rows of the work-time report; LoadAsync refreshes them only while that kind is
    /// active, so loads for other kinds leave the previous rows in place.
    /// </summary>
    private List<DaySummary> _days = [];
    private string _userName = "";
    /// <summary>
    /// Rounded current time, taken at the start of each load and used as the end of entries that
    /// have none.
    /// </summary>
    private DateTime _now;

    /// <summary>
    /// Mehrtägiger Zeitraum: im Dickitext und in der Kopfzeile das Jahr
    /// mitschreiben, sonst trägt der Abschnitt sein Jahr im Titel und
    /// die Zeile bleibt kurz. Im Lebenslauf vom ersten bis zum letzten
    /// Eintrag, ohne gesamte Laufzeit (Abrechnungsmonat!) aus dem Zeitraum.
    /// </summary>
    private bool _multiYear;

    /// <summary>
    /// Non-pause entries of the last load, re-evaluated on each access; the project, detail and day
    /// tables and their totals all read it.
    /// </summary>
    private IEnumerable<TimeEntry> Work => _list.Where(e => !e.IsPause);

    /// <summary>
    /// _kind only ever holds a Kinds key, because the query value is checked and the buttons pass
    /// keys, so First always finds a match. For a lifetime with no project or an unknown one, the
    /// name part is null and the title ends after the prefix.
    /// </summary>
    private string Title => _kind == "lebenslauf"
        ? "Projekt-Lebenslauf " + _projects.FirstOrDefault(p => p.Id == _project)?.Name
        : Kinds.First(k => k.Key == _kind).Label;

    /// <summary>
    /// In lifetime mode the span runs from the earliest start to the latest end of the loaded
    /// entries, and a running entry ends at _now; with nothing loaded only the label is shown.
    /// Otherwise the chosen period is printed, both days inclusive.
    /// </summary>
    private string PeriodText => _kind == "lebenslauf" && _wholeLife
        ? (_list.Count > 0
            ? $"{_list.Min(e => e.Start):dd.MM.yyyy} – {_list.Max(e => e.End ?? _now):dd.MM.yyyy} (gesamte Laufzeit)"
            : "gesamte Laufzeit")
        : $"{_from:dd.MM.yyyy} – {_to:dd.MM.yyyy}";

    /// <summary>
    /// String bridge between the select element and _project; an empty or unparsable value becomes
    /// null.
    /// </summary>
    private string ProjectValue
    {
        get => _project?.ToString() ?? "";
        set
        {
            _project = Guid.TryParse(value, out var g) ? g : null;
            // The binder calls this setter synchronously, so the load starts without being
            // awaited. ReloadAsync asks for its own render once the data is in, because the render
            // that follows the change event does not wait for the load. Unlike SetKind, this
            // leaves _wholeLife unchanged.
            _ = ReloadAsync();
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals per call site so the diff can match nodes between
    /// renders, and loops reuse the same numbers on every pass. On screen the order is page title,
    /// page head with period picker, toolbar, then the report article with its header and one
    /// table.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(2, "Berichte · Pelsavik")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-head no-print");
        builder.AddMarkupContent(6, "<h1>Berichte</h1>\r\n    ");
        builder.OpenComponent<PeriodPicker>(7);
        builder.AddComponentParameter(8, "Mode", _mode);
        builder.AddComponentParameter(9, "From", _from);
        builder.AddComponentParameter(10, "To", _to);
        // PeriodPicker reports the mode and both dates together through this callback; OnPeriod
        // stores them and reloads.
        builder.AddComponentParameter(11, "Changed", EventCallback.Factory.Create<(string, DateOnly, DateOnly)>(this, OnPeriod));
        builder.CloseComponent();
        builder.CloseElement();

        RenderToolbar(builder);

        builder.OpenElement(43, "article");
        builder.AddAttribute(44, "class", "report");
        RenderHeader(builder);
        switch (_kind)
        {
            // Without a project, the lifetime view shows only a hint, even though entries of all
            // projects may be loaded.
            case "lebenslauf":
                if (_project is null)
                    builder.AddMarkupContent(65, "<p class=\"muted no-print\">Bitte ein Projekt wählen.</p>");
                else
                    RenderLifeTable(builder);
                break;
            case "projekte":
                RenderProjectTable(builder);
                break;
            case "detail":
                RenderDetailTable(builder);
                break;
            case "tage":
                RenderDayTable(builder);
                break;
            default:
                RenderWorkTimeTable(builder);
                break;
        }
        builder.CloseElement();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(13, "section");
        builder.AddAttribute(14, "class", "card no-print");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "card-head matrix-tools");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "seg");
        // Each button captures its own key, so a click passes that key to SetKind, which finishes
        // reloading before the render that follows the click.
        foreach (var (key, label) in Kinds)
        {
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", _kind == key ? "on" : "");
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetKind(key)));
            builder.AddContent(22, label);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The project select and the lifetime checkbox appear only for the lifetime kind; their
        // values stay set when the user switches away and back.
        if (_kind == "lebenslauf")
        {
            builder.OpenElement(23, "select");
            builder.AddAttribute(24, "value", BindConverter.FormatValue(ProjectValue));
            // CreateBinder hands the selected option value as a string to the ProjectValue setter,
            // and SetUpdatesAttributeName marks value as the attribute the browser changes.
            builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => ProjectValue = v, ProjectValue));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(26, "option");
            builder.AddAttribute(27, "value", "");
            builder.AddMarkupContent(28, "Projekt wählen …");
            builder.CloseElement();
            foreach (var p in _projects)
            {
                builder.OpenElement(29, "option");
                builder.AddAttribute(30, "value", p.Id);
                builder.AddContent(31, p.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(32, "\r\n            ");
            builder.OpenElement(33, "label");
            builder.AddAttribute(34, "class", "check");
            builder.OpenElement(35, "input");
            builder.AddAttribute(36, "type", "checkbox");
            builder.AddAttribute(37, "checked", _wholeLife);
            // For a checkbox the change event carries a bool, which SetWhole stores before
            // reloading.
            builder.AddAttribute(38, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetWhole((bool)e.Value!)));
            builder.CloseElement();
            builder.AddContent(39, " gesamte Laufzeit");
            builder.CloseElement();
        }

        builder.AddMarkupContent(40, "<span class=\"spacer\"></span>\r\n        ");
        // Printing is plain browser script in the markup, not a component event, so it prints
        // whatever is rendered at that moment.
        builder.AddMarkupContent(41, "<button class=\"btn primary\" onclick=\"window.print()\">Drucken / PDF</button>");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(45, "header");
        builder.AddAttribute(46, "class", "report-head");
        builder.OpenElement(47, "div");
        builder.OpenElement(48, "h2");
        builder.AddContent(49, Title);
        builder.CloseElement();
        builder.OpenElement(51, "div");
        builder.AddContent(52, "Zeitraum: ");
        builder.AddContent(53, PeriodText);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "report-meta");
        builder.AddMarkupContent(57, "<img class=\"report-logo\" src=\"_content/Pelsavik.Web/img/logo-dark.png\" alt=\"pelsavik\">\r\n            ");
        builder.OpenElement(58, "div");
        builder.AddMarkupContent(59, "für ");
        builder.AddContent(60, _userName);
        builder.CloseElement();
        builder.OpenElement(62, "div");
        builder.AddContent(63, "erzeugt: ");
        // The creation stamp is the local clock at render time, not the rounded _now used for
        // durations.
        builder.AddContent(64, DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderLifeTable(RenderTreeBuilder builder)
    {
        // LoadAsync has already narrowed _list to the project, but this filters by project and
        // pause again. The query is deferred, so the row loop and the total each enumerate it
        // separately.
        var entries = _list.Where(e => !e.IsPause && e.ProjectId == _project);

        builder.OpenElement(66, "table");
        builder.AddAttribute(67, "class", "table report-table");
        builder.AddMarkupContent(68, "<thead><tr><th>Tag</th><th>Start</th><th>Ende</th><th>Tätigkeit</th><th class=\"num\">Zeitraum [h]</th><th>Bemerkung</th></tr></thead>");
        builder.OpenElement(69, "tbody");
        foreach (var entry in entries)
        {
            builder.OpenElement(70, "tr");
            builder.OpenElement(71, "td");
            builder.AddAttribute(72, "class", "nowrap");
            // The day column shows the year only when the shown entries span more than one year,
            // as _multiYear records.
            builder.AddContent(73, Fmt.DateShort(DateOnly.FromDateTime(entry.Start), _multiYear));
            builder.CloseElement();
            builder.OpenElement(75, "td");
            builder.AddAttribute(76, "class", "tabular");
            builder.AddContent(77, Fmt.Time(entry.Start));
            builder.CloseElement();
            builder.OpenElement(79, "td");
            builder.AddAttribute(80, "class", "tabular");
            builder.AddContent(81, Fmt.Time(entry.End));
            builder.CloseElement();
            builder.OpenElement(83, "td");
            builder.AddContent(84, entry.Activity?.Name);
            builder.CloseElement();
            builder.OpenElement(86, "td");
            builder.AddAttribute(87, "class", "num tabular");
            builder.AddContent(88, Fmt.Dec(Minutes(entry)));
            builder.CloseElement();
            builder.OpenElement(90, "td");
            builder.AddContent(91, entry.Note);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(93, "tfoot");
        builder.OpenElement(94, "tr");
        builder.AddMarkupContent(95, "<td colspan=\"4\">Summe</td>");
        builder.OpenElement(96, "td");
        builder.AddAttribute(97, "class", "num tabular");
        // The total uses the same Minutes as each row, so in lifetime mode it sums whole durations
        // and otherwise the clipped ones.
        builder.AddContent(98, Fmt.Dec(entries.Sum(Minutes)));
        builder.CloseElement();
        builder.AddMarkupContent(99, "<td></td>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Groups on two levels: one tbody per project name, ordered by name, with a row per activity
    /// and a subtotal row. Entries without a project or activity fall under "?". Grouping is by
    /// name, so projects that share a name also share a group.
    /// </summary>
    private void RenderProjectTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "table");
        builder.AddAttribute(101, "class", "table report-table");
        builder.AddMarkupContent(102, "<thead><tr><th>Projekt</th><th>Tätigkeit</th><th class=\"num\">Zeitraum [h]</th></tr></thead>");
        foreach (var project in Work.GroupBy(e => e.Project?.Name ?? "?").OrderBy(g => g.Key))
        {
            builder.OpenElement(103, "tbody");
            builder.AddAttribute(104, "class", "report-group");
            var first = true;
            foreach (var activity in project.GroupBy(e => e.Activity?.Name ?? "?").OrderBy(a => a.Key))
            {
                builder.OpenElement(105, "tr");
                builder.OpenElement(106, "td");
                // Only the first activity row of a group carries the project name, so the column
                // reads as one block per project.
                builder.AddContent(107, first ? project.Key : "");
                builder.CloseElement();
                builder.OpenElement(108, "td");
                builder.AddContent(109, activity.Key);
                builder.CloseElement();
                builder.OpenElement(110, "td");
                builder.AddAttribute(111, "class", "num tabular");
                builder.AddContent(112, Fmt.Dec(activity.Sum(Minutes)));
                builder.CloseElement();
                builder.CloseElement();
                first = false;
            }
            builder.OpenElement(113, "tr");
            builder.AddAttribute(114, "class", "report-sub");
            builder.AddMarkupContent(115, "<td></td>");
            builder.OpenElement(116, "td");
            builder.AddContent(117, "Summe ");
            builder.AddContent(118, project.Key);
            builder.CloseElement();
            builder.OpenElement(119, "td");
            builder.AddAttribute(120, "class", "num tabular");
            // The subtotal adds up the entries themselves, so it equals the sum of the activity
            // rows above it.
            builder.AddContent(121, Fmt.Dec(project.Sum(Minutes)));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(122, "tfoot");
        builder.OpenElement(123, "tr");
        builder.AddMarkupContent(124, "<td colspan=\"2\">Summe</td>");
        builder.OpenElement(125, "td");
        builder.AddAttribute(126, "class", "num tabular");
        // The grand total covers all non-pause entries and matches the sum of the subtotals.
        builder.AddContent(127, Fmt.Dec(Work.Sum(Minutes)));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses the same project grouping as the project table, but with one row per entry, in the
    /// order the entries arrive within each group.
    /// </summary>
    private void RenderDetailTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(128, "table");
        builder.AddAttribute(129, "class", "table report-table");
        builder.AddMarkupContent(130, "<thead><tr><th>Projekt</th><th>Tätigkeit</th><th>Start</th><th>Ende</th><th class=\"num\">Zeitraum [h]</th><th>Bemerkung</th></tr></thead>");
        foreach (var project in Work.GroupBy(e => e.Project?.Name ?? "?").OrderBy(g => g.Key))
        {
            builder.OpenElement(131, "tbody");
            builder.AddAttribute(132, "class", "report-group");
            foreach (var entry in project)
            {
                builder.OpenElement(133, "tr");
                builder.OpenElement(134, "td");
                // Comparing each entry by reference with the group's first element puts the
                // project name on the group's first row only.
                builder.AddContent(135, ReferenceEquals(entry, project.First()) ? project.Key : "");
                builder.CloseElement();
                builder.OpenElement(137, "td");
                builder.AddContent(138, entry.Activity?.Name);
                builder.CloseElement();
                builder.OpenElement(140, "td");
                builder.AddAttribute(141, "class", "tabular nowrap");
                // Start shows a two-digit year and a time, because the entries of one project
                // group may lie on different days; the end column shows the time only.
                builder.AddContent(142, entry.Start.ToString("dd.MM.yy HH:mm"));
                builder.CloseElement();
                builder.OpenElement(144, "td");
                builder.AddAttribute(145, "class", "tabular nowrap");
                builder.AddContent(146, Fmt.Time(entry.End));
                builder.CloseElement();
                builder.OpenElement(148, "td");
                builder.AddAttribute(149, "class", "num tabular");
                builder.AddContent(150, Fmt.Dec(Minutes(entry)));
                builder.CloseElement();
                builder.OpenElement(152, "td");
                builder.AddContent(153, entry.Note);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(154, "tr");
            builder.AddAttribute(155, "class", "report-sub");
            builder.OpenElement(156, "td");
            builder.AddAttribute(157, "colspan", "4");
            builder.AddContent(158, "Summe ");
            builder.AddContent(159, project.Key);
            builder.CloseElement();
            builder.OpenElement(160, "td");
            builder.AddAttribute(161, "class", "num tabular");
            builder.AddContent(162, Fmt.Dec(project.Sum(Minutes)));
            builder.CloseElement();
            builder.AddMarkupContent(163, "<td></td>");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(164, "tfoot");
        builder.OpenElement(165, "tr");
        builder.AddMarkupContent(166, "<td colspan=\"4\">Summe</td>");
        builder.OpenElement(167, "td");
        builder.AddAttribute(168, "class", "num tabular");
        builder.AddContent(169, Fmt.Dec(Work.Sum(Minutes)));
        builder.CloseElement();
        builder.AddMarkupContent(170, "<td></td>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderDayTable(RenderTreeBuilder builder)
    {
        // Builds one tbody per start date in ascending order, with a row per project and activity
        // pair and a subtotal per day.
        builder.OpenElement(171, "table");
        builder.AddAttribute(172, "class", "table report-table");
        builder.AddMarkupContent(173, "<thead><tr><th>Datum</th><th>Projekt</th><th>Tätigkeit</th><th class=\"num\">Zeitraum [h]</th></tr></thead>");
        // Entries are grouped by the date of their start, and Minutes clips only to the period, not to
        // the day. So an entry from 23:00 to 01:00 inside the period counts 2 h under its start
        // day.
        foreach (var day in Work.GroupBy(e => DateOnly.FromDateTime(e.Start)).OrderBy(d => d.Key))
        {
            builder.OpenElement(174, "tbody");
            builder.AddAttribute(175, "class", "report-group");
            var first = true;
            // Pairs are sorted by project name, then by activity, with missing names shown as "?".
            // For example, entries for Alpha/Build, Beta/Build and Alpha/Test on one day give rows
            // in the order Alpha/Build, Alpha/Test, Beta/Build.
            var rows = day.GroupBy(e => (Project: e.Project?.Name ?? "?", Activity: e.Activity?.Name ?? "?"))
                .OrderBy(x => x.Key.Project)
                .ThenBy(x => x.Key.Activity);
            foreach (var row in rows)
            {
                builder.OpenElement(176, "tr");
                builder.OpenElement(177, "td");
                builder.AddAttribute(178, "class", "nowrap");
                // The date appears on the first row of each day only, with the year added when
                // _multiYear is set.
                builder.AddContent(179, first ? Fmt.DateShort(day.Key, _multiYear) : "");
                builder.CloseElement();
                builder.OpenElement(180, "td");
                builder.AddContent(181, row.Key.Project);
                builder.CloseElement();
                builder.OpenElement(182, "td");
                builder.AddContent(183, row.Key.Activity);
                builder.CloseElement();
                builder.OpenElement(184, "td");
                builder.AddAttribute(185, "class", "num tabular");
                builder.AddContent(186, Fmt.Dec(row.Sum(Minutes)));
                builder.CloseElement();
                builder.CloseElement();
                first = false;
            }
            builder.OpenElement(187, "tr");
            builder.AddAttribute(188, "class", "report-sub");
            builder.OpenElement(189, "td");
            builder.AddAttribute(190, "colspan", "3");
            builder.AddContent(191, "Summe ");
            builder.AddContent(192, Fmt.DateShort(day.Key, _multiYear));
            builder.CloseElement();
            builder.OpenElement(193, "td");
            builder.AddAttribute(194, "class", "num tabular");
            builder.AddContent(195, Fmt.Dec(day.Sum(Minutes)));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(196, "tfoot");
        builder.OpenElement(197, "tr");
        builder.AddMarkupContent(198, "<td colspan=\"3\">Summe</td>");
        builder.OpenElement(199, "td");
        builder.AddAttribute(200, "class", "num tabular");
        builder.AddContent(201, Fmt.Dec(Work.Sum(Minutes)));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderWorkTimeTable(RenderTreeBuilder builder)
    {
        // Unlike the other tables, this reads the precomputed day rows in _days rather than _list,
        // so pause, credited, target and travel minutes all come from the balance service.
        builder.OpenElement(202, "table");
        builder.AddAttribute(203, "class", "table report-table");
        builder.AddMarkupContent(204, "<thead><tr><th>Tag</th><th>Kommen</th><th>Gehen</th><th class=\"num\">Pause [h]</th><th class=\"num\">Ist [h]</th><th class=\"num\">Soll [h]</th><th class=\"num\">Fahrt [h]</th><th class=\"num\">Urlaub [T]</th><th class=\"num\">Krank [T]</th><th class=\"num\">Saldo [h]</th><th>Notiz</th></tr></thead>");
        builder.OpenElement(205, "tbody");
        foreach (var day in _days)
        {
            builder.OpenElement(206, "tr");
            builder.OpenElement(207, "td");
            builder.AddAttribute(208, "class", "nowrap");
            builder.AddContent(209, Fmt.DateShort(day.Date, _multiYear));
            builder.CloseElement();
            builder.OpenElement(211, "td");
            builder.AddAttribute(212, "class", "tabular");
            // Days without a first start or last end leave the time columns blank.
            builder.AddContent(213, day.FirstStart is null ? "" : Fmt.Time(day.FirstStart));
            builder.CloseElement();
            builder.OpenElement(215, "td");
            builder.AddAttribute(216, "class", "tabular");
            builder.AddContent(217, day.LastEnd is null ? "" : Fmt.Time(day.LastEnd));
            builder.CloseElement();
            builder.OpenElement(219, "td");
            builder.AddAttribute(220, "class", "num tabular");
            // Opt leaves zero values blank, so free days show empty cells instead of zeros.
            builder.AddContent(221, Opt(day.PauseMinutes));
            builder.CloseElement();
            builder.OpenElement(223, "td");
            builder.AddAttribute(224, "class", "num tabular");
            builder.AddContent(225, Opt(day.CreditedMinutes));
            builder.CloseElement();
            builder.OpenElement(227, "td");
            builder.AddAttribute(228, "class", "num tabular");
            builder.AddContent(229, Opt(day.TargetMinutes));
            builder.CloseElement();
            builder.OpenElement(231, "td");
            builder.AddAttribute(232, "class", "num tabular");
            builder.AddContent(233, Opt(day.TravelMinutes));
            builder.CloseElement();
            builder.OpenElement(235, "td");
            builder.AddAttribute(236, "class", "num tabular");
            // Vacation and illness are day counts, shown only when above zero with at most one
            // decimal; for example, 0.5 shows as a half day and 0 as an empty cell.
            builder.AddContent(237, day.Record is { Vacation: > 0d } vacation ? vacation.Vacation.ToString("0.#") : "");
            builder.CloseElement();
            builder.OpenElement(239, "td");
            builder.AddAttribute(240, "class", "num tabular");
            builder.AddContent(241, day.Record is { Illness: > 0d } illness ? illness.Illness.ToString("0.#") : "");
            builder.CloseElement();
            builder.OpenElement(243, "td");
            builder.AddAttribute(244, "class", "num tabular");
            // Balance stays blank for days after today and for days where both target and balance
            // are zero; every other day, including a negative balance on an empty workday, is
            // shown with a sign.
            builder.AddContent(245, day.Date > Fmt.Today || (day.TargetMinutes == 0 && day.BalanceMinutes == 0)
                ? ""
                : SignedDec(day.BalanceMinutes));
            builder.CloseElement();
            builder.OpenElement(247, "td");
            builder.AddContent(248, day.Record?.Note);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(250, "tfoot");
        builder.OpenElement(251, "tr");
        builder.AddMarkupContent(252, "<td colspan=\"3\">Summe</td>\r\n                        ");
        builder.OpenElement(253, "td");
        builder.AddAttribute(254, "class", "num tabular");
        builder.AddContent(255, Fmt.Dec(_days.Sum(d => d.PauseMinutes)));
        builder.CloseElement();
        builder.OpenElement(257, "td");
        builder.AddAttribute(258, "class", "num tabular");
        builder.AddContent(259, Fmt.Dec(_days.Sum(d => d.CreditedMinutes)));
        builder.CloseElement();
        builder.OpenElement(261, "td");
        builder.AddAttribute(262, "class", "num tabular");
        builder.AddContent(263, Fmt.Dec(_days.Sum(d => d.TargetMinutes)));
        builder.CloseElement();
        builder.OpenElement(265, "td");
        builder.AddAttribute(266, "class", "num tabular");
        builder.AddContent(267, Fmt.Dec(_days.Sum(d => d.TravelMinutes)));
        builder.CloseElement();
        builder.OpenElement(269, "td");
        builder.AddAttribute(270, "class", "num tabular");
        // Day-count totals are printed even when they are zero, unlike the per-day cells.
        builder.AddContent(271, _days.Sum(d => d.Record?.Vacation ?? 0).ToString("0.#"));
        builder.CloseElement();
        builder.OpenElement(273, "td");
        builder.AddAttribute(274, "class", "num tabular");
        builder.AddContent(275, _days.Sum(d => d.Record?.Illness ?? 0).ToString("0.#"));
        builder.CloseElement();
        builder.OpenElement(277, "td");
        builder.AddAttribute(278, "class", "num tabular");
        // The total balance counts only days up to today, the same days whose rows show a balance,
        // so future days in the period add nothing to it.
        builder.AddContent(279, SignedDec(_days.Where(d => d.Date <= Fmt.Today).Sum(d => d.BalanceMinutes)));
        builder.CloseElement();
        builder.AddMarkupContent(280, "\r\n                        <td></td>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Order matters here. The period is set before LoadAsync needs it, the query parameters choose
    /// kind and project, and the project list and user name are loaded before the first data load.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Erst der Bereich vor der Unterseite: unbekannte Schlüssel
        // ("statistik", Adresse der Matrix-Seite 1) schaden hier nicht…
        (_from, _to) = PeriodPicker.RangeFor(_mode, Fmt.Today);
        // An art value that is not a Kinds key leaves the default work-time kind in place.
        if (Art is not null && Kinds.Any(k => k.Key == Art)) _kind = Art;
        // A projekt parameter selects the project and switches on the whole lifetime, but it does
        // not choose the lifetime kind by itself.
        if (Projekt is not null) { _project = Projekt; _wholeLife = true; }
        _projects = (await Catalog.GetProjectUsageAsync()).Select(u => u.Item).ToList();
        var me = await Me.GetAsync();
        // First and last name are joined and trimmed. When both are empty the joined " " trims to
        // nothing, and the Windows account name is shown instead.
        _userName = (me.FirstName + " " + me.LastName).Trim() is { Length: > 0 } n ? n : me.WindowsName;
        await LoadAsync();
    }

    /// <summary>
    /// A new period always ends lifetime mode, so the report follows the picked dates again.
    /// </summary>
    private async Task OnPeriod((string Mode, DateOnly From, DateOnly To) p)
    {
        (_mode, _from, _to) = p;
        _wholeLife = false;
        await LoadAsync();
    }

    /// <summary>
    /// Each of these awaits the load inside an event handler, so the render after the event already
    /// sees the new data; ReloadAsync is the variant for the unawaited call from ProjectValue.
    /// </summary>
    private async Task SetKind(string k) { _kind = k; await LoadAsync(); }
    private async Task SetWhole(bool v) { _wholeLife = v; await LoadAsync(); }
    private async Task ReloadAsync() { await LoadAsync(); await InvokeAsync(StateHasChanged); }

    /// <summary>
    /// Loads in a fixed order: the time, the entries, the project filter, the year flag, then the
    /// balance rows.
    /// </summary>
    private async Task LoadAsync()
    {
        // Read first, because _multiYear and Minutes both use _now as the end of entries still running.
        _now = await Tracking.RoundedNowAsync();
        // Lifetime mode queries the full DateTime range. Otherwise the query runs from midnight of
        // _from to the midnight after _to; for example, 1 to 31 March queries from 1 March 00:00
        // to 1 April 00:00.
        if (_kind == "lebenslauf" && _wholeLife)
            _list = await Entries.GetRangeAsync(DateTime.MinValue, DateTime.MaxValue);
        else
            _list = await Entries.GetRangeAsync(_from.ToDateTime(TimeOnly.MinValue), _to.AddDays(1).ToDateTime(TimeOnly.MinValue));
        // With a project chosen in the lifetime kind, only its entries are kept, also while a
        // period is in force.
        if (_kind == "lebenslauf" && _project is { } pid)
            _list = _list.Where(e => e.ProjectId == pid).ToList();
        // Lifetime mode compares the year of the earliest start with the year of the latest end,
        // with running entries ending at _now; an empty list gives false. Otherwise the period
        // bounds decide, so 15 Dec to 15 Jan counts as multi-year.
        _multiYear = _kind == "lebenslauf" && _wholeLife
            ? _list.Count > 0 && _list.Min(e => e.Start).Year != _list.Max(e => e.End ?? _now).Year
            : _from.Year != _to.Year;
        // Day rows are fetched only for the work-time kind.
        if (_kind == "arbeitszeit")
        {
            // The first day of use and the period's day rows come from the balance service, and a
            // null first day takes part in the check below.
            var firstDay = await Balance.GetFirstDayAsync();
            // Target is then cleared on rows without a record that lie before the first day, or on
            // every row without a record when no first day exists. For example, with a first day
            // of 10 March, 5 March without a record gets target 0, while 5 March with a record and
            // 12 March keep theirs.
            var r = await Balance.GetPeriodAsync(_from, _to);
            // Wie die Tabelle: vor dem Nutzungsstart (oder ganz ohne) und
            // ohne Buchung kein Soll.
            _days = r.Days.Select(d => (firstDay is null || d.Date < firstDay) && d.Record is null
                ? d with { TargetMinutes = 0 }
                : d).ToList();
        }
    }

    /// <summary>
    /// Die Minuten eines Eintrags im Zeitraum. Im Lebenslauf ganz, nicht
    /// auf den Abrechnungsmonat gekappt: der Monat ist die Arbeitszeit-
    /// Brille, der Lebenslauf erzählt abrechnungsunabhängig (Sweet Spot).
    /// </summary>
    private double Minutes(TimeEntry e)
        => (_kind == "lebenslauf" && _wholeLife)
            ? e.Duration(_now).TotalMinutes
            : e.MinutesWithin(_from.ToDateTime(TimeOnly.MinValue), _to.AddDays(1).ToDateTime(TimeOnly.MinValue), _now);

    /// <summary>
    /// Blank for zero or negative minutes, otherwise formatted by Fmt.Dec.
    /// </summary>
    private static string Opt(double minutes) => minutes > 0 ? Fmt.Dec(minutes) : "";

    /// <summary>Abweichung mit Vorzeichen; 0 als "0", nicht als "+0,00".</summary>
    private static string SignedDec(double m) => (m >= 0.5 ? "+" : "") + Fmt.Dec(m);
}
