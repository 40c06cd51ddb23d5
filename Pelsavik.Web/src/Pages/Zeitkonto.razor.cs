/*
 * Renders the time-account page by building a Blazor render tree by hand. The page has a period
 * picker, four summary tiles, a day table with a running balance, and two modals: one edits a
 * single day, the other books an absence over a date range. LoadAsync is the one path that loads
 * data. It reads settings and the first account day, fetches days through the period end, and
 * derives the carry, period summary, overall balance and vacation figures into fields that
 * rendering only reads. Picking a period, saving a day, booking a range and each change
 * notification all end in another LoadAsync. Each helper takes a fixed block of sequence numbers,
 * so the numbers callers pass jump by that block size.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;
using Pelsavik.Web.Components.Shared;

namespace Pelsavik.Web.Components.Pages;

/// <summary>
/// Page component at /zeitkonto; it implements IDisposable so it can detach from the change
/// notifier it subscribes to on initialisation.
/// </summary>
[Route("/zeitkonto")]
public class Zeitkonto : ComponentBase, IDisposable
{
    /// <summary>
    /// Whitespace text nodes at three indentation depths, inserted between elements to keep the
    /// generated markup laid out; they do not affect behaviour.
    /// </summary>
    private const string CellGap = "\r\n                    ";
    private const string FieldGap = "\r\n                ";
    private const string RangeGap = "\r\n            ";

    [Inject] private SettingsService Settings { get; set; } = null!;
    [Inject] private CurrentUser Me { get; set; } = null!;
    [Inject] private ChangeNotifier Notifier { get; set; } = null!;

    /// <summary>
    /// _range is the open flag of the range modal; the fields after it hold that form's inputs and
    /// are reset by OpenRange each time it opens.
    /// </summary>
    private bool _range;
    private DateOnly _rangeFrom, _rangeTo;
    private AbsenceKind _rangeKind = AbsenceKind.Vacation;
    /// <summary>
    /// Takes the select values 1, 0.5 or 0, the last labelled as removing the booking.
    /// </summary>
    private double _rangeDays = 1;
    private string? _rangeNote;

    [Inject] private BalanceService Balance { get; set; } = null!;

    /// <summary>
    /// Current period; set from PeriodPicker.RangeFor on init and replaced wholesale by OnPeriod.
    /// </summary>
    private string _mode = "monat";
    private DateOnly _from, _to;
    /// <summary>
    /// Placeholder values so the first render, which can occur before LoadAsync finishes, still has
    /// something to draw.
    /// </summary>
    private PeriodSummary _period = new(new List<DaySummary>());
    /// <summary>
    /// Both are sums of BalanceMinutes, so they share its unit; _carry seeds the table's cumulative
    /// column.
    /// </summary>
    private double _carry, _total;
    private VacationSummary _vac = new(Fmt.Today.Year, 0, 0, 0, 0, 0);
    /// <summary>
    /// _accountStart is the first day known to the balance service; _balanceStart is where the
    /// overall balance begins, which LoadAsync may move to 1 January.
    /// </summary>
    private DateOnly? _accountStart, _balanceStart;

    /// <summary>
    /// A non-null _edit is what keeps the edit modal open; the three texts hold raw input that is
    /// parsed only in SaveAsync.
    /// </summary>
    private DayRecord? _edit;
    private string? _targetText, _standbyText, _correctionText;
    private double _defaultTarget;

    /// <summary>
    /// Sequence numbers are literals so Blazor's diff matches each position across renders; the
    /// gaps 18–80 and 82–148 are used inside RenderTiles and RenderTable.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(2, "Zeitkonto · Pelsavik")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        Open(builder, 4, "div", "page-head");
        builder.AddMarkupContent(6, "<h1>Zeitkonto</h1>\r\n    ");
        builder.OpenComponent<PeriodPicker>(7);
        builder.AddComponentParameter(8, "Mode", _mode);
        builder.AddComponentParameter(9, "From", _from);
        builder.AddComponentParameter(10, "To", _to);
        // An EventCallback created with this as receiver re-renders the component after OnPeriod's
        // task completes, so OnPeriod needs no StateHasChanged.
        builder.AddComponentParameter(11, "Changed", EventCallback.Factory.Create<(string, DateOnly, DateOnly)>(this, OnPeriod));
        builder.CloseComponent();
        builder.AddMarkupContent(12, "\r\n    ");
        Open(builder, 13, "button", "btn");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenRange));
        builder.AddMarkupContent(16, "Zeitraum buchen …");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n\r\n");

        RenderTiles(builder);
        builder.AddMarkupContent(81, "\r\n\r\n");

        RenderTable(builder);
        builder.AddMarkupContent(149, "\r\n\r\n");

        builder.OpenComponent<Modal>(150);
        // Closing the modal from inside (OpenChanged false) drops _edit without calling SaveAsync,
        // so the parsed text fields are never written back.
        builder.AddComponentParameter(151, "Open", _edit != null);
        builder.AddComponentParameter(152, "OpenChanged", EventCallback.Factory.Create<bool>(this, v => { if (!v) _edit = null; }));
        builder.AddComponentParameter(153, "Title", _edit == null ? "" : "Tageswerte " + Fmt.Date(_edit.Date));
        // RenderEditForm uses 155–237 and the edit footer uses 239–248, which is why the Footer
        // attribute sits at 238.
        builder.AddAttribute(154, "ChildContent", (RenderFragment)RenderEditForm);
        builder.AddAttribute(238, "Footer", (RenderFragment)(b => RenderFooter(b, 239, () => _edit = null, SaveAsync, "Speichern")));
        builder.CloseComponent();
        builder.AddMarkupContent(249, "\r\n\r\n");

        builder.OpenComponent<Modal>(250);
        builder.AddComponentParameter(251, "Open", _range);
        builder.AddComponentParameter(252, "OpenChanged", EventCallback.Factory.Create<bool>(this, v => { _range = v; }));
        builder.AddComponentParameter(253, "Title", "Zeitraum buchen");
        builder.AddAttribute(254, "ChildContent", (RenderFragment)RenderRangeForm);
        // Cancel only clears the flag; confirm runs BookRangeAsync, which closes the modal itself
        // after booking.
        builder.AddAttribute(313, "Footer", (RenderFragment)(b => RenderFooter(b, 314, () => _range = false, BookRangeAsync, "Buchen")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the four tiles from _period, _total and _vac, using sequence numbers 18 to 80.
    /// </summary>
    private void RenderTiles(RenderTreeBuilder builder)
    {
        Open(builder, 18, "div", "tiles");

        Open(builder, 20, "div", "tile");
        builder.AddMarkupContent(22, "<div class=\"tile-label\">Ist / Soll im Zeitraum</div>\r\n        ");
        Open(builder, 23, "div", "tile-value");
        // Actual time counts credited work plus absence credit, compared against the period
        // target.
        builder.AddContent(25, Fmt.H(_period.Credited + _period.Absence));
        builder.AddContent(26, " ");
        builder.OpenElement(27, "small");
        builder.AddContent(28, "/ ");
        builder.AddContent(29, Fmt.H(_period.Target));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\r\n    ");

        Open(builder, 31, "div", "tile");
        builder.AddMarkupContent(33, "<div class=\"tile-label\">Saldo im Zeitraum</div>\r\n        ");
        // The colour class comes from Sign, so a balance under half a unit in size gets no class.
        Open(builder, 34, "div", "tile-value " + Sign(_period.Balance));
        builder.AddContent(36, Fmt.Signed(_period.Balance));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\r\n    ");

        Open(builder, 38, "div", "tile");
        builder.AddMarkupContent(40, "<div class=\"tile-label\">Saldo gesamt</div>\r\n        ");
        Open(builder, 41, "div", "tile-value " + Sign(_total));
        builder.AddContent(43, Fmt.Signed(_total));
        builder.CloseElement();
        builder.AddMarkupContent(44, "\r\n        ");
        Open(builder, 45, "div", "muted small");
        builder.AddContent(47, "seit ");
        // Shows a dash when no balance start is known; the end shown is _to even though _total
        // stops at today.
        builder.AddContent(48, _balanceStart?.ToString("dd.MM.yyyy") ?? "–");
        builder.AddContent(49, " bis ");
        builder.AddContent(50, _to.ToString("dd.MM.yyyy"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(51, "\r\n    ");

        Open(builder, 52, "div", "tile");
        Open(builder, 54, "div", "tile-label");
        builder.AddContent(56, "Resturlaub ");
        builder.AddContent(57, _vac.Year);
        builder.CloseElement();
        builder.AddMarkupContent(58, "\r\n        ");
        Open(builder, 59, "div", "tile-value");
        // "0.#" prints at most one decimal: 12.5 stays 12.5, 12.0 prints as 12.
        builder.AddContent(61, _vac.Remaining.ToString("0.#"));
        builder.AddContent(62, " ");
        builder.OpenElement(63, "small");
        builder.AddContent(64, "/ ");
        builder.AddContent(65, _vac.Total.ToString("0.#"));
        builder.AddContent(66, " Tage");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(67, "\r\n        ");
        builder.OpenComponent<Progress>(68);
        builder.AddComponentParameter(69, "Value", _vac.Taken);
        // Max is held at 1 or more, so a total entitlement of 0 still yields a positive maximum.
        builder.AddComponentParameter(70, "Max", Math.Max(1d, _vac.Total));
        builder.CloseComponent();
        builder.AddMarkupContent(71, "\r\n        ");
        Open(builder, 72, "div", "muted small");
        builder.AddContent(74, "Anspruch ");
        builder.AddContent(75, _vac.Entitlement.ToString("0.#"));
        builder.AddContent(76, _vac.CarryOver != 0 ? $" + Übertrag {_vac.CarryOver:0.#}" : "");
        // Uses a true minus sign and the absolute value: Corrections −2 renders " − Korrektur 2",
        // +1.5 renders " + Korrektur 1.5"; zero renders nothing.
        builder.AddContent(77, _vac.Corrections == 0
            ? ""
            : $" {(_vac.Corrections > 0 ? "+" : "−")} Korrektur {Math.Abs(_vac.Corrections):0.#}");
        builder.AddContent(78, ", genommen ");
        builder.AddContent(79, _vac.Taken.ToString("0.#"));
        builder.AddContent(80, _vac.Planned > 0 ? $" (davon {_vac.Planned:0.#} geplant)" : "");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// One row per loaded day from _period.Days, sequence numbers 82 to 148, reused for each row.
    /// </summary>
    private void RenderTable(RenderTreeBuilder builder)
    {
        Open(builder, 82, "section", "card");
        Open(builder, 84, "table", "table");
        builder.AddMarkupContent(86, "<thead><tr><th>Tag</th><th>Beginn</th><th>Ende</th><th class=\"num\">Pause</th><th class=\"num\">Angerechnet</th>\r\n                <th class=\"num\">Soll</th><th>Abwesenheit</th><th class=\"num\">Saldo</th><th class=\"num\">Kumuliert</th></tr></thead>\r\n        ");
        builder.OpenElement(87, "tbody");

        // Starts from the balance carried in before _from, so the cumulative column continues the
        // earlier total rather than starting at zero.
        var running = _carry;
        foreach (var d in _period.Days)
        {
            // Days after today add nothing to running and later show blank balance and cumulative
            // cells.
            var future = d.Date > Fmt.Today;
            if (!future)
                running += d.BalanceMinutes;
            // A day with no target, no credited time and no record is styled like a weekend.
            var empty = d.TargetMinutes == 0 && d.CreditedMinutes == 0 && d.Record == null;

            builder.OpenElement(88, "tr");
            builder.AddAttribute(89, "class", "clickable " + (empty ? "is-weekend" : "") + " "
                + (d.Date == Fmt.Today ? "is-today" : "") + " " + (future ? "is-future" : ""));
            // The foreach variable is fresh in each iteration, so each row's lambda opens its own
            // date.
            builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAsync(d.Date)));

            // Passes whether the period spans two calendar years.
            Cell(builder, 91, "nowrap", Fmt.DateShort(d.Date, _from.Year != _to.Year));
            builder.AddMarkupContent(94, CellGap);
            Cell(builder, 95, "tabular", Fmt.Time(d.FirstStart));
            builder.AddMarkupContent(98, CellGap);
            Cell(builder, 99, "tabular", Fmt.Time(d.LastEnd));
            builder.AddMarkupContent(102, CellGap);
            // Zero values print as blank cells rather than "0:00".
            Cell(builder, 103, "num tabular", d.PauseMinutes > 0 ? Fmt.H(d.PauseMinutes) : "");
            builder.AddMarkupContent(106, CellGap);
            Cell(builder, 107, "num tabular", d.CreditedMinutes > 0 ? Fmt.H(d.CreditedMinutes) : "");
            builder.AddMarkupContent(110, CellGap);
            Cell(builder, 111, "num tabular muted", d.TargetMinutes > 0 ? Fmt.H(d.TargetMinutes) : "");
            builder.AddMarkupContent(114, CellGap);

            builder.OpenElement(115, "td");
            if (d.Record is { } r)
            {
                // Values between 0 and 1 add "½": Vacation 0.5 gives "Urlaub ½", 1 gives "Urlaub
                // ".
                if (r.Vacation > 0)
                    Tag(builder, 116, "tag vac", "Urlaub ", r.Vacation < 1 ? "½" : "");
                if (r.PublicHoliday > 0)
                    Tag(builder, 120, "tag hol", "Feiertag ", r.PublicHoliday < 1 ? "½" : "");
                if (r.Illness > 0)
                    Tag(builder, 124, "tag ill", "Krank ", r.Illness < 1 ? "½" : "");
                if (r.StandbyMinutes > 0)
                    Tag(builder, 128, "tag", "Bereitschaft ", Fmt.H(r.StandbyMinutes));
                if (r.CorrectionMinutes != 0)
                    Tag(builder, 132, "tag", "Korrektur ", Fmt.Signed(r.CorrectionMinutes));
                // The full note is also put in the title attribute for hovering.
                if (!string.IsNullOrEmpty(r.Note))
                {
                    Open(builder, 136, "span", "muted small");
                    builder.AddAttribute(138, "title", r.Note);
                    builder.AddMarkupContent(139, "✎ ");
                    builder.AddContent(140, r.Note);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.AddMarkupContent(141, CellGap);

            // && binds tighter than ||: the cell is blank for any future day, or for an empty day
            // whose balance is exactly 0.
            Cell(builder, 142, "num tabular " + (future ? "" : Sign(d.BalanceMinutes)),
                future || empty && d.BalanceMinutes == 0 ? "" : Fmt.Signed(d.BalanceMinutes));
            builder.AddMarkupContent(145, CellGap);
            Cell(builder, 146, "num tabular muted", future ? "" : Fmt.Signed(running));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders nothing while no day is loaded; day selects and the note write straight into _edit,
    /// while the three text fields stay strings until SaveAsync.
    /// </summary>
    private void RenderEditForm(RenderTreeBuilder b)
    {
        if (_edit == null) return;

        Open(b, 155, "div", "form-grid");
        DaySelect(b, 157, "Urlaub", _edit.Vacation, v => _edit!.Vacation = v);
        b.AddMarkupContent(171, FieldGap);
        DaySelect(b, 172, "Feiertag", _edit.PublicHoliday, v => _edit!.PublicHoliday = v);
        b.AddMarkupContent(186, FieldGap);
        DaySelect(b, 187, "Krank", _edit.Illness, v => _edit!.Illness = v);
        b.AddMarkupContent(201, FieldGap);
        // The placeholder shows the schedule's default target, so an empty field means no
        // override.
        TextField(b, 202, "Abweichende Sollzeit" + CellGap, Fmt.H(_defaultTarget) + " (Standard)", _targetText, v => _targetText = v);
        b.AddMarkupContent(208, FieldGap);
        TextField(b, 209, "Bereitschaft (h:mm)" + CellGap, "0:00", _standbyText, v => _standbyText = v);
        b.AddMarkupContent(215, FieldGap);
        TextField(b, 216, "Korrektur / Freizeitausgleich (± h:mm)" + CellGap, "0:00", _correctionText, v => _correctionText = v);
        b.AddMarkupContent(222, FieldGap);

        b.OpenElement(223, "label");
        b.AddMarkupContent(224, "Urlaubskorrektur (± Tage)" + CellGap);
        b.OpenElement(225, "input");
        b.AddAttribute(226, "type", "number");
        b.AddAttribute(227, "step", "0.5");
        // Invariant culture keeps the decimal point fixed for both display and parsing, whatever
        // the current culture.
        b.AddAttribute(228, "value", BindConverter.FormatValue(_edit.VacationCorrection, CultureInfo.InvariantCulture));
        b.AddAttribute(229, "onchange", EventCallback.Factory.CreateBinder(this, (double v) => _edit!.VacationCorrection = v, _edit.VacationCorrection, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(230, FieldGap);

        TextField(b, 231, "Notiz ", null, _edit.Note, v => _edit!.Note = v);
        b.CloseElement();
        b.AddMarkupContent(237, RangeGap + "<p class=\"muted small\">Urlaub, Feiertag und Krankheit werden mit der Sollzeit des Tages gutgeschrieben. Die Urlaubskorrektur ändert den Anspruch, z. B. für Sonderurlaub (+) oder verfallenen Resturlaub (−).</p>");
    }

    /// <summary>
    /// The range booking form; dates, kind, extent and note are bound to the _range* fields and
    /// only used when BookRangeAsync runs.
    /// </summary>
    private void RenderRangeForm(RenderTreeBuilder b)
    {
        Open(b, 255, "div", "form-grid");
        DateField(b, 257, "Von ", _rangeFrom, v => _rangeFrom = v);
        b.AddMarkupContent(263, RangeGap);
        DateField(b, 264, "Bis (einschließlich) ", _rangeTo, v => _rangeTo = v);
        b.AddMarkupContent(270, RangeGap);

        b.OpenElement(271, "label");
        b.AddMarkupContent(272, "Art" + FieldGap);
        b.OpenElement(273, "select");
        // The select value is the enum formatted by BindConverter, and each option value is the
        // enum itself.
        b.AddAttribute(274, "value", BindConverter.FormatValue(_rangeKind));
        b.AddAttribute(275, "onchange", EventCallback.Factory.CreateBinder<AbsenceKind>(this, v => _rangeKind = v, _rangeKind));
        b.SetUpdatesAttributeName("value");
        Option(b, 276, AbsenceKind.Vacation, "Urlaub");
        b.AddMarkupContent(279, CellGap);
        Option(b, 280, AbsenceKind.Illness, "Krank");
        b.AddMarkupContent(283, CellGap);
        Option(b, 284, AbsenceKind.PublicHoliday, "Feiertag");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(287, RangeGap);

        b.OpenElement(288, "label");
        b.AddMarkupContent(289, "Umfang" + FieldGap);
        b.OpenElement(290, "select");
        // Formatted with invariant culture so 0.5 renders as "0.5" and matches the option value.
        b.AddAttribute(291, "value", BindConverter.FormatValue(_rangeDays, CultureInfo.InvariantCulture));
        b.AddAttribute(292, "onchange", EventCallback.Factory.CreateBinder(this, (double v) => _rangeDays = v, _rangeDays, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        Option(b, 293, "1", "ganze Tage");
        b.AddMarkupContent(296, CellGap);
        Option(b, 297, "0.5", "halbe Tage");
        b.AddMarkupContent(300, CellGap);
        Option(b, 301, "0", "Buchung entfernen");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(304, RangeGap);

        Open(b, 305, "label", "span-2");
        b.AddContent(307, "Notiz ");
        b.OpenElement(308, "input");
        b.AddAttribute(309, "value", BindConverter.FormatValue(_rangeNote));
        b.AddAttribute(310, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => _rangeNote = v, _rangeNote));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(311, "\r\n        <p class=\"muted small\">Tage ohne Sollzeit, etwa Wochenenden, werden übersprungen.</p>");
    }

    /// <summary>
    /// Uses seq to seq+9; the buttons' handlers are the given cancel action and the async confirm.
    /// </summary>
    private void RenderFooter(RenderTreeBuilder b, int seq, Action cancel, Func<Task> confirm, string confirmText)
    {
        b.AddMarkupContent(seq, "<span class=\"spacer\"></span>\r\n        ");
        Open(b, seq + 1, "button", "btn");
        b.AddAttribute(seq + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, cancel));
        b.AddContent(seq + 4, "Abbrechen");
        b.CloseElement();
        b.AddMarkupContent(seq + 5, "\r\n        ");
        Open(b, seq + 6, "button", "btn primary");
        b.AddAttribute(seq + 8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, confirm));
        b.AddContent(seq + 9, confirmText);
        b.CloseElement();
    }

    /// <summary>
    /// Uses seq to seq+13. The value is formatted in invariant culture so 0.5 becomes "0.5" and
    /// matches an option; a current culture with a comma would produce "0,5", which no option has.
    /// </summary>
    private void DaySelect(RenderTreeBuilder b, int seq, string label, double value, Action<double> set)
    {
        b.OpenElement(seq, "label");
        b.AddMarkupContent(seq + 1, label + CellGap);
        b.OpenElement(seq + 2, "select");
        b.AddAttribute(seq + 3, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        b.AddAttribute(seq + 4, "onchange", EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        Option(b, seq + 5, "0", "–");
        Option(b, seq + 8, "0.5", "halber Tag");
        Option(b, seq + 11, "1", "ganzer Tag");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Uses seq to seq+5; binds a raw string and leaves parsing to the caller.
    /// </summary>
    private void TextField(RenderTreeBuilder b, int seq, string label, string? placeholder, string? value, Action<string?> set)
    {
        b.OpenElement(seq, "label");
        b.AddMarkupContent(seq + 1, label);
        b.OpenElement(seq + 2, "input");
        b.AddAttribute(seq + 3, "placeholder", placeholder);
        b.AddAttribute(seq + 4, "value", BindConverter.FormatValue(value));
        b.AddAttribute(seq + 5, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Uses seq to seq+5; yyyy-MM-dd with invariant culture is the value format an HTML date input
    /// sends and accepts.
    /// </summary>
    private void DateField(RenderTreeBuilder b, int seq, string label, DateOnly value, Action<DateOnly> set)
    {
        b.OpenElement(seq, "label");
        b.AddMarkupContent(seq + 1, label);
        b.OpenElement(seq + 2, "input");
        b.AddAttribute(seq + 3, "type", "date");
        b.AddAttribute(seq + 4, "value", BindConverter.FormatValue(value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.AddAttribute(seq + 5, "onchange", EventCallback.Factory.CreateBinder(this, set, value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Takes two sequence numbers, seq and seq+1, so callers skip to seq+2 for the next content.
    /// </summary>
    private static void Open(RenderTreeBuilder b, int seq, string tag, string cssClass)
    {
        b.OpenElement(seq, tag);
        b.AddAttribute(seq + 1, "class", cssClass);
    }

    /// <summary>
    /// Takes three sequence numbers: seq and seq+1 for the opening and class, seq+2 for the text.
    /// </summary>
    private static void Cell(RenderTreeBuilder b, int seq, string cssClass, string? text)
    {
        Open(b, seq, "td", cssClass);
        b.AddContent(seq + 2, text);
        b.CloseElement();
    }

    /// <summary>
    /// Takes four sequence numbers; value may be empty, as with full-day absences.
    /// </summary>
    private static void Tag(RenderTreeBuilder b, int seq, string cssClass, string label, string? value)
    {
        Open(b, seq, "span", cssClass);
        b.AddContent(seq + 2, label);
        b.AddContent(seq + 3, value);
        b.CloseElement();
    }

    /// <summary>
    /// Takes three sequence numbers; value is an object so both strings and enum members can be
    /// passed.
    /// </summary>
    private static void Option(RenderTreeBuilder b, int seq, object value, string text)
    {
        b.OpenElement(seq, "option");
        b.AddAttribute(seq + 1, "value", value);
        b.AddContent(seq + 2, text);
        b.CloseElement();
    }

    /// <summary>
    /// Resets every range field before showing the modal, so the form opens on today for one full
    /// vacation day with no note.
    /// </summary>
    private void OpenRange()
    {
        _rangeFrom = _rangeTo = Fmt.Today;
        _rangeKind = AbsenceKind.Vacation;
        _rangeDays = 1;
        _rangeNote = null;
        _range = true;
    }

    /// <summary>
    /// If the end is before the start, the start is used as the end, so a reversed range books a
    /// single day; if booking throws, the modal stays open and nothing is reloaded.
    /// </summary>
    private async Task BookRangeAsync()
    {
        await Balance.BookRangeAsync(_rangeFrom, _rangeTo < _rangeFrom ? _rangeFrom : _rangeTo, _rangeKind, _rangeDays, _rangeNote);
        _range = false;
        await LoadAsync();
    }

    /// <summary>
    /// _from and _to are set before the first await, so the first render already passes the real
    /// period to PeriodPicker.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        (_from, _to) = PeriodPicker.RangeFor(_mode, Fmt.Today);
        // Subscribed here and removed in Dispose.
        Notifier.Changed += OnChanged;
        await LoadAsync();
    }

    /// <summary>
    /// Replaces mode and both dates at once, then reloads everything for the new period.
    /// </summary>
    private async Task OnPeriod((string Mode, DateOnly From, DateOnly To) p)
    {
        (_mode, _from, _to) = p;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var settings = await Settings.LoadAsync();
        _accountStart = await Balance.GetFirstDayAsync();
        // With yearly overtime, an account that began in an earlier year is counted from 1 January
        // of _to's year; otherwise from the account's first day, which may be null.
        _balanceStart = settings.OvertimePerYear && _accountStart is { } a && a < new DateOnly(_to.Year, 1, 1)
            ? new DateOnly(_to.Year, 1, 1)
            : _accountStart;
        var today = Fmt.Today;
        // Fetching starts at the earlier of balance start and _from: for a May period in year Y
        // with balance start 1 January Y, January to April are loaded to build the carry.
        var calcFrom = _balanceStart is { } b && b < _from ? b : _from;
        var p = await Balance.GetPeriodAsync(calcFrom, _to);

        // The carry is the balance of the loaded days before _from, up to today, so a later period
        // carries no future target as deficit. It is zero when the balance start is on or after
        // _from, because then nothing earlier is fetched.
        _carry = p.Days.Where(d => d.Date < _from && d.Date <= today).Sum(d => d.BalanceMinutes);
        // The visible period is only the days from _from onward; the earlier days served only for
        // the carry.
        _period = new PeriodSummary(p.Days.Where(d => d.Date >= _from).ToList());
        // The overall balance stops at today or at _to, whichever is earlier.
        var end = _to < today ? _to : today;
        _total = _carry + _period.Days.Where(d => d.Date <= end && (_balanceStart == null || d.Date >= _balanceStart)).Sum(d => d.BalanceMinutes);

        // Runs after _carry and _total are summed, so they use the days as fetched. Record-less
        // days before the first account day, or all record-less days when no first day exists, get
        // TargetMinutes 0 in the copy that tiles and table read.
        if (_accountStart is { } start)
            _period = new PeriodSummary(_period.Days.Select(d => d.Date < start && d.Record == null
                ? d with { TargetMinutes = 0 } : d).ToList());
        else
            _period = new PeriodSummary(_period.Days.Select(d => d.Record == null
                ? d with { TargetMinutes = 0 } : d).ToList());

        // Vacation figures are for _to's year, using the configured yearly entitlement and today.
        _vac = await Balance.GetVacationAsync(_to.Year, settings.VacationPerYear, today);
    }

    /// <summary>
    /// Loads the day and the schedule target; zero standby or correction becomes null so the field
    /// shows its placeholder instead of "0:00". Setting _edit opens the modal.
    /// </summary>
    private async Task EditAsync(DateOnly date)
    {
        _edit = await Balance.GetRecordAsync(date);
        var schedule = await Balance.GetScheduleAsync();
        _defaultTarget = schedule.TargetMinutes(date);
        _targetText = _edit.TargetOverrideMinutes is { } o ? Fmt.H(o) : null;
        _standbyText = _edit.StandbyMinutes != 0 ? Fmt.H(_edit.StandbyMinutes) : null;
        _correctionText = _edit.CorrectionMinutes != 0 ? Fmt.Signed(_edit.CorrectionMinutes) : null;
    }

    /// <summary>
    /// An empty target text parses to no override, while empty standby or correction text becomes
    /// 0; _edit is cleared only after the save completes.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_edit == null) return;
        _edit.TargetOverrideMinutes = Fmt.ParseMinutes(_targetText);
        _edit.StandbyMinutes = Fmt.ParseMinutes(_standbyText) ?? 0;
        _edit.CorrectionMinutes = Fmt.ParseMinutes(_correctionText) ?? 0;
        await Balance.SaveRecordAsync(_edit);
        _edit = null;
        await LoadAsync();
    }

    /// <summary>
    /// Maps a value to a colour class with a half-unit dead zone: 30 gives "pos", −0.5 gives "neg",
    /// 0.4 gives none.
    /// </summary>
    private static string Sign(double v) => v >= 0.5 ? "pos" : v <= -0.5 ? "neg" : "";

    /// <summary>
    /// The event may fire outside the renderer's context, so the reload runs through InvokeAsync
    /// and re-renders explicitly, as no EventCallback triggers a render here.
    /// </summary>
    private void OnChanged() => InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });

    /// <summary>
    /// Detaches the handler so the notifier stops calling into a disposed component.
    /// </summary>
    public void Dispose() => Notifier.Changed -= OnChanged;
}
