/*
 * Reads and writes transactions and their line items through the shared SQLite connection, using
 * positional ? parameters. Full reads share one column list and one row mapper, and the mapper
 * runs a further query for each row's items, so loading N transactions issues N+1 queries. The
 * narrower projections (balance and dedup rows) skip items and read columns by position. State
 * updates compare dates with the start of today in local time. Deletion clears items, the row and
 * recurring-occurrence links, and the import helpers gather per-account external ids and FITID
 * tags for duplicate checks.
 */
namespace Money_Calendar.Repositories;

using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Services;

public static class TransactionRepository
{
  /// <summary>
  /// Every full-row SELECT uses this list, and MapTransaction reads these columns by name, so a
  /// column added here must also be read there.
  /// </summary>
  private const string TrsColumns =
    "id, title, date_time, comments, payee, state, type, " +
    "account_id, account_to_id, amount, amount_to, " +
    "recurring_rule_id, ext_id";

  /// <summary>
  /// Items are fetched with their own query per transaction, so callers that only need amounts and
  /// dates should use BalanceRows or DedupRows instead.
  /// </summary>
  private static DataTransaction MapTransaction(SqliteDataReader r)
  {
    var id = r.GetInt64(r.GetOrdinal("id"));
    return new DataTransaction
    {
      Id              = id,
      Title           = r.GetString(r.GetOrdinal("title")),
      DateTimeUnix    = r.GetInt64(r.GetOrdinal("date_time")),
      Comments        = r.GetString(r.GetOrdinal("comments")),
      Payee           = r.GetString(r.GetOrdinal("payee")),
      State           = (TransactionState)r.GetInt64(r.GetOrdinal("state")),
      Type            = (TransactionType)r.GetInt64(r.GetOrdinal("type")),
      AccountId       = r.GetInt64(r.GetOrdinal("account_id")),
      AccountToId     = r.GetInt64(r.GetOrdinal("account_to_id")),
      Amount          = r.GetDouble(r.GetOrdinal("amount")),
      AmountTo        = r.GetDouble(r.GetOrdinal("amount_to")),
      RecurringRuleId = r.GetInt64(r.GetOrdinal("recurring_rule_id")),
      ExtId           = r.GetString(r.GetOrdinal("ext_id")),
      Items           = LoadTrsItems(id),
    };
  }

  /// <summary>Year and calendar month (1–12) of the oldest dated transaction (local calendar), if any.</summary>
  public static (int Year, int Month)? EarliestTransactionYearMonth()
  {
    var minUnix = SqliteDb.Shared.QuerySingle(
        @"SELECT MIN(date_time) AS min_dt FROM transactions",
        r => r.IsDBNull(0) ? (long?)null : r.GetInt64(0));
    // Both a NULL result from an empty table and a timestamp of zero or below count as no data, so
    // a row stored with date_time 0 never yields a year and month.
    if (minUnix is not (> 0L))
      return null;

    // The month is taken after converting to local time, so a timestamp just before midnight UTC
    // can fall in the next or previous month depending on the machine's offset.
    var local = DateTimeOffset.FromUnixTimeSeconds(minUnix.Value).ToLocalTime().DateTime;
    return (local.Year, local.Month);
  }

  public static List<DataTransaction> LoadTransactions()
  {
    return SqliteDb.Shared.Query(
        $"SELECT {TrsColumns} FROM transactions ORDER BY date_time",
        MapTransaction);
  }

  /// <summary>
  /// Load transactions within date range (inclusive on both ends).
  /// from/to: Unix timestamps
  /// </summary>
  public static List<DataTransaction> Transactions(long from, long to)
  {
    // Both bounds are inclusive, so covering one whole day needs the day's start and its last
    // second, not the next day's start.
    return SqliteDb.Shared.Query(
        $"SELECT {TrsColumns} FROM transactions WHERE date_time >= ? AND date_time <= ? ORDER BY date_time",
        MapTransaction,
        from, to);
  }

  /// <summary>
  /// BalanceRows fills this by column position, so the field order must match the SELECT column
  /// order 0 to 5.
  /// </summary>
  public readonly record struct BalanceRow(
      long DateTimeUnix,
      TransactionType Type,
      long AccountId,
      long AccountToId,
      double Amount,
      double AmountTo);

  public static List<BalanceRow> BalanceRows(long from, long to)
  {
    return SqliteDb.Shared.Query(
        "SELECT date_time, type, account_id, account_to_id, amount, amount_to " +
        "FROM transactions WHERE date_time >= ? AND date_time <= ? ORDER BY date_time",
        r => new BalanceRow(
            r.GetInt64(0),
            (TransactionType)r.GetInt64(1),
            r.GetInt64(2),
            r.GetInt64(3),
            r.GetDouble(4),
            r.GetDouble(5)),
        from, to);
  }

  /// <summary>Unix timestamp of the most recent transaction, or null if none exist.</summary>
  public static long? LatestTransactionDate()
  {
    // MAX over an empty table yields one row holding NULL, which is mapped to null here; unlike
    // EarliestTransactionYearMonth, a zero timestamp is returned as is.
    return SqliteDb.Shared.QuerySingle(
        @"SELECT MAX(date_time) AS max_dt FROM transactions",
        r => r.IsDBNull(0) ? (long?)null : r.GetInt64(0));
  }

  public static DataTransaction? LoadTransactionById(long transactionId)
  {
    return SqliteDb.Shared.QuerySingle(
        $"SELECT {TrsColumns} FROM transactions WHERE id = ?",
        MapTransaction,
        transactionId);
  }

  /// <summary>Inserts trs and returns new DB id.</summary>
  /// <exception cref="SqliteException"/>
  public static long InsertTransaction(DataTransaction trs)
  {
    // Id and Items on trs are not written; insert each item afterwards with InsertTrsItem, setting
    // its TransactionId to the id returned here.
    return SqliteDb.Shared.ExecuteInsert(
        "INSERT INTO transactions " +
        "(title, date_time, comments, payee, state, type, " +
        "account_id, account_to_id, amount, amount_to, recurring_rule_id, ext_id) " +
        "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
        trs.Title, trs.DateTimeUnix, trs.Comments, trs.Payee,
        (long)trs.State, (long)trs.Type, trs.AccountId, trs.AccountToId,
        trs.Amount, trs.AmountTo, trs.RecurringRuleId, trs.ExtId);
  }

  public static List<DataTrsItem> LoadTrsItems(long transactionId)
  {
    return SqliteDb.Shared.Query(
        "SELECT id, transaction_id, category_id, name, amount FROM trs_items WHERE transaction_id = ?",
        r => new DataTrsItem
        {
          Id = r.GetInt64(r.GetOrdinal("id")),
          TransactionId = r.GetInt64(r.GetOrdinal("transaction_id")),
          CategoryId = r.GetInt64(r.GetOrdinal("category_id")),
          Name = r.GetString(r.GetOrdinal("name")),
          Amount = r.GetDouble(r.GetOrdinal("amount")),
        },
        transactionId);
  }

  /// <summary>Inserts a single trs_item and returns new DB id.</summary>
  /// <exception cref="SqliteException"/>
  public static long InsertTrsItem(DataTrsItem item)
  {
    // item.TransactionId must already hold the parent's id from InsertTransaction.
    return SqliteDb.Shared.ExecuteInsert(
        "INSERT INTO trs_items (transaction_id, category_id, name, amount) " +
        "VALUES (?, ?, ?, ?)",
        item.TransactionId, item.CategoryId, item.Name, item.Amount);
  }

  /// <summary>Marks all pending transactions with past dates as Missed on startup.</summary>
  public static void MarkMissedTransactions()
  {
    var now = DateTime.Now;
    long todayUnix = CalendarHelper.UnixTimeDayStart(now.Year, now.Month, now.Day);
    // Only rows dated strictly before today's local start change, so a transaction at exactly
    // midnight today keeps its state.
    SqliteDb.Shared.Execute(
        "UPDATE transactions SET state = 2 WHERE state = 1 AND date_time < ?",
        todayUnix);
  }

  /// <summary>Updates a transaction's completion state. Saves to database immediately.
  /// If marking as incomplete and the date has passed, marks as Missed instead of Pending.</summary>
  public static void UpdateTransactionCompletion(
      DataTransaction transaction, bool isCompleted)
  {
    var now = DateTime.Now;
    long todayUnix = CalendarHelper.UnixTimeDayStart(now.Year, now.Month, now.Day);

    TransactionState newState;
    if (isCompleted)
    {
      newState = TransactionState.Done;
    }
    else
    {
      // Marking as incomplete - check if date has passed
      if (transaction.DateTimeUnix < todayUnix)
      {
        newState = TransactionState.Missed;
      }
      else
      {
        newState = TransactionState.Planned;
      }
    }

    UpdateTransactionState(transaction.Id, newState);
  }

  /// <summary>Updates only a transaction's date (for drag operation).</summary>
  public static void UpdateTransactionDate(
      long id, long newDateTime)
  {
    // Only the date changes; the state is not re-evaluated, so dragging a planned transaction into
    // the past leaves it planned until MarkMissedTransactions runs.
    SqliteDb.Shared.Execute(
        "UPDATE transactions SET date_time = ? WHERE id = ?",
        newDateTime, id);
  }

  public static void UpdateTransactionState(long id, TransactionState state)
  {
    SqliteDb.Shared.Execute(
        "UPDATE transactions SET state = ? WHERE id = ?",
        (long)state, id);
  }

  public static void DeleteTrsItems(long transactionId)
  {
    SqliteDb.Shared.Execute(
        "DELETE FROM trs_items WHERE transaction_id = ?",
        transactionId);
  }

  public static void DeleteTransaction(long id)
  {
    // Items go first so none are left pointing at a removed transaction, and linked occurrences
    // then have their transaction_id reset to 0.
    DeleteTrsItems(id);
    SqliteDb.Shared.Execute(
        "DELETE FROM transactions WHERE id = ?",
        id);
    // Clear the link from recurring occurrences to the deleted transaction
    SqliteDb.Shared.Execute(
        "UPDATE recurring_occurrences SET transaction_id = 0 WHERE transaction_id = ?",
        id);
  }

  /// <summary>Updates an existing transaction in the database.</summary>
  /// <exception cref="SqliteException"/>
  public static void UpdateTransaction(DataTransaction trs)
  {
    // date_time, recurring_rule_id, ext_id and the items are left untouched; change the date with
    // UpdateTransactionDate and replace items with DeleteTrsItems followed by InsertTrsItem.
    SqliteDb.Shared.Execute(
        "UPDATE transactions SET " +
        "title = ?, comments = ?, payee = ?, state = ?, type = ?, " +
        "account_id = ?, account_to_id = ?, amount = ?, amount_to = ? " +
        "WHERE id = ?",
        trs.Title, trs.Comments, trs.Payee, (long)trs.State, (long)trs.Type,
        trs.AccountId, trs.AccountToId, trs.Amount, trs.AmountTo, trs.Id);
  }

  public static double BalanceUpToDay(long accountId, long dayEnd)
  {
    // Type 1 adds amount to account_id, types 0 and 2 subtract amount from it, and type 2 adds
    // amount_to to account_to_id. For account 5 with +100 (type 1), 30 (type 0) and a 20 transfer
    // to account 7, the result is 50 for account 5 and 20 for account 7. CASE takes the first
    // matching WHEN, so a transfer with both ids equal only subtracts. COALESCE turns an empty set
    // into 0.
    const string sql = @"SELECT COALESCE(SUM(CASE
  WHEN type = 1 AND account_id = ? THEN amount
  WHEN type = 0 AND account_id = ? THEN -amount
  WHEN type = 2 AND account_id = ? THEN -amount
  WHEN type = 2 AND account_to_id = ? THEN amount_to
  ELSE 0
END), 0) AS balance
FROM transactions
WHERE date_time <= ?
  AND (account_id = ? OR account_to_id = ?)";

    // The parameters follow the ? order: four account ids for the CASE, then dayEnd, then two for
    // the WHERE clause. The ?? covers a null result from QuerySingle.
    return SqliteDb.Shared.QuerySingle<double?>(sql,
        r => r.GetDouble(0),
        accountId, accountId, accountId, accountId, dayEnd, accountId, accountId
       ) ?? 0.0;
  }

  /// <summary>Lightweight projection used for deduplication.</summary>
  public readonly record struct DedupRow(
      long DateTimeUnix,
      TransactionType Type,
      long AccountId,
      double Amount,
      string Title);

  /// <summary>Returns only the columns needed for deduplication, unordered.</summary>
  public static List<DedupRow> DedupRows(long from, long to)
  {
    // Rows come back unordered, so callers should match on field values and not rely on position.
    return SqliteDb.Shared.Query(
        "SELECT date_time, type, account_id, amount, title FROM transactions WHERE date_time >= ? AND date_time <= ?",
        r => new DedupRow(
            r.GetInt64(0),
            (TransactionType)r.GetInt64(1),
            r.GetInt64(2),
            r.GetDouble(3),
            r.GetString(4)),
        from, to);
  }

  /// <summary>Returns every external id stored for the given account.</summary>
  public static HashSet<string> LoadExtIds(long accountId)
  {
    // Empty ext_id values are excluded so they never count as a match.
    var rows = SqliteDb.Shared.Query(
        "SELECT ext_id FROM transactions WHERE account_id = ? AND ext_id <> ''",
        r => r.GetString(0),
        accountId);
    // Comparison ignores case, so "abc" and "ABC" count as the same external id.
    return new HashSet<string>(rows, StringComparer.OrdinalIgnoreCase);
  }

  /// <summary>Returns every FITID tag embedded in the comments of existing transactions for the account.</summary>
  public static HashSet<string> LoadFitIds(long accountId)
  {
    const string tagOpen = "[ofx:";

    // SQLite LIKE ignores case for ASCII letters, so rows containing "[OFX:" also come back here
    // even though the IndexOf below only matches lowercase.
    var commentsRows = SqliteDb.Shared.Query(
        "SELECT comments FROM transactions WHERE account_id = ? AND comments LIKE '%" + tagOpen + "%'",
        r => r.GetString(0),
        accountId);
    var result = new HashSet<string>();
    foreach (var comments in commentsRows)
    {
      // Only the first tag in each comment is read; rows whose tag differs in case fail this
      // ordinal match and are skipped.
      var idx = comments.IndexOf(tagOpen, StringComparison.Ordinal);
      if (idx < 0)
        continue;

      idx += tagOpen.Length;
      // For "paid [ofx:ABC123] x" the text between the tag and the next ']' gives "ABC123". A tag
      // with no closing bracket adds nothing, and unlike LoadExtIds the set compares
      // case-sensitively.
      var end = comments.IndexOf(']', idx);
      if (end >= 0)
        result.Add(comments[idx..end]);
    }
    return result;
  }
}
