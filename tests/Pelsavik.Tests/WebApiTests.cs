/*
 * Runs the web app through WebHost on a real loopback port and checks the HTTP API, the pages and
 * the static assets. One test drives tracking, lists, reports and the licence endpoint within a
 * trial. Another ages the stored trial start and restarts on the same folder to check that only
 * the licence stays reachable. Both share the PelsavikData collection because WebHost sets a
 * process-wide environment variable.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Pelsavik.Core.Data;

namespace Pelsavik.Tests;

/// <summary>
/// Membership in this collection keeps these tests from running at the same time as any other test
/// that sets PELSAVIK_DATA.
/// </summary>
[Collection("PelsavikData")]
public class WebApiTests
{
    /// <summary>
    /// Computed once from the real system date, since the web app here does not use the fake clock.
    /// </summary>
    private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

    private static async Task<JsonElement> GetJsonAsync(HttpClient http, string url)
    {
        var response = await http.GetAsync(url);
        // Fails on any status other than 200 before the body is parsed as JSON.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task Api_tracks_and_reports()
    {
        await using var host = await WebHost.StartAsync();
        var http = host.Http;

        // A start request without a project is expected to be rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/tracking/start", new { activity = "Design" })).StatusCode);
        // Before anything has been started there is no current entry, which the API signals with
        // 204 rather than a JSON null.
        Assert.Equal(HttpStatusCode.NoContent, (await http.GetAsync("/api/tracking/current")).StatusCode);
        var started = await http.PostAsJsonAsync("/api/tracking/start", new { project = "Alpha", activity = "Design", note = "API" });
        Assert.Equal(HttpStatusCode.OK, started.StatusCode);
        Assert.Equal("Alpha", (await GetJsonAsync(http, "/api/tracking/current")).GetProperty("project").GetString());
        Assert.Equal("Alpha", (await GetJsonAsync(http, "/api/tracking/recent"))[0].GetProperty("projectName").GetString());
        var pause = await (await http.PostAsync("/api/tracking/pause", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(pause.GetProperty("isPause").GetBoolean());
        Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsync("/api/tracking/stop", null)).StatusCode);

        Assert.Equal(JsonValueKind.Array, (await GetJsonAsync(http, $"/api/entries?from={Today}&to={Today}")).ValueKind);
        Assert.Equal("Alpha", (await GetJsonAsync(http, "/api/projects"))[0].GetProperty("name").GetString());
        Assert.Equal("Design", (await GetJsonAsync(http, "/api/activities"))[0].GetProperty("name").GetString());
        // A range of one day gives exactly one day in the balance, even though the entries are
        // already stopped.
        Assert.Equal(1, (await GetJsonAsync(http, $"/api/balance?from={Today}&to={Today}")).GetProperty("days").GetArrayLength());
        Assert.Equal(JsonValueKind.Array, (await GetJsonAsync(http, $"/api/report?from={Today}&to={Today}&groupBy=Activity")).ValueKind);
        // Grouping a single day by week yields one column.
        var matrix = await GetJsonAsync(http, $"/api/matrix?from={Today}&to={Today}&rows=Customer&unit=Week&credited=true");
        Assert.Equal(1, matrix.GetProperty("columns").GetArrayLength());
        var license = await GetJsonAsync(http, "/api/license");
        Assert.Equal("Trial", license.GetProperty("state").GetString());
        // This key is expected to be rejected as invalid with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/license", new { key = "TMP1-x" })).StatusCode);

        // A failing page shows blazor.web.js's error bar.
        Assert.Contains("id=\"blazor-error-ui\"", await http.GetStringAsync("/"));
        // Served with content in Production too: without them no page is styled and no button works.
        Assert.NotEmpty(await http.GetByteArrayAsync("/_content/Pelsavik.Web/pelsavik.css"));
        Assert.NotEmpty(await http.GetByteArrayAsync("/_framework/blazor.web.js"));
        // An unknown path gets 404 instead of the app's page.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/gibt-es-nicht")).StatusCode);
    }

    [Fact]
    public async Task After_the_trial_only_the_licence_is_open()
    {
        // Both hosts below use this folder, so the second reads the database changed by the first.
        var folder = Directory.CreateTempSubdirectory("pelsavik-web").FullName;
        await using (var first = await WebHost.StartAsync(folder))
        {
            await using var db = await first.App.Services.GetRequiredService<IDbContextFactory<PelsavikDb>>().CreateDbContextAsync();
            var start = await db.Settings.SingleAsync(s => s.Key == "License.TrialStart");
            // Setting the trial start 31 days back makes the next start see the trial as expired.
            start.Value = DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd");
            await db.SaveChangesAsync();
        }

        await using var host = await WebHost.StartAsync(folder);
        // After expiry the API answers 402 for reads as well as writes.
        Assert.Equal((HttpStatusCode)402, (await host.Http.GetAsync("/api/projects")).StatusCode);
        Assert.Equal((HttpStatusCode)402, (await host.Http.PostAsync("/api/tracking/stop", null)).StatusCode);
        Assert.Equal("Expired", (await GetJsonAsync(host.Http, "/api/license")).GetProperty("state").GetString());

        var page = await host.Http.GetAsync("/projekte");
        // The client does not follow redirects, so the 302 to the licence page itself can be
        // checked.
        Assert.Equal(HttpStatusCode.Redirect, page.StatusCode);
        Assert.EndsWith("/lizenz", page.Headers.Location!.ToString());
        Assert.Equal(HttpStatusCode.OK, (await host.Http.GetAsync("/lizenz")).StatusCode);
    }
}
