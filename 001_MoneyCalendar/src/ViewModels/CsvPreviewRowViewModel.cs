/*
 * Wraps one mapped CSV row and its import status for display in a preview list. Only rows marked
 * New start included, and any other row is shown dimmed. IsIncluded is the only value that can
 * change and raise change notifications; every other property is read-only text derived from Row
 * and Status.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Money_Calendar.Models;
using Money_Calendar.Properties;
using Money_Calendar.Services;

namespace Money_Calendar.ViewModels
{
    public partial class CsvPreviewRowViewModel : ObservableObject
    {
        [ObservableProperty]
        private bool isIncluded;

        public CsvPreviewRowViewModel(CsvMappedRow row, CsvRowStatus status, string statusDetail)
        {
            Row = row;
            Status = status;
            StatusDetail = statusDetail;
            // Writes the backing field, so no change notification fires during construction.
            isIncluded = status == CsvRowStatus.New;
        }

        public CsvMappedRow Row { get; }

        public CsvRowStatus Status { get; }

        public string StatusDetail { get; }

        public string DateText => Row.Date?.ToString("yyyy-MM-dd") ?? "-";

        /// <summary>
        /// Any type other than Income or Transfer is shown as Expense.
        /// </summary>
        public string TypeText => Row.Type switch
        {
            TransactionType.Income => Resources.Option_Income,
            TransactionType.Transfer => Resources.Option_Transfer,
            _ => Resources.Option_Expense,
        };

        public string Title => Row.Title;

        /// <summary>
        /// Always two decimals in the current culture, e.g. 12.5 becomes "12.50".
        /// </summary>
        public string AmountText => Row.Amount.ToString("F2");

        public string Category => Row.Category;

        public string Payee => Row.Payee;

        public string StatusText => Status switch
        {
            CsvRowStatus.Duplicate => Resources.Status_Duplicate,
            CsvRowStatus.OutOfPeriod => Resources.Status_OutOfPeriod,
            CsvRowStatus.Error => Resources.Status_Error,
            _ => Resources.Status_New,
        };

        public double RowOpacity => Status == CsvRowStatus.New ? 1.0 : 0.55;
    }
}
