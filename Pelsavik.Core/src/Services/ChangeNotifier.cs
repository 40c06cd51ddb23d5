namespace Pelsavik.Core.Services;

/// <summary>Zentrales "Daten geändert"-Signal — vereinfacht die gegenseitige Aktualisierung zwischen Fenstern.</summary>
public class ChangeNotifier
{
    public event Action? Changed;

    /// <summary>
    /// Handlers run synchronously on the calling thread; without subscribers nothing happens.
    /// </summary>
    public void Notify() => Changed?.Invoke();
}
