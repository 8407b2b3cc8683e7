/*
 * Tests the CSV service's steps in the order an import uses them: read the file text, detect the
 * delimiter, split the text into a table, guess the columns from the header and map the rows to
 * transactions. Further tests cover a byte order mark, rows with bad values and a written row that
 * reads back unchanged.
 */
using Money_Calendar.Models;
using Money_Calendar.Services;

namespace Money_Calendar.Tests;

public sealed class CsvServiceTests
{
    [Fact]
    public void SampleFileParsesAndMapsToTransactions()
    {
        var text = CsvService.ReadFileText(Path.Combine(AppContext.BaseDirectory, "data", "sample.csv"), "Auto");
        var delimiter = CsvService.DetectDelimiter(text);
        var table = CsvService.ReadTable(text, delimiter);
        // The columns are guessed from the header alone; no saved template is involved.
        var template = new CsvImportTemplate { Columns = CsvService.GuessColumns(table.Header) };

        var rows = CsvService.MapRows(table, template);

        Assert.Equal(',', delimiter);
        Assert.Equal(3, rows.Count);
        Assert.All(rows, r => Assert.Null(r.Error));
        Assert.Equal((new DateTime(2026, 7, 1), TransactionType.Income, 4200.0), (rows[0].Date!.Value, rows[0].Type, rows[0].Amount));
        Assert.Equal((new DateTime(2026, 7, 3), TransactionType.Expense, 85.5), (rows[1].Date!.Value, rows[1].Type, rows[1].Amount));
        // The comments hold a comma, which is also the delimiter, so the quotes around them must
        // keep the text as one field.
        Assert.Equal((TransactionType.Transfer, "Cash", "weekly, auto"), (rows[2].Type, rows[2].AccountTo, rows[2].Comments));
        Assert.Equal("T-002", rows[1].ExtId);
    }

    [Fact]
    public void FileSavedWithAByteOrderMarkKeepsItsFirstColumn()
    {
        var path = Path.GetTempFileName();
        // UTF8Encoding with the identifier flag writes the byte order mark ahead of "Date".
        File.WriteAllText(path, "Date,Title,Amount\n2026-07-01,Lunch,12\n", new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        try
        {
            // Under both encoding choices, the mark must stay out of the first header name, which
            // has to map to the date column.
            foreach (var encoding in new[] { "Auto", "UTF-8" })
            {
                var table = CsvService.ReadTable(CsvService.ReadFileText(path, encoding), ',');
                var template = new CsvImportTemplate { Columns = CsvService.GuessColumns(table.Header) };

                Assert.Equal(new DateTime(2026, 7, 1), CsvService.MapRows(table, template)[0].Date);
            }
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void RowWithoutUsableDateOrAmountCarriesItsError()
    {
        var table = CsvService.ReadTable("Date,Title,Amount\nyesterday,Lunch,12\n2026-07-01,Lunch,twelve\n", ',');
        var template = new CsvImportTemplate { Columns = CsvService.GuessColumns(table.Header) };

        var rows = CsvService.MapRows(table, template);

        // Each error quotes the raw cell text: the unparsable date in the first row and the
        // unparsable amount in the second.
        Assert.Equal(string.Format(Properties.Resources.Error_CsvBadDate, "yesterday"), rows[0].Error);
        Assert.Equal(string.Format(Properties.Resources.Error_CsvBadAmount, "twelve"), rows[1].Error);
    }

    [Fact]
    public void WrittenRowReadsBackItsFields()
    {
        // One field holds the delimiter and one holds quotes, so both must be quoted and escaped
        // to come back intact.
        var line = CsvService.WriteRow(["a,b", "say \"hi\"", "plain"]);

        var table = CsvService.ReadTable("H1,H2,H3\n" + line + "\n", ',');

        Assert.Equal(["a,b", "say \"hi\"", "plain"], table.Rows[0]);
    }
}
