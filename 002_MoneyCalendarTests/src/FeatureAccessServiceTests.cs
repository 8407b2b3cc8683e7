using Money_Calendar.Services;

namespace Money_Calendar.Tests;

public sealed class FeatureAccessServiceTests
{
    /// <summary>
    /// Each listed feature must be closed to free users and open to paid ones; a new feature needs
    /// a row here.
    /// </summary>
    [Theory]
    [InlineData(ProFeature.CustomRecap)]
    [InlineData(ProFeature.SharedEntries)]
    [InlineData(ProFeature.IconLabels)]
    [InlineData(ProFeature.FontStyles)]
    [InlineData(ProFeature.Tags)]
    [InlineData(ProFeature.Filters)]
    [InlineData(ProFeature.UnlimitedRecurring)]
    public void EveryDeclaredFeatureRequiresPro(ProFeature feature)
    {
        Assert.False(FeatureAccessService.CanUse(feature, isPro: false));
        Assert.True(FeatureAccessService.CanUse(feature, isPro: true));
    }

    [Fact]
    public void FreeRecurringRuleLimitIsFive()
    {
        // Pins the free allowance so a change to it is deliberate.
        Assert.Equal(5, FeatureAccessService.FreeRecurringRuleLimit);
    }
}
