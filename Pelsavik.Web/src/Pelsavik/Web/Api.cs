/*
 * Exposes the app's tracking, time list, catalog and evaluation data as a JSON API under /api,
 * registered through an extension method on the endpoint route builder. Each endpoint gets its
 * service from dependency injection, calls one or two async methods and reshapes the result into
 * records or anonymous objects. A filter on the whole group checks the license status before any
 * handler runs. Entry durations are computed against the tracking service's rounded current time,
 * which is fetched once per request.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Pelsavik.Core.Licensing;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;

namespace Pelsavik.Web;

/// <summary>Schmale JSON-Schnittstelle für externe Helfer (z. B. Shortcuts) – gleiche Daten wie die App.</summary>
public static class Api
{
    public record StartRequest(string? Project, string? Activity, string? Note);
    public record LicenseRequest(string Key);

    /// <summary>
    /// Missing project or activity objects become empty names rather than null. The duration is
    /// measured up to the given time and rounded to one decimal place, so 90.04 minutes is reported
    /// as 90.0.
    /// </summary>
    static EntryDto ToDto(TimeEntry e, DateTime now) => new(e.Id, e.ProjectId, e.Project?.Name ?? "",
        e.ActivityId, e.Activity?.Name ?? "", e.Start, e.End, e.IsPause, e.Note,
        Math.Round(e.Duration(now).TotalMinutes, 1));

    public record EntryDto(Guid Id, Guid ProjectId, string Project, Guid ActivityId, string Activity,
        DateTime Start, DateTime? End, bool IsPause, string? Note, double Minutes);

    public static void MapPelsavikApi(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api");

        // Lizenzsperre: nach abgelaufenem Testzeitraum nur noch Lizenzeingabe
        g.AddEndpointFilter(async (ctx, next) =>
        {
            var http = ctx.HttpContext;
            // StartsWithSegments matches whole path segments, so /api/license passes but
            // /api/licenses does not. Because of the short-circuit, the license status is only
            // read for other paths.
            bool exempt = http.Request.Path.StartsWithSegments("/api/license")
                          || http.RequestServices.GetRequiredService<LicenseService>().GetStatus().FullAccess;
            // When access is denied, the handler never runs and the client gets a problem response
            // with status 402.
            return exempt
                ? await next(ctx)
                : Results.Problem("Der Testzeitraum ist abgelaufen. Bitte in Pelsavik eine Lizenz eingeben.", statusCode: 402);
        });

        // Lizenz
        g.MapGet("/license", async (LicenseService l) =>
        {
            var s = await l.GetStatusAsync();
            return new { state = s.State.ToString(), fullAccess = s.FullAccess, text = s.Text,
                daysLeft = s.DaysLeft, trialEnd = s.TrialEnd,
                licensee = s.License?.Name, licenseId = s.License?.Id };
        });
        g.MapPost("/license", async (LicenseRequest r, LicenseService l) =>
        {
            try
            {
                // An ArgumentException from activation becomes a 400 response carrying its
                // message. Any other exception is not caught here.
                var inf = await l.ActivateAsync(r.Key);
                return Results.Ok(new { inf.Name, inf.Id });
            }
            catch (ArgumentException ex) { return Results.BadRequest(ex.Message); }
        });

        // Tracking
        g.MapGet("/tracking/current", async (TrackingService t) =>
        {
            var cur = await t.GetCurrentAsync();
            // With no current entry the response is 204 and has no body.
            return cur is { } c ? Results.Ok(ToDto(c, await t.RoundedNowAsync())) : Results.NoContent();
        });
        g.MapPost("/tracking/start", async (StartRequest r, TrackingService t) =>
        {
            try
            {
                // A missing project or activity is passed on as an empty string, so the service
                // decides whether it is acceptable. An ArgumentException from the service becomes
                // a 400 response.
                var e = await t.StartAsync(r.Project ?? "", r.Activity ?? "", r.Note);
                return Results.Ok(ToDto(e, await t.RoundedNowAsync()));
            }
            catch (ArgumentException ex) { return Results.BadRequest(ex.Message); }
        });
        g.MapPost("/tracking/pause", async (TrackingService t) =>
        {
            var e = await t.TogglePauseAsync();
            // When the toggle returns no entry, the response is 204.
            return e is { } c ? Results.Ok(ToDto(c, await t.RoundedNowAsync())) : Results.NoContent();
        });
        g.MapPost("/tracking/stop", async (TrackingService t) => { await t.StopAsync(); return Results.NoContent(); });
        g.MapGet("/tracking/recent", async (TrackingService t) => await t.GetRecentAsync());

        // Zeitliste & Stammdaten
        g.MapGet("/entries", async (DateOnly from, DateOnly to, EntryService s, TrackingService t) =>
        {
            var now = await t.RoundedNowAsync();
            // The to date is inclusive because the range ends at midnight after it. With from
            // equal to to, the query covers that one day from 00:00 up to 00:00 of the next day.
            return (await s.GetRangeAsync(from.ToDateTime(TimeOnly.MinValue), to.AddDays(1).ToDateTime(TimeOnly.MinValue)))
                .Select(e => ToDto(e, now));
        });
        g.MapGet("/projects", async (CatalogService c) => (await c.GetProjectsAsync())
            .Select(p => new { p.Id, p.Name, customer = p.Customer?.Name, p.Color, p.ShowInSelection }));
        g.MapGet("/activities", async (CatalogService c) => (await c.GetActivitiesAsync())
            .Select(a => new { a.Id, a.Name, group = a.Group?.Name, a.IsProductive, a.IsTravel, a.IsCounted, a.Factor, a.ShowInSelection }));

        // Auswertungen
        g.MapGet("/balance", async (DateOnly from, DateOnly to, BalanceService b) =>
        {
            var s = await b.GetPeriodAsync(from, to);
            return new { s.Credited, s.Target, s.Balance, s.Pause, s.Travel,
                s.VacationDays, s.IllnessDays,
                days = s.Days.Select(d => new { d.Date, d.CreditedMinutes, d.TargetMinutes, d.BalanceMinutes }) };
        });
        // If groupBy is not given, results are grouped by project.
        g.MapGet("/report", async (DateOnly from, DateOnly to, ReportGrouping? groupBy, ReportService r) =>
            (await r.GetAsync(from, to, groupBy ?? ReportGrouping.Project))
            .Select(x => new { x.Key, x.Sub, x.Minutes, x.CreditedMinutes, x.Entries, x.Amount }));

        g.MapGet("/matrix", async (DateOnly from, DateOnly to, MatrixRows? rows, MatrixUnit? unit,
            bool? credited, MatrixService m) =>
        {
            // Credited is true only when it is explicitly true, so a missing value counts as
            // false. Empty matrix cells are sent as 0 minutes.
            var x = await m.GetAsync(from, to, rows ?? MatrixRows.Project, unit ?? MatrixUnit.Day,
                credited: credited == true);
            return new
            {
                columns = x.Columns.Select(c => new { from = c.From, to = c.To, label = c.Label }),
                rows = x.Rows.Select(r => new { r.Label, r.Sub, r.Total, cells = r.Cells.Select(c => c?.Minutes ?? 0) }),
                columnTotals = x.ColumnTotals, total = x.Total
            };
        });
    }
}
