using CommunityToolkit.Mvvm.ComponentModel;

namespace Money_Calendar.ViewModels;

public partial class TrsItemDraftViewModel : ObservableObject
{
    /// <summary>
    /// Amount is computed from this text, so each edit also raises Amount's change notification and
    /// refreshes its bindings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Amount))]
    private string amountText = "";

    [ObservableProperty]
    private string name = "";

    [ObservableProperty]
    private long categoryId;

    /// <summary>Comma is accepted as a decimal separator too; text that does not parse yields 0.</summary>
    public double Amount => double.TryParse(
        AmountText.Replace(',', '.'),
        System.Globalization.NumberStyles.Any,
        System.Globalization.CultureInfo.InvariantCulture,
        out double value) ? value : 0;
}
