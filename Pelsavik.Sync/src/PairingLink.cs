using System.Globalization;
using System.Text;

namespace Pelsavik.Sync;

/// <summary>
/// Values are distinct powers of two, so fields combine with bitwise OR.
/// </summary>
[Flags]
public enum EntryFields
{
    None = 0,
    Project = 1,
    Activity = 2,
    Start = 4,
    End = 8,
    Note = 16,
    Pause = 32
}

/// <summary>Dane parowania klienta z PC.</summary>
public record PairingLink(
    Guid ServerId, string ServerName,
    IReadOnlyList<string> Hosts, int Port, string Code, string Fingerprint)
{
    /// <summary>Schemat linku.</summary>
    public const string Scheme = "pelsavik://pair";

    public override string ToString()
    {
        var b = new StringBuilder(Scheme);
        b.Append("?v=").Append(1);
        b.Append("&s=").Append(ServerId.ToString("N"));
        b.Append("&n=").Append(Uri.EscapeDataString(ServerName));
        // Hosts are joined with commas before escaping, so each comma becomes %2C, and TryParse
        // splits on commas only after unescaping.
        b.Append("&h=").Append(Uri.EscapeDataString(string.Join(',', Hosts)));
        b.Append("&p=").Append(Port.ToString(CultureInfo.InvariantCulture));
        b.Append("&c=").Append(Uri.EscapeDataString(Code));
        b.Append("&f=").Append(Fingerprint);
        return b.ToString();
    }

    public static bool TryParse(string text, out PairingLink? link)
    {
        link = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim();
        if (!text.StartsWith(Scheme + "?", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in text[(Scheme.Length + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=');
            // Pairs lacking a key or an '=' are skipped, and a repeated key keeps its last value.
            if (i > 0) q[pair[..i]] = Uri.UnescapeDataString(pair[(i + 1)..]);
        }

        if (!q.TryGetValue("s", out var sid) || !Guid.TryParse(sid, out var serverId)) return false;
        // Accepted ports run from 1 to 65535.
        if (!q.TryGetValue("p", out var ports) || !int.TryParse(ports, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) || port is <= 0 or > 65535) return false;
        if (!q.TryGetValue("c", out var code) || code.Length == 0) return false;
        if (!q.TryGetValue("f", out var fp) || fp.Length != 64) return false; // SHA-256 w hex
        var hosts = q.TryGetValue("h", out var h)
            ? h.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : [];
        if (hosts.Length == 0) return false;

        // A missing name becomes "PC", and the fingerprint is upper-cased.
        link = new PairingLink(serverId, q.GetValueOrDefault("n") ?? "PC", hosts, port, code, fp.ToUpperInvariant());
        return true;
    }
}
