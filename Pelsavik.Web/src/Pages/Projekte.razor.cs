/*
 * Backs a project list page. It loads project usage entries and customers from Catalog, filters
 * them for display, and lets the user create, edit, toggle visibility, delete and merge projects.
 * After each successful change, LoadAsync reloads both lists. Edits work on a copy held in _edit,
 * and setting it back to null ends the edit.
 */
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;

namespace Pelsavik.Web.Components.Pages;

public partial class Projekte
{
    private List<UsageInfo<Project>> _items = new();
    private List<Customer> _customers = new();

    private string _filter = "";
    private string? _message;
    private string? _error;
    private bool _showHidden;

    /// <summary>
    /// Hidden projects appear only when _showHidden is set. A blank filter matches everything;
    /// otherwise the project name or its customer's name must contain the filter, ignoring case. A
    /// project without a customer can match only by name.
    /// </summary>
    private IEnumerable<UsageInfo<Project>> Visible => _items
        .Where(u => _showHidden || u.Item.ShowInSelection)
        .Where(u => string.IsNullOrWhiteSpace(_filter)
                 || u.Item.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase)
                 || (u.Item.Customer?.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase) ?? false));

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        _items = await Catalog.GetProjectUsageAsync();
        _customers = await Catalog.GetCustomersAsync();
    }

    // Bearbeiten
    private bool _isNew;
    private Project? _edit;
    private bool _isError;

    private void New()      { _isNew = true;  _edit = new Project(); _error = null; }
    private void Edit(Project p)
    {
        _isNew = false;
        // Copies the fields into a fresh Project, so form changes leave the listed item untouched
        // until SaveAsync stores them.
        _edit = new Project
        {
            Id = p.Id, CreatedUtc = p.CreatedUtc,
            Name = p.Name, Description = p.Description, CustomerId = p.CustomerId,
            BudgetMinutes = p.BudgetMinutes, HourlyRate = p.HourlyRate,
            Color = p.Color, ShowInSelection = p.ShowInSelection,
        };
        _error = null;
    }

    private string ColorValue
    {
        // With no stored color, the getter falls back to Fmt.ColorFor on the name, which is an
        // empty string when nothing is being edited.
        get => _edit?.Color ?? Fmt.ColorFor(null, _edit?.Name ?? "");
        set { if (_edit is not null) _edit.Color = value; }
    }

    private async Task SaveAsync()
    {
        if (_edit is null) return;
        try
        {
            // If saving throws an ArgumentException, _edit stays open and its message appears as
            // _error.
            await Catalog.SaveProjectAsync(_edit);
            _edit = null;
            await LoadAsync();
        }
        catch (ArgumentException ex) { _error = ex.Message; }
    }

    private async Task ToggleAsync(Project p)
    {
        Edit(p);
        // Edit made a copy of p, so only the copy's flag is flipped before saving.
        _edit!.ShowInSelection = !p.ShowInSelection;
        await Catalog.SaveProjectAsync(_edit);
        _edit = null;
        await LoadAsync();
    }

    private async Task DeleteAsync(Project p)
    {
        try
        {
            await Catalog.DeleteProjectAsync(p.Id);
            Show($"Projekt „{p.Name}“ gelöscht.");
            await LoadAsync();
        }
        catch (InvalidOperationException ex) { Show(ex.Message, true); }
    }

    // ── Zusammenführen ────────────────────────────────────────
    private Project? _merge;
    private Guid? _mergeTarget;

    private async Task MergeAsync()
    {
        if (_merge is null || _mergeTarget is null) return;
        // The name is captured before _merge is cleared, so the message can still use it.
        var from = _merge.Name;
        await Catalog.MergeProjectsAsync(_merge.Id, _mergeTarget.Value);
        _merge = null;
        Show($"Projekt „{from}“ wurde zusammengeführt.");
        await LoadAsync();
    }

    private void Show(string msg, bool error = false) { _message = msg; _isError = error; }
}
