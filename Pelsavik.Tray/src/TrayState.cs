namespace Pelsavik.Tray;

/// <summary>Was gerade läuft: nichts, Arbeit oder Pause.</summary>
internal enum TrayState { Idle, Active, Paused }
