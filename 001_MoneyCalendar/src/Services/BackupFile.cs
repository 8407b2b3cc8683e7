/*
 * Describes a backup file with display strings for its date and size.
 */
namespace Money_Calendar.Services;

public sealed record BackupFile(string FileName, DateTime Date, long FileSize)
{
    public string FormattedDate => Date.ToString("g");
    public string FormattedSize
    {
        get
        {
            var kb = FileSize / 1024.0;
            // Example: 1536000 bytes gives 1500 KB, shown as 1.5 MB.
            return kb < 1024 ? $"{kb:F0} KB" : $"{kb / 1024.0:F1} MB";
        }
    }
}
