/*
 * Keeps, for each account, an array of end-of-day balances and, for each currency code, an array
 * of daily rates, both indexed by days since the window start, so that lookups are plain array
 * reads. Rebuild fills both arrays from stored transactions, virtual recurring transactions and
 * stored exchange rates. Balances are running sums of per-day deltas, and rates are filled forward
 * from each dated quote. Balance, Rate and the totals call EnsureCovers first, which lengthens
 * every array and applies only data dated after the old end. AddAmount and SetRate patch the
 * arrays in place.
 */
using System.Globalization;
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Repositories;

namespace Money_Calendar.Services;

/// <summary>
/// Precomputed per-account daily balances and per-currency daily exchange rates over a project
/// window that starts at the month of the earliest transaction and ends at the end of the month
/// <see cref="HorizonMonths"/> months after the later of the latest transaction and today.
/// Lookups past the window extend it on demand.
/// </summary>
public sealed class AmountsStore
{
    /// <summary>Months of coverage added past the last covered day.</summary>
    private const int HorizonMonths = 12;

    /// <summary>
    /// Stays false until Rebuild finishes, and EnsureCovers does nothing while it is false, so
    /// lookups past the default one-day window return 0 or NaN.
    /// </summary>
    private bool _built;

    /// <summary>
    /// Defaults describe a one-day window on today, so Index and _length agree before Rebuild runs.
    /// </summary>
    private DateOnly _start = DateOnly.FromDateTime(DateTime.Now);
    private DateOnly _end = DateOnly.FromDateTime(DateTime.Now);
    private int _length = 1;

    /// <summary>
    /// Keyed by account id; element i is the balance at the end of day _start + i, after all of
    /// that day's transactions.
    /// </summary>
    private readonly Dictionary<long, double[]> _balances = new();
    /// <summary>
    /// Keyed by the trimmed, upper-case currency code; NaN marks days before the first known quote.
    /// </summary>
    private readonly Dictionary<string, double[]> _rates = new();

    public static readonly AmountsStore Shared = new AmountsStore();

    private AmountsStore()
    {
    }

    public DateOnly ProjectStart => _start;

    public DateOnly ProjectEnd => _end;

    /// <summary>
    /// Zero-based offset from _start, negative before the window and possibly _length or more past
    /// _end; with _start on the 1st of a month, the 3rd gives 2.
    /// </summary>
    private int Index(DateOnly day) => day.DayNumber - _start.DayNumber;

    /// <summary>
    /// Replaces all data. _start must be set before SetEnd, because the length depends on it, and
    /// SetEnd must run before the builders, which allocate _length slots.
    /// </summary>
    public void Rebuild()
    {
        _balances.Clear();
        _rates.Clear();
        DateTime now = DateTime.Now;
        DateOnly today = DateOnly.FromDateTime(now);
        var earliest = TransactionRepository.EarliestTransactionYearMonth();
        _start = earliest.HasValue
            ? new DateOnly(earliest.Value.Year, earliest.Value.Month, 1)
            : new DateOnly(now.Year, now.Month, 1);

        long? latest = TransactionRepository.LatestTransactionDate();
        // A latest transaction on the 10th of month M, later than today, gives an end of the last
        // day of month M+12.
        DateOnly end = latest.HasValue ? LocalDayOf(latest.Value) : today;
        if (end < today)
        {
            end = today;
        }
        SetEnd(EndOfMonth(end.AddMonths(HorizonMonths)));
        BuildBalances();
        BuildRates();
        _built = true;
    }

    private void SetEnd(DateOnly end)
    {
        _end = end;
        // Both ends count, so a window covering one 31-day month has a length of 31.
        _length = _end.DayNumber - _start.DayNumber + 1;
    }

    private static DateOnly EndOfMonth(DateOnly day) =>
        new DateOnly(day.Year, day.Month, DateTime.DaysInMonth(day.Year, day.Month));

    /// <summary>
    /// Collects per-day deltas per account, then turns them into running sums. Only accounts listed
    /// in DataCenter get a balance array, and an account with no deltas gets all zeros.
    /// </summary>
    private void BuildBalances()
    {
        Dictionary<long, double[]> deltas = new();

        // Allocates a zeroed delta array the first time an account is seen.
        double[] DeltasFor(long accountId)
        {
            if (!deltas.TryGetValue(accountId, out double[]? values))
            {
                values = new double[_length];
                deltas[accountId] = values;
            }
            return values;
        }

        void Apply(long dateTimeUnix, TransactionType type, long accountId, long accountToId, double amount, double amountTo)
        {
            int index = Index(LocalDayOf(dateTimeUnix));
            // Transactions whose local day falls outside the window are dropped.
            if (index < 0 || index >= _length)
            {
                return;
            }
            switch (type)
            {
                case TransactionType.Income:
                    DeltasFor(accountId)[index] += amount;
                    break;
                case TransactionType.Expense:
                    DeltasFor(accountId)[index] -= amount;
                    break;
                // A transfer subtracts amount from the source and adds amountTo to the
                // destination, so the two sides can carry different figures.
                case TransactionType.Transfer:
                    DeltasFor(accountId)[index] -= amount;
                    DeltasFor(accountToId)[index] += amountTo;
                    break;
            }
        }

        long from = CalendarHelper.UnixTimeDayStart(_start.Year, _start.Month, _start.Day);
        long to = CalendarHelper.UnixTimeDayFinish(_end.Year, _end.Month, _end.Day);
        foreach (TransactionRepository.BalanceRow row in TransactionRepository.BalanceRows(from, to))
        {
            Apply(row.DateTimeUnix, row.Type, row.AccountId, row.AccountToId, row.Amount, row.AmountTo);
        }
        // Recurring virtual transactions are queried by DayKey integers rather than Unix times.
        foreach (DataTransaction transaction in RecurringRepository.VirtualTransactionsRange(DayKey(_start), DayKey(_end)))
        {
            Apply(transaction.DateTimeUnix, transaction.Type, transaction.AccountId, transaction.AccountToId, transaction.Amount, transaction.AmountTo);
        }

        foreach (DataAccount account in DataCenter.Shared.Accounts)
        {
            double[] balances = new double[_length];
            deltas.TryGetValue(account.Id, out double[]? accountDeltas);
            // Running sum, for example deltas [+100, 0, -30] give balances [100, 100, 70].
            double running = 0;
            for (int index = 0; index < _length; index++)
            {
                if (accountDeltas != null)
                {
                    running += accountDeltas[index];
                }
                balances[index] = running;
            }
            _balances[account.Id] = balances;
        }
    }

    private void BuildRates()
    {
        // Grouping by normalized code makes "usd " and "USD" share one array.
        foreach (IGrouping<string, DataExchangeRate> group in DataCenter.Shared.ExchangeRates.GroupBy(r => NormalizeCurrencyCode(r.CurrencyCode)))
        {
            double[] rates = new double[_length];
            Array.Fill(rates, double.NaN);
            _rates[group.Key] = rates;
            // An ordinal sort of yyyy-MM-dd strings is a date sort. Applying quotes oldest first
            // lets each SetRate fill forward until the next quote takes over, and rows with
            // unparseable dates are skipped.
            foreach (DataExchangeRate rate in group.OrderBy(r => r.RateDate, StringComparer.Ordinal))
            {
                if (TryParseRateDate(rate.RateDate, out DateOnly day))
                {
                    SetRate(group.Key, day, rate.Rate);
                }
            }
        }
    }

    /// <summary>
    /// Converts to the machine's local time zone before taking the date, so a transaction's day
    /// depends on the local offset.
    /// </summary>
    private static DateOnly LocalDayOf(long unixSeconds) =>
        DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime().DateTime);

    private static bool TryParseRateDate(string text, out DateOnly day) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);

    /// <summary>
    /// The 7th of March in year Y gives Y*10000 + 307.
    /// </summary>
    private static long DayKey(DateOnly day) => day.Year * 10000L + day.Month * 100L + day.Day;

    /// <summary>
    /// Adds delta to the given day and every later day, because balances are cumulative. A day
    /// before the window is clamped to index 0, a day past _end is ignored, and an unknown account
    /// gets a new zero array.
    /// </summary>
    public void AddAmount(long accountId, DateOnly day, double delta)
    {
        if (delta == 0)
        {
            return;
        }
        int from = Math.Max(0, Index(day));
        if (from >= _length)
        {
            return;
        }
        if (!_balances.TryGetValue(accountId, out double[]? balances))
        {
            balances = new double[_length];
            _balances[accountId] = balances;
        }
        for (int index = from; index < _length; index++)
        {
            balances[index] += delta;
        }
    }

    /// <summary>
    /// Writes the rate from the given day forward and stops at the first later day whose value
    /// differs from that day's old value. Carried-forward copies are replaced this way, while a
    /// later quote survives. Days before the window clamp to index 0, and days past _end are
    /// ignored.
    /// </summary>
    public void SetRate(string currencyCode, DateOnly day, double rate)
    {
        currencyCode = NormalizeCurrencyCode(currencyCode);
        int from = Index(day);
        if (from >= _length)
        {
            return;
        }
        if (from < 0)
        {
            from = 0;
        }
        if (!_rates.TryGetValue(currencyCode, out double[]? rates))
        {
            rates = new double[_length];
            Array.Fill(rates, double.NaN);
            _rates[currencyCode] = rates;
        }
        // For example, with [NaN, NaN, 2, 2], setting 1.5 at index 0 gives [1.5, 1.5, 2, 2],
        // because index 2 differs from the old NaN.
        double previous = rates[from];
        for (int index = from; index < _length; index++)
        {
            if (index > from && !SameRate(rates[index], previous))
            {
                break;
            }
            rates[index] = rate;
        }
    }

    /// <summary>
    /// Two NaN values count as the same, so a run of unset days is overwritten as one carried
    /// value.
    /// </summary>
    private static bool SameRate(double left, double right) =>
        double.IsNaN(left) ? double.IsNaN(right) : left.Equals(right);

    /// <summary>
    /// Extends the window if needed, then returns 0 for days before the window or for accounts
    /// without an array.
    /// </summary>
    public double Balance(long accountId, DateOnly day)
    {
        EnsureCovers(day);
        int index = Index(day);
        if (index < 0)
        {
            return 0;
        }
        if (!_balances.TryGetValue(accountId, out double[]? balances) || index >= balances.Length)
        {
            return 0;
        }
        return balances[index];
    }

    public double Balance(long accountId, int year, int month, int day) =>
        Balance(accountId, new DateOnly(year, month, day));

    public double Rate(string currencyCode, DateOnly day)
    {
        currencyCode = NormalizeCurrencyCode(currencyCode);
        // USD is always 1 regardless of stored data. ToBase's formula therefore treats each rate
        // as USD per unit of that currency.
        if (currencyCode == "USD")
        {
            return 1;
        }
        EnsureCovers(day);
        int index = Index(day);
        // NaN means no rate is known: the day is before the window, the currency has no quotes, or
        // no quote has been filled in yet.
        if (index < 0)
        {
            return double.NaN;
        }
        if (!_rates.TryGetValue(currencyCode, out double[]? rates) || index >= rates.Length)
        {
            return double.NaN;
        }
        return rates[index];
    }

    public double Rate(string currencyCode, int year, int month, int day) =>
        Rate(currencyCode, new DateOnly(year, month, day));

    /// <summary>
    /// Example: 100 in a currency with rate 1.1 and a base rate of 1.25 gives 100*1.1/1.25 = 88. A
    /// zero amount returns 0 even when no base currency is set.
    /// </summary>
    public double? ToBase(double amount, string currencyCode, DateOnly day)
    {
        if (amount == 0)
        {
            return 0;
        }
        currencyCode = NormalizeCurrencyCode(currencyCode);
        string baseCode = NormalizeCurrencyCode(DataSettings.Shared.BaseCurrencyCode);
        if (string.IsNullOrEmpty(baseCode))
        {
            return null;
        }
        if (currencyCode == baseCode)
        {
            return amount;
        }
        double rate = Rate(currencyCode, day);
        double baseRate = Rate(baseCode, day);
        // Returns null when either rate is missing or the base rate would make the division
        // meaningless.
        if (double.IsNaN(rate) || double.IsNaN(baseRate) || baseRate <= 0)
        {
            return null;
        }
        return amount * rate / baseRate;
    }

    private static string NormalizeCurrencyCode(string? currencyCode) =>
        currencyCode?.Trim().ToUpperInvariant() ?? "";

    /// <summary>
    /// A null accountIds means all accounts. Balances that cannot be converted are left out
    /// silently, so the sum may be partial; null is returned only when no base currency is set.
    /// </summary>
    public double? TotalInBase(DateOnly day, IReadOnlySet<long>? accountIds)
    {
        if (string.IsNullOrEmpty(DataSettings.Shared.BaseCurrencyCode))
        {
            return null;
        }
        double total = 0;
        foreach (DataAccount account in DataCenter.Shared.Accounts)
        {
            if (accountIds == null || accountIds.Contains(account.Id))
            {
                double? converted = ToBase(Balance(account.Id, day), account.CurrencyCode, day);
                if (converted.HasValue)
                {
                    total += converted.Value;
                }
            }
        }
        return total;
    }

    public double? TotalInBase(int year, int month, int day, IReadOnlySet<long>? accountIds) =>
        TotalInBase(new DateOnly(year, month, day), accountIds);

    /// <summary>
    /// One entry per day of the month, with index 0 for day 1. Returns null when no base currency
    /// is set or no account matches.
    /// </summary>
    public double[]? DailyTotalsInBase(int year, int month, IReadOnlySet<long>? accountIds)
    {
        if (string.IsNullOrEmpty(DataSettings.Shared.BaseCurrencyCode))
        {
            return null;
        }
        List<DataAccount> accounts = accountIds == null
            ? DataCenter.Shared.Accounts
            : DataCenter.Shared.Accounts.Where(a => accountIds.Contains(a.Id)).ToList();
        if (accounts.Count == 0)
        {
            return null;
        }
        int daysInMonth = DateTime.DaysInMonth(year, month);
        // A single extension to the month's last day keeps the per-day Balance and Rate calls from
        // each extending on their own.
        EnsureCovers(new DateOnly(year, month, daysInMonth));
        double[] totals = new double[daysInMonth];
        for (int dayOfMonth = 1; dayOfMonth <= daysInMonth; dayOfMonth++)
        {
            DateOnly day = new DateOnly(year, month, dayOfMonth);
            double total = 0;
            foreach (DataAccount account in accounts)
            {
                double? converted = ToBase(Balance(account.Id, day), account.CurrencyCode, day);
                if (converted.HasValue)
                {
                    total += converted.Value;
                }
            }
            totals[dayOfMonth - 1] = total;
        }
        return totals;
    }

    /// <summary>
    /// Grows the window to the end of the month HorizonMonths past the requested day. Existing
    /// arrays are lengthened, and only transactions and rates after the old end are applied, so
    /// nothing is counted twice.
    /// </summary>
    private void EnsureCovers(DateOnly day)
    {
        if (day <= _end || !_built)
        {
            return;
        }
        DateOnly previousEnd = _end;
        int previousLength = _length;
        SetEnd(EndOfMonth(day.AddMonths(HorizonMonths)));

        foreach (long accountId in _balances.Keys.ToList())
        {
            _balances[accountId] = Extend(_balances[accountId], previousLength);
        }
        foreach (string currencyCode in _rates.Keys.ToList())
        {
            _rates[currencyCode] = Extend(_rates[currencyCode], previousLength);
        }

        // Starting one second after the old last day ends keeps rows already in the arrays out of
        // this query.
        long from = CalendarHelper.UnixTimeDayFinish(previousEnd.Year, previousEnd.Month, previousEnd.Day) + 1;
        long to = CalendarHelper.UnixTimeDayFinish(_end.Year, _end.Month, _end.Day);
        foreach (TransactionRepository.BalanceRow row in TransactionRepository.BalanceRows(from, to))
        {
            ApplyIncremental(row.DateTimeUnix, row.Type, row.AccountId, row.AccountToId, row.Amount, row.AmountTo);
        }
        foreach (DataTransaction transaction in RecurringRepository.VirtualTransactionsRange(DayKey(previousEnd.AddDays(1)), DayKey(_end)))
        {
            ApplyIncremental(transaction.DateTimeUnix, transaction.Type, transaction.AccountId, transaction.AccountToId, transaction.Amount, transaction.AmountTo);
        }
        // Extended rate arrays carry the last rate forward. Only rates dated after the old end are
        // applied, in date order as in BuildRates (DataCenter holds them newest first), and each
        // one overrides that carried value from its own day onward.
        foreach (DataExchangeRate rate in DataCenter.Shared.ExchangeRates.OrderBy(r => r.RateDate, StringComparer.Ordinal))
        {
            if (TryParseRateDate(rate.RateDate, out DateOnly rateDay) && rateDay > previousEnd)
            {
                SetRate(rate.CurrencyCode, rateDay, rate.Rate);
            }
        }
    }

    /// <summary>
    /// Copies the old values and repeats the last old value into the new days. Balances thus
    /// continue from the closing balance, and rates continue from the last quote, or from NaN if
    /// there was none.
    /// </summary>
    private double[] Extend(double[] source, int previousLength)
    {
        double[] extended = new double[_length];
        Array.Copy(source, extended, Math.Min(source.Length, _length));
        double carried = previousLength > 0 ? source[previousLength - 1] : 0;
        for (int index = previousLength; index < _length; index++)
        {
            extended[index] = carried;
        }
        return extended;
    }

    /// <summary>
    /// Uses the same sign rules as Apply in BuildBalances, but goes through AddAmount so that each
    /// amount also reaches every later day.
    /// </summary>
    private void ApplyIncremental(long dateTimeUnix, TransactionType type, long accountId, long accountToId, double amount, double amountTo)
    {
        DateOnly day = LocalDayOf(dateTimeUnix);
        switch (type)
        {
            case TransactionType.Income:
                AddAmount(accountId, day, amount);
                break;
            case TransactionType.Expense:
                AddAmount(accountId, day, -amount);
                break;
            case TransactionType.Transfer:
                AddAmount(accountId, day, -amount);
                AddAmount(accountToId, day, amountTo);
                break;
        }
    }
}
