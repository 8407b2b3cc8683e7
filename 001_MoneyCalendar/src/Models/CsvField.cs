/*
 * Fixed string keys naming the transaction fields a CSV column can map to. They include a second
 * account and amount pair, AccountTo and AmountTo.
 */
namespace Money_Calendar.Models;

public static class CsvField
{
    public const string Date = "Date";
    public const string Type = "Type";
    public const string Title = "Title";
    public const string Amount = "Amount";
    public const string Category = "Category";
    public const string Payee = "Payee";
    public const string Comments = "Comments";
    public const string ExtId = "ExtId";
    public const string AccountTo = "AccountTo";
    public const string AmountTo = "AmountTo";
}
