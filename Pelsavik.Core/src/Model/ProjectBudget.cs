namespace Pelsavik.Core.Model;

/// <summary>Ein gebuchtes Kontingent eines Projekts, ab ValidFrom, optional nur für einige Tätigkeiten.</summary>
public class ProjectBudget : Entity
{
    public Guid ProjectId { get; set; }
    public string Name { get; set; } = "";
    public DateOnly BookDate { get; set; }
    public DateOnly ValidFrom { get; set; }
    public int Minutes { get; set; }
    public string? Note { get; set; }
    /// <summary>Kommagetrennte Tätigkeits-Ids; leer = alle Tätigkeiten.</summary>
    public string? ActivityIds { get; set; }

    public List<Guid> ActivityIdList => (ActivityIds ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(s => Guid.TryParse(s, out var id) ? id : Guid.Empty)
        .Where(id => id != Guid.Empty)
        .ToList();
}
