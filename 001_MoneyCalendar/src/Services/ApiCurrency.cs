namespace Money_Calendar.Services;

/// <summary>Currency entry returned by the rates API.</summary>
public sealed class ApiCurrency
{
    /// <summary>
    /// Mirrors the JSON of the rates API currency list; properties bind by name.
    /// </summary>
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Symbol { get; set; } = "";
}
