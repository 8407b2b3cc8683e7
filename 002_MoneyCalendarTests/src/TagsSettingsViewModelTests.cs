/*
 * Checks the tag form. A new tag saves with its colour. Saving again while the form stays open
 * renames that same tag, trimmed and with its colour kept, rather than adding a second tag. Delete
 * removes the tag and hides the form.
 */
using Money_Calendar.Repositories;
using Money_Calendar.ViewModels;

namespace Money_Calendar.Tests;

[Collection(TestDatabase.Collection)]
public sealed class TagsSettingsViewModelTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void TagIsAddedWithItsColourRenamedAndDeleted()
    {
        var vm = new TagsSettingsViewModel();
        vm.StartAddingCommand.Execute(null);
        vm.FName = "Holiday";
        vm.FColor = "#00B050";
        vm.SaveCommand.Execute(null);

        vm.FName = "Trip ";
        vm.SaveCommand.Execute(null);
        var saved = Assert.Single(TagRepository.LoadTags());
        Assert.Equal(("Trip", "#00B050"), (saved.Name, saved.Color));

        vm.DeleteCommand.Execute(null);
        Assert.Empty(TagRepository.LoadTags());
        Assert.False(vm.IsFormVisible);
    }
}
