/*
 * Edits one booking: while Entry is set, the project and activity lists are loaded, and saving
 * checks project, activity and start before handing the entry to EntryService. Saving and deleting
 * both end in DoneAsync, which raises Saved and then sets Entry to null through EntryChanged. A
 * failed check, or an ArgumentException from the service, leaves its message in _error and keeps
 * the entry open.
 */
using Microsoft.AspNetCore.Components;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;

namespace Pelsavik.Web.Components.Shared;

/// <summary>Dialog für eine Buchung: Projekt, Tätigkeit, Start, Ende (leer = läuft), Notiz, Pause.</summary>
public partial class EntryEditor : ComponentBase
{
    [Inject] private EntryService Entries { get; set; } = default!;
    [Inject] private CatalogService Catalog { get; set; } = default!;

    [Parameter] public TimeEntry? Entry { get; set; }
    [Parameter] public EventCallback<TimeEntry?> EntryChanged { get; set; }
    [Parameter] public EventCallback Saved { get; set; }

    private List<Project> _projects = [];
    private List<Activity> _activities = [];
    private string? _error;

    /// <summary>A copy of a stored entry carries its CreatedUtc; a new one has none yet.</summary>
    private bool IsStored => Entry is { CreatedUtc: var c } && c != default;

    protected override async Task OnParametersSetAsync()
    {
        // With no entry there is nothing to edit, so the catalogs are not fetched.
        if (Entry is null) return;
        _projects = await Catalog.GetProjectsAsync();
        _activities = await Catalog.GetActivitiesAsync();
    }

    private async Task SaveAsync()
    {
        if (Entry is null) return;
        _error = null;
        // Guid.Empty means no project or activity was picked.
        if (Entry.ProjectId == Guid.Empty || Entry.ActivityId == Guid.Empty)
        {
            _error = "Bitte Projekt und Tätigkeit wählen.";
            return;
        }
        // A cleared Start field binds as 01.01.0001, which would credit every day since then.
        if (Entry.Start == default)
        {
            _error = "Bitte den Start angeben.";
            return;
        }
        try
        {
            await Entries.SaveAsync(Entry);
        }
        catch (ArgumentException ex)
        {
            // The service's message is shown as is, and Saved is not raised.
            _error = ex.Message;
            return;
        }
        await DoneAsync();
    }

    private async Task DeleteAsync()
    {
        if (Entry is null) return;
        await Entries.DeleteAsync(Entry.Id);
        await DoneAsync();
    }

    private async Task DoneAsync()
    {
        await Saved.InvokeAsync();
        await CloseAsync();
    }

    private Task CloseAsync()
    {
        // Cleared so the next entry opened does not show the old message.
        _error = null;
        return EntryChanged.InvokeAsync(null);
    }
}
