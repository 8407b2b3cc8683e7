namespace Money_Calendar.Services;

/// <summary>
/// The product version, from the assembly version.
/// </summary>
public static class ProductInfo
{
    public static string AppVersion => AppUpdateService.CurrentVersion.ToString();

    public static string RTMProductVersion => AppVersion;
}
