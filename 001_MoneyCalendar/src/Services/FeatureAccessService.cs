namespace Money_Calendar.Services;

/// <summary>
/// Every ProFeature needs Pro; a free user keeps up to FreeRecurringRuleLimit recurring rules.
/// </summary>
public sealed class FeatureAccessService
{
    public const int FreeRecurringRuleLimit = 5;

    public static FeatureAccessService Shared { get; } = new();

    public bool CanUse(ProFeature feature) => CanUse(feature, LicenseStateService.Shared.IsPro);

    public static bool CanUse(ProFeature feature, bool isPro) => isPro;
}
