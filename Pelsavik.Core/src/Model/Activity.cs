/*
 * Entities for activities, optional activity groups and customers; only Activity is soft-deleted,
 * and a new one starts productive, counted, with factor 1 and shown in selection.
 */
namespace Pelsavik.Core.Model;

public class Activity : Entity, ISoftDelete
{
    public string Name { get; set; } = "";
    public Guid? GroupId { get; set; }
    public ActivityGroup? Group { get; set; }
    public bool IsProductive { get; set; } = true;
    public bool IsTravel { get; set; }
    public bool IsCounted { get; set; } = true;
    public double Factor { get; set; } = 1;
    public string? Color { get; set; }
    public bool ShowInSelection { get; set; } = true;
    public bool IsDeleted { get; set; }
}

/// <summary>
/// Deleted outright; the database then sets GroupId of its activities to NULL.
/// </summary>
public class ActivityGroup : Entity
{
    public string Name { get; set; } = "";
    public string? Color { get; set; }
    public string? Note { get; set; }
}

public class Customer : Entity
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
}
