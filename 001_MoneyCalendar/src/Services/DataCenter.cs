using CommunityToolkit.Mvvm.Messaging;

using Money_Calendar.Models;
using Money_Calendar.Repositories;

namespace Money_Calendar.Services;

/// <summary>
/// Caches the lookup tables the UI needs (currencies, accounts, categories, exchange rates)
/// in memory and offers lookups by id.
/// </summary>
public sealed class DataCenter
{
    /// <summary>
    /// Single process-wide instance; the lists stay empty until LoadData is called.
    /// </summary>
    public static readonly DataCenter Shared = new();

    public List<DataAccount> Accounts { get; private set; } = [];
    public List<DataCategory> Categories { get; private set; } = [];
    public List<DataCurrency> Currencies { get; private set; } = [];
    public List<DataExchangeRate> ExchangeRates { get; private set; } = [];

    private DataCenter() { }

    public void LoadData()
    {
        // Each list is replaced whole, so readers holding an old list keep a consistent copy.
        Currencies = CurrencyRepository.LoadCurrencies();
        Accounts = AccountRepository.LoadAccounts();
        Categories = CategoryRepository.LoadCategories();
        ExchangeRates = ExchangeRateRepository.LoadAll();
    }

    /// <summary>
    /// Linear search; an unknown id returns null.
    /// </summary>
    public DataAccount? AccountById(long id) => Accounts.Find(a => a.Id == id);

    public DataCategory? CategoryById(long id) => Categories.Find(c => c.Id == id);
}
