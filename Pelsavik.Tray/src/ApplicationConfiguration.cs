/// <summary>
/// Sets up WinForms visual styles, GDI+ text rendering and per-monitor DPI awareness, so it must
/// run before any window is created.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
