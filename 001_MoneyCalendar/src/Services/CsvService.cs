using System.Globalization;
using System.IO;
using System.Text;
using Money_Calendar.Models;
using Money_Calendar.Properties;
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

/// <summary>
/// CSV import: RFC 4180 parser + mapping CSV rows to transactions.
/// </summary>
public static class CsvService
{
    /// <summary>
    /// Set once by CodePage so the code-pages provider is registered only on first use of
    /// Windows-1251; not synchronized across threads.
    /// </summary>
    private static bool _codePagesRegistered;

    /// <summary>Read a CSV content with the chosen encoding, deciding Auto by heuristic (UTF-8 → Win-1251 → Latin1).</summary>
    public static string ReadFileText(string path, string encodingName)
    {
        byte[] bytes = File.ReadAllBytes(path);
        switch (encodingName)
        {
            case "UTF-8":
                // A leading UTF-8 BOM decodes to U+FEFF, which is dropped so it does not stick to
                // the first header name.
                return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetString(bytes).TrimStart('\uFEFF');
            case "Windows-1251":
                return CodePage(1251).GetString(bytes);
            case "Latin1":
                return Encoding.Latin1.GetString(bytes);
            default:                                           // Auto
                // Strict UTF-8 throws on any invalid byte sequence, which is what makes the
                // fallback chain work; a lenient decoder would return replacement characters
                // instead.
                try
                {
                    return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
                        throwOnInvalidBytes: true).GetString(bytes).TrimStart('\uFEFF');
                }
                catch (DecoderFallbackException)
                {
                    // Windows-1251 with its default fallback rarely throws, so in practice Latin1
                    // is seldom reached; any non-UTF-8 file is read as Cyrillic.
                    try { return CodePage(1251).GetString(bytes); }
                    catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes); }
                }
        }
    }

    private static Encoding CodePage(int codePage)
    {
        if (!_codePagesRegistered)
        {
            // .NET has only a few encodings built in; code page 1251 needs this provider,
            // otherwise GetEncoding throws.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _codePagesRegistered = true;
        }
        return Encoding.GetEncoding(codePage);
    }

    private static readonly char[] CandidateDelimiters = [',', ';', '\t', '|'];

    /// <summary>
    /// Header aliases (case-insensitive) → canonical field name.
    /// </summary>
    private static readonly Dictionary<string, string> HeaderAliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["date"] = "Date", ["дата"] = "Date",
            ["date of operation"] = "Date", ["дата операции"] = "Date",
            ["type"] = "Type", ["тип"] = "Type",
            ["title"] = "Title", ["name"] = "Title", ["description"] = "Title",
            ["назначение"] = "Title", ["описание"] = "Title",
            ["amount"] = "Amount", ["сумма"] = "Amount",
            ["amount to"] = "AmountTo", ["amount_to"] = "AmountTo",
            ["account to"] = "AccountTo", ["account_to"] = "AccountTo",
            ["category"] = "Category", ["категория"] = "Category",
            ["payee"] = "Payee", ["merchant"] = "Payee", ["получатель"] = "Payee",
            ["comments"] = "Comments", ["notes"] = "Comments", ["memo"] = "Comments",
            ["комментарий"] = "Comments",
            ["id"] = "ExtId", ["external id"] = "ExtId", ["transaction id"] = "ExtId",
            ["ид"] = "ExtId", ["номер"] = "ExtId",
        };

    /// <summary>Detect delimiter by how many fields each candidate gives in the first non-empty line (winner — most).</summary>
    public static char DetectDelimiter(string content)
    {
        var lines = SplitLines(content);
        // Empty or blank content defaults to comma.
        if (lines.Count == 0) return ',';
        char best = ',';
        int bestCount = 0;
        foreach (char d in CandidateDelimiters)
        {
            // Only the first logical line (normally the header) is counted. Strict ">" means ties
            // go to the earlier candidate, e.g. "a;b,c" gives 2 for both ',' and ';' and ',' wins.
            int count = ParseRow(lines[0], d).Count;
            if (count > bestCount) { bestCount = count; best = d; }
        }
        return best;
    }

    /// <summary>Parse CSV content (RFC 4180) into a sheet: header + data rows.</summary>
    public static CsvTable ReadTable(string content, char delimiter)
    {
        var lines = SplitLines(content);
        if (lines.Count == 0) return new CsvTable();

        var header = ParseRow(lines[0], delimiter);
        for (int i = 0; i < header.Count; i++) // empty column names get "Column N"
        {
            header[i] = header[i].Trim();
            // Columns are numbered from 1, so an empty third header becomes the resource label
            // formatted with 3.
            if (header[i].Length == 0) header[i] = string.Format(Resources.Label_CsvColumn, i + 1);
        }

        var rows = new List<List<string>>();
        for (int i = 1; i < lines.Count; i++)
        {
            var fields = ParseRow(lines[i], delimiter);
            // ParseRow always returns at least one field, so this check never skips;
            // whitespace-only rows are dropped by the next line.
            if (fields.Count == 0) continue;
            if (fields.All(string.IsNullOrWhiteSpace)) continue; // skip empty lines
            rows.Add(fields);
        }
        return new CsvTable { Header = header, Rows = rows };
    }

    /// <summary>Automatic guessing of field → column mapping by standard headers.</summary>
    public static Dictionary<string, string> GuessColumns(IReadOnlyList<string> header)
    {
        var map = new Dictionary<string, string>();
        foreach (string column in header)
        {
            // The first column matching a field wins; a later "Description" does not replace an
            // earlier "Title".
            if (HeaderAliases.TryGetValue(column.Trim(), out string? field) && !map.ContainsKey(field))
                map[field] = column;
        }
        return map;
    }

    /// <summary>Date formats tried in <see cref="ParseDate"/> (also offered when picking a specific format).</summary>
    public static IReadOnlyList<string> SupportedDateFormats => DateFormats;

    /// <summary>
    /// Order matters in Auto mode: the first format that parses wins, so "03/04/2026" is read as
    /// dd/MM (3 April), never MM/dd.
    /// </summary>
    private static readonly string[] DateFormats =
    [
        "yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "MM/dd/yyyy",
        "dd-MM-yyyy", "yyyy/MM/dd", "yyyyMMdd", "dd.MM.yy", "dd/MM/yy",
        "d MMM, yyyy", "d MMM yyyy", "d MMMM, yyyy", "d MMMM yyyy",
        "MMM d, yyyy", "MMM d yyyy", "MMMM d, yyyy", "MMMM d yyyy",
        "d-MMM-yyyy", "d-MMM-yy",
    ];

    /// <summary>Map the table's data rows to transaction drafts using the template's column mapping and value rules.</summary>
    /// <returns>One draft per data line. <see cref="CsvMappedRow.Error"/> is set for lines without
    /// a valid date, amount or title.</returns>
    public static List<CsvMappedRow> MapRows(CsvTable table, CsvImportTemplate template)
    {
        // index of each field's column (-1 = not set in the template or missing from the header)
        var index = new Dictionary<string, int>();
        // Keys here must match the names used by Field() below; a name missing from this list
        // throws KeyNotFoundException.
        foreach (string field in new[] { "Date", "Type", "Title", "Amount", "Category", "Payee", "Comments", "ExtId", "AccountTo", "AmountTo" })
        {
            string header = template.ColumnFor(field);
            index[field] = header.Length == 0
                ? -1
                : table.Header.FindIndex(h => string.Equals(h, header, StringComparison.OrdinalIgnoreCase));
        }

        var incomeMarkers = SplitMarkers(template.IncomeMarkers);
        var transferMarkers = SplitMarkers(template.TransferMarkers);

        var rows = new List<CsvMappedRow>(table.Rows.Count);
        for (int r = 0; r < table.Rows.Count; r++)
        {
            var fields = table.Rows[r];
            // Short rows give "" for columns past their end instead of throwing.
            string Field(string name) { int ci = index[name]; return ci >= 0 && ci < fields.Count ? fields[ci].Trim() : ""; }

            string? error = null;
            string dateStr = Field("Date");
            DateTime? date = ParseDate(dateStr, template.DateFormat);
            // Only the first error is kept; date is checked first, then amount, then title.
            if (date is null) error = index["Date"] < 0 ? Resources.Error_CsvDateNotMapped
                                                        : string.Format(Resources.Error_CsvBadDate, dateStr);

            string amountStr = Field("Amount");
            bool amountOk = TryParseAmount(amountStr, template.DecimalSeparator, out double amount);
            if (!amountOk && error is null)
                error = index["Amount"] < 0 ? Resources.Error_CsvAmountNotMapped
                                            : string.Format(Resources.Error_CsvBadAmount, amountStr);

            // The type comes from the signed amount, before Math.Abs drops the sign; a failed
            // parse leaves amount 0, which counts as Income.
            TransactionType type = ResolveType(template, Field("Type"), amount, incomeMarkers, transferMarkers);

            string title = Field("Title");
            if (title.Length == 0) title = Field("Payee"); // fall back to the payee when the title is empty
            if (title.Length == 0 && error is null) error = Resources.Error_CsvNoTitle;

            // Without its own parseable AmountTo, a transfer's target amount equals the source
            // amount.
            double amountTo = TryParseAmount(Field("AmountTo"), template.DecimalSeparator, out double atVal)
                ? Math.Abs(atVal) : Math.Abs(amount);

            rows.Add(new CsvMappedRow(
                LineNumber: r + 2,
                Date: date,
                Type: type,
                Title: title,
                Amount: Math.Abs(amount),
                Category: Field("Category"),
                Payee: Field("Payee"),
                Comments: Field("Comments"),
                ExtId: Field("ExtId"),
                AccountTo: Field("AccountTo"),
                AmountTo: amountTo,
                Error: error));
        }
        return rows;
    }

    private static List<string> SplitMarkers(string markers) =>
        [.. (markers ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                           .Select(m => m.ToLowerInvariant())];

    private static TransactionType ResolveType(CsvImportTemplate t, string raw, double amount,
        List<string> incomeMarkers, List<string> transferMarkers)
    {
        switch (t.TypeSource)
        {
            case CsvTypeSource.AlwaysIncome: return TransactionType.Income;
            case CsvTypeSource.AlwaysExpense: return TransactionType.Expense;
            // Zero counts as income under the sign rule.
            case CsvTypeSource.AmountSign: return amount < 0 ? TransactionType.Expense : TransactionType.Income;
        }
        string value = raw.ToLowerInvariant();
        // An empty type cell falls back to the amount sign even in marker mode.
        if (value.Length == 0) return amount < 0 ? TransactionType.Expense : TransactionType.Income;
        // Transfer markers are checked first, so a value matching both lists is a transfer.
        // Matching is a lowercase substring test.
        if (transferMarkers.Any(m => value.Contains(m, StringComparison.Ordinal))) return TransactionType.Transfer;
        if (incomeMarkers.Any(m => value.Contains(m, StringComparison.Ordinal))) return TransactionType.Income;
        return TransactionType.Expense;
    }

    private static DateTime? ParseDate(string str, string dateFormat)
    {
        // An empty date is reported as an error rather than becoming today's date.
        if (str.Length == 0) return null; // empty date field — error must be reported rather than silently today's date
        string value = StripTime(str);

        // Fixed format picked on the mapping page → only this one is used.
        if (!string.IsNullOrEmpty(dateFormat) && dateFormat != "Auto")
            return TryFormat(value, dateFormat);

        foreach (string format in DateFormats)
        {
            var date = TryFormat(value, format);
            if (date.HasValue) return date;
        }
        return null;
    }

    private static DateTime? TryFormat(string value, string format)
    {
        // Invariant culture is tried first for month names like "Jul"; current culture then allows
        // localized names.
        if (DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
            return d.Date;
        if (DateTime.TryParseExact(value, format, CultureInfo.CurrentCulture,
                DateTimeStyles.None, out d))
            return d.Date;
        return null;
    }

    /// <summary>Cut time off date value: "2026-07-30T14:32:33", "07/30/2026 5:06:01" → date part.</summary>
    private static string StripTime(string str)
    {
        string value = str.Trim();
        int t = value.IndexOf('T');
        // "t > 0" means a leading T is ignored; a T counts as a time separator only when a ':'
        // follows it, so month names containing T are not cut.
        if (t > 0 && value.IndexOf(':', t) > 0) value = value[..t];
        string[] parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single token such as "2026-07-30" is returned as is.
        if (parts.Length < 2) return value;
        string[] datePart = parts.Where(p => !p.Contains(':') && !p.Equals("AM", StringComparison.OrdinalIgnoreCase)
            && !p.Equals("PM", StringComparison.OrdinalIgnoreCase) && !p.Equals("UTC", StringComparison.OrdinalIgnoreCase)
            && !p.Equals("Z", StringComparison.OrdinalIgnoreCase)).ToArray();
        // If every token looked like time, the trimmed original is returned and will fail format
        // parsing.
        return datePart.Length > 0 ? string.Join(' ', datePart) : value;
    }

    /// <summary>
    /// Number parsing: keep only digits, "." and ",", drop the thousands separator (the one of "." ","
    /// that is not the decimal mark given by <paramref name="decimalSeparator"/>), normalise decimal mark to ".".
    /// A "-" or parentheses → negative.
    /// </summary>
    public static bool TryParseAmount(string raw, string decimalSeparator, out double amount)
    {
        amount = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;

        // A '-' anywhere makes the value negative, including trailing "100-" and "1-000";
        // parentheses only count in a pair.
        bool negative = raw.Contains('-') || (raw.Contains('(') && raw.Contains(')'));

        var clean = new StringBuilder();
        foreach (char c in raw)
            if (char.IsDigit(c) || c == '.' || c == ',') clean.Append(c);
        string numberText = clean.ToString();
        if (numberText.Length == 0) return false;

        // Decimal mark: what's selected in template, otherwise the rightmost one (heuristic).
        string decimalMark = decimalSeparator;
        if (string.IsNullOrEmpty(decimalMark) || decimalMark == "Auto")
        {
            int dot = numberText.LastIndexOf('.');
            int comma = numberText.LastIndexOf(',');
            // With no comma, dot wins: "1,234" has comma at 1 and dot at -1, so it is read as
            // 1.234, not 1234.
            decimalMark = comma > dot ? "," : ".";
        }
        char thousandsMark = decimalMark == "," ? '.' : ',';
        // Example with the decimal mark ",": "1.234,56" → "1234,56" → "1234.56".
        numberText = numberText.Replace(thousandsMark.ToString(), "");
        numberText = numberText.Replace(decimalMark, ".");

        // Several remaining decimal marks (e.g. "1.2.3") fail the parse and return false.
        if (!double.TryParse(numberText, NumberStyles.Float, CultureInfo.InvariantCulture, out amount))
            return false;
        if (negative) amount = -amount;
        return true;
    }

    /// <summary>Split content into logical lines: inside "..." CRLF ≠ line break.</summary>
    private static List<string> SplitLines(string content)
    {
        var lines = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;
        foreach (char c in content)
        {
            if (c == '"')
            {
                // Doubled quotes "" flip the flag twice, so escaped quotes inside a field keep the
                // state right.
                inQuotes = !inQuotes;
                current.Append(c);
                continue;
            }
            if ((c == '\n' || c == '\r') && !inQuotes)
            {
                // A "\r\n" pair closes the line at '\r'; the '\n' then yields an empty line that
                // is dropped, so blank lines never appear.
                string line = current.ToString().TrimEnd('\r');
                if (line.Length > 0) lines.Add(line);
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        // Kept untrimmed so the final line is parsed the same way as the others.
        if (current.ToString().Trim().Length > 0) lines.Add(current.ToString());
        return lines;
    }

    /// <summary>Parse one CSV line into fields with delimiter and quotes taken into account.</summary>
    private static List<string> ParseRow(string line, char delimiter)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"'); // escaped double quote
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(c);
                }
                continue;
            }

            if (c == '"')
            {
                // A quote opens quoting even mid-field, and its characters are dropped: a"b"c
                // parses as abc.
                inQuotes = true;
            }
            else if (c == delimiter)
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        // A trailing delimiter yields a final empty field: "a," gives two fields.
        fields.Add(current.ToString());
        return fields;
    }

    /// <summary>Build a CSV line for export (quotes are added only when needed).</summary>
    public static string WriteRow(IEnumerable<string> fields)
    {
        var cells = new List<string>();
        foreach (string field in fields)
        {
            string v = field.Replace("\"", "\"\"");
            // Only comma-separated output is quoted; '\r' and other delimiters are not checked.
            cells.Add(v.Contains(',') || v.Contains('"') || v.Contains('\n') ? $"\"{v}\"" : v);
        }
        return string.Join(",", cells);
    }
}
