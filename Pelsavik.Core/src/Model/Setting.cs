namespace Pelsavik.Core.Model;

/// <summary>Eine Einstellung als Name/Wert-Zeile.</summary>
public class Setting
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}
