/*
 * Tests the recurring rules view model. A rule filled in through the form is saved, selected and
 * labelled by its interval. It bumps the main view model's transaction version once, and its
 * occurrences come out of the repository's virtual month. When the stored rules already reach the
 * free limit, starting to add asks for the upgrade and keeps the form hidden.
 */
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Tests;

[Collection(TestDatabase.Collection)]
public sealed class RecurringRulesViewModelTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void AddedRuleIsSavedAndItsOccurrencesAppear()
    {
        var main = new MainViewModel();
        var vm = new RecurringRulesViewModel(main);
        vm.StartAddingCommand.Execute(null);
        vm.FTitle = "Gym";
        vm.FAccountId = vm.Accounts[0].Id;
        // The amount uses a decimal comma and must parse to 30.5.
        vm.FAmount = "30,50";
        vm.FFrequency = RecurrenceFrequency.Weekly;
        vm.FInterval = 2;
        vm.FStartDate = new DateTime(2026, 3, 2);
        vm.FHasEndDate = true;
        vm.FEndDate = new DateTime(2026, 3, 31);
        vm.SaveCommand.Execute(null);

        var rule = Assert.Single(vm.Rules);
        Assert.Equal(("Gym", 30.5, "Every 2 weeks"), (rule.Title, rule.Amount, rule.FrequencyLabel));
        Assert.Same(rule, vm.SelectedRule);
        // A new MainViewModel starts at 0, so 1 means the save sent exactly one change notice.
        Assert.Equal(1, main.TransactionsVersion);

        var dates = RecurringRepository.VirtualTransactionsForMonth("2026-03-01", "2026-03-31")
            .Select(t => DateTimeOffset.FromUnixTimeSeconds(t.DateTimeUnix).ToLocalTime().Date);
        // Starting on the 2nd and repeating every 2 weeks gives the 2nd, 16th and 30th. The next
        // occurrence would fall after the end date on the 31st.
        Assert.Equal([new DateTime(2026, 3, 2), new DateTime(2026, 3, 16), new DateTime(2026, 3, 30)], dates);
    }

    [Fact]
    public void AtTheFreeLimitAddingAsksForTheUpgrade()
    {
        var accountId = AccountRepository.LoadAccounts()[0].Id;
        // Exactly the limit's number of rules is stored through the repository before the view
        // model is built, so it loads them as existing rules.
        for (int i = 0; i < FeatureAccessService.FreeRecurringRuleLimit; i++)
            RecurringRepository.Insert(new DataRecurringRule { Title = $"Rule {i}", AccountId = accountId, Amount = 10, StartDate = "2026-01-01" });
        var vm = new RecurringRulesViewModel(new MainViewModel());
        bool upgradeAsked = false;
        vm.RequestShowUpgrade += () => upgradeAsked = true;

        vm.StartAddingCommand.Execute(null);

        Assert.True(vm.AtFreeLimit);
        Assert.True(upgradeAsked);
        Assert.False(vm.IsFormVisible);
    }
}
