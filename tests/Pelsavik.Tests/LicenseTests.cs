/*
 * Checks licence state through LicenseService on a TestHost with a settable clock. A fresh start
 * is a trial with full access that expires after its end date, and a refused key leaves the trial
 * in place.
 */
using Pelsavik.Core.Licensing;

namespace Pelsavik.Tests;

public class LicenseTests
{
    [Fact]
    public async Task Trial_gives_full_access_for_thirty_days_then_expires()
    {
        await using var host = await TestHost.StartAsync(new DateTime(2026, 3, 1, 9, 0, 0));
        var licensing = host.Get<LicenseService>();

        var status = await licensing.GetStatusAsync();
        Assert.Equal(LicenseState.Trial, status.State);
        Assert.True(status.FullAccess);
        // Started on 1 March at 09:00, TrialEnd is 31 March, thirty days on, and DaysLeft is 30.
        Assert.Equal(30, status.DaysLeft);
        Assert.Equal(new DateOnly(2026, 3, 31), status.TrialEnd);

        // host.At moves the clock to 1 April, the day after TrialEnd, and the synchronous
        // GetStatus already reports Expired.
        host.At(new DateTime(2026, 4, 1, 9, 0, 0));
        var expired = licensing.GetStatus();
        Assert.Equal(LicenseState.Expired, expired.State);
        Assert.False(expired.FullAccess);
    }

    [Theory]
    [InlineData("kein Schlüssel")]
    [InlineData("TMP1-nur-ein-Teil")]
    // Well-formed, but the signature is not the issuer's.
    [InlineData("TMP1-eyJpZCI6IjEiLCJuYW1lIjoiQSIsImlzc3VlZCI6IjIwMjYtMDEtMDEifQ.\nMEUCIQDfqWd2UtCUdb0bU8YpBAuLSbEQnFYl4n9yU0J8vC8m9AIgQ0xUZtVHZ1YrE0v1n1zJQd6w5wq5dGk6o1vTtTzq2Xk")]
    public async Task Malformed_or_badly_signed_key_is_refused(string key)
    {
        await using var host = await TestHost.StartAsync();
        var licensing = host.Get<LicenseService>();

        // Each key must throw ArgumentException with a non-empty message. The status is still
        // Trial afterwards, so a refused activation stores nothing.
        var ex = await Assert.ThrowsAsync<ArgumentException>(() => licensing.ActivateAsync(key));
        Assert.False(string.IsNullOrWhiteSpace(ex.Message));
        Assert.Equal(LicenseState.Trial, (await licensing.GetStatusAsync()).State);
    }
}
