/*
 * Imports a Budget file by extracting its embedded database and rate archive, reading the database
 * into in-memory legacy records, then clearing the current database and writing those records
 * through the repositories. Reading uses a temporary copy opened read-only, and any read error
 * propagates before the backup and reset, so the current data is changed only after a full read.
 * Writing runs in a fixed order: currencies, then rates for currencies that have a numeric code,
 * then accounts, categories and payees. The transaction loop then uses their old-to-new identifier
 * and name maps to link each row.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Properties;
using Money_Calendar.Repositories;

namespace Money_Calendar.Services;

/// <summary>
/// Replaces the current data with the content of a Budget file: accounts,
/// categories, currencies, payees, transactions and the archived exchange-rate
/// values. The existing data is backed up first.
/// </summary>
public static class BudgetImportService
{
    /// <summary>
    /// Checks the import feature gate before touching the file and throws InvalidOperationException
    /// when the feature is not available.
    /// </summary>
    public static BudgetImportResult Import(string budgetPath)
    {
        if (!FeatureAccessService.Shared.CanUse(ProFeature.Import))
            throw new InvalidOperationException(Resources.Error_ImportProFeature);

        var contents = BudgetFile.Extract(budgetPath);
        // A fresh GUID in the name keeps repeated or overlapping imports from sharing one
        // temporary database file.
        string temp = PathMap.getTempPath($"budget-import-{Guid.NewGuid():N}.db");
        LegacyProject project;
        try
        {
            // The bytes go to disk because the SQLite connection below opens a path, not an
            // in-memory buffer.
            File.WriteAllBytes(temp, contents.Database);
            project = ReadProject(temp);
        }
        finally
        {
            // An IOException while deleting is ignored, so it cannot replace an exception from
            // ReadProject or fail an import that has already read everything.
            try
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch (IOException)
            {
            }
        }

        // Backup and reset happen only after the project has been read in full. The backup call's
        // return value is discarded.
        _ = BackupService.BackupNow();
        SqliteDb.Shared.ResetDatabase(false);
        return Write(project, contents.Rates);
    }

    /// <summary>
    /// Each table is optional: a missing table leaves its list empty, or the base currency empty.
    /// Accounts and categories are read in orderInList then id order, and that order carries
    /// through to their inserts.
    /// </summary>
    private static LegacyProject ReadProject(string databasePath)
    {
        // Pooling is off so that disposing the connection closes the file, letting the caller
        // delete it right after.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();

        string baseCurrency = "";
        var projectCurrencies = new List<string>();
        if (TableExists(connection, "projectSettings"))
        {
            Read(connection, "SELECT baseCurrency, currencies FROM projectSettings LIMIT 1", reader =>
            {
                baseCurrency = Text(reader, 0).Trim().ToUpperInvariant();
                // The currencies column is split on semicolons with empty pieces dropped, then
                // trimmed and upper-cased; "usd; EUR;" gives USD and EUR.
                foreach (string code in Text(reader, 1).Split(';', StringSplitOptions.RemoveEmptyEntries))
                    projectCurrencies.Add(code.Trim().ToUpperInvariant());
            });
        }

        var accounts = new List<LegacyAccount>();
        if (TableExists(connection, "accounts"))
        {
            Read(connection, "SELECT id, name, type, currencyCode FROM accounts ORDER BY orderInList, id", reader =>
                accounts.Add(new LegacyAccount(Number(reader, 0), LegacyTextCodec.Decode(Text(reader, 1)), Number(reader, 2), Text(reader, 3).Trim().ToUpperInvariant())));
        }

        var categories = new List<LegacyCategory>();
        if (TableExists(connection, "categories"))
        {
            Read(connection, "SELECT id, name, type, parentCategoryId, color FROM categories ORDER BY orderInList, id", reader =>
                categories.Add(new LegacyCategory(Number(reader, 0), LegacyTextCodec.Decode(Text(reader, 1)), Number(reader, 2), Number(reader, 3), Text(reader, 4))));
        }

        var currencies = new List<LegacyCurrency>();
        if (TableExists(connection, "currency"))
        {
            Read(connection, "SELECT code, codeStr, name, symbol FROM currency", reader =>
            {
                // Later matching uses the text code, so a row with a blank codeStr is dropped. The
                // numeric code column is kept for the rate archive lookup.
                string code = Text(reader, 1).Trim().ToUpperInvariant();
                if (code.Length == 0)
                    return;
                currencies.Add(new LegacyCurrency(
                    Number(reader, 0),
                    code,
                    LegacyTextCodec.Decode(Text(reader, 2)),
                    LegacyTextCodec.Decode(Text(reader, 3))));
            });
        }

        var vendors = new List<LegacyVendor>();
        if (TableExists(connection, "vendors"))
        {
            Read(connection, "SELECT id, name FROM vendors ORDER BY id", reader =>
                vendors.Add(new LegacyVendor(Number(reader, 0), LegacyTextCodec.Decode(Text(reader, 1)))));
        }

        var transactions = new List<LegacyTransaction>();
        if (TableExists(connection, "transactions"))
        {
            // Rows are ordered by startDate then id, so transactions are inserted in date order.
            // isChecked is true only when its text is exactly "1" after trimming; NULL or any
            // other value gives false.
            Read(connection, """
            SELECT name, description, type, amount, accountId, targetAccountId,
                   categoryId, vendorId, startDate, isChecked
            FROM transactions ORDER BY startDate, id
            """, reader => transactions.Add(new LegacyTransaction(
                LegacyTextCodec.Decode(Text(reader, 0)),
                LegacyTextCodec.Decode(Text(reader, 1)),
                Number(reader, 2),
                Amount(reader, 3),
                Number(reader, 4),
                Number(reader, 5),
                Number(reader, 6),
                Number(reader, 7),
                Number(reader, 8),
                Text(reader, 9).Trim() == "1")));
        }

        return new LegacyProject(baseCurrency, projectCurrencies, accounts, categories, currencies, vendors, transactions);
    }

    /// <summary>
    /// The transaction loop relies on the identifier maps returned by WriteAccounts and
    /// WriteCategories and on the name map from WritePayees.
    /// </summary>
    private static BudgetImportResult Write(LegacyProject project, byte[]? rateArchive)
    {
        List<(string Text, long Numeric)> currencies = WriteCurrencies(project);
        int ratePoints = WriteExchangeRates(rateArchive, currencies, RateWindow(project));
        Dictionary<long, long> accountIds = WriteAccounts(project.Accounts);
        Dictionary<long, long> categoryIds = WriteCategories(project.Categories);
        Dictionary<long, string> payeeNames = WritePayees(project.Vendors);

        // Maps each legacy category id to its type so opening balances can take their direction
        // from their category.
        var categoryTypes = new Dictionary<long, long>();
        foreach (LegacyCategory category in project.Categories)
            categoryTypes[category.Id] = category.Type;

        int transactions = 0;
        int skipped = 0;
        foreach (LegacyTransaction source in project.Transactions)
        {
            // A row whose startDate does not form a valid date is counted as skipped instead of
            // failing the import.
            if (!TryLegacyDate(source.StartDate, out DateTime date))
            {
                skipped++;
                continue;
            }
            TransactionType type = MapTransactionType(source, categoryTypes);
            bool isTransfer = type == TransactionType.Transfer;
            // Amounts are stored unsigned, and direction comes from the mapped type; -25 and 25
            // both become 25.
            double amount = Math.Abs(source.Amount);
            // Unknown account ids become 0 through GetValueOrDefault, and unknown vendors an empty
            // payee. Checked rows become Executed and unchecked ones Template. A transfer copies
            // its single source amount into AmountTo.
            var transaction = new DataTransaction
            {
                Title = source.Title,
                DateTimeUnix = CalendarHelper.UnixTimeDayStart(date.Year, date.Month, date.Day),
                Comments = source.Comments,
                Payee = payeeNames.TryGetValue(source.VendorId, out string? payee) ? payee : "",
                State = source.IsChecked ? TransactionState.Executed : TransactionState.Template,
                Type = type,
                AccountId = accountIds.GetValueOrDefault(source.AccountId),
                AccountToId = isTransfer ? accountIds.GetValueOrDefault(source.TargetAccountId) : 0,
                Amount = amount,
                AmountTo = isTransfer ? amount : 0
            };
            long transactionId = TransactionRepository.InsertTransaction(transaction);
            // Only non-transfers get an item row, which carries the category (0 when unknown) and
            // the full amount.
            if (!isTransfer)
            {
                TransactionRepository.InsertTrsItem(new DataTrsItem
                {
                    TransactionId = transactionId,
                    CategoryId = categoryIds.GetValueOrDefault(source.CategoryId),
                    Name = "",
                    Amount = amount
                });
            }
            transactions++;
        }

        return new BudgetImportResult(
            accountIds.Count,
            categoryIds.Count,
            currencies.Count,
            payeeNames.Count,
            transactions,
            skipped,
            ratePoints);
    }

    /// <summary>
    /// Collects codes in first-seen order from the base currency, the project list and account
    /// currencies, skipping blanks and duplicates. Base EUR, list "EUR;USD" and an account in GBP
    /// give EUR, USD, GBP.
    /// </summary>
    private static List<(string Text, long Numeric)> WriteCurrencies(LegacyProject project)
    {
        var used = new List<string>();
        void Use(string code)
        {
            if (code.Length != 0 && !used.Contains(code))
                used.Add(code);
        }

        Use(project.BaseCurrency);
        foreach (string code in project.ProjectCurrencies)
            Use(code);
        foreach (LegacyAccount account in project.Accounts)
            Use(account.CurrencyCode);

        // When two currency rows share a code, the later one wins.
        var metadata = new Dictionary<string, LegacyCurrency>();
        foreach (LegacyCurrency currency in project.Currencies)
            metadata[currency.Code] = currency;

        var written = new List<(string, long)>();
        foreach (string code in used)
        {
            // A code without metadata is still inserted, named after itself with no symbol and
            // numeric code 0; that 0 later keeps it out of the rate import. A known currency with
            // an empty name also falls back to its code.
            bool known = metadata.TryGetValue(code, out LegacyCurrency? currency);
            CurrencyRepository.Insert(new DataCurrency
            {
                Code = code,
                Name = known && currency!.Name.Length > 0 ? currency.Name : code,
                Symbol = known ? currency!.Symbol : ""
            });
            written.Add((code, known ? currency!.NumericCode : 0));
        }

        // The base currency is written through SetValueFor and also assigned to BaseCurrencyCode.
        // When projectSettings was missing, it is written empty.
        DataSettings.Shared.SetValueFor("base_currency_code", project.BaseCurrency);
        DataSettings.Shared.BaseCurrencyCode = project.BaseCurrency;
        return written;
    }

    /// <summary>
    /// The window runs from the earliest valid transaction date to today. With no valid dates, or
    /// an earliest date after today, both ends are today.
    /// </summary>
    private static (DateTime From, DateTime To) RateWindow(LegacyProject project)
    {
        DateTime today = DateTime.Today;
        DateTime? first = null;
        foreach (LegacyTransaction transaction in project.Transactions)
        {
            if (TryLegacyDate(transaction.StartDate, out DateTime date) && (!first.HasValue || date < first.Value))
                first = date;
        }

        DateTime from = first ?? today;
        return (from > today ? today : from, today);
    }

    private static int WriteExchangeRates(
        byte[]? archive,
        List<(string Text, long Numeric)> currencies,
        (DateTime From, DateTime To) window)
    {
        // A file without a rate archive writes no rates and reports 0.
        if (archive == null)
            return 0;

        var rates = new List<DataExchangeRate>();
        foreach ((string text, long numeric) in currencies)
        {
            // Only numeric codes from 1 to 170 are looked up, which also keeps the int cast below
            // in range. Codes of 0, given to currencies without metadata, are skipped.
            if (numeric is < 1 or > 170)
                continue;
            foreach ((string date, double rate) in LegacyRateArchive.ChangePoints(
                archive, (int)numeric, window.From, window.To))
            {
                rates.Add(new DataExchangeRate
                {
                    RateDate = date,
                    CurrencyCode = text,
                    Rate = rate
                });
            }
        }

        // All rates go in one UpsertMany call. Its return value is discarded, and the reported
        // count is the number of rows passed in.
        _ = ExchangeRateRepository.UpsertMany(rates);
        return rates.Count;
    }

    /// <summary>
    /// The icon is derived from the mapped type. If two legacy accounts share an id, the map keeps
    /// the last insert, so transactions link to that one.
    /// </summary>
    private static Dictionary<long, long> WriteAccounts(List<LegacyAccount> accounts)
    {
        var ids = new Dictionary<long, long>();
        foreach (LegacyAccount account in accounts)
        {
            AccountType type = MapAccountType(account.Type);
            ids[account.Id] = AccountRepository.Insert(new DataAccount
            {
                Name = account.Name,
                CurrencyCode = account.CurrencyCode,
                Icon = type.Icon(),
                AccountType = type
            });
        }
        return ids;
    }

    private static Dictionary<long, long> WriteCategories(List<LegacyCategory> categories)
    {
        var ids = new Dictionary<long, long>();
        var written = new List<(LegacyCategory Source, DataCategory Category)>();
        foreach (LegacyCategory source in categories)
        {
            // Rows are inserted flat with ParentId 0 because a parent may come later in the list
            // than its child. Type becomes 1 for legacy income and 0 for anything else.
            var category = new DataCategory
            {
                ParentId = 0,
                Name = source.Name,
                Type = source.Type == LegacyCategoryIncome ? 1 : 0,
                Icon = "",
                Color = MapColor(source.Color)
            };
            // The new id is stored on the object so the second pass can update the same row.
            category.Id = CategoryRepository.Insert(category);
            ids[source.Id] = category.Id;
            written.Add((source, category));
        }

        // Legacy parent identifiers reference rows throughout the original
        // category table. Remap once every row has its new identifier.
        foreach ((LegacyCategory source, DataCategory category) in written)
        {
            // A parent id that is not in the map, including 0, leaves the category at top level
            // and skips the update.
            if (ids.TryGetValue(source.ParentId, out long parentId))
            {
                category.ParentId = parentId;
                CategoryRepository.Update(category);
            }
        }
        return ids;
    }

    private static Dictionary<long, string> WritePayees(List<LegacyVendor> vendors)
    {
        var names = new Dictionary<long, string>();
        foreach (LegacyVendor vendor in vendors)
        {
            // Vendors with empty names are skipped, so transactions that point to them get an
            // empty payee.
            if (vendor.Name.Length == 0)
                continue;
            PayeeRepository.Insert(new DataPayee { Name = vendor.Name });
            names[vendor.Id] = vendor.Name;
        }
        return names;
    }

    /// <summary>
    /// Legacy type 0 maps to income and 1 to expense, and unknown types fall back to expense. A
    /// startup row of -100 whose category is missing becomes an expense. If its category is income,
    /// it becomes income whatever its sign.
    /// </summary>
    private static TransactionType MapTransactionType(
        LegacyTransaction source,
        Dictionary<long, long> legacyCategoryTypes) =>
        source.Type switch
        {
            LegacyTypeDebit => TransactionType.Income,
            LegacyTypeCredit => TransactionType.Expense,
            LegacyTypeTransfer => TransactionType.Transfer,
            // An opening balance without a known category takes its direction from its sign.
            LegacyTypeStartup => legacyCategoryTypes.TryGetValue(source.CategoryId, out long categoryType)
                ? categoryType == LegacyCategoryIncome ? TransactionType.Income : TransactionType.Expense
                : source.Amount < 0 ? TransactionType.Expense : TransactionType.Income,
            _ => TransactionType.Expense
        };

    /// <summary>
    /// Legacy types 1 and 3 both map to Checking. Any other unlisted value becomes Cash, including
    /// 0 from a NULL or unreadable cell.
    /// </summary>
    private static AccountType MapAccountType(long legacyType) =>
        legacyType switch
        {
            1 or 3 => AccountType.Checking,
            4 => AccountType.CreditCard,
            5 => AccountType.Savings,
            _ => AccountType.Cash
        };

    /// <summary>
    /// Returns an empty string for an automatic, white or malformed colour, and otherwise an
    /// upper-case #RRGGBB. "#ff3366cc" drops its alpha ff and gives #3366CC, while "00123456" gives
    /// an empty string.
    /// </summary>
    private static string MapColor(string legacyColor)
    {
        string hex = legacyColor.Trim().TrimStart('#');
        if (hex.Length == 8)
        {
            // ARGB value; a zero alpha marks an automatic colour.
            if (hex.StartsWith("00", StringComparison.OrdinalIgnoreCase))
                return "";
            hex = hex[2..];
        }

        if (hex.Length != 6 || hex.Any(character => !Uri.IsHexDigit(character)))
            return "";
        // Pure white is treated the same as no colour.
        return hex.Equals("FFFFFF", StringComparison.OrdinalIgnoreCase) ? "" : "#" + hex.ToUpperInvariant();
    }

    /// <summary>
    /// Splits a yyyymmdd number into year = value / 10000, month = value / 100 % 100 and day =
    /// value % 100. Zero, negative values, month 13 or day 31 of a 30-day month all fail.
    /// </summary>
    private static bool TryLegacyDate(long yyyymmdd, out DateTime date)
    {
        date = default;
        int year = (int)(yyyymmdd / 10_000);
        int month = (int)(yyyymmdd / 100 % 100);
        int day = (int)(yyyymmdd % 100);
        // Year and month are checked first because DaysInMonth throws for values outside these
        // ranges.
        if (year is < 1 or > 9999 || month is < 1 or > 12)
            return false;
        if (day < 1 || day > DateTime.DaysInMonth(year, month))
            return false;
        date = new DateTime(year, month, day);
        return true;
    }

    private static bool TableExists(SqliteConnection connection, string name)
    {
        using SqliteCommand command = connection.CreateCommand();
        // A parameterised lookup in sqlite_master, so optional tables can be probed before they
        // are queried.
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name";
        command.Parameters.AddWithValue("$name", name);
        return Convert.ToInt64(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) > 0;
    }

    private static void Read(SqliteConnection connection, string sql, Action<SqliteDataReader> onRow)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        using SqliteDataReader reader = command.ExecuteReader();
        // The reader is only valid during the callback, so each callback copies its values into
        // records at once.
        while (reader.Read())
            onRow(reader);
    }

    /// <summary>
    /// NULL becomes an empty string and other values are converted with invariant culture, so
    /// callers can trim and compare without null checks.
    /// </summary>
    private static string Text(SqliteDataReader reader, int index) =>
        reader.IsDBNull(index) ? "" : Convert.ToString(reader.GetValue(index), System.Globalization.CultureInfo.InvariantCulture) ?? "";

    private static long Number(SqliteDataReader reader, int index)
    {
        // NULL, and values that cannot be converted to a long, become 0 instead of throwing, so
        // one bad cell does not stop the read.
        if (reader.IsDBNull(index))
            return 0;
        try
        {
            return Convert.ToInt64(reader.GetValue(index), System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return 0;
        }
    }

    private static double Amount(SqliteDataReader reader, int index)
    {
        // Like Number, but for amounts: NULL or unconvertible values become 0.
        if (reader.IsDBNull(index))
            return 0;
        try
        {
            return Convert.ToDouble(reader.GetValue(index), System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Legacy codes for transaction types. Startup is the opening-balance type handled in
    /// MapTransactionType.
    /// </summary>
    private const long LegacyTypeDebit = 0;
    private const long LegacyTypeCredit = 1;
    private const long LegacyTypeTransfer = 2;
    private const long LegacyTypeStartup = 10;
    /// <summary>
    /// Legacy category type for income; every other category type is treated as expense.
    /// </summary>
    private const long LegacyCategoryIncome = 0;

    private sealed record LegacyAccount(
        long Id,
        string Name,
        long Type,
        string CurrencyCode);

    private sealed record LegacyCategory(
        long Id,
        string Name,
        long Type,
        long ParentId,
        string Color);

    private sealed record LegacyCurrency(
        long NumericCode,
        string Code,
        string Name,
        string Symbol);

    private sealed record LegacyVendor(
        long Id,
        string Name);

    /// <summary>
    /// StartDate holds a yyyymmdd number decoded by TryLegacyDate.
    /// </summary>
    private sealed record LegacyTransaction(
        string Title,
        string Comments,
        long Type,
        double Amount,
        long AccountId,
        long TargetAccountId,
        long CategoryId,
        long VendorId,
        long StartDate,
        bool IsChecked);

    /// <summary>
    /// Everything read from the database, held in memory so the temporary file can be deleted
    /// before any writing starts.
    /// </summary>
    private sealed record LegacyProject(
        string BaseCurrency,
        List<string> ProjectCurrencies,
        List<LegacyAccount> Accounts,
        List<LegacyCategory> Categories,
        List<LegacyCurrency> Currencies,
        List<LegacyVendor> Vendors,
        List<LegacyTransaction> Transactions);
}
