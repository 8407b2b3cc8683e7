/*
 * Stores recurring transaction rules in SQLite and keeps a cache table of their occurrence dates,
 * which it turns into planned placeholder transactions for one day or a date range. Rules are read
 * and written with positional parameters, and `RegenerateCache` or `RegenerateAllCaches` refill
 * the cache from `CalendarHelper.GenerateOccurrenceDates` via INSERT OR IGNORE. Rule writes leave
 * the cache alone, so a caller regenerates it after saving a rule whose `Id` is set. An occurrence
 * row can be moved to another day through `actual_date` or linked to a transaction, and once
 * linked it no longer appears as a virtual transaction.
 */
using Microsoft.Data.Sqlite;
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Services;
using System.Collections.Generic;
using System.Linq;

namespace Money_Calendar.Repositories
{
    public static class RecurringRepository
    {
        /// <summary>
        /// `MapRule` reads these same columns by name, so adding a column means changing this list,
        /// `MapRule`, `Insert` and `Update` together.
        /// </summary>
        const string RuleColumns =
            "id, title, type, account_id, account_to_id, category_id, amount, amount_to, " +
            "comments, payee, frequency, interval, start_date, end_date";

        /// <summary>
        /// Ends in an open WHERE clause so callers append "AND ..." conditions; `r.*` supplies
        /// every column `MapRule` needs, and the join gives one row per cached occurrence.
        /// </summary>
        const string OccurrenceJoinSelect =
            "SELECT r.*, o.occurrence_date, o.actual_date\r\n" +
            "FROM recurring_rules r\r\n" +
            "JOIN recurring_occurrences o ON o.rule_id = r.id\r\n" +
            "WHERE o.transaction_id = 0";

        /// <summary>
        /// Columns are looked up by name, which lets this serve both the `RuleColumns` select and
        /// the `r.*` join; stored integers are cast straight to the enums.
        /// </summary>
        static DataRecurringRule MapRule(SqliteDataReader r)
        {
            return new DataRecurringRule
            {
                Id = r.GetInt64(r.GetOrdinal("id")),
                Title = r.GetString(r.GetOrdinal("title")),
                Type = (TransactionType)r.GetInt64(r.GetOrdinal("type")),
                AccountId = r.GetInt64(r.GetOrdinal("account_id")),
                AccountToId = r.GetInt64(r.GetOrdinal("account_to_id")),
                CategoryId = r.GetInt64(r.GetOrdinal("category_id")),
                Amount = r.GetDouble(r.GetOrdinal("amount")),
                AmountTo = r.GetDouble(r.GetOrdinal("amount_to")),
                Comments = r.GetString(r.GetOrdinal("comments")),
                Payee = r.GetString(r.GetOrdinal("payee")),
                Frequency = (RecurrenceFrequency)r.GetInt64(r.GetOrdinal("frequency")),
                Interval = r.GetInt64(r.GetOrdinal("interval")),
                StartDate = r.GetString(r.GetOrdinal("start_date")),
                EndDate = r.GetString(r.GetOrdinal("end_date")),
            };
        }

        public static List<DataRecurringRule> LoadAll()
        {
            return SqliteDb.Shared.Query(
                $"SELECT {RuleColumns} FROM recurring_rules ORDER BY start_date", MapRule);
        }

        /// <summary>
        /// Values must follow the column order exactly, with enums stored as long; `id` is left out
        /// of the column list.
        /// </summary>
        public static long Insert(DataRecurringRule rule)
        {
            return SqliteDb.Shared.ExecuteInsert(
                "INSERT INTO recurring_rules " +
                "(title, type, account_id, account_to_id, category_id, amount, amount_to, " +
                "comments, payee, frequency, interval, start_date, end_date) " +
                "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                rule.Title, (long)rule.Type, rule.AccountId, rule.AccountToId,
                rule.CategoryId, rule.Amount, rule.AmountTo,
                rule.Comments, rule.Payee, (long)rule.Frequency, rule.Interval,
                rule.StartDate, rule.EndDate);
        }

        /// <summary>
        /// `rule.Id` comes last to bind the WHERE parameter; this does not touch cached
        /// occurrences, so a schedule change needs `RegenerateCache` afterwards.
        /// </summary>
        public static void Update(DataRecurringRule rule)
        {
            SqliteDb.Shared.Execute(
                "UPDATE recurring_rules SET title = ?, type = ?, account_id = ?, account_to_id = ?, " +
                "category_id = ?, amount = ?, amount_to = ?, comments = ?, payee = ?, " +
                "frequency = ?, interval = ?, start_date = ?, end_date = ? WHERE id = ?",
                rule.Title, (long)rule.Type, rule.AccountId, rule.AccountToId,
                rule.CategoryId, rule.Amount, rule.AmountTo,
                rule.Comments, rule.Payee, (long)rule.Frequency, rule.Interval,
                rule.StartDate, rule.EndDate, rule.Id);
        }

        public static void Delete(long id)
        {
            // All occurrence rows of the rule are removed too, including those linked to
            // transactions.
            SqliteDb.Shared.Execute("DELETE FROM recurring_rules WHERE id = ?", id);
            SqliteDb.Shared.Execute("DELETE FROM recurring_occurrences WHERE rule_id = ?", id);
        }

        // A rule's occurrences depend on the rule's schedule, so they are
        // cached (see recurring_occurrences) and recomputed on demand — the
        // unrecorded ("transaction_id = 0") rows for one rule, or for the
        // whole table.
        public static void RegenerateCache(DataRecurringRule rule)
        {
            // Unlike `RegenerateAllCaches`, this also drops this rule's moved but unrecorded rows,
            // and they come back without an `actual_date` value; linked rows stay.
            SqliteDb.Shared.Execute(
                "DELETE FROM recurring_occurrences WHERE rule_id = ? AND transaction_id = 0", rule.Id);
            InsertOccurrences(OccurrenceRows(rule));
        }

        public static void RegenerateAllCaches()
        {
            // Only unrecorded occurrences that were not moved are dropped; rows linked to a
            // transaction or moved to another day stay, and the following INSERT OR IGNORE skips
            // their dates so they are not duplicated.
            SqliteDb.Shared.Execute("DELETE FROM recurring_occurrences WHERE transaction_id = 0 AND actual_date = 0");
            // Every rule's dates are flattened into one batch for a single insert call.
            InsertOccurrences(LoadAll().SelectMany(OccurrenceRows));
        }

        /// <summary>
        /// Each row is [rule id, date], matching the two INSERT parameters; dates are numbers that
        /// `BuildVirtualTransaction` later reads as yyyyMMdd.
        /// </summary>
        static IEnumerable<object[]> OccurrenceRows(DataRecurringRule rule)
        {
            return CalendarHelper.GenerateOccurrenceDates(rule.StartDate, rule.EndDate,
                    rule.Frequency, rule.Interval)
                .Select(date => new object[] { rule.Id, (long)date });
        }

        // INSERT OR IGNORE leaves existing rows — and any materialized link —
        // untouched.
        static void InsertOccurrences(IEnumerable<object[]> rows)
        {
            SqliteDb.Shared.ExecuteBatch(
                "INSERT OR IGNORE INTO recurring_occurrences (rule_id, occurrence_date) VALUES (?, ?)",
                rows);
        }

        /// <summary>
        /// Rows are matched by the scheduled `occurrence_date`, not the current placement; writing
        /// 0 puts the occurrence back on its scheduled day, because placement uses `actual_date`
        /// only when it is non-zero.
        /// </summary>
        public static void UpdateOccurrenceDate(long ruleId, int occurrenceDate, int actualDate)
        {
            SqliteDb.Shared.Execute(
                "UPDATE recurring_occurrences SET actual_date = ? WHERE rule_id = ? AND occurrence_date = ?",
                actualDate, ruleId, occurrenceDate);
        }

        /// <summary>
        /// A non-zero `transactionId` removes the row from the virtual queries and from both cache
        /// deletes.
        /// </summary>
        public static void LinkOccurrenceToTransaction(long ruleId, int occurrenceDate, long transactionId)
        {
            SqliteDb.Shared.Execute(
                "UPDATE recurring_occurrences SET transaction_id = ? WHERE rule_id = ? AND occurrence_date = ?",
                transactionId, ruleId, occurrenceDate);
        }

        // The cache yields raw occurrence rows; the actual_date (manual move)
        // wins over the scheduled occurrence_date for placement.
        static DataTransaction BuildVirtualTransaction(SqliteDataReader r, long virtualIndex)
        {
            var rule = MapRule(r);
            long occurrenceDate = r.GetInt64(r.GetOrdinal("occurrence_date"));
            long actualDate = r.GetInt64(r.GetOrdinal("actual_date"));

            // Example: `actual_date` 0 and `occurrence_date` 20240315 give placement 20240315,
            // which splits into year 2024, month 3, day 15.
            int placementInt = actualDate != 0 ? (int)actualDate : (int)occurrenceDate;

            int pYear = placementInt / 10000;
            int pMonth = (placementInt / 100) % 100;
            int pDay = placementInt % 100;
            var dateTimeUnix = CalendarHelper.UnixTimeDayStart(pYear, pMonth, pDay);

            // The negative index stands in for `Id`, while `OccurrenceDate` keeps the scheduled
            // date so `UpdateOccurrenceDate` and `LinkOccurrenceToTransaction` can find the row
            // later.
            var t = new DataTransaction
            {
                Id = virtualIndex,
                Title = rule.Title,
                DateTimeUnix = dateTimeUnix,
                Comments = rule.Comments,
                Payee = rule.Payee,
                State = TransactionState.Planned,
                Type = rule.Type,
                AccountId = rule.AccountId,
                AccountToId = rule.AccountToId,
                Amount = rule.Amount,
                AmountTo = rule.AmountTo,
                RecurringRuleId = rule.Id,
                IsVirtual = true,
                OccurrenceDate = (int)occurrenceDate
            };

            // Transfers get no items; other types get one item carrying the rule's category and
            // the full amount.
            if (rule.Type != TransactionType.Transfer)
            {
                t.Items =
                [
                    new DataTrsItem
                    {
                        Id = 0,
                        TransactionId = 0,
                        CategoryId = rule.CategoryId,
                        Name = "",
                        Amount = rule.Amount,
                    }
                ];
            }

            return t;
        }

        public static List<DataTransaction> VirtualTransactionsForMonth(string startDate, string endDate)
        {
            // "2024-03-01" becomes 20240301 so it can be compared with the integer dates; text
            // that is not digits once the dashes are removed makes `long.Parse` throw.
            long startInt = long.Parse(startDate.Replace("-", ""));
            long endInt = long.Parse(endDate.Replace("-", ""));
            return VirtualTransactionsRange(startInt, endInt);
        }

        public static List<DataTransaction> VirtualTransactionsRange(long startInt, long endInt)
        {
            // The lambda captures this counter and decrements it per row, giving ids -1, -2, …
            // that are unique within one result but restart at -1 on every call.
            long virtualIndex = -1;

            // Only unrecorded occurrences (transaction_id = 0) are returned as
            // virtual rows. A row stops surfacing here once it is linked to a
            // real transaction.
            //
            // The window uses the placement date (actual_date when the user
            // has moved the occurrence, otherwise occurrence_date).
            return SqliteDb.Shared.Query(
                $"{OccurrenceJoinSelect}" +
                "  AND COALESCE(NULLIF(o.actual_date, 0), o.occurrence_date) >= ?\r\n" +
                "  AND COALESCE(NULLIF(o.actual_date, 0), o.occurrence_date) <= ?\r\n" +
                "ORDER BY COALESCE(NULLIF(o.actual_date, 0), o.occurrence_date)",
                r => BuildVirtualTransaction(r, virtualIndex--),
                startInt, endInt);
        }

        public static List<DataTransaction> VirtualTransactions(string date)
        {
            // Parsed the same way as in `VirtualTransactionsForMonth`, e.g. "2024-03-15" to
            // 20240315.
            long dateInt = long.Parse(date.Replace("-", ""));
            long virtualIndex = -1;

            // Same filter as the range query above, for a single day.
            return SqliteDb.Shared.Query(
                $"{OccurrenceJoinSelect}" +
                "  AND COALESCE(NULLIF(o.actual_date, 0), o.occurrence_date) = ?",
                r => BuildVirtualTransaction(r, virtualIndex--),
                dateInt);
        }
    }
}
