/*
 * Loads projects, activities (archived ones included) and recent entries every time parameters are
 * set. Tracking starts either from the form fields or directly from a recent item. A form start
 * clears the fields when it succeeds, and shows the ArgumentException message when it fails.
 */
using Microsoft.AspNetCore.Components;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;

namespace Pelsavik.Web.Components.Shared;

/// <summary>Projekt + Tätigkeit + Notiz + Start/Wechseln; recent-Chips starten direkt.</summary>
public partial class QuickStart : ComponentBase
{
    [Inject] private CatalogService Catalog { get; set; } = null!;
    [Inject] private TrackingService Tracking { get; set; } = null!;
    [Parameter] public bool HasCurrent { get; set; }

    private List<Project> _projects = [];
    private List<Activity> _activities = [];
    private List<RecentItem> _recent = [];
    private string? _project, _activity, _note, _error;

    protected override async Task OnParametersSetAsync()
    {
        _projects = await Catalog.GetProjectsAsync(includeArchived: true);
        _activities = await Catalog.GetActivitiesAsync(includeArchived: true);
        _recent = await Tracking.GetRecentAsync();
    }

    private async Task StartAsync()
    {
        _error = null;
        try
        {
            // Empty selections are passed as empty strings, so TrackingService decides whether
            // they are valid. The note may stay null.
            await Tracking.StartAsync(_project ?? "", _activity ?? "", _note);
            _project = _activity = _note = null;
        }
        catch (ArgumentException ex)
        {
            _error = ex.Message;
        }
    }

    /// <summary>
    /// Starts with the recent item's ids and no note, leaving the form fields and _error unchanged.
    /// </summary>
    private Task StartRecentAsync(RecentItem r) =>
        Tracking.StartAsync(r.ProjectId, r.ActivityId);
}
