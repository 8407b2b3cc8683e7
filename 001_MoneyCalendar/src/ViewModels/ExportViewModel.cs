using System.Globalization;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;

namespace Money_Calendar.ViewModels;

/// <summary>
/// Exports one account's stored transactions of a period, as CSV that the CSV import reads back
/// (its header names and type words) or as an OFX statement that the OFX import reads back
/// (FITID = transaction id). The view shows the save dialog on ExportReady and writes the text.
/// </summary>
public partial class ExportViewModel : ObservableObject
{
    public static readonly List<KeyValuePair<ExportFormat, string>> FormatOptions =
    [
        new(ExportFormat.Csv, Properties.Resources.Option_CSV),
        new(ExportFormat.Qfx, Properties.Resources.Option_QFX),
    ];

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public ExportViewModel()
    {
        LicenseStateService.Shared.LicenseStateChanged += () => OnPropertyChanged(nameof(IsPro));
        Accounts = AccountRepository.LoadAccounts();
        SelectedAccountId = Accounts.FirstOrDefault()?.Id ?? 0;

        // The period starts as the whole range of stored transactions.
        var earliest = TransactionRepository.EarliestTransactionYearMonth();
        PeriodFrom = earliest is { } e ? new DateTime(e.Year, e.Month, 1) : DateTime.Today;
        var latest = TransactionRepository.LatestTransactionDate();
        PeriodTo = latest is > 0 ? LocalDate(latest.Value) : DateTime.Today;
    }

    /// <summary>Raised with a suggested file name and the file's text.</summary>
    public event Action<string, string>? ExportReady;

    public List<DataAccount> Accounts { get; }

    /// <summary>
    /// Export is Pro; while it is false the view shows the gate texts below.
    /// </summary>
    public bool IsPro => FeatureAccessService.Shared.CanUse(ProFeature.Export);
    public string ProGateTitle => Properties.Resources.Title_ExportProFeature;
    public string ProGateText => Properties.Resources.Text_ExportProFeature;

    [ObservableProperty]
    public partial ExportFormat SelectedFormat { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanExport))]
    [NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    public partial long SelectedAccountId { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanExport))]
    [NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    public partial DateTime PeriodFrom { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanExport))]
    [NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    public partial DateTime PeriodTo { get; set; }

    [ObservableProperty]
    public partial string StatusText { get; set; } = "";

    public bool CanExport => SelectedAccountId != 0 && PeriodFrom.Date <= PeriodTo.Date;

    [RelayCommand(CanExecute = nameof(CanExport))]
    private void Export()
    {
        // Refused while free: the gate text is shown and no file is offered.
        if (!FeatureAccessService.Shared.CanUse(ProFeature.Export))
        {
            StatusText = Properties.Resources.Text_ExportProFeature;
            return;
        }
        // The view runs the command without asking CanExecute.
        if (!CanExport || Accounts.FirstOrDefault(a => a.Id == SelectedAccountId) is not { } account)
            return;

        DateTime from = PeriodFrom.Date, to = PeriodTo.Date;
        List<DataTransaction> transactions = TransactionRepository.Transactions(
            CalendarHelper.UnixTimeDayStart(from.Year, from.Month, from.Day),
            CalendarHelper.UnixTimeDayFinish(to.Year, to.Month, to.Day));

        string content = SelectedFormat == ExportFormat.Qfx
            ? WriteQfx(account, transactions, from, to)
            : WriteCsv(account, transactions);
        string extension = SelectedFormat == ExportFormat.Qfx ? "qfx" : "csv";
        string name = string.Concat(account.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

        StatusText = "";
        ExportReady?.Invoke($"{name} {from.ToString("yyyy-MM-dd", Invariant)} {to.ToString("yyyy-MM-dd", Invariant)}.{extension}", content);
    }

    /// <summary>
    /// The account's own transactions, transfers out included with their target account's name;
    /// a transfer into the account belongs to its source account's rows. Expenses and transfers
    /// are written negative. The ID column holds the external id the CSV import stored, if any.
    /// </summary>
    private string WriteCsv(DataAccount account, List<DataTransaction> transactions)
    {
        Dictionary<long, string> categories = CategoryRepository.LoadCategories().ToDictionary(c => c.Id, c => c.Name);
        Dictionary<long, string> accounts = Accounts.ToDictionary(a => a.Id, a => a.Name);

        StringBuilder sb = new();
        sb.AppendLine(CsvService.WriteRow(
            ["Date", "Type", "Title", "Amount", "Category", "Payee", "Account To", "Amount To", "Comments", "ID"]));
        foreach (DataTransaction t in transactions.Where(t => t.AccountId == account.Id))
        {
            bool transfer = t.Type == TransactionType.Transfer;
            // A split over several categories has no single category to name.
            List<long> categoryIds = t.Items.Select(i => i.CategoryId).Distinct().ToList();
            string category = categoryIds.Count == 1 ? categories.GetValueOrDefault(categoryIds[0], "") : "";
            sb.AppendLine(CsvService.WriteRow(
            [
                LocalDate(t.DateTimeUnix).ToString("yyyy-MM-dd", Invariant),
                t.Type switch { TransactionType.Income => "income", TransactionType.Transfer => "transfer", _ => "expense" },
                t.Title,
                Number(t.Type == TransactionType.Income ? t.Amount : -t.Amount),
                category,
                t.Payee,
                transfer ? accounts.GetValueOrDefault(t.AccountToId, "") : "",
                transfer ? Number(t.AmountTo) : "",
                t.Comments,
                t.ExtId
            ]));
        }
        return sb.ToString();
    }

    /// <summary>
    /// An OFX 1.02 bank statement (SGML, every element closed) of the account's completed
    /// transactions: planned and missed ones are not on a statement. A transfer into the account is
    /// a credit of its received amount.
    /// </summary>
    private static string WriteQfx(DataAccount account, List<DataTransaction> transactions, DateTime from, DateTime to)
    {
        string accountType = account.AccountType switch
        {
            AccountType.Savings => "SAVINGS",
            AccountType.CreditCard => "CREDITLINE",
            _ => "CHECKING"
        };
        double balance = TransactionRepository.BalanceUpToDay(account.Id,
            CalendarHelper.UnixTimeDayFinish(to.Year, to.Month, to.Day));

        StringBuilder sb = new();
        sb.Append("OFXHEADER:100\nDATA:OFXSGML\nVERSION:102\nSECURITY:NONE\nENCODING:UTF-8\nCHARSET:NONE\n")
          .Append("COMPRESSION:NONE\nOLDFILEUID:NONE\nNEWFILEUID:NONE\n\n<OFX>\n")
          .Append("<SIGNONMSGSRSV1><SONRS><STATUS><CODE>0</CODE><SEVERITY>INFO</SEVERITY></STATUS>")
          .Append($"<DTSERVER>{DateTime.Now.ToString("yyyyMMddHHmmss", Invariant)}</DTSERVER><LANGUAGE>ENG</LANGUAGE></SONRS></SIGNONMSGSRSV1>\n")
          .Append("<BANKMSGSRSV1><STMTTRNRS><TRNUID>0</TRNUID><STATUS><CODE>0</CODE><SEVERITY>INFO</SEVERITY></STATUS>\n")
          .Append($"<STMTRS><CURDEF>{Escape(account.CurrencyCode)}</CURDEF>\n")
          .Append($"<BANKACCTFROM><BANKID>0</BANKID><ACCTID>{account.Id}</ACCTID><ACCTTYPE>{accountType}</ACCTTYPE></BANKACCTFROM>\n")
          .Append($"<BANKTRANLIST><DTSTART>{from.ToString("yyyyMMdd", Invariant)}</DTSTART><DTEND>{to.ToString("yyyyMMdd", Invariant)}</DTEND>\n");

        foreach (DataTransaction t in transactions.Where(t => t.State == TransactionState.Done))
        {
            bool outgoing = t.AccountId == account.Id;
            bool incoming = !outgoing && t.Type == TransactionType.Transfer && t.AccountToId == account.Id;
            if (!outgoing && !incoming)
                continue;
            double amount = incoming ? t.AmountTo : t.Type == TransactionType.Income ? t.Amount : -t.Amount;
            string trnType = t.Type == TransactionType.Transfer ? "XFER" : amount > 0 ? "CREDIT" : "DEBIT";
            sb.Append($"<STMTTRN><TRNTYPE>{trnType}</TRNTYPE><DTPOSTED>{LocalDate(t.DateTimeUnix).ToString("yyyyMMdd", Invariant)}</DTPOSTED>")
              .Append($"<TRNAMT>{Number(amount)}</TRNAMT><FITID>{t.Id}</FITID><NAME>{Escape(t.Title)}</NAME>");
            if (t.Comments.Length > 0)
                sb.Append($"<MEMO>{Escape(t.Comments)}</MEMO>");
            sb.Append("</STMTTRN>\n");
        }

        sb.Append("</BANKTRANLIST>\n")
          .Append($"<LEDGERBAL><BALAMT>{Number(balance)}</BALAMT><DTASOF>{to.ToString("yyyyMMdd", Invariant)}</DTASOF></LEDGERBAL>\n")
          .Append("</STMTRS></STMTTRNRS></BANKMSGSRSV1>\n</OFX>\n");
        return sb.ToString();
    }

    /// <summary>
    /// Markup characters become entities; line breaks become spaces, as an SGML value is one line.
    /// </summary>
    private static string Escape(string text) => text
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
        .Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');

    private static string Number(double value) => value.ToString("0.00########", Invariant);

    /// <summary>Transactions are stored at local midnight in Unix seconds.</summary>
    private static DateTime LocalDate(long unixSeconds) =>
        DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime.Date;
}
