// Test-side MainViewModel. The program's MainViewModel builds the calendar, the reports and the
// charts out of WPF types, which do not exist on Linux. The view models under test take it only for
// the shown month, the account selection and its change notices, so this one carries just those
// members, with the same meaning.
using CommunityToolkit.Mvvm.ComponentModel;
using Money_Calendar.Services;

namespace Money_Calendar.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty] private int year = DateTime.Today.Year;
    [ObservableProperty] private int month = DateTime.Today.Month;
    [ObservableProperty] private int selectedDay = DateTime.Today.Day;
    [ObservableProperty] private int transactionsVersion;

    public IReadOnlySet<long>? SelectedAccountIds { get; private set; }
    public IReadOnlyList<double>? DailyBalances => null;
    public bool IsPro => LicenseStateService.Shared.IsPro;
    public int Reloads { get; private set; }

    public void SelectAccounts(IReadOnlySet<long>? ids)
    {
        SelectedAccountIds = ids;
        OnPropertyChanged(nameof(SelectedAccountIds));
    }

    public void NotifyTransactionsChanged()
    {
        AmountsStore.Shared.Rebuild();
        TransactionsVersion++;
    }

    public void NotifyFormattingChanged() { }

    public void ReloadReferenceData()
    {
        DataCenter.Shared.LoadData();
        NotifyTransactionsChanged();
    }

    public void ReloadAfterRestore() => Reloads++;
}
