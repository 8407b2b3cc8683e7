using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;

namespace Money_Calendar.ViewModels;

/// <summary>
/// One statement entry in the import preview. Only rows that are not duplicates start ticked.
/// </summary>
public partial class OfxPreviewRow : ObservableObject
{
    public OfxPreviewRow(OfxTransaction transaction, bool isDuplicate)
    {
        Transaction = transaction;
        IsDuplicate = isDuplicate;
        isIncluded = !isDuplicate;
    }

    [ObservableProperty]
    private bool isIncluded;

    public OfxTransaction Transaction { get; }

    public bool IsDuplicate { get; }

    /// <summary>
    /// The sign decides the type: money in is Income, anything else Expense.
    /// </summary>
    public TransactionType Type => Transaction.Amount > 0 ? TransactionType.Income : TransactionType.Expense;

    /// <summary>
    /// NAME, else MEMO, else a generic title.
    /// </summary>
    public string Title =>
        Transaction.Name.Length > 0 ? Transaction.Name
        : Transaction.Memo.Length > 0 ? Transaction.Memo
        : Properties.Resources.Text_OfxTransaction;

    public string DateText => Transaction.Date.ToString("yyyy-MM-dd");

    public string AmountText => Math.Abs(Transaction.Amount).ToString("F2");

    public string TypeText => Type == TransactionType.Income
        ? Properties.Resources.Option_Income
        : Properties.Resources.Option_Expense;

    public string StatusText => IsDuplicate ? Properties.Resources.Status_Duplicate : Properties.Resources.Status_New;
}

public partial class ImportOfxViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private List<OfxTransaction> _entries = [];

    public ImportOfxViewModel(MainViewModel main)
    {
        _main = main;
        LicenseStateService.Shared.LicenseStateChanged += () => OnPropertyChanged(nameof(IsPro));
        Accounts = AccountRepository.LoadAccounts();
        // 0 when there are no accounts, which keeps Import disabled.
        SelectedAccountId = Accounts.FirstOrDefault()?.Id ?? 0;
    }

    public List<DataAccount> Accounts { get; }

    /// <summary>
    /// Import is Pro; while it is false the view shows the gate texts below.
    /// </summary>
    public bool IsPro => FeatureAccessService.Shared.CanUse(ProFeature.Import);
    public string ProGateTitle => Properties.Resources.Title_ImportProFeature;
    public string ProGateText => Properties.Resources.Text_ImportProFeature;

    public ObservableCollection<OfxPreviewRow> PreviewRows { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    public partial long SelectedAccountId { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFile))]
    public partial string FileName { get; set; } = "";

    [ObservableProperty]
    public partial string ResultText { get; set; } = "";

    [ObservableProperty]
    public partial string ErrorText { get; set; } = "";

    public bool HasFile => FileName.Length > 0;

    public void LoadFile(string path)
    {
        ResultText = "";
        ErrorText = "";
        try
        {
            _entries = OfxParser.Load(path);
            FileName = Path.GetFileName(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            ErrorText = string.Format(Properties.Resources.Error_CannotReadFile, ex.Message);
            _entries = [];
            FileName = "";
        }
        RebuildPreview();
    }

    /// <summary>
    /// FITIDs are stored per account, so the duplicate marks follow the chosen account.
    /// </summary>
    partial void OnSelectedAccountIdChanged(long value) => RebuildPreview();

    private void RebuildPreview()
    {
        PreviewRows.Clear();
        HashSet<string> known = SelectedAccountId != 0 ? TransactionRepository.LoadFitIds(SelectedAccountId) : [];
        foreach (OfxTransaction entry in _entries)
        {
            // A FITID repeated within the file counts as a duplicate from its second entry on.
            bool duplicate = entry.FitId.Length > 0 && !known.Add(entry.FitId);
            OfxPreviewRow row = new(entry, duplicate);
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(OfxPreviewRow.IsIncluded))
                    ImportCommand.NotifyCanExecuteChanged();
            };
            PreviewRows.Add(row);
        }
        ImportCommand.NotifyCanExecuteChanged();
    }

    public bool CanImport => SelectedAccountId != 0 && PreviewRows.Any(r => r.IsIncluded);

    [RelayCommand(CanExecute = nameof(CanImport))]
    private void Import()
    {
        // Refused while free: the gate texts are shown and nothing is written.
        if (!FeatureAccessService.Shared.CanUse(ProFeature.Import))
        {
            ErrorText = Properties.Resources.Text_ImportProFeature;
            return;
        }

        List<OfxPreviewRow> rows = PreviewRows.Where(r => r.IsIncluded).ToList();
        if (rows.Count == 0 || SelectedAccountId == 0)
            return;

        foreach (OfxPreviewRow row in rows)
        {
            OfxTransaction entry = row.Transaction;
            double amount = Math.Abs(entry.Amount);
            // The tag comes first: LoadFitIds reads only the first [ofx:…] of a comment, so a memo
            // carrying an older tag cannot hide this one.
            string memo = entry.Memo.Length > 0 && entry.Memo != row.Title ? entry.Memo : "";
            string tag = entry.FitId.Length > 0 ? $"[ofx:{entry.FitId}]" : "";
            string comments = string.Join(" ", new[] { tag, memo }.Where(s => s.Length > 0));

            long transactionId = TransactionRepository.InsertTransaction(new DataTransaction
            {
                Title = row.Title,
                DateTimeUnix = CalendarHelper.UnixTimeDayStart(entry.Date.Year, entry.Date.Month, entry.Date.Day),
                Comments = comments,
                State = TransactionState.Done,
                Type = row.Type,
                AccountId = SelectedAccountId,
                Amount = amount,
            });

            // A statement carries no category: one uncategorised item holds the whole amount, so
            // the category reports count it.
            TransactionRepository.InsertTrsItem(new DataTrsItem
            {
                TransactionId = transactionId,
                CategoryId = 0,
                Amount = amount
            });
        }

        _main.NotifyTransactionsChanged();

        ResultText = string.Format(Properties.Resources.Text_OfxImportComplete, rows.Count);
        ErrorText = "";

        // Rebuilt so the entries just imported show as duplicates.
        RebuildPreview();
    }
}
