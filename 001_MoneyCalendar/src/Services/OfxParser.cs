using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Money_Calendar.Services;

/// <summary>
/// One STMTTRN entry of an OFX/QFX statement. Amount keeps its sign: negative is money out.
/// </summary>
public sealed record OfxTransaction(DateTime Date, double Amount, string Name, string Memo, string FitId, string TrnType);

/// <summary>
/// Reads the STMTTRN entries of an OFX/QFX statement, SGML (1.x) or XML (2.x). Tags are read one by
/// one, each with the text up to the next tag, so an element's closing tag (optional in SGML) is
/// never needed: an entry ends at the next STMTTRN, at its own closing tag, or at the end of the
/// transaction list.
/// </summary>
public static partial class OfxParser
{
    [GeneratedRegex(@"<(/?)([A-Za-z0-9._]+)[^>]*>([^<]*)")]
    private static partial Regex TagRegex();

    /// <summary>
    /// UTF-8 when the bytes are valid UTF-8; otherwise Windows-1252, the usual charset of OFX 1.x.
    /// </summary>
    public static List<OfxTransaction> Load(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        string text;
        try
        {
            text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            text = Encoding.GetEncoding(1252).GetString(bytes);
        }
        return Parse(text);
    }

    public static List<OfxTransaction> Parse(string text)
    {
        List<OfxTransaction> result = [];
        Dictionary<string, string>? entry = null;

        void Flush()
        {
            if (entry != null && ToTransaction(entry) is { } transaction)
                result.Add(transaction);
            entry = null;
        }

        foreach (Match m in TagRegex().Matches(text))
        {
            bool closing = m.Groups[1].Length > 0;
            string name = m.Groups[2].Value.ToUpperInvariant();
            if (name == "STMTTRN")
            {
                Flush();
                if (!closing) entry = [];
            }
            else if (closing)
            {
                // Closing tags inside an entry (</NAME>, </PAYEE>) are skipped; the list's own
                // closing tag ends an entry whose </STMTTRN> was left out.
                if (name == "BANKTRANLIST") Flush();
            }
            else
            {
                entry?.TryAdd(name, WebUtility.HtmlDecode(m.Groups[3].Value.Trim()));
            }
        }
        Flush();
        return result;
    }

    /// <summary>
    /// An entry without a readable DTPOSTED (its first 8 digits, yyyyMMdd) or TRNAMT is skipped.
    /// TRNAMT may use a comma as the decimal mark.
    /// </summary>
    private static OfxTransaction? ToTransaction(Dictionary<string, string> e)
    {
        string Field(string key) => e.GetValueOrDefault(key, "");

        string posted = Field("DTPOSTED");
        if (posted.Length < 8 || !DateTime.TryParseExact(posted[..8], "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime date))
            return null;
        if (!double.TryParse(Field("TRNAMT").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture,
                out double amount))
            return null;

        return new OfxTransaction(date, amount, Field("NAME"), Field("MEMO"), Field("FITID"), Field("TRNTYPE"));
    }
}
