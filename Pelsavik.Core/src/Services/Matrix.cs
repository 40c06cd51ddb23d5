/*
 * Result shapes for a time matrix: rows grouped by one of the MatrixRows choices, columns per day,
 * week or month, cells holding minutes together with the entries behind them, and row, column and
 * grand totals.
 */
using Pelsavik.Core.Model;

namespace Pelsavik.Core.Services;

public enum MatrixRows { Project, Activity, ProjectAndActivity, ActivityGroup, Customer }

public enum MatrixUnit { Day, Week, Month }

public record MatrixColumn(
    DateOnly From, DateOnly To,
    string Label, string SubLabel,
    bool IsWeekend, bool IsToday);

public record MatrixCell(double Minutes, IReadOnlyList<TimeEntry> Entries)
{
    public bool HasNotes => Entries.Any(e => !string.IsNullOrWhiteSpace(e.Note));
}

public record MatrixRow(
    string Key, string Label, string Sub, string Color,
    MatrixCell[] Cells, double Total, Guid? ProjectId);

public record Matrix(
    IReadOnlyList<MatrixColumn> Columns,
    IReadOnlyList<MatrixRow> Rows,
    double[] ColumnTotals,
    double Total);
