/*
 * Customer page logic that loads customers and non-archived projects from the injected catalog,
 * then saves or deletes a customer and reloads both lists after each change.
 */
using Microsoft.AspNetCore.Components;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;

namespace Pelsavik.Web.Components.Pages;

public partial class Kunden
{
    [Inject] private CatalogService Catalog { get; set; } = null!;

    private List<Customer> _customers = new();
    private List<Project> _projects = new();
    private Customer? _edit;
    private string? _error;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        _customers = await Catalog.GetCustomersAsync();
        _projects = await Catalog.GetProjectsAsync(includeArchived: false);
    }

    private async Task SaveAsync()
    {
        if (_edit is null) return;
        try
        {
            await Catalog.SaveCustomerAsync(_edit);
            // The customer being edited is cleared only after a successful save, so an
            // ArgumentException leaves it in place.
            _edit = null;
            await LoadAsync();
        }
        catch (ArgumentException ex) { _error = ex.Message; }
    }

    private async Task DeleteAsync(Customer c)
    {
        // Projekte bleiben erhalten.
        await Catalog.DeleteCustomerAsync(c.Id);
        await LoadAsync();
    }
}
