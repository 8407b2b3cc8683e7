/*
 * Settings sections, from accounts and categories through to application options.
 */
namespace Money_Calendar.ViewModels;

public enum SettingsSection
{
    Accounts,
    Categories,
    Tags,
    Payees,
    Currencies,
    ExchangeRates,
    Recurring,
    ImportOfx,
    Export,
    Application
}
