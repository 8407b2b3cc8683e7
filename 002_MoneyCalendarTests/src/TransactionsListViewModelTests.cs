/*
 * Tests the transactions list view model over the current month, with a fresh database and main
 * view model for each test. A helper stores an expense of 10 on a chosen day, optionally assigning
 * it to a category. One test checks date order with planned occurrences, the status, category and
 * search filters, and an empty account selection. The other marks a missed transaction done and
 * back, then deletes a mixed selection from which planned rows survive.
 */
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Tests;

[Collection(TestDatabase.Collection)]
public sealed class TransactionsListViewModelTests : IDisposable
{
    private readonly TestDatabase _db = new();
    private readonly MainViewModel _main = new();
    /// <summary>
    /// Field initializers run in textual order, so the first account is read only after _db has
    /// created and seeded the database.
    /// </summary>
    private readonly DataAccount _account = AccountRepository.LoadAccounts()[0];

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Stores an expense of 10 at the start of the given day of this month and returns its id. With
    /// a category id, it also adds one item that puts the whole amount in that category.
    /// </summary>
    private long Add(string title, int day, TransactionState state, long categoryId = 0)
    {
        var today = DateTime.Today;
        var id = TransactionRepository.InsertTransaction(new DataTransaction
        {
            Title = title, Type = TransactionType.Expense, State = state, AccountId = _account.Id, Amount = 10,
            DateTimeUnix = CalendarHelper.UnixTimeDayStart(today.Year, today.Month, day),
        });
        if (categoryId != 0)
            TransactionRepository.InsertTrsItem(new DataTrsItem { TransactionId = id, CategoryId = categoryId, Amount = 10 });
        return id;
    }

    [Fact]
    public void ListsThePeriodInDateOrderWithPlannedOccurrencesAndFilters()
    {
        var food = CategoryRepository.LoadCategories().First(c => c.Name == "Food & Dining");
        Add("Groceries", 2, TransactionState.Done, food.Id);
        Add("Phone bill", 1, TransactionState.Missed);
        var rule = new DataRecurringRule
        {
            Title = "Gym", AccountId = _account.Id, Amount = 30,
            StartDate = CalendarHelper.ToIsoDate(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 3)),
        };
        // The id from Insert is written back onto the rule before RegenerateCache receives that
        // rule object.
        rule.Id = RecurringRepository.Insert(rule);
        RecurringRepository.RegenerateCache(rule);

        var vm = new TransactionsListViewModel(_main);
        // Rows follow the date: Phone bill on the 1st, Groceries on the 2nd and the Gym occurrence
        // on the 3rd.
        Assert.Equal(["Phone bill", "Groceries", "Gym"], vm.Rows.Select(r => r.Title));
        // Each row falls on a different day, so every row opens its own date header.
        Assert.All(vm.Rows, r => Assert.True(r.ShowDateHeader));

        // Overdue keeps only the Missed transaction, and Planned keeps only the rule's occurrence.
        // The Done Groceries row appears under neither, and null clears the status filter.
        vm.SelectedStatus = StatusFilter.Overdue;
        Assert.Equal(["Phone bill"], vm.Rows.Select(r => r.Title));
        vm.SelectedStatus = StatusFilter.Planned;
        Assert.Equal(["Gym"], vm.Rows.Select(r => r.Title));
        vm.SelectedStatus = null;

        // Hiding every category but Food & Dining leaves its transaction.
        foreach (var option in vm.CategoryOptions.Where(o => !o.IsChild && o.Label != food.Name))
            option.ToggleCommand.Execute(null);
        Assert.Equal(["Groceries"], vm.Rows.Select(r => r.Title));
        // The no-category option is not a child and its label differs from the food category, so
        // the loop above turned it off too.
        Assert.Equal(false, vm.CategoryOptions.Single(o => o.Label == Properties.Resources.Option_NoCategory).IsChecked);

        // Turning no-category back on lets Phone bill through again, and the lowercase search then
        // leaves only it.
        vm.CategoryOptions.Single(o => o.Label == Properties.Resources.Option_NoCategory).ToggleCommand.Execute(null);
        vm.SearchText = "phone";
        Assert.Equal(["Phone bill"], vm.Rows.Select(r => r.Title));

        // An empty account set, announced through the property-changed notice, leaves no rows.
        _main.SelectAccounts(new HashSet<long>());
        Assert.Empty(vm.Rows);
    }

    [Fact]
    public void MarksDoneAndUndoneAndDeletesOnlyStoredTransactions()
    {
        var internetId = Add("Internet", 1, TransactionState.Missed);
        var rule = new DataRecurringRule
        {
            Title = "Rent", AccountId = _account.Id, Amount = 500,
            StartDate = CalendarHelper.ToIsoDate(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)),
        };
        rule.Id = RecurringRepository.Insert(rule);
        RecurringRepository.RegenerateCache(rule);
        var vm = new TransactionsListViewModel(_main);

        vm.ToggleCompletedCommand.Execute(vm.Rows.Single(r => r.Title == "Internet"));
        Assert.Equal(TransactionState.Done, TransactionRepository.LoadTransactionById(internetId)!.State);
        Assert.True(vm.Rows.Single(r => r.Title == "Internet").IsCompleted);

        vm.ToggleCompletedCommand.Execute(vm.Rows.Single(r => r.Title == "Internet"));
        // Undoing picks the state from the date. A transaction on the 1st is Missed once that day
        // has passed, and Planned when today is the 1st.
        var expected = DateTime.Today.Day > 1 ? TransactionState.Missed : TransactionState.Planned;
        Assert.Equal(expected, TransactionRepository.LoadTransactionById(internetId)!.State);

        // True here because the planned Rent row is skipped. Only the stored Internet transaction
        // is deleted, and Rent stays listed.
        var skipped = vm.DeleteTransactions([.. vm.Rows]);

        Assert.True(skipped);
        Assert.Null(TransactionRepository.LoadTransactionById(internetId));
        Assert.Equal(["Rent"], vm.Rows.Select(r => r.Title));
    }
}
