/*
 * Renders a matrix of booked minutes, with rows grouped by project, activity, group or customer
 * and columns for days, weeks or months. The period, row kind, unit and options are changed
 * through OnPeriod or Set, and each change ends in LoadAsync, which fetches the matrix from
 * MatrixService, finds the largest cell for colour scaling and carries the selected cell over.
 * Each render draws cells through CellStyle and Tip, while CsvHref turns the same matrix into a
 * downloadable CSV. The component subscribes to ChangeNotifier in OnInitializedAsync, reloads on
 * each notification and unsubscribes in Dispose.
 */
using System.Text;
using Microsoft.AspNetCore.Components;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;
using Pelsavik.Web.Components.Shared;

namespace Pelsavik.Web.Components.Pages;

/// <summary>Die Zeituebersicht: Zeilen × Zeiteinheiten.</summary>
[Route("/tabelle")]
public partial class Tabelle : ComponentBase, IDisposable
{
  /// <summary>
  /// Holds the mode string passed to PeriodPicker.RangeFor; the value "jahr" makes LoadAsync
  /// default to monthly columns.
  /// </summary>
  private string _mode = "monat";
  private DateTime _now;
  private string _format = "uhrzeit";
  private DateOnly _from;
  private DateOnly _to;

  private MatrixRows _rows = MatrixRows.Project;
  private MatrixUnit _unit = MatrixUnit.Day;
  /// <summary>
  /// While this is true, LoadAsync keeps _unit as it is instead of deriving it from the period.
  /// </summary>
  private bool _unitChosen;
  private bool _transpose;
  private bool _credited;
  private bool _pauses;

  /// <summary>Die angeklickte Zelle (für die Buchungs-Liste darunter).</summary>
  private (MatrixRow Row, int Col)? _selected;

  /// <summary>
  /// Starts as an empty matrix so the page can render before the first LoadAsync completes.
  /// </summary>
  private Matrix _matrix = new([], [], [], 0);

  /// <summary>Die größte Zelle — die Farbtiefe wird daran relativ skaliert.</summary>
  private double _max = 1;

  private static readonly (MatrixRows Key, string Label)[] RowKinds =
  [
    (MatrixRows.Project, "Projekte"),
    (MatrixRows.Activity, "Tätigkeiten"),
    (MatrixRows.ProjectAndActivity, "Projekt + Tätigkeit"),
    (MatrixRows.ActivityGroup, "Gruppen"),
    (MatrixRows.Customer, "Kunden"),
  ];

  private static readonly (MatrixUnit Key, string Label)[] Units =
  [
    (MatrixUnit.Day, "Tage"),
    (MatrixUnit.Week, "Wochen"),
    (MatrixUnit.Month, "Monate"),
  ];

  private static readonly (string Key, string Label)[] Formats =
  [
    ("uhrzeit", "1:15"),
    ("dezimal", "1,25"),
    ("minuten", "75"),
  ];

  [Inject] private ChangeNotifier Notifier { get; set; } = null!;
  [Inject] private SettingsService Settings { get; set; } = null!;
  [Inject] private TrackingService Tracking { get; set; } = null!;
  [Inject] private MatrixService Matrices { get; set; } = null!;

  private static string RowTip(MatrixRow r) => r.Sub is null ? r.Label : $"{r.Label} · {r.Sub}";

  private string RowTitle => RowKinds.First(r => r.Key == _rows).Label;

  protected override async Task OnInitializedAsync()
  {
    (_from, _to) = PeriodPicker.RangeFor(_mode, Fmt.Today);
    // Subscribed before the first await, so a Dispose while loading unsubscribes for good.
    Notifier.Changed += OnChanged;
    _format = (await Settings.LoadAsync()).TimeFormat;
    await LoadAsync();
  }

  private async Task OnPeriod((string Mode, DateOnly From, DateOnly To) p)
  {
    (_mode, _from, _to) = p;
    await LoadAsync();
  }

  /// <summary>Zeitraum, Raster oder eine Option ändert sich — die Matrix wird neu gerechnet.</summary>
  private async Task Set(Action change)
  {
    change();
    await LoadAsync();
  }

  /// <summary>Das Zeitformat ist Geräte-Sache und wird gemerkt.</summary>
  private async Task SetFormat(string f)
  {
    // No reload is needed here, because the format only changes how minutes are displayed.
    _format = f;
    var s = await Settings.LoadAsync();
    s.TimeFormat = f;
    await Settings.SaveAsync(s);
  }

  private async Task LoadAsync()
  {
    // Die Standardstufe folgt dem Zeitraum — wer die Einheit selbst wählt, hat Vorrang.
    if (!_unitChosen)
    {
      // For example, 1 Jan to 31 Mar gives a day difference of 89, which is over 62, so the unit
      // is Week; a single month is at most 30 days apart, so the unit is Day.
      _unit = _mode == "jahr"
        ? MatrixUnit.Month
        : (_to.DayNumber - _from.DayNumber > 62 ? MatrixUnit.Week : MatrixUnit.Day);
    }

    _now = await Tracking.RoundedNowAsync();
    _matrix = await Matrices.GetAsync(_from, _to, _rows, _unit, _pauses, _credited);
    // Empty cells yield null, which Max skips, and an empty matrix falls back to 1. Math.Max keeps
    // _max at 1 or more, so CellStyle never divides by zero.
    _max = Math.Max(1, _matrix.Rows.SelectMany(r => r.Cells).Max(c => c?.Minutes) ?? 1);

    // Die Auswahl wird auf die neue Matrix übertragen; fehlt die Zelle dort,
    // entfällt sie.
    if (_selected is { } s)
    {
      // Rows are matched by Key because the new matrix holds new row objects.
      var r = _matrix.Rows.FirstOrDefault(r => r.Key == s.Row.Key);
      // The column bound matters after a unit change reduces the column count, and the cell must
      // still hold bookings.
      _selected = r is not null && s.Col < _matrix.Columns.Count && r.Cells[s.Col] is not null
        ? (r, s.Col)
        : null;
    }
  }

  /// <summary>
  /// Klick auf eine Zelle zeigt ihre Buchungen darunter. Ein zweiter Klick auf
  /// dieselbe Zelle klappt sie wieder zu.
  /// </summary>
  private void Select(MatrixRow row, int col)
  {
    // Empty cells have no bookings to list, so clicks on them are ignored.
    if (row.Cells[col] is null)
      return;

    _selected = IsSelected(row, col) ? null : (row, col);
  }

  private bool IsSelected(MatrixRow row, int col) =>
    _selected is { } s && s.Row.Key == row.Key && s.Col == col;

  private static string ColClass(MatrixColumn c) => (c.IsWeekend ? "we " : "") + (c.IsToday ? "today" : "");

  private static string ColTitle(MatrixColumn c) =>
    c.From == c.To ? Fmt.Date(c.From) : $"{c.From:dd.MM.yyyy} – {c.To:dd.MM.yyyy}";

  /// <summary>
  /// Eine Zelle hält ihre Farbe und wird je nach Größe bis zu ~40 % davon.
  /// </summary>
  private string CellStyle(MatrixCell? cell, string color)
  {
    if (cell is null || cell.Minutes <= 0)
      return "";

    // For example, with _max = 120, a 60-minute cell gives 8 + 0.5 × 32 = 24 %, and the largest
    // cell reaches 40 %.
    var mix = (int)Math.Clamp(8 + (cell.Minutes / _max) * 32, 8, 40);
    return $"background: color-mix(in srgb, {color} {mix}%, transparent)";
  }

  private string Tip(MatrixCell? cell)
  {
    if (cell is null)
      return "";

    var sb = new StringBuilder();
    foreach (var e in cell.Entries)
    {
      // An entry that has no end yet shows "läuft" instead of an end time.
      sb.Append($"{e.Start:dd.MM. HH:mm}–{(e.End.HasValue ? e.End.Value.ToString("HH:mm") : "läuft")} ");
      sb.Append(e.IsPause ? "Pause" : $"{e.Project?.Name} / {e.Activity?.Name}");
      if (!string.IsNullOrWhiteSpace(e.Note))
        sb.Append($" ({e.Note})");
      sb.AppendLine();
    }
    // TrimEnd removes the line break added after the last entry.
    return sb.ToString().TrimEnd();
  }

  /// <summary>
  /// Die Tabelle als CSV. Auto-Download geht in Blazor mit einem data:-Link
  /// und dem download-Attribut, ohne JS-Interop.
  /// </summary>
  private string CsvHref
  {
    get
    {
      var sb = new StringBuilder();

      if (!_transpose)
      {
        // The header has the row-kind title, a "Zusatz" column for each row's Sub, one column per
        // time unit and a final "Summe".
        sb.Append(Csv(RowTitle)).Append(";Zusatz");
        foreach (var col in _matrix.Columns)
        {
          sb.Append(';').Append(col.From == col.To ? col.From.ToString("dd.MM.yyyy") : col.Label + " " + col.SubLabel);
        }
        sb.AppendLine(";Summe");

        foreach (var r in _matrix.Rows)
        {
          sb.Append(Csv(r.Label)).Append(';').Append(Csv(r.Sub));
          foreach (var cell in r.Cells)
            sb.Append(';').Append(cell is null ? "" : Fmt.Value(cell.Minutes, _format));
          sb.Append(';').AppendLine(Fmt.Value(r.Total, _format));
        }

        // The extra semicolon leaves the Zusatz column empty, so the totals line up under the time
        // columns.
        sb.Append("Summe;");
        foreach (var t in _matrix.ColumnTotals)
          sb.Append(';').Append(t > 0 ? Fmt.Value(t, _format) : "");
        sb.Append(';').AppendLine(Fmt.Value(_matrix.Total, _format));
      }
      else
      {
        // Gedreht: Tage als Zeilen, die Zeilen der Matrix als Spalten.
        sb.Append("Zeitraum");
        foreach (var r in _matrix.Rows)
          sb.Append(';').Append(Csv(r.Sub is null ? r.Label : r.Label + " / " + r.Sub));
        sb.AppendLine(";Summe");

        for (var i = 0; i < _matrix.Columns.Count; i++)
        {
          var col = _matrix.Columns[i];
          sb.Append(col.From == col.To ? col.From.ToString("dd.MM.yyyy") : col.Label + " " + col.SubLabel);
          foreach (var r in _matrix.Rows)
          {
            var cell = r.Cells[i];
            sb.Append(';').Append(cell is null ? "" : Fmt.Value(cell.Minutes, _format));
          }
          sb.Append(';').AppendLine(_matrix.ColumnTotals[i] > 0 ? Fmt.Value(_matrix.ColumnTotals[i], _format) : "");
        }

        sb.Append("Summe");
        foreach (var r in _matrix.Rows)
          sb.Append(';').Append(Fmt.Value(r.Total, _format));
        sb.Append(';').AppendLine(Fmt.Value(_matrix.Total, _format));
      }

      // The byte order mark lets spreadsheet programs detect UTF-8, and the whole text is escaped
      // so it fits in the data URI.
      return "data:text/csv;charset=utf-8," + Uri.EscapeDataString("\uFEFF" + sb);
    }
  }

  private static string Csv(string? s)
  {
    if (s is null)
      return "";
    // A field is quoted only when it contains a semicolon or a quote, with inner quotes doubled;
    // for example, a"b becomes "a""b".
    return s.Contains(';') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
  }

  private void OnChanged()
  {
    // InvokeAsync moves the reload onto the component's dispatcher, and StateHasChanged is needed
    // because no UI event triggers this render.
    _ = InvokeAsync(async () =>
    {
      await LoadAsync();
      StateHasChanged();
    });
  }

  /// <summary>
  /// Removing the handler stops the notifier from reloading a page that has already been disposed.
  /// </summary>
  public void Dispose() => Notifier.Changed -= OnChanged;
}
