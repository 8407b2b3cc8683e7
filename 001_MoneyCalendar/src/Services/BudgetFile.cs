using System.IO;
using System.IO.Compression;
using System.Text;

namespace Money_Calendar.Services;

/// <summary>
/// The contents of a budget file: the raw SQLite database bytes and, when present, the rates payload.
/// </summary>
public sealed record BudgetContents(byte[] Database, byte[]? Rates);

/// <summary>
/// The budget container: a signature header followed by a zip archive.
///
/// Layout: the `[RB04]` magic, a header, then the zip archive — an entry holding the SQLite database and optionally
/// one holding the rates.
/// </summary>
public static class BudgetFile
{
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("[RB04]");
    static readonly byte[] ZipSignature = [(byte)'P', (byte)'K', 3, 4];
    static readonly byte[] SqliteSignature = Encoding.ASCII.GetBytes("SQLite format 3\0");

    public static bool IsBudgetFile(string path)
    {
        try
        {
            using FileStream fs = File.OpenRead(path);
            Span<byte> head = stackalloc byte[Magic.Length];
            // A file shorter than the magic fails the length check and reads as not a budget file.
            // Only IOException is caught, so other errors propagate.
            return fs.Read(head) == head.Length && head.SequenceEqual(Magic);
        }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Reads a whole budget file: the signature header, then the zip. Both entries are loaded
    /// fully in memory.
    /// </summary>
    public static BudgetContents Extract(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        int zipStart = FindZipStart(bytes);
        // This reads the zip as a read-only view over the same array, starting at the zip offset,
        // without copying it.
        using var source = new MemoryStream(bytes, zipStart, bytes.Length - zipStart, writable: false);
        using var archive = new ZipArchive(source, ZipArchiveMode.Read);

        byte[]? database = null, rates = null;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Every entry is read fully. The first entry with the SQLite signature becomes the
            // database, and the first other entry becomes the rates.
            byte[] data = ReadEntry(entry);
            // Identify the two payloads by their content rather than by entry name.
            if (StartsWith(data, SqliteSignature))
                database ??= data;
            else
                rates ??= data;
        }
        if (database is null) throw new InvalidDataException(Properties.Resources.Error_BudgetNoDatabase);
        return new BudgetContents(database, rates);
    }

    /// <summary>
    /// Locates where the zip begins, after the magic and the header. Tries the offset the header implies first; falls back
    /// to scanning for the local-header signature otherwise.
    /// </summary>
    static int FindZipStart(byte[] bytes)
    {
        if (!StartsWith(bytes, Magic)) throw new InvalidDataException(Properties.Resources.Error_BudgetNotAProject);
        // The length check guarantees that bytes 10 and 11 exist for the count read below.
        if (bytes.Length > 12)
        {
            // BitConverter uses machine byte order for this 16-bit count.
            ushort n = BitConverter.ToUInt16(bytes, 10);
            // The zip is expected after a 14-byte prefix plus two bytes per counted item; for
            // example, a count of 3 gives offset 20.
            int cd = 14 + n * 2;
            // The bounds check must come first because MatchesAt does not check bounds itself.
            if (cd + ZipSignature.Length <= bytes.Length && MatchesAt(bytes, cd, ZipSignature)) return cd;
        }
        // The scan starts just after the magic, and the first local-header signature found is
        // taken as the start of the zip.
        for (int i = Magic.Length; i + ZipSignature.Length <= bytes.Length; i++)
            if (MatchesAt(bytes, i, ZipSignature)) return i;
        throw new InvalidDataException(Properties.Resources.Error_BudgetDamaged);
    }

    static byte[] ReadEntry(ZipArchiveEntry entry)
    {
        using Stream stream = entry.Open();
        using var mem = new MemoryStream();
        stream.CopyTo(mem);
        return mem.ToArray();
    }

    static bool StartsWith(byte[] bytes, byte[] prefix)
        => bytes.Length >= prefix.Length && MatchesAt(bytes, 0, prefix);

    /// <summary>
    /// This does no bounds checking, so callers must make sure offset plus the pattern length fits
    /// within the array.
    /// </summary>
    static bool MatchesAt(byte[] bytes, int offset, byte[] pattern)
    {
        for (int i = 0; i < pattern.Length; i++)
            if (bytes[offset + i] != pattern[i]) return false;
        return true;
    }
}

/// <summary>What a budget import brought over.</summary>
public sealed record BudgetImportResult(int Accounts, int Categories, int Currencies, int Payees, int Transactions,
    int SkippedTransactions, int ExchangeRates);
