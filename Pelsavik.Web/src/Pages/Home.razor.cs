/*
 * Renders the home dashboard. It shows a card for the running entry with pause/resume and stop
 * buttons, a quick-start card, tiles that compare credited minutes with target minutes for today
 * and this week, month and year balances with vacation days taken, today's entries, and this
 * week's minutes per project as bars. All displayed data sits in private fields that only
 * LoadAsync fills, from the tracking, entry, balance and report services; BuildRenderTree only
 * reads them. LoadAsync runs once during initialization, then again whenever the notifier raises
 * Changed and every 30 seconds from a timer, each time through InvokeAsync followed by
 * StateHasChanged. Dispose detaches the handler and disposes the timer.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;
using Pelsavik.Web.Components.Shared;

namespace Pelsavik.Web.Components.Pages;

[Route("/")]
public class Home : ComponentBase, IDisposable
{
	/// <summary>
	/// The services are set by dependency injection before initialization; default! only silences
	/// the nullable warning.
	/// </summary>
	[Inject] private ChangeNotifier Notifier { get; set; } = default!;
	[Inject] private ReportService Reports { get; set; } = default!;
	[Inject] private BalanceService Balance { get; set; } = default!;
	[Inject] private EntryService Entries { get; set; } = default!;
	[Inject] private TrackingService Tracking { get; set; } = default!;

	/// <summary>
	/// Kept in the order GetDayAsync returns. The timeline component gets it as is, and the table
	/// walks it in reverse.
	/// </summary>
	private List<TimeEntry> _todayEntries = [];
	private List<ReportRow> _weekProjects = [];
	/// <summary>
	/// Null means nothing is running. Otherwise IsPause tells a pause from work, which picks the
	/// card's idle, paused or active CSS class and its label.
	/// </summary>
	private TimeEntry? _current;

	private DaySummary? _today;
	private PeriodSummary? _week;
	/// <summary>
	/// The target minutes of this week's days up to and including today. Shown as the tile's
	/// denominator, while the progress bar uses the whole week's target.
	/// </summary>
	private double _weekTargetSoFar;
	/// <summary>
	/// Both balances cover periods that end yesterday, as LoadAsync explains.
	/// </summary>
	private double _monthBalance;
	private double _yearBalance;  
	/// <summary>
	/// The year's vacation days through yesterday plus today's own vacation value.
	/// </summary>
	private double _yearVacation;

	private System.Threading.Timer? _timer;      // tickt die Laufzeit-Anzeige
	/// <summary>
	/// The reference time that every running duration is measured against. Only LoadAsync sets it,
	/// so displayed durations advance only per reload, at least every 30 seconds.
	/// </summary>
	private DateTime _now;

	/// <summary>
	/// Sequence numbers are fixed per source position so the diffing can match frames between
	/// renders. Loop bodies reuse the same numbers on every iteration. A new element needs its own
	/// constant number, not a computed one.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<PageTitle>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(2, "Übersicht · Pelsavik")));
		builder.CloseComponent();

		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "page-head");
		builder.AddMarkupContent(5, "<h1>Übersicht</h1>\r\n    ");
		builder.OpenElement(6, "span");
		builder.AddAttribute(7, "class", "muted");
		builder.AddContent(8, Fmt.Date(Fmt.Today));
		builder.AddMarkupContent(9, " · KW ");
		builder.AddContent(10, Fmt.IsoWeek(Fmt.Today));
		builder.CloseElement();
		builder.CloseElement();

		// Aktuelle Tätigkeit
		var state = _current == null ? "idle" : _current.IsPause ? "paused" : "active";
		builder.OpenElement(11, "section");
		builder.AddAttribute(12, "class", "card now " + state);
		builder.AddMarkupContent(13, "<img class=\"now-mark\" src=\"_content/Pelsavik.Web/img/mark.png\" alt aria-hidden=\"true\">\r\n    ");
		builder.OpenElement(14, "div");
		builder.AddAttribute(15, "class", "now-main");
		builder.OpenElement(16, "div");
		builder.AddAttribute(17, "class", "now-label");
		builder.AddContent(18, _current == null ? "Gerade läuft nichts" : _current.IsPause ? "Pause" : "Aktuelle Tätigkeit");
		builder.CloseElement();
		if (_current != null)
		{
			builder.OpenElement(19, "div");
			builder.AddAttribute(20, "class", "now-title");
			builder.OpenElement(21, "span");
			builder.AddAttribute(22, "class", "swatch lg");
			builder.AddAttribute(23, "style", "background:" + Fmt.ColorFor(_current.Project?.Color, _current.Project?.Name ?? ""));
			builder.CloseElement();
			builder.AddContent(24, _current.Project?.Name);
			builder.AddContent(25, " ");
			builder.OpenElement(26, "span");
			builder.AddAttribute(27, "class", "muted");
			builder.AddMarkupContent(28, "– ");
			builder.AddContent(29, _current.Activity?.Name);
			builder.CloseElement();
			builder.CloseElement();
			if (!string.IsNullOrEmpty(_current.Note))
			{
				builder.OpenElement(30, "div");
				builder.AddAttribute(31, "class", "muted");
				builder.AddContent(32, _current.Note);
				builder.CloseElement();
			}
		}
		builder.CloseElement();
		if (_current != null)
		{
			builder.OpenElement(33, "div");
			builder.AddAttribute(34, "class", "now-clock");
			builder.OpenElement(35, "div");
			builder.AddAttribute(36, "class", "big");
			// Uses _now, not the wall clock, so this figure matches the durations in the table
			// below.
			builder.AddContent(37, Fmt.H(_current.Duration(_now).TotalMinutes));
			builder.CloseElement();
			builder.OpenElement(38, "div");
			builder.AddAttribute(39, "class", "muted");
			builder.AddContent(40, "seit ");
			builder.AddContent(41, Fmt.Time(_current.Start));
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(42, "div");
			builder.AddAttribute(43, "class", "now-actions");
			builder.OpenElement(44, "button");
			builder.AddAttribute(45, "class", "btn");
			// The handler only calls the service. Fresh data for this page arrives when the
			// notifier raises Changed or the timer fires.
			builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Tracking.TogglePauseAsync)));
			builder.AddContent(47, _current.IsPause ? "Fortsetzen" : "Pause");
			builder.CloseElement();
			builder.OpenElement(48, "button");
			builder.AddAttribute(49, "class", "btn danger-outline");
			builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Tracking.StopAsync)));
			builder.AddContent(51, "Beenden");
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();

		builder.OpenComponent<FirstSteps>(52);
		builder.CloseComponent();

		builder.OpenElement(53, "section");
		builder.AddAttribute(54, "class", "card");
		builder.OpenComponent<QuickStart>(55);
		// QuickStart is told whether an entry is running.
		builder.AddComponentParameter(56, "HasCurrent", _current != null);
		builder.CloseComponent();
		builder.CloseElement();

		// Kacheln
		builder.OpenElement(57, "div");
		builder.AddAttribute(58, "class", "tiles");

		builder.OpenElement(59, "div");
		builder.AddAttribute(60, "class", "tile");
		builder.AddMarkupContent(61, "<div class=\"tile-label\">Heute</div>\r\n        ");
		builder.OpenElement(62, "div");
		builder.AddAttribute(63, "class", "tile-value");
		// Before the first load finishes, _today is null and the tile shows zero. Blazor renders
		// once while OnInitializedAsync is still awaiting.
		builder.AddContent(64, Fmt.H(_today?.CreditedMinutes ?? 0));
		builder.AddContent(65, " ");
		builder.OpenElement(66, "small");
		builder.AddContent(67, "/ ");
		builder.AddContent(68, Fmt.H(_today?.TargetMinutes ?? 0));
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenComponent<Progress>(69);
		builder.AddComponentParameter(70, "Value", _today?.CreditedMinutes ?? 0d);
		builder.AddComponentParameter(71, "Max", _today?.TargetMinutes ?? 0d);
		builder.CloseComponent();
		builder.CloseElement();

		builder.OpenElement(72, "div");
		builder.AddAttribute(73, "class", "tile");
		builder.AddMarkupContent(74, "<div class=\"tile-label\">Diese Woche</div>\r\n        ");
		builder.OpenElement(75, "div");
		builder.AddAttribute(76, "class", "tile-value");
		builder.AddContent(77, Fmt.H(_week?.Credited ?? 0));
		builder.AddContent(78, " ");
		builder.OpenElement(79, "small");
		builder.AddContent(80, "/ ");
		// Target so far, e.g. 480 + 480 + 480 = 1440 on the third day of a week with eight-hour
		// days. The progress bar below uses the full week target as its maximum instead.
		builder.AddContent(81, Fmt.H(_weekTargetSoFar));
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenComponent<Progress>(82);
		builder.AddComponentParameter(83, "Value", _week?.Credited ?? 0d);
		builder.AddComponentParameter(84, "Max", _week?.Target ?? 0d);
		builder.CloseComponent();
		builder.CloseElement();

		builder.OpenElement(85, "div");
		builder.AddAttribute(86, "class", "tile");
		builder.OpenElement(87, "div");
		builder.AddAttribute(88, "class", "tile-label");
		builder.AddContent(89, "Saldo ");
		builder.AddContent(90, Fmt.MonthName(Fmt.Today.Month));
		builder.CloseElement();
		builder.OpenElement(91, "div");
		// Sign adds "pos" or "neg" only beyond half a unit, so a balance that rounds to zero gets
		// no colour class.
		builder.AddAttribute(92, "class", "tile-value " + Sign(_monthBalance));
		builder.AddContent(93, Fmt.Signed(_monthBalance));
		builder.CloseElement();
		builder.AddMarkupContent(94, "<div class=\"muted small\">bis gestern, Soll ab heute nicht gezählt</div>");
		builder.CloseElement();

		builder.OpenElement(95, "div");
		builder.AddAttribute(96, "class", "tile");
		builder.OpenElement(97, "div");
		builder.AddAttribute(98, "class", "tile-label");
		builder.AddContent(99, "Saldo ");
		builder.AddContent(100, Fmt.Today.Year);
		builder.CloseElement();
		builder.OpenElement(101, "div");
		builder.AddAttribute(102, "class", "tile-value " + Sign(_yearBalance));
		builder.AddContent(103, Fmt.Signed(_yearBalance));
		builder.CloseElement();
		builder.OpenElement(104, "div");
		builder.AddAttribute(105, "class", "muted small");
		// The "0.#" format prints at most one decimal, e.g. 3 becomes "3" and 2.5 becomes "2.5",
		// with the current culture's decimal separator.
		builder.AddContent(106, _yearVacation.ToString("0.#"));
		builder.AddContent(107, " Urlaubstage genommen");
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();

		builder.OpenElement(108, "div");
		builder.AddAttribute(109, "class", "grid-2");

		// Buchungen von heute, neueste zuerst
		builder.OpenElement(110, "section");
		builder.AddAttribute(111, "class", "card");
		builder.AddMarkupContent(112, "<div class=\"card-head\"><h2>Heute</h2>\r\n            <a href=\"/buchungen\" class=\"small\">Bearbeiten →</a></div>\r\n        ");
		builder.OpenComponent<DayTimeline>(113);
		builder.AddComponentParameter(114, "Day", Fmt.Today);
		builder.AddComponentParameter(115, "Entries", (IReadOnlyList<TimeEntry>)_todayEntries);
		builder.CloseComponent();
		if (_todayEntries.Count == 0)
		{
			builder.AddMarkupContent(116, "<p class=\"muted\">Noch keine Buchungen heute.</p>");
		}
		else
		{
			builder.OpenElement(117, "table");
			builder.AddAttribute(118, "class", "table compact");
			builder.OpenElement(119, "tbody");
			// Reverse walks a copy, so _todayEntries and the order passed to DayTimeline stay
			// unchanged.
			foreach (var entry in _todayEntries.AsEnumerable().Reverse())
			{
				builder.OpenElement(120, "tr");
				builder.AddAttribute(121, "class", entry.IsPause ? "is-pause" : "");
				builder.OpenElement(122, "td");
				builder.AddAttribute(123, "class", "nowrap tabular");
				builder.AddContent(124, Fmt.Time(entry.Start));
				builder.AddMarkupContent(125, "–");
				// A running entry has no end to show yet, so "jetzt" stands in its place.
				builder.AddContent(126, entry.IsRunning ? "jetzt" : Fmt.Time(entry.End));
				builder.CloseElement();
				builder.OpenElement(127, "td");
				if (entry.IsPause)
				{
					builder.AddMarkupContent(128, "<span class=\"muted\">Pause</span>");
				}
				else
				{
					builder.OpenElement(129, "span");
					builder.AddAttribute(130, "class", "swatch");
					builder.AddAttribute(131, "style", "background:" + Fmt.ColorFor(entry.Project?.Color, entry.Project?.Name ?? ""));
					builder.CloseElement();
					builder.AddContent(132, entry.Project?.Name);
					builder.AddContent(133, " ");
					builder.OpenElement(134, "span");
					builder.AddAttribute(135, "class", "muted");
					builder.AddMarkupContent(136, "· ");
					builder.AddContent(137, entry.Activity?.Name);
					builder.CloseElement();
				}
				builder.CloseElement();
				builder.OpenElement(138, "td");
				builder.AddAttribute(139, "class", "num tabular");
				// Running entries are measured up to _now. This gives the same figure as the clock
				// in the top card.
				builder.AddContent(140, Fmt.H(entry.Duration(_now).TotalMinutes));
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();

		// Woche nach Projekten als Balken
		builder.OpenElement(141, "section");
		builder.AddAttribute(142, "class", "card");
		builder.AddMarkupContent(143, "<div class=\"card-head\"><h2>Woche nach Projekten</h2>\r\n            <a href=\"/auswertung\" class=\"small\">Auswertung →</a></div>");
		if (_weekProjects.Count == 0)
		{
			builder.AddMarkupContent(144, "<p class=\"muted\">Diese Woche noch nichts gebucht.</p>");
		}
		else
		{
			// Only reached with at least one row, so Max has a value. The largest project defines
			// the full bar width.
			var max = _weekProjects.Max(r => r.Minutes);
			builder.OpenElement(145, "div");
			builder.AddAttribute(146, "class", "bars");
			foreach (var row in _weekProjects)
			{
				// Widths are relative to the largest row, e.g. 300 and 120 minutes give 100 and
				// 40. The invariant culture keeps "." as the decimal point that CSS requires,
				// whatever the UI culture.
				var width = (row.Minutes / max * 100).ToString(CultureInfo.InvariantCulture);
				builder.OpenElement(147, "div");
				builder.AddAttribute(148, "class", "bar-row");
				builder.OpenElement(149, "div");
				builder.AddAttribute(150, "class", "bar-label");
				builder.AddContent(151, row.Key);
				builder.CloseElement();
				builder.OpenElement(152, "div");
				builder.AddAttribute(153, "class", "bar-track");
				builder.OpenElement(154, "div");
				builder.AddAttribute(155, "class", "bar");
				builder.AddAttribute(156, "style", "width:" + width + "%;background:" + Fmt.ColorFor(row.Color, row.Key));
				builder.CloseElement();
				builder.CloseElement();
				builder.OpenElement(157, "div");
				builder.AddAttribute(158, "class", "bar-value tabular");
				builder.AddContent(159, Fmt.H(row.Minutes));
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();
		}
		builder.CloseElement();

		builder.CloseElement();
	}

	protected override async Task OnInitializedAsync()
	{
		// Subscribing and starting the timer before the first load lets a Dispose during that load
		// release both. The first tick comes after 30 seconds, well after the first load. Each
		// tick reloads all data and advances _now, so running durations move forward.
		Notifier.Changed += OnChanged;
		_timer = new System.Threading.Timer(_ => OnChanged(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
		await LoadAsync();
	}

	private async Task LoadAsync()
	{
		// Read once, so every query in this load uses the same day, even across midnight.
		var today = Fmt.Today;
		// The week spans seven days, from weekStart to weekStart + 6.
		var weekStart = Fmt.StartOfWeek(today);
		// Set before the other reads so that durations rendered from this load share one reference
		// time.
		_now = await Tracking.RoundedNowAsync();
		_current = await Tracking.GetCurrentAsync();
		_todayEntries = await Entries.GetDayAsync(today);
		_today = await Balance.GetDayAsync(today);
		_week = await Balance.GetPeriodAsync(weekStart, weekStart.AddDays(6));
		// Soll der Tage dieser Woche, die schon begonnen haben
		_weekTargetSoFar = _week.Days.Where(d => d.Date <= today).Sum(d => d.TargetMinutes);
		_weekProjects = await Reports.GetAsync(weekStart, weekStart.AddDays(6), ReportGrouping.Project, false);

		// Saldo-Tiles bis gestern: größere Perioden nehmen sonst einen angebrochenen Tag mit, den die Monatssicht nicht hat
		var yesterday = today.AddDays(-1);
		// On the first of a month, yesterday lies before monthStart; the same happens for the year
		// on 1 January. The result then depends on how GetAccountPeriodAsync handles that range.
		var monthStart = new DateOnly(today.Year, today.Month, 1);
		_monthBalance = (await Balance.GetAccountPeriodAsync(monthStart, yesterday)).Balance;

		var yearStart = new DateOnly(today.Year, 1, 1);
		var year = await Balance.GetAccountPeriodAsync(yearStart, yesterday);
		_yearBalance = year.Balance;
		// The year period ends yesterday, so today's vacation is added from today's record. A
		// missing record counts as 0.
		_yearVacation = year.VacationDays + (_today.Record?.Vacation ?? 0);
	}

	/// <summary>
	/// Examples: 0.3 gives "", 0.5 gives "pos", -2 gives "neg".
	/// </summary>
	private static string Sign(double v) => v >= 0.5 ? "pos" : v <= -0.5 ? "neg" : "";

	/// <summary>
	/// Called from the notifier and from the timer's thread-pool thread. InvokeAsync runs the
	/// reload and the re-render on the component's dispatcher.
	/// </summary>
	private void OnChanged() => InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });
	/// <summary>
	/// Detaching the handler and disposing the timer stops further reloads after the component is
	/// removed.
	/// </summary>
	public void Dispose() { Notifier.Changed -= OnChanged; _timer?.Dispose(); }
}
