using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Repositories;

namespace Money_Calendar.ViewModels;

/// <summary>
/// An account of the sidebar with its check box and its balance; the "All accounts" row has no
/// account id and a tri-state check (null = some accounts shown).
/// </summary>
public partial class AccountRowViewModel : ObservableObject
{
    private readonly long? _accountId;
    private readonly Action<long?> _onToggle;

    public string Name { get; init; } = "";
    public string CurrencyCode { get; init; } = "";
    public double Amount { get; init; }
    public string AmountText => CurrencyCode.Length == 0 ? "" : CurrencyFormat.Format(Amount, CurrencyCode);

    [ObservableProperty] private bool? isChecked;

    public AccountRowViewModel(long? accountId, Action<long?> onToggle)
    {
        _accountId = accountId;
        _onToggle = onToggle;
    }

    [RelayCommand]
    private void Toggle() => _onToggle(_accountId);
}
