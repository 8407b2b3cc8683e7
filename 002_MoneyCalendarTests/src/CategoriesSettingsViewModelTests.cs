/*
 * Tests the categories settings view model. Names clash after trimming and without regard to case,
 * and a category used by a transaction item cannot be deleted. The parent picker leaves out the
 * category being edited and offers no parent to a root that has children.
 */
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Tests;

[Collection(TestDatabase.Collection)]
public sealed class CategoriesSettingsViewModelTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void DuplicateNameCannotBeSavedAndACategoryInUseCannotBeDeleted()
    {
        var vm = new CategoriesSettingsViewModel(new MainViewModel());
        // The first root expense category supplies the clashing name here and is the category in
        // use later.
        var used = vm.Items.First(r => !r.IsChild && r.Category.Type == (long)TransactionType.Expense).Category;

        vm.StartAddingCommand.Execute(null);
        // Spaces and upper case still clash with the existing name.
        vm.FName = " " + used.Name.ToUpperInvariant() + " ";

        Assert.True(vm.HasNameError);
        Assert.False(vm.SaveCommand.CanExecute(null));

        var id = TransactionRepository.InsertTransaction(new DataTransaction { Title = "Lunch", AccountId = AccountRepository.LoadAccounts()[0].Id, Amount = 12 });
        // The transaction's item points at the category, and that is what puts the category in
        // use.
        TransactionRepository.InsertTrsItem(new DataTrsItem { TransactionId = id, CategoryId = used.Id, Amount = 12 });
        vm.SelectedItem = vm.Items.Single(r => r.Category.Id == used.Id);
        vm.DeleteCommand.Execute(null);

        Assert.True(vm.IsSelectedInUse);
        Assert.Contains(CategoryRepository.LoadCategories(), c => c.Id == used.Id);
    }

    [Fact]
    public void ParentChoicesLeaveOutTheEditedCategoryAndARootWithChildrenGetsNone()
    {
        var vm = new CategoriesSettingsViewModel(new MainViewModel());
        var roots = vm.Items.Where(r => !r.IsChild && r.Category.Type == (long)TransactionType.Expense).Select(r => r.Category).ToList();
        vm.StartAddingCommand.Execute(null);
        vm.FName = "Pizza";
        // Saving Pizza under roots[0] gives that root a child.
        vm.FParentId = roots[0].Id;
        vm.SaveCommand.Execute(null);

        vm.SelectedItem = vm.Items.Single(r => r.Category.Id == roots[1].Id);
        // A category can't be its own parent, while another root stays a choice.
        Assert.DoesNotContain(vm.ParentOptions, o => o.Id == roots[1].Id);
        Assert.Contains(vm.ParentOptions, o => o.Id == roots[0].Id);

        vm.SelectedItem = vm.Items.Single(r => r.Category.Id == roots[0].Id);
        // roots[0] now has a child, so its choices shrink to the single entry of id 0.
        Assert.Equal([0L], vm.ParentOptions.Select(o => o.Id));
    }
}
