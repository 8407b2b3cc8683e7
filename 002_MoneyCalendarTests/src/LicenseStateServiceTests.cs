/*
 * Runs LicenseStateService.Evaluate against a fixed clock, a local machine name "PC" and
 * activation responses from the License helper. Together the tests cover a missing license, a
 * machine mismatch, a lifetime license and both sides of a subscription's expiry.
 */
using Money_Calendar.Licensing;
using Money_Calendar.Services;

namespace Money_Calendar.Tests;

public sealed class LicenseStateServiceTests
{
    /// <summary>
    /// A fixed UTC instant keeps the expiry comparisons deterministic.
    /// </summary>
    private static readonly DateTimeOffset Now =
        new(2026, 9, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void MissingLicenseIsFree()
    {
        var (state, _) = LicenseStateService.Evaluate(null, "PC", Now);
        Assert.Equal(LicenseState.Free, state);
    }

    [Fact]
    public void LicenseForAnotherMachineIsFree()
    {
        // A lifetime license bound to a different machine still evaluates to Free.
        var (state, _) = LicenseStateService.Evaluate(License("OTHER", "LIFETIME", 0), "PC", Now);

        Assert.Equal(LicenseState.Free, state);
    }

    [Fact]
    public void LifetimeLicenseIsPro()
    {
        var (state, expiresAt) = LicenseStateService.Evaluate(License("PC", "LIFETIME", 0), "PC", Now);

        Assert.Equal(LicenseState.Pro, state);
        Assert.Null(expiresAt);
    }

    [Fact]
    public void SubscriptionBeforeExpirationIsPro()
    {
        // One day before expiry is Pro, and the returned expiry equals the millisecond timestamp
        // converted back.
        var expires = Now.AddDays(1);
        var (state, actualExpires)
            = LicenseStateService.Evaluate(
                License("PC", "SUBSCRIPTION", expires.ToUnixTimeMilliseconds()),
                "PC",
                Now);

        Assert.Equal(LicenseState.Pro, state);
        Assert.Equal(expires, actualExpires);
    }

    [Fact]
    public void SubscriptionAtExpirationIsExpired()
    {
        // An expiry equal to Now is already Expired, so Pro requires expiry strictly after now.
        var (state, _) = LicenseStateService.Evaluate(
            License("PC", "SUBSCRIPTION", Now.ToUnixTimeMilliseconds()),
            "PC",
            Now);

        Assert.Equal(LicenseState.Expired, state);
    }

    /// <summary>
    /// The finish value is Unix milliseconds; lifetime cases pass 0.
    /// </summary>
    private static ActivationResponse License(
        string machine,
        string type,
        long finish)
        => new()
        {
            ActivationId = Guid.NewGuid(),
            Activation = new LicenseInfo
            {
                MachineName = machine,
                LicenseType = type,
                DateFinish = finish
            }
        };
}
