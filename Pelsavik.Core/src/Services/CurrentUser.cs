using Microsoft.EntityFrameworkCore;
using Pelsavik.Core.Data;
using Pelsavik.Core.Model;

namespace Pelsavik.Core.Services;

/// <summary>Der aktuell angemeldete Benutzer (Windows-Identität), wird bei Bedarf angelegt.</summary>
public class CurrentUser
{
    private readonly IDbContextFactory<PelsavikDb> _factory;
    private Guid? _id;

    public CurrentUser(IDbContextFactory<PelsavikDb> factory) => _factory = factory;

    /// <summary>Windows-Login des Benutzers; wird einmalig hinterlegt.</summary>
    public string WindowsName { get; set; } = Environment.UserName;

    /// <summary>
    /// Resolved on first access and cached. Set WindowsName before then, because that access
    /// queries and may create a user.
    /// </summary>
    public Guid Id => _id ??= EnsureUser();

    public async Task<User> GetAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // FirstAsync throws if the user row no longer exists.
        return await db.Users.AsNoTracking().FirstAsync(u => u.Id == Id);
    }

    public async Task SaveAsync(User input)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Only names (trimmed), daily targets and vacation days are copied. Every other stored
        // field stays unchanged.
        var s = await db.Users.FirstAsync(x => x.Id == Id);
        s.FirstName = input.FirstName.Trim(); s.LastName = input.LastName.Trim();
        s.TargetMonday = input.TargetMonday; s.TargetTuesday = input.TargetTuesday;
        s.TargetWednesday = input.TargetWednesday; s.TargetThursday = input.TargetThursday;
        s.TargetFriday = input.TargetFriday; s.TargetSaturday = input.TargetSaturday; s.TargetSunday = input.TargetSunday;
        s.VacationDaysPerYear = input.VacationDaysPerYear;
        await db.SaveChangesAsync();
    }

    private Guid EnsureUser()
    {
        using var db = _factory.CreateDbContext();
        var user = db.Users.FirstOrDefault(u => u.WindowsName == WindowsName);
        if (user is null)
        {
            // Einzelbenutzer ohne Login-Eintrag: vorhandenen einmalig übernehmen
            var only = db.Users.ToList();
            // Exactly one existing user without a login is adopted and bound to this login. A user
            // bound to another login keeps its records; otherwise a new user is created.
            if (only.Count == 1 && only[0].WindowsName == "") user = only[0];
            else { user = new User { WindowsName = WindowsName, FirstName = Environment.UserName }; db.Users.Add(user); }
            user.WindowsName = WindowsName;
            db.SaveChanges();
        }
        return user.Id;
    }
}
