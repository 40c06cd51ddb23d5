/*
 * Holds a project: name, optional description and customer link, its own minute quota beside its
 * budgets, an hourly rate, a colour, a selection flag that starts true, and the IsDeleted
 * tombstone flag.
 */
namespace Pelsavik.Core.Model;

public class Project : Entity, ISoftDelete
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public Guid? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    /// <summary>Eigenes Kontingent des Projekts in Minuten, zusätzlich zu seinen Budgets.</summary>
    public int? BudgetMinutes { get; set; }
    public decimal? HourlyRate { get; set; }
    public string? Color { get; set; }
    public bool ShowInSelection { get; set; } = true;
    public bool IsDeleted { get; set; }
}
