namespace Pelsavik.Core.Model;

/// <summary>
/// Gemeinsame Spalten: eine leere Id füllt EF beim Einfügen, CreatedUtc setzt PelsavikDb beim Anlegen.
/// </summary>
public abstract class Entity
{
    public Guid Id { get; set; }
    public DateTime CreatedUtc { get; set; }
}

/// <summary>
/// Tabellen mit Grabstein: PelsavikDb macht aus dem Löschen IsDeleted = true und blendet die
/// Zeile per Abfragefilter aus.
/// </summary>
public interface ISoftDelete
{
    bool IsDeleted { get; set; }
}
