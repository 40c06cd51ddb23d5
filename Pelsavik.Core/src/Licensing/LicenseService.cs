/*
 * Decides whether the app runs as trial, licensed or expired. GetStatusAsync looks up the trial
 * start in the Settings table, storing today on first use, then checks the licence file; a licence
 * that verifies wins over any trial date. A key is accepted only after its signature checks
 * against the built-in or configured public key and its JSON payload carries an id and a name. One
 * lock guards the cached trial start and licence, so the file is read once and later reads come
 * from memory until ActivateAsync or RemoveAsync replace the cached licence.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Pelsavik.Core.Data;
using Pelsavik.Core.Model;

namespace Pelsavik.Core.Licensing;

/// <summary>
/// Testzeitraum und Lizenzschlüssel. Der Test läuft 30 Tage ab dem ersten Start, dessen Datum
/// in der Datenbank steht. Ein Schlüssel ist „TMP1-“, die Lizenzdaten und ihre ECDSA-Signatur
/// (P-256, SHA-256), beide Base64url und durch einen Punkt getrennt. Geprüft wird nur mit dem
/// öffentlichen Schlüssel; der private liegt nicht bei Pelsavik.
/// </summary>
public class LicenseService(LicenseOptions options, IDbContextFactory<PelsavikDb> dbFactory, TimeProvider clock)
{
    /// <summary>
    /// Days added to the trial start: with a start on day N, day N+29 is the last trial day and day
    /// N+30 is the first expired one.
    /// </summary>
    public const int TrialDays = 30;
    private const string Prefix = "TMP1-";
    private const string TrialStartKey = "License.TrialStart";

    /// <summary>Öffentlicher Prüfschlüssel (SubjectPublicKeyInfo).</summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIMlP+plpxC1FR8pX7w+WpAlZlgpZ8DFQscDsUZlp+mmbf6fPCnawVWuo6lS6iUEm1mEro8NEbnVXPejmwCtSsw==";

    /// <summary>
    /// Guards _trialStart, _license and _fileRead; it is never held across an await.
    /// </summary>
    private readonly Lock _lock = new();
    private DateOnly? _trialStart;
    private LicenseInfo? _license;
    private bool _fileRead;

    /// <summary>Für Aufrufer ohne async (Tray-Fenster, Filter, Layout).</summary>
    public LicenseStatus GetStatus() => GetStatusAsync().GetAwaiter().GetResult();

    public async Task<LicenseStatus> GetStatusAsync()
    {
        // Local time, not UTC, so the trial day changes at local midnight.
        var today = DateOnly.FromDateTime(clock.GetLocalNow().DateTime);
        var start = await GetTrialStartAsync(today);
        var end = start.AddDays(TrialDays);
        // The trial start is looked up first, so it is stored in Settings even when a licence
        // exists.
        var license = ReadLicenseFile();
        if (license is not null)
            return new LicenseStatus(LicenseState.Licensed, end, 0, license);
        // Start on day N gives end N+30; on day N+29 left is 1 (Trial), on day N+30 left is 0
        // (Expired).
        var left = end.DayNumber - today.DayNumber;
        return left > 0
            ? new LicenseStatus(LicenseState.Trial, end, left, null)
            : new LicenseStatus(LicenseState.Expired, end, 0, null);
    }

    /// <summary>Prüft und speichert einen Schlüssel; ein ungültiger wirft <see cref="ArgumentException"/>.</summary>
    public async Task<LicenseInfo> ActivateAsync(string key)
    {
        // All whitespace goes, including line breaks from a pasted mail; a null key becomes empty
        // and then fails the prefix check with ArgumentException.
        var normalized = string.Concat((key ?? "").Where(c => !char.IsWhiteSpace(c)));
        // Verify throws before anything is written, so an invalid key never replaces a stored
        // file.
        var info = Verify(normalized);
        if (options.LicenseFile is { } file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllTextAsync(file, normalized);
        }
        // Marking the file as read keeps the next status from reading it back from disk.
        lock (_lock) { _license = info; _fileRead = true; }
        return info;
    }

    public Task RemoveAsync()
    {
        // Without a LicenseFile only the in-memory licence is cleared.
        if (options.LicenseFile is { } file && File.Exists(file)) File.Delete(file);
        lock (_lock) { _license = null; _fileRead = true; }
        return Task.CompletedTask;
    }

    private LicenseInfo? ReadLicenseFile()
    {
        lock (_lock)
        {
            // Also returns a cached null, so a missing or failing file is not retried until
            // Activate or Remove.
            if (_fileRead) return _license;
            _fileRead = true;
            // The file holds the whitespace-free key written by ActivateAsync, so Trim is enough
            // here.
            if (options.LicenseFile is { } file && File.Exists(file))
            {
                // A file that no longer verifies counts as no licence.
                try { _license = Verify(File.ReadAllText(file).Trim()); }
                catch (ArgumentException) { _license = null; }
            }
            return _license;
        }
    }

    private async Task<DateOnly> GetTrialStartAsync(DateOnly today)
    {
        // Fast path; the database lookup below runs outside the lock because a lock cannot span an
        // await.
        lock (_lock) if (_trialStart is { } known) return known;

        await using var db = await dbFactory.CreateDbContextAsync();
        var row = await db.Settings.FirstOrDefaultAsync(s => s.Key == TrialStartKey);
        DateOnly start;
        // A missing row or one not in yyyy-MM-dd form is replaced by today, which starts the trial
        // from today.
        if (row is not null && DateOnly.TryParseExact(row.Value, "yyyy-MM-dd", out var stored))
            start = stored;
        else
        {
            start = today;
            if (row is null) db.Settings.Add(new Setting { Key = TrialStartKey, Value = start.ToString("yyyy-MM-dd") });
            else row.Value = start.ToString("yyyy-MM-dd");
            await db.SaveChangesAsync();
        }
        lock (_lock) _trialStart = start;
        return start;
    }

    private LicenseInfo Verify(string key)
    {
        // Ordinal and case-sensitive: a key starting with lower-case "tmp1-" is rejected here.
        if (!key.StartsWith(Prefix, StringComparison.Ordinal))
            throw new ArgumentException("Das ist kein Pelsavik-Lizenzschlüssel. Er beginnt mit „TMP1-“.");
        // A key with more than one dot splits into more than two parts and gets the "incomplete"
        // message.
        var parts = key[Prefix.Length..].Split('.');
        byte[] payload, signature;
        try
        {
            // Thrown so the wrong part count shares the catch below with bad Base64.
            if (parts.Length != 2) throw new FormatException();
            payload = FromBase64Url(parts[0]);
            signature = FromBase64Url(parts[1]);
        }
        catch (FormatException)
        {
            throw new ArgumentException("Der Lizenzschlüssel ist unvollständig. Bitte den ganzen Schlüssel aus der E-Mail einfügen.");
        }

        using var ecdsa = ECDsa.Create();
        // A configured path must hold a PEM public key; otherwise the built-in
        // SubjectPublicKeyInfo is used.
        if (options.PublicKeyPath is { } path) ecdsa.ImportFromPem(File.ReadAllText(path));
        else ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        // VerifyData hashes the payload with SHA-256 and expects the fixed-length IEEE P1363
        // signature (r and s, 64 bytes for P-256), not a DER-encoded one.
        if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            throw new ArgumentException("Der Lizenzschlüssel ist ungültig.");

        try
        {
            // The payload is parsed only after the signature holds; Web options match property
            // names case-insensitively and in camelCase.
            var data = JsonSerializer.Deserialize<Payload>(payload, JsonSerializerOptions.Web);
            // Email may be absent; Id and Name must be present and not blank.
            if (data is null || string.IsNullOrWhiteSpace(data.Id) || string.IsNullOrWhiteSpace(data.Name))
                throw new JsonException();
            return new LicenseInfo(data.Id, data.Name, data.Email, data.Issued);
        }
        catch (JsonException)
        {
            throw new ArgumentException("Der Lizenzschlüssel ist ungültig.");
        }
    }

    private static byte[] FromBase64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding Base64url drops: length 10 gives (4-2)%4 = 2 '=' to reach 12,
        // length 12 gets none; a length with remainder 1 throws FormatException, which Verify
        // reports as incomplete.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>
    /// Shape of the signed JSON; LicenseInfo is built from it only after the checks above.
    /// </summary>
    private record Payload(string Id, string Name, string? Email, DateOnly Issued);
}
