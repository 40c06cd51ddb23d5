namespace Pelsavik.Tray;

internal static class ScreenCenter
{
    /// <summary>Position in der Mitte des Arbeitsbereichs
    /// des Monitors, auf dem der Mauszeiger steht.</summary>
    public static Point For(Size size)
    {
        // Uses the monitor under the cursor, so dialogs appear where the user is working.
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        return new Point(area.Left + (area.Width - size.Width) / 2,
                         area.Top + (area.Height - size.Height) / 2);
    }
}
