namespace Pelsavik.Core.Services;

/// <summary>
/// Code-basiertes Pairing: ein Code mit Ablaufzeitpunkt (UTC).
/// </summary>
public record PairingCode(string Code, DateTime ExpiresUtc);
