namespace Pelsavik.Core.Services;

/// <summary>Letzte verwendete Kombination, anzeigbar (für Tray-Menü & aktuelle Buchung).</summary>
public record RecentItem(Guid ProjectId, string ProjectName, Guid ActivityId, string ActivityName, string? ProjectColor = null)
{
    /// <summary>
    /// Display text such as "Alpha – Design"; the colour is not part of it.
    /// </summary>
    public override string ToString() => $"{ProjectName} – {ActivityName}";
}
