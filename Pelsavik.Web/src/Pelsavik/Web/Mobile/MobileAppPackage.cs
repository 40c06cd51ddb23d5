namespace Pelsavik.Web.Mobile;

/// <summary>Die Android-App, sofern sie in diesen Build eingebettet ist.</summary>
public static class MobileAppPackage
{
    /// <summary>In diesem Build ist keine App-Datei eingebettet.</summary>
    public static bool IsAvailable => typeof(MobileAppPackage).Assembly.GetManifestResourceNames()
        .Any(n => n.EndsWith(".apk", StringComparison.OrdinalIgnoreCase));
}
