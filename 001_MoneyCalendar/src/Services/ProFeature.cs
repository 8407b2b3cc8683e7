/*
 * Seven feature identifiers, such as backup, import, export and database encryption.
 */
namespace Money_Calendar.Services;

public enum ProFeature
{
    AdvancedReports,
    UnlimitedRecurringRules,
    Backup,
    ExchangeRateDownload,
    Import,
    Export,
    DatabaseEncryption
}
