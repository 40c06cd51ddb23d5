using Microsoft.AspNetCore.Components;

namespace Pelsavik.Web.Components.Shared;

/// <summary>Fortschrittsbalken; Werte über Max gelten nur mit OverIsBad als Überschreitung.</summary>
public partial class Progress : ComponentBase
{
    /// <summary>
    /// Max &lt;= 0 draws a full bar for any positive Value, otherwise an empty one.
    /// </summary>
    [Parameter] public double Value { get; set; }
    [Parameter] public double Max { get; set; }
    [Parameter] public bool OverIsBad { get; set; }
}
