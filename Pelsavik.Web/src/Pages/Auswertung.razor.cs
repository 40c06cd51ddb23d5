/*
 * Renders the evaluation page: a period picker, four key-figure tiles, and a table of booked time
 * grouped by one of five groupings, with a CSV download of the same rows. All state lives in
 * private fields. OnInitializedAsync derives the first date range from the mode and loads the
 * data. Each period change or grouping click overwrites the matching fields and calls LoadAsync
 * again. LoadAsync fills the rows, the period summary and the total amount, and BuildRenderTree
 * draws the page only from these fields.
 */
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Pelsavik.Core.Services;
using Pelsavik.Web.Components.Shared;

namespace Pelsavik.Web.Components.Pages {

    [Route("/auswertung")]
    public class Auswertung : ComponentBase {

        /// <summary>
        /// Injected by the framework before OnInitializedAsync runs, so the null! initializer is
        /// never seen by LoadAsync.
        /// </summary>
        [Inject]
        private BalanceService Balance {
            get;
            set;
        } = null!;

        [Inject]
        private ReportService Reports {
            get;
            set;
        } = null!;

        /// <summary>
        /// Initial mode handed to PeriodPicker.RangeFor on startup; it is replaced by whatever mode
        /// the picker reports in OnPeriod.
        /// </summary>
        private string _mode = "monat";

        private DateOnly _from;

        private DateOnly _to;

        private ReportGrouping _grouping = ReportGrouping.Project;

        /// <summary>
        /// Starts empty, so a render before the first load completes shows the "no bookings"
        /// message and zero totals instead of failing.
        /// </summary>
        private List<ReportRow> _rows = [];

        /// <summary>
        /// Null until the first load; the tiles then fall back to 0 and an empty percentage.
        /// </summary>
        private PeriodSummary? _period;

        private decimal _amount;

        /// <summary>
        /// True only for the project-based groupings with a positive amount. The header, body and
        /// footer all check it, so every table row has the same column count.
        /// </summary>
        private bool _showAmount;

        /// <summary>
        /// Drives the grouping buttons and the table's first header. _grouping is only ever Project
        /// or a value from this array, so the First lookup in the header always finds a match.
        /// </summary>
        private static readonly (ReportGrouping Value, string Label)[] Groupings = [(ReportGrouping.Project, "Projekt"), (ReportGrouping.Activity, "Tätigkeit"), (ReportGrouping.ProjectActivity, "Projekt + Tätigkeit"), (ReportGrouping.Customer, "Kunde"), (ReportGrouping.ActivityGroup, "Tätigkeitsgruppe")];

        /// <summary>
        /// Sequence numbers are fixed per source position, not per output element. Loop bodies
        /// reuse the same numbers on every iteration, and Blazor's diff relies on that.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder) {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Auswertung · Pelsavik")));
            builder.CloseComponent();

            // Kopfzeile mit Zeitraumauswahl
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "page-head");
            builder.AddMarkupContent(5, "<h1>Auswertung</h1>");
            builder.OpenComponent<PeriodPicker>(6);
            builder.AddComponentParameter(7, "Mode", _mode);
            builder.AddComponentParameter(8, "From", _from);
            builder.AddComponentParameter(9, "To", _to);
            // The callback is bound to this component, so Blazor re-renders it after OnPeriod's
            // task completes.
            builder.AddComponentParameter(10, "Changed", EventCallback.Factory.Create<(string, DateOnly, DateOnly)>(this, OnPeriod));
            builder.CloseComponent();
            builder.CloseElement();

            // Kennzahlen
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "tiles");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "tile");
            builder.AddMarkupContent(15, "<div class=\"tile-label\">Gebucht (ohne Pause)</div>");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "tile-value");
            builder.AddContent(18, Fmt.H(_rows.Sum(r => r.Minutes)));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "tile");
            builder.AddMarkupContent(21, "<div class=\"tile-label\">Angerechnet</div>");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "tile-value");
            builder.AddContent(24, Fmt.H(_period?.Credited ?? 0d));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "tile");
            builder.AddMarkupContent(27, "<div class=\"tile-label\">Produktiv</div>");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "tile-value");
            builder.AddContent(30, Fmt.H(_period?.Productive ?? 0d));
            builder.CloseElement();
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "muted small");
            var period = _period;
            // Divides by work plus travel but only checks work for zero. For example, productive
            // 300, work 400 and travel 100 gives 300/500·100 = "60 %".
            builder.AddContent(33, period is not null && period.Work > 0d
                ? (period.Productive / (period.Work + period.Travel) * 100d).ToString("0") + " %"
                : "");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "tile");
            builder.AddMarkupContent(36, "<div class=\"tile-label\">Betrag</div>");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "tile-value");
            // Zero or negative totals show a dash rather than a formatted amount.
            builder.AddContent(39, _amount > 0 ? Fmt.Money(_amount) : "–");
            builder.CloseElement();
            builder.AddMarkupContent(40, "<div class=\"muted small\">aus Stundensätzen der Projekte</div>");
            builder.CloseElement();

            builder.CloseElement();

            // Gruppierung, Export und Tabelle
            builder.OpenElement(41, "section");
            builder.AddAttribute(42, "class", "card");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "card-head");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "seg");
            foreach (var (value, label) in Groupings) {
                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "class", _grouping == value ? "on" : "");
                // The deconstructed loop variable is fresh per iteration, so each button's lambda
                // captures its own grouping.
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetGrouping(value)));
                builder.AddContent(50, label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(51, "a");
            builder.AddAttribute(52, "class", "btn");
            // Rebuilt on every render because the getter serializes the current rows.
            builder.AddAttribute(53, "href", CsvHref);
            // The file name carries the selected range, e.g. pelsavik_20240101-20240131.csv.
            builder.AddAttribute(54, "download", $"pelsavik_{_from:yyyyMMdd}-{_to:yyyyMMdd}.csv");
            builder.AddContent(55, "CSV exportieren");
            builder.CloseElement();
            builder.CloseElement();

            if (_rows.Count == 0) {
                builder.AddMarkupContent(56, "<p class=\"muted empty\">Im gewählten Zeitraum gibt es keine Buchungen.</p>");
            } else {
                // max scales the bars and sum gives each row's share; both are computed once for
                // the whole table.
                var max = _rows.Max(r => r.Minutes);
                var sum = _rows.Sum(r => r.Minutes);

                builder.OpenElement(57, "table");
                builder.AddAttribute(58, "class", "table");

                builder.OpenElement(59, "thead");
                builder.OpenElement(60, "tr");
                builder.OpenElement(61, "th");
                // Header shows the label of the active grouping, e.g. "Kunde" for Customer.
                builder.AddContent(62, Groupings.First(g => g.Value == _grouping).Label);
                builder.CloseElement();
                builder.AddMarkupContent(63, "<th class=\"w-40\"></th>");
                builder.AddMarkupContent(64, "<th class=\"num\">Stunden</th>");
                builder.AddMarkupContent(65, "<th class=\"num\">Dezimal</th>");
                builder.AddMarkupContent(66, "<th class=\"num\">Anteil</th>");
                builder.AddMarkupContent(67, "<th class=\"num\">Buchungen</th>");
                if (_showAmount) {
                    builder.AddMarkupContent(68, "<th class=\"num\">Betrag</th>");
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(69, "tbody");
                foreach (var row in _rows) {
                    // Computed once per row so the swatch and the bar use the same color.
                    var color = Fmt.ColorFor(row.Color, row.Key);
                    builder.OpenElement(70, "tr");

                    builder.OpenElement(71, "td");
                    builder.OpenElement(72, "span");
                    builder.AddAttribute(73, "class", "swatch");
                    builder.AddAttribute(74, "style", "background:" + color);
                    builder.CloseElement();
                    builder.AddContent(75, row.Key);
                    if (!string.IsNullOrEmpty(row.Sub)) {
                        builder.OpenElement(76, "span");
                        builder.AddAttribute(77, "class", "muted");
                        builder.AddContent(78, " · ");
                        builder.AddContent(79, row.Sub);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.OpenElement(80, "td");
                    builder.OpenElement(81, "div");
                    builder.AddAttribute(82, "class", "bar-track");
                    builder.OpenElement(83, "div");
                    builder.AddAttribute(84, "class", "bar");
                    // The bar width is relative to the largest row: with max 240 and a row of 60
                    // minutes the width is 25%. InvariantCulture keeps a dot as decimal separator,
                    // which CSS needs even under a German UI culture.
                    builder.AddAttribute(85, "style", "width:" + (row.Minutes / max * 100d).ToString(CultureInfo.InvariantCulture) + "%;background:" + color);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(86, "td");
                    builder.AddAttribute(87, "class", "num tabular");
                    builder.AddContent(88, Fmt.H(row.Minutes));
                    builder.CloseElement();

                    builder.OpenElement(89, "td");
                    builder.AddAttribute(90, "class", "num tabular");
                    builder.AddContent(91, Fmt.Dec(row.Minutes));
                    builder.CloseElement();

                    builder.OpenElement(92, "td");
                    builder.AddAttribute(93, "class", "num tabular");
                    // The share is relative to the total of all rows, e.g. 90 of 360 minutes
                    // prints "25.0 %".
                    builder.AddContent(94, (row.Minutes / sum * 100d).ToString("0.0") + " %");
                    builder.CloseElement();

                    builder.OpenElement(95, "td");
                    builder.AddAttribute(96, "class", "num tabular");
                    builder.AddContent(97, row.Entries);
                    builder.CloseElement();

                    if (_showAmount) {
                        builder.OpenElement(98, "td");
                        builder.AddAttribute(99, "class", "num tabular");
                        builder.AddContent(100, Fmt.Money(row.Amount));
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(101, "tfoot");
                builder.OpenElement(102, "tr");
                builder.AddMarkupContent(103, "<td>Summe</td><td></td>");
                builder.OpenElement(104, "td");
                builder.AddAttribute(105, "class", "num tabular");
                builder.AddContent(106, Fmt.H(sum));
                builder.CloseElement();
                builder.OpenElement(107, "td");
                builder.AddAttribute(108, "class", "num tabular");
                builder.AddContent(109, Fmt.Dec(sum));
                builder.CloseElement();
                // Hard-coded because the row shares are taken against this same sum.
                builder.AddMarkupContent(110, "<td class=\"num\">100 %</td>");
                builder.OpenElement(111, "td");
                builder.AddAttribute(112, "class", "num tabular");
                builder.AddContent(113, _rows.Sum(r => r.Entries));
                builder.CloseElement();
                if (_showAmount) {
                    builder.OpenElement(114, "td");
                    builder.AddAttribute(115, "class", "num tabular");
                    // The footer uses _amount rather than summing the rows. For Project grouping
                    // both come from the same rows.
                    builder.AddContent(116, Fmt.Money(_amount));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync() {
            (_from, _to) = PeriodPicker.RangeFor(_mode, Fmt.Today);
            await LoadAsync();
        }

        /// <summary>
        /// Replaces mode and both dates together with the picker's tuple before reloading.
        /// </summary>
        private async Task OnPeriod((string Mode, DateOnly From, DateOnly To) p) {
            (_mode, _from, _to) = p;
            await LoadAsync();
        }

        private async Task SetGrouping(ReportGrouping g) {
            _grouping = g;
            await LoadAsync();
        }

        private async Task LoadAsync() {
            // Rows and period summary are awaited one after the other, and the amount below
            // depends on the rows already being loaded.
            _rows = await Reports.GetAsync(_from, _to, _grouping);
            _period = await Balance.GetPeriodAsync(_from, _to);
            // Betrag nur bei Gruppierung nach Projekt (oder Projekt+Tätigkeit):
            // dort kommt der Stundensatz eindeutig vom Projekt.
            var total = _grouping is ReportGrouping.Project or ReportGrouping.ProjectActivity
                ? _rows
                : await Reports.GetAsync(_from, _to, ReportGrouping.Project);
            // Rows without an amount count as zero.
            _amount = total.Sum(r => r.Amount ?? 0);
            // The pattern binds tighter than &&, so this reads as (Project or ProjectActivity) and
            // a positive amount. For other groupings the amount still feeds the tile but the table
            // column stays hidden.
            _showAmount = _grouping is ReportGrouping.Project or ReportGrouping.ProjectActivity && _amount > 0;
        }

        /// <summary>CSV-Export als data-URL – kommt ohne JavaScript aus.</summary>
        private string CsvHref {
            get {
                var csv = new StringBuilder();
                // Semicolon-separated, with one data line per row in the current grouping and
                // order.
                csv.AppendLine("Gruppe;Untergruppe;Minuten;Stunden;Angerechnet (Std.);Buchungen;Betrag");
                foreach (var r in _rows) {
                    // Key and Sub go through Csv for quoting. Minutes are rounded with
                    // Math.Round's default to-even rule, so 2.5 becomes 2. The amount uses de-DE
                    // formatting, e.g. 1234.5 becomes "1234,50", and is left empty when null.
                    csv.AppendLine(
                        $"{Csv(r.Key)};{Csv(r.Sub)};{Math.Round(r.Minutes)};{Fmt.Dec(r.Minutes)};" +
                        $"{Fmt.Dec(r.CreditedMinutes)};{r.Entries};" +
                        $"{(r.Amount is decimal a ? a.ToString("0.00", CultureInfo.GetCultureInfo("de-DE")) : "")}");
                }
                // The byte order mark lets spreadsheet programs detect UTF-8 for umlauts.
                // EscapeDataString percent-encodes the whole payload, including the semicolons and
                // line breaks, so it fits inside the href.
                return "data:text/csv;charset=utf-8," +
                    Uri.EscapeDataString("\uFEFF" + csv);
            }
        }

        /// <summary>Feldinhalt für CSV – bei Bedarf in Anführungszeichen.</summary>
        private static string Csv(string? s) {
            // Null fields, such as a missing Sub, become an empty cell.
            if (s is null) return "";
            // Only the separator or a quote forces quoting, and inner quotes are doubled. For
            // example, A;"B" becomes "A;""B""".
            if (s.Contains(';') || s.Contains('"')) {
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            }
            return s;
        }
    }
}
