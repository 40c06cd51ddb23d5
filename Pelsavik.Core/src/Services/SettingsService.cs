/*
 * Maps each public property of AppSettings to a row in Settings keyed by the property name, using
 * reflection. LoadAsync reads the rows and converts each stored string to the property's type with
 * invariant culture; SaveAsync writes every property back. Each call opens and disposes its own
 * context from the factory.
 */
using System.Globalization;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Pelsavik.Core.Data;
using Pelsavik.Core.Model;

namespace Pelsavik.Core.Services;

/// <summary>
/// Die Einstellungen leben als Zeilen in der Tabelle Setting (Name/Wert).
/// Diese Klasse bietet sie als getyptes Objekt an; den Namen der Zeile
/// bestimmt die Eigenschaft.
/// </summary>
public class SettingsService
{
    private readonly IDbContextFactory<PelsavikDb> _dbFactory;

    public SettingsService(IDbContextFactory<PelsavikDb> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<AppSettings> LoadAsync()
    {
        await using PelsavikDb db = await _dbFactory.CreateDbContextAsync();
        Dictionary<string, string> stored = await db.Settings.AsNoTracking()
            .ToDictionaryAsync(x => x.Key, x => x.Value);

        AppSettings settings = new();
        foreach (PropertyInfo property in typeof(AppSettings).GetProperties())
        {
            // A property without a row keeps its AppSettings default, so a missing RoundingMinutes
            // stays 5.
            if (!stored.TryGetValue(property.Name, out string? raw)) continue;
            try
            {
                // A value that cannot be parsed, such as "abc" for an int property, throws
                // FormatException here and leaves the default in place.
                property.SetValue(settings,
                    Convert.ChangeType(raw, property.PropertyType, CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
                // bleibt beim Standard
            }
        }
        return settings;
    }

    public AppSettings Load()
    {
        return LoadAsync().GetAwaiter().GetResult();
    }

    public async Task SaveAsync(AppSettings settings)
    {
        await using PelsavikDb db = await _dbFactory.CreateDbContextAsync();
        // The rows are loaded with tracking so that assigning row.Value is written by
        // SaveChangesAsync.
        Dictionary<string, Setting> stored = await db.Settings
            .ToDictionaryAsync(x => x.Key);

        foreach (PropertyInfo property in typeof(AppSettings).GetProperties())
        {
            // A null value is stored as "", and a bool is written as "True", which ChangeType
            // reads back.
            string value = Convert.ToString(property.GetValue(settings),
                CultureInfo.InvariantCulture) ?? "";
            if (stored.TryGetValue(property.Name, out Setting? row))
                row.Value = value;
            else
                db.Settings.Add(new Setting { Key = property.Name, Value = value });
        }
        // Existing rows are updated and missing rows are added in a single SaveChangesAsync; rows
        // that match no property are left untouched.
        await db.SaveChangesAsync();
    }
}
