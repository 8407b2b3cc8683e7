using Money_Calendar.Licensing;

namespace Money_Calendar.Services;

/// <summary>
/// The licence state of this machine, built on the licence that LicenseManager keeps. Refresh is
/// called after an activation or deactivation, so everything bound to IsPro updates.
/// </summary>
public sealed class LicenseStateService
{
    public static LicenseStateService Shared { get; } = new();

    public event Action? LicenseStateChanged;

    public (LicenseState State, DateTimeOffset? ExpiresAt) Current =>
        Evaluate(LicenseManager.Instance().License, Environment.MachineName, DateTimeOffset.UtcNow);

    public bool IsPro => Current.State == LicenseState.Pro;

    public void Refresh()
    {
        LicenseManager.Instance().LoadLicense();
        LicenseStateChanged?.Invoke();
    }

    /// <summary>
    /// A licence of another machine counts as no licence. A lifetime licence, or one without an end,
    /// never expires; any other expires at its end, that instant included.
    /// </summary>
    public static (LicenseState State, DateTimeOffset? ExpiresAt) Evaluate(ActivationResponse? license, string machineName, DateTimeOffset now)
    {
        if (license == null || license.ActivationId == Guid.Empty || license.Activation.MachineName != machineName)
            return (LicenseState.Free, null);
        if (string.Equals("LIFETIME", license.Activation.LicenseType, StringComparison.OrdinalIgnoreCase) || license.Activation.DateFinish == 0)
            return (LicenseState.Pro, null);
        var expiresAt = DateTimeOffset.FromUnixTimeMilliseconds(license.Activation.DateFinish);
        return (expiresAt > now ? LicenseState.Pro : LicenseState.Expired, expiresAt);
    }
}
