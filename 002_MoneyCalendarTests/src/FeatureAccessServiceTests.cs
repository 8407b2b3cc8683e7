/*
 * Checks that FeatureAccessService denies each listed pro feature to non-pro users and grants it
 * to pro users, and fixes the free recurring-rule limit at five.
 */
using Money_Calendar.Services;

namespace Money_Calendar.Tests;

public sealed class FeatureAccessServiceTests
{
    [Theory]
    [InlineData(ProFeature.AdvancedReports)]
    [InlineData(ProFeature.UnlimitedRecurringRules)]
    [InlineData(ProFeature.Backup)]
    [InlineData(ProFeature.ExchangeRateDownload)]
    [InlineData(ProFeature.Import)]
    [InlineData(ProFeature.Export)]
    [InlineData(ProFeature.DatabaseEncryption)]
    public void EveryDeclaredFeatureRequiresPro(ProFeature feature)
    {
        // Both branches are asserted, so a feature that is always allowed or always denied fails.
        Assert.False(FeatureAccessService.CanUse(feature, isPro: false));
        Assert.True(FeatureAccessService.CanUse(feature, isPro: true));
    }

    [Fact]
    public void FreeRecurringRuleLimitIsFive()
    {
        Assert.Equal(5, FeatureAccessService.FreeRecurringRuleLimit);
    }
}
