/*
 * Fills the app's stores with demo data in a fixed order. Settings and existing data are loaded
 * first, then two extra accounts in non-base currencies are added, and exchange rates and payees
 * are seeded. Recurring rules starting in the previous month are inserted next, and each of their
 * occurrences up to today is written as a Done transaction linked back to its rule. The same list
 * of one-off transactions is then written twice, once for the previous month and once for the
 * current one. Accounts and categories are resolved through string-keyed dictionaries built once
 * in Generate and passed to every step, so a missing name throws KeyNotFoundException.
 */
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;

namespace Money_Calendar.Data;

/// <summary>
/// Seeds realistic sample data so the calendar can be eyeballed at a glance:
/// extra accounts, exchange rates, payees, recurring rules and one-off transactions.
///
/// The data covers the previous month and the current month:
///   previous month  — every one-off transaction Done
///   current month   — until today Done, days after today Scheduled
///   recurring rules — every occurrence up to today confirmed as Done
/// </summary>
public static class SampleDataSeeder
{
    /// <summary>
    /// Expects the default Cash and Bank Card accounts and the named categories to exist already.
    /// Accounts, payees, rules and transactions are inserted again on every call.
    /// </summary>
    public static void Generate()
    {
        // Both loads must come before BaseCurrencyCode, Categories and Accounts are read below.
        DataSettings.Shared.LoadSettings();
        DataCenter.Shared.LoadData();
        var baseCurrency = DataSettings.Shared.BaseCurrencyCode;

        var now = DateTime.Now;
        var (prevYear, prevMonth) = CalendarHelper.AddMonths(now.Year, now.Month, -1);
        // First day of the previous month. It serves as the date of the seeded rates and as the
        // month in which every rule starts.
        var monthStartIso = CalendarHelper.ToIsoDate(new DateTime(prevYear, prevMonth, 1));
        // Rebuilt from year, month and day so the time of day is dropped.
        var todayIso = CalendarHelper.ToIsoDate(new DateTime(now.Year, now.Month, now.Day));

        var accounts = CreateAccounts(baseCurrency, monthStartIso, out var extraCurrencies);
        SeedExchangeRates(baseCurrency, extraCurrencies, monthStartIso);
        SeedPayees();

        // Categories are split by type, so one name may exist as both income and expense. A
        // repeated name within one type makes ToDictionary throw.
        var expenseCategories = DataCenter.Shared.Categories
            .Where(c => c.Type == (long)TransactionType.Expense)
            .ToDictionary(c => c.Name, c => c.Id);
        var incomeCategories = DataCenter.Shared.Categories
            .Where(c => c.Type == (long)TransactionType.Income)
            .ToDictionary(c => c.Name, c => c.Id);

        var rules = CreateRecurringRules(accounts, expenseCategories, incomeCategories, monthStartIso);

        // Runs after all rules are inserted and before their occurrences are confirmed and linked.
        RecurringRepository.RegenerateAllCaches();

        // Every rule occurrence already in the past becomes a finalized transaction.
        ConfirmPastOccurrences(rules, todayIso);

        // No today is passed, so every previous-month transaction is Done.
        CreateOneOffTransactions(accounts, expenseCategories, incomeCategories, prevYear, prevMonth);
        // Passing today marks days after it in the current month as Planned.
        CreateOneOffTransactions(accounts, expenseCategories, incomeCategories, now.Year, now.Month, now.Day);
    }

    // ---- Fixed Data ----

    private static readonly Dictionary<string, double> ApproxUsdRates = new()
    {
        ["USD"] = 1.0,
        ["EUR"] = 1.08,
        ["GBP"] = 1.27,
        ["JPY"] = 0.0067,
        ["CNY"] = 0.14,
        ["RUB"] = 0.011,
        ["CAD"] = 0.73,
        ["AUD"] = 0.66,
        ["CHF"] = 1.13,
        ["INR"] = 0.012,
    };

    /// <summary>
    /// Stored as payee records. Rules and transactions below carry the payee only as a matching
    /// plain string.
    /// </summary>
    private static readonly string[] PayeeNames = new[]
    {
        "Acme Corp", "Green Valley Apartments", "Netflix", "City Fitness Club",
        "Whole Foods Market", "SafeDrive Insurance", "Starbucks", "Amazon",
        "Shell Gas Station", "Local Bistro", "Web Design Client", "City Salon",
        "Skyline Airlines", "Cinema City", "Family", "Online Course Platform",
        "City Pharmacy", "European Boutique",
    };

    /// <summary>
    /// AccountKey must be a key of the dictionary returned by CreateAccounts. StartDay is a day
    /// within the previous month.
    /// </summary>
    private sealed record RuleDef(
        string Title, TransactionType Type, RecurrenceFrequency Frequency, int StartDay,
        string AccountKey, string CategoryName, double Amount, string Payee);

    /// <summary>
    /// None of these is a Transfer. Every StartDay is at most 15, so the start date exists in any
    /// month.
    /// </summary>
    private static readonly RuleDef[] RuleDefs =
    {
        new("Salary", TransactionType.Income, RecurrenceFrequency.Monthly, 1, "BankCard", "Salary", 4200.0, "Acme Corp"),
        new("Rent", TransactionType.Expense, RecurrenceFrequency.Monthly, 5, "BankCard", "Housing", 1350.0, "Green Valley Apartments"),
        new("Gym Membership", TransactionType.Expense, RecurrenceFrequency.Monthly, 3, "BankCard", "Health", 45.0, "City Fitness Club"),
        new("Streaming Subscription", TransactionType.Expense, RecurrenceFrequency.Monthly, 10, "BankCard", "Entertainment", 15.99, "Netflix"),
        new("Weekly Groceries", TransactionType.Expense, RecurrenceFrequency.Weekly, 1, "Cash", "Food & Dining", 85.0, "Whole Foods Market"),
        new("Car Insurance", TransactionType.Expense, RecurrenceFrequency.Yearly, 15, "BankCard", "Transport", 600.0, "SafeDrive Insurance"),
        new("Morning Coffee", TransactionType.Expense, RecurrenceFrequency.Daily, 1, "Cash", "Food & Dining", 4.50, "Starbucks"),
    };

    /// <summary>
    /// CategoryName may be null only for Transfer, and ToAccountKey is read only for Transfer.
    /// </summary>
    private sealed record OneOffDef(
        int Day, TransactionType Type, string? CategoryName, string Payee, string Title,
        double Amount, string AccountKey, string? ToAccountKey = null);

    /// <summary>
    /// Every Day is at most 28, so new DateTime is valid in any month, February included.
    /// </summary>
    private static readonly OneOffDef[] OneOffDefs =
    {
        new(2, TransactionType.Expense, "Shopping", "Amazon", "Amazon purchase", 62.40, "BankCard"),
        new(4, TransactionType.Expense, "Transport", "Shell Gas Station", "Gas fill-up", 38.50, "Cash"),
        new(6, TransactionType.Expense, "Food & Dining", "Local Bistro", "Dinner out", 54.00, "BankCard"),
        new(8, TransactionType.Income, "Freelance", "Web Design Client", "Freelance project payment", 350.0, "BankCard"),
        new(9, TransactionType.Expense, "Personal Care", "City Salon", "Haircut", 40.0, "Cash"),
        new(12, TransactionType.Expense, "Shopping", "Amazon", "Amazon purchase", 89.99, "BankCard"),
        new(14, TransactionType.Transfer, null, "", "Transfer to savings", 500.0, "BankCard", ToAccountKey: "Savings"),
        new(16, TransactionType.Expense, "Travel", "Skyline Airlines", "Flight booking", 250.0, "Travel"),
        new(18, TransactionType.Expense, "Entertainment", "Cinema City", "Movie night", 24.0, "Cash"),
        new(20, TransactionType.Income, "Gift", "Family", "Birthday gift", 100.0, "Cash"),
        new(22, TransactionType.Expense, "Education", "Online Course Platform", "Online course", 29.99, "BankCard"),
        new(25, TransactionType.Expense, "Other Expenses", "City Pharmacy", "Pharmacy", 18.75, "Cash"),
        new(27, TransactionType.Expense, "Shopping", "European Boutique", "Souvenir shopping", 45.0, "Savings"),
        new(28, TransactionType.Expense, "Food & Dining", "Local Bistro", "Dinner out", 60.0, "BankCard"),
    };

    // ---- Steps ----

    private static Dictionary<string, DataAccount> CreateAccounts(string baseCurrency, string rateDate, out string[] extraCurrencies)
    {
        // The Cash and Bank Card accounts already exist among the defaults.
        extraCurrencies = new[] { "USD", "EUR", "GBP" }.Where(c => c != baseCurrency).Take(2).ToArray();

        // extraCurrencies always holds two codes, because removing at most one match for the base
        // from three distinct candidates leaves at least two. For example, base EUR yields USD
        // then GBP, so Savings is USD and Travel Card is GBP.
        var savings = new DataAccount
        {
            Name = "Savings",
            CurrencyCode = extraCurrencies[0],
            Icon = AccountType.Savings.Icon(),
            AccountType = AccountType.Savings,
        };
        // The returned Id is stored on the object because later steps write account.Id into rules
        // and transactions.
        savings.Id = AccountRepository.Insert(savings);

        var travel = new DataAccount
        {
            Name = "Travel Card",
            CurrencyCode = extraCurrencies[1],
            Icon = AccountType.CreditCard.Icon(),
            AccountType = AccountType.CreditCard,
        };
        travel.Id = AccountRepository.Insert(travel);

        // First throws if a default account was renamed or deleted. The lookup uses the display
        // name "Bank Card", while the dictionary key is "BankCard".
        var cash = DataCenter.Shared.Accounts.First(a => a.Name == "Cash");
        var bankCard = DataCenter.Shared.Accounts.First(a => a.Name == "Bank Card");

        return new Dictionary<string, DataAccount>
        {
            ["Cash"] = cash,
            ["BankCard"] = bankCard,
            ["Savings"] = savings,
            ["Travel"] = travel,
        };
    }

    /// <summary>
    /// Rates are USD per unit of the currency, which matches the amount * fromRate / toRate
    /// conversion used for transfers. USD is skipped as the 1.0 reference. For example, base EUR
    /// with extras USD and GBP upserts GBP 1.27 and EUR 1.08.
    /// </summary>
    private static void SeedExchangeRates(string baseCurrency, string[] extraCurrencies, string rateDate)
    {
        var currencies = extraCurrencies.Append(baseCurrency).Distinct();
        foreach (var code in currencies.Where(c => c != "USD"))
        {
            // A base currency missing from the table is seeded at 1.0, i.e. treated as equal to
            // USD.
            var rate = ApproxUsdRates.TryGetValue(code, out var value) ? value : 1.0;
            ExchangeRateRepository.Upsert(new DataExchangeRate
            {
                RateDate = rateDate,
                CurrencyCode = code,
                Rate = rate,
            });
        }
    }

    private static void SeedPayees()
    {
        foreach (var name in PayeeNames)
            PayeeRepository.Insert(new DataPayee { Name = name });
    }

    private static List<DataRecurringRule> CreateRecurringRules(
        Dictionary<string, DataAccount> accounts,
        Dictionary<string, long> expenseCategories,
        Dictionary<string, long> incomeCategories,
        string monthStartIso)
    {
        // Parsed back from the ISO string so each rule can put its own StartDay into that year and
        // month.
        var monthStart = DateTime.Parse(monthStartIso);
        var rules = new List<DataRecurringRule>();

        foreach (var def in RuleDefs)
        {
            // Any type other than Income looks in the expense categories.
            var categoryId = def.Type == TransactionType.Income
                ? incomeCategories[def.CategoryName]
                : expenseCategories[def.CategoryName];
            // Interval 1 repeats every single day, week, month or year, depending on Frequency.
            var rule = new DataRecurringRule
            {
                Title = def.Title,
                Type = def.Type,
                AccountId = accounts[def.AccountKey].Id,
                CategoryId = categoryId,
                Amount = def.Amount,
                Payee = def.Payee,
                Frequency = def.Frequency,
                Interval = 1,
                StartDate = CalendarHelper.ToIsoDate(new DateTime(monthStart.Year, monthStart.Month, def.StartDay)),
                EndDate = "",
            };
            // Id is kept on the rule because ConfirmPastOccurrences writes it into RecurringRuleId
            // and into the occurrence link.
            rule.Id = RecurringRepository.Insert(rule);
            rules.Add(rule);
        }

        return rules;
    }

    private static void ConfirmPastOccurrences(List<DataRecurringRule> rules, string todayIso)
    {
        foreach (var rule in rules)
        {
            // Occurrences from the rule's start through today, inclusive of the range given by
            // todayIso.
            var dates = CalendarHelper.GenerateOccurrenceDates(rule.StartDate, todayIso, rule.Frequency, rule.Interval, 10);
            foreach (var dateInt in dates)
            {
                // Each occurrence date is packed as year * 10000 + month * 100 + day and unpacked
                // here by division and remainder.
                var year = dateInt / 10000;
                var month = (dateInt / 100) % 100;
                var day = dateInt % 100;

                // AccountToId and AmountTo are copied from the rule, though none of the rules
                // created here sets them.
                var transaction = new DataTransaction
                {
                    Title = rule.Title,
                    DateTimeUnix = CalendarHelper.UnixTimeDayStart(year, month, day),
                    Payee = rule.Payee,
                    State = TransactionState.Done,
                    Type = rule.Type,
                    AccountId = rule.AccountId,
                    AccountToId = rule.AccountToId,
                    Amount = rule.Amount,
                    AmountTo = rule.AmountTo,
                    RecurringRuleId = rule.Id,
                };
                var transactionId = TransactionRepository.InsertTransaction(transaction);

                // A transfer has no category, so it gets no category item. Other types get one
                // item carrying the whole amount.
                if (rule.Type != TransactionType.Transfer)
                {
                    TransactionRepository.InsertTrsItem(new DataTrsItem
                    {
                        TransactionId = transactionId,
                        CategoryId = rule.CategoryId,
                        Name = "",
                        Amount = rule.Amount,
                    });
                }

                // Ties this occurrence date of the rule to the transaction just created for it.
                RecurringRepository.LinkOccurrenceToTransaction(rule.Id, dateInt, transactionId);
            }
        }
    }

    // today = null: every day Done; otherwise days after today are Scheduled.
    private static void CreateOneOffTransactions(
        Dictionary<string, DataAccount> accounts,
        Dictionary<string, long> expenseCategories,
        Dictionary<string, long> incomeCategories,
        int year, int month, int? today = null)
    {
        foreach (var def in OneOffDefs)
        {
            var date = new DateTime(year, month, def.Day);
            var dateUnix = CalendarHelper.UnixTimeDayStart(year, month, def.Day);
            // With today = 15 in the current month, the day-14 transfer is Done and the day-16
            // flight is Planned. With today null, every def is Done.
            var state = today == null || def.Day <= today.Value ? TransactionState.Done : TransactionState.Planned;
            var account = accounts[def.AccountKey];

            if (def.Type == TransactionType.Transfer)
            {
                // The null-forgiving operator relies on every Transfer def giving ToAccountKey.
                var toAccount = accounts[def.ToAccountKey!];
                var dateIso = CalendarHelper.ToIsoDate(date);
                // A currency with no effective rate on that date counts as 1.0, the same as USD.
                var fromRate = ExchangeRateRepository.EffectiveRate(account.CurrencyCode, dateIso) ?? 1.0;
                var toRate = ExchangeRateRepository.EffectiveRate(toAccount.CurrencyCode, dateIso) ?? 1.0;
                // Converts through USD and rounds to cents. For example, 500 from a 1.08 account
                // to a 1.27 account gives 540 / 1.27 = 425.1968, which rounds to 425.20.
                var amountTo = Math.Round(def.Amount * fromRate / toRate, 2);
                var transaction = new DataTransaction
                {
                    Title = def.Title,
                    DateTimeUnix = dateUnix,
                    State = state,
                    Type = TransactionType.Transfer,
                    AccountId = account.Id,
                    AccountToId = toAccount.Id,
                    Amount = def.Amount,
                    AmountTo = amountTo,
                };
                // Transfers are saved without a payee or category item, and their id is not
                // needed.
                TransactionRepository.InsertTransaction(transaction);
            }
            else
            {
                var categoryId = def.Type == TransactionType.Income
                    ? incomeCategories[def.CategoryName!]
                    : expenseCategories[def.CategoryName!];
                var transaction = new DataTransaction
                {
                    Title = def.Title,
                    DateTimeUnix = dateUnix,
                    Payee = def.Payee,
                    State = state,
                    Type = def.Type,
                    AccountId = account.Id,
                    Amount = def.Amount,
                };
                var transactionId = TransactionRepository.InsertTransaction(transaction);
                // One item holds the full amount with the def's category, mirroring what
                // ConfirmPastOccurrences writes for rule occurrences.
                TransactionRepository.InsertTrsItem(new DataTrsItem
                {
                    TransactionId = transactionId,
                    CategoryId = categoryId,
                    Name = "",
                    Amount = def.Amount,
                });
            }
        }
    }
}
