using Money_Calendar.Models;
using System.Collections.Generic;

namespace Money_Calendar.Services;

// Parsed CSV content: the header fields and the data rows.
public sealed class CsvTable
{
    /// <summary>
    /// Each row is a list of field strings in header order.
    /// </summary>
    public List<string> Header { get; init; } = new();
    public List<List<string>> Rows { get; init; } = new();
}

// A parsed data row resolved into the model's native fields.
public sealed record CsvMappedRow(
    int LineNumber,
    DateTime? Date,
    TransactionType Type,
    string Title,
    double Amount,
    string? Category,
    string? Payee,
    string? Comments,
    string? ExtId,
    string? AccountTo,
    double AmountTo,
    string? Error);
