using Microsoft.EntityFrameworkCore;

using Pelsavik.Core.Model;

namespace Pelsavik.Core.Services;

/// <summary>
/// Is used to query all <see cref="BudgetUsage"/> inside a <see cref="Project"/>
/// </summary>
/// <param name="Project">The project whose budgets are summarized</param>
/// <param name="Bookings">A list of all budgets of the project together with the minutes already used from them</param>
/// <param name="UsedMinutes">Indicates the total minutes that were booked inside the assigned <see cref="Task"/>'s</param>
public record ProjectBudgetSummary(Project Project, IReadOnlyList<BudgetUsage> Bookings, double UsedMinutes) {

    /// <summary>
    /// Will be computed with <see cref="Project.BudgetMinutes"/> and all summed up <see cref="BudgetUsage.Budget"/>
    /// </summary>
    public int TotalMinutes => (Project.BudgetMinutes ?? 0) + Bookings.Sum(b => b.Budget.Minutes);

    /// <summary>
    /// Combiniation of <see cref="TotalMinutes"/> and <see cref="UsedMinutes"/>
    /// </summary>
    public double OpenMinutes => TotalMinutes - UsedMinutes;
} // ProjectBudgetSummary

/// <summary>
/// Used to represent a <see cref="ProjectBudget"/> and the already used minutes from <see cref="Task"/>'s
/// that collected some time being assigned to the apropriated <see cref="ProjectBudget"/>
/// </summary>
/// <param name="Budget">The affected budget</param>
/// <param name="UsedMinutes">Summary of all minutes inside all bookings belonging to tasks with this budget assigned</param>
public record BudgetUsage(ProjectBudget Budget, double UsedMinutes) {

    /// <summary>
    /// Combination of <see cref="ProjectBudget.Minutes"/> and <see cref="UsedMinutes"/>
    /// </summary>
    public double OpenMinutes => Budget.Minutes - UsedMinutes;
} // BudgetUsage
