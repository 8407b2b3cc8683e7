/*
 * Drives a CSV import dialog: it reads a chosen file into a table, maps its header columns to
 * transaction fields, classifies every mapped row in a live preview and writes the included rows
 * as transactions of the selected account. Changes to parsing options, column choices, the period
 * or the account all funnel into RebuildPreview, while delimiter and encoding changes first
 * re-read the file, since they change how it is split. The shared _suspendPreview flag lets
 * batches of property assignments (template loading, column mapping, period reset) run without
 * rebuilding the preview for each one, and the caller rebuilds once at the end. Templates store
 * all these settings and are reapplied by selecting them, which re-reads the file with the
 * template's delimiter and encoding before its column map is applied.
 */
using System.IO;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;

namespace Money_Calendar.ViewModels
{
    public partial class CsvImportViewModel : ObservableObject
    {
        /// <summary>
        /// Placeholder entry shown first in every column picker; Clean turns it into an empty
        /// string so the stored column map never contains it.
        /// </summary>
        public static readonly string NotMapped = Properties.Resources.Option_NotMapped;

        /// <summary>
        /// Raised by CloseDialog; with no subscriber the command does nothing.
        /// </summary>
        public event Action? CloseRequested;

        /// <summary>
        /// Assigns the generated backing fields directly rather than the properties, so none of the
        /// partial On...Changed hooks, and therefore no preview rebuild or file read, runs during
        /// construction.
        /// </summary>
        public CsvImportViewModel(MainViewModel main)
        {
            filePath = "";
            fileName = "";
            resultText = "";
            errorText = "";

            _main = main;

            Accounts = AccountRepository.LoadAccounts();
            // With no accounts the id stays 0, which keeps CanImport false.
            selectedAccountId = Accounts.FirstOrDefault()?.Id ?? 0;

            // HeaderColumns always holds NotMapped at index 0 so an unmapped choice is available
            // before any file is read.
            HeaderColumns = new ObservableCollection<string> { NotMapped };

            DelimiterOptions = new[] { "Auto", ",", ";", "Tab", "|" };
            EncodingOptions = new[] { "Auto", "UTF-8", "Windows-1251", "Latin1" };
            DecimalSeparatorOptions = new[] { "Auto", ".", "," };
            DateFormatOptions = new[] { "Auto" }.Concat(CsvService.SupportedDateFormats).ToArray();
            TypeSourceOptions = TypeSourceByLabel.Keys.ToArray();

            delimiter = "Auto";
            encoding = "Auto";
            dateFormat = "Auto";
            decimalSeparator = "Auto";
            typeSourceLabel = LabelFor(CsvTypeSource.Column);
            incomeMarkers = "income;credit";
            transferMarkers = "transfer;xfer";

            dateColumn = NotMapped;
            typeColumn = NotMapped;
            titleColumn = NotMapped;
            amountColumn = NotMapped;
            categoryColumn = NotMapped;
            payeeColumn = NotMapped;
            commentsColumn = NotMapped;
            extIdColumn = NotMapped;
            accountToColumn = NotMapped;
            amountToColumn = NotMapped;

            periodFrom = DateTime.Today;
            periodTo = DateTime.Today;

            skipDuplicates = true;
            createMissingCategoriesAndPayees = true;

            Templates = new ObservableCollection<CsvImportTemplate>();
            templateName = "";

            PreviewRows = new ObservableCollection<CsvPreviewRowViewModel>();

            // Only fills the list; no template is selected, so the defaults above stay in effect.
            ReloadTemplates();
        }

        private readonly MainViewModel _main;
        /// <summary>
        /// Null until a file has been read successfully, and reset to null when reading fails;
        /// HasFile, SummaryText and the preview all test it.
        /// </summary>
        private CsvTable? _table;
        /// <summary>
        /// When true, RebuildPreview and ReloadFileAndPreview return at once; callers save the
        /// previous value and restore it so nested suspensions keep the outer one in force.
        /// </summary>
        private bool _suspendPreview;

        public List<DataAccount> Accounts { get; }

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
        private long selectedAccountId;

        [ObservableProperty]
        private string filePath;

        [ObservableProperty]
        private string fileName;

        [ObservableProperty]
        private string resultText;

        [ObservableProperty]
        private string errorText;

        public bool HasFile => _table != null;

        public ObservableCollection<string> HeaderColumns { get; }

        /// <summary>
        /// The order matters: the table must exist before the period can be taken from its dates,
        /// and the period must be set before the preview filters rows by it.
        /// </summary>
        public void LoadFile(string path)
        {
            FilePath = path;
            FileName = System.IO.Path.GetFileName(path);
            ResultText = "";
            ErrorText = "";

            // Without a selected template the columns are guessed from the header names; with one,
            // the current mapping (normally the template's) is kept.
            TryReadTable(guessColumns: SelectedTemplate == null);
            ResetPeriodToFileRange();
            RebuildPreview();
        }

        private void TryReadTable(bool guessColumns)
        {
            // Only IO, access and not-supported errors are turned into ErrorText; any other
            // exception from reading or parsing propagates to the caller.
            try
            {
                ReadTable(guessColumns);
                ErrorText = "";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                ErrorText = string.Format(Properties.Resources.Error_CannotReadFile, ex.Message);
                // Clearing the table and the header list back to just NotMapped makes HasFile
                // false and leaves the preview empty on the next rebuild.
                _table = null;
                HeaderColumns.Clear();
                HeaderColumns.Add(NotMapped);
            }

            // HasFile is computed from _table, so the change has to be announced by hand on both
            // the success and failure paths.
            OnPropertyChanged(nameof(HasFile));
        }

        private void ReadTable(bool guessColumns)
        {
            if (FilePath.Length == 0)
                return;

            // The mapping is captured before the header list is replaced, so the user's choices
            // can be reapplied to the new header; names missing from it fall back to NotMapped in
            // ApplyColumnMap.
            var currentMap = CurrentColumnMap();

            string text = CsvService.ReadFileText(FilePath, Encoding);
            char delimiter = Delimiter == "Auto"
                ? CsvService.DetectDelimiter(text)
                : DelimiterChar(Delimiter);

            CsvTable table = CsvService.ReadTable(text, delimiter);

            // Replacing HeaderColumns and reassigning every column property would otherwise
            // trigger one preview rebuild per column; the caller rebuilds once afterwards.
            bool wasSuspended = _suspendPreview;
            _suspendPreview = true;
            _table = table;

            HeaderColumns.Clear();
            HeaderColumns.Add(NotMapped);
            foreach (string column in table.Header)
                HeaderColumns.Add(column);

            ApplyColumnMap(guessColumns ? CsvService.GuessColumns(table.Header) : currentMap);

            _suspendPreview = wasSuspended;
        }

        /// <summary>
        /// The "," option and any unrecognised name both yield a comma.
        /// </summary>
        private static char DelimiterChar(string name) => name switch
        {
            ";"   => ';',
            "Tab" => '\t',
            "|"   => '|',
            _     => ','
        };

        public IReadOnlyList<string> DelimiterOptions { get; }

        public IReadOnlyList<string> EncodingOptions { get; }

        public IReadOnlyList<string> DecimalSeparatorOptions { get; }

        public IReadOnlyList<string> DateFormatOptions { get; }

        public IReadOnlyList<string> TypeSourceOptions { get; }

        /// <summary>
        /// Reverse lookup in TypeSourceByLabel; First throws InvalidOperationException when no
        /// label maps to the given source.
        /// </summary>
        private static string LabelFor(CsvTypeSource source) =>
            TypeSourceByLabel.First(pair => pair.Value == source).Key;

        /// <summary>
        /// Returns true only when the new value is null or empty: it then writes the fallback
        /// straight into the backing field, which skips the generated setter and so does not
        /// re-enter the change hook, and raises PropertyChanged so bindings show the fallback. The
        /// caller returns early because nothing meaningful changed.
        /// </summary>
        private bool Coerce(string value, ref string backingField, string propertyName, string fallback = "Auto")
        {
            if (!string.IsNullOrEmpty(value))
                return false;

            backingField = fallback;
            OnPropertyChanged(propertyName);
            return true;
        }

        partial void OnDelimiterChanged(string value)
        {
            if (Coerce(value, ref delimiter, nameof(Delimiter)))
                return;

            // Delimiter and encoding change how the text is split into cells, so the table is
            // re-read with the current column mapping rather than only rebuilding the preview.
            ReloadFileAndPreview();
        }

        partial void OnEncodingChanged(string value)
        {
            if (Coerce(value, ref encoding, nameof(Encoding)))
                return;

            ReloadFileAndPreview();
        }

        partial void OnDateFormatChanged(string value)
        {
            if (Coerce(value, ref dateFormat, nameof(DateFormat)))
                return;

            // Date format and decimal separator affect only how cells are mapped into rows, so the
            // existing table is reused.
            RebuildPreview();
        }

        partial void OnDecimalSeparatorChanged(string value)
        {
            if (Coerce(value, ref decimalSeparator, nameof(DecimalSeparator)))
                return;

            RebuildPreview();
        }

        partial void OnTypeSourceLabelChanged(string value)
        {
            // An emptied type-source choice falls back to the column-based label instead of
            // "Auto".
            if (Coerce(value, ref typeSourceLabel, nameof(TypeSourceLabel), LabelFor(CsvTypeSource.Column)))
                return;

            RebuildPreview();
        }

        /// <summary>
        /// The marker lists are not coerced, so an empty list is kept as entered.
        /// </summary>
        partial void OnIncomeMarkersChanged(string value) => RebuildPreview();

        partial void OnTransferMarkersChanged(string value) => RebuildPreview();

        private void ReloadFileAndPreview()
        {
            // Skipped while suspended (for example during ApplyTemplate, which re-reads the file
            // itself afterwards) and when no file path has been chosen.
            if (_suspendPreview || FilePath.Length == 0)
                return;

            TryReadTable(guessColumns: false);
            RebuildPreview();
        }

        [ObservableProperty]
        private string delimiter;

        [ObservableProperty]
        private string encoding;

        [ObservableProperty]
        private string dateFormat;

        [ObservableProperty]
        private string decimalSeparator;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsTypeFromColumn))]
        private string typeSourceLabel;

        /// <summary>
        /// Any label not found in TypeSourceByLabel, including null or empty, is treated as
        /// CsvTypeSource.Column.
        /// </summary>
        public CsvTypeSource TypeSource =>
            !string.IsNullOrEmpty(TypeSourceLabel) && TypeSourceByLabel.TryGetValue(TypeSourceLabel, out CsvTypeSource source)
                ? source
                : CsvTypeSource.Column;

        public bool IsTypeFromColumn => TypeSource == CsvTypeSource.Column;

        [ObservableProperty]
        private string incomeMarkers;

        [ObservableProperty]
        private string transferMarkers;

        [ObservableProperty]
        private string dateColumn;

        [ObservableProperty]
        private string typeColumn;

        [ObservableProperty]
        private string titleColumn;

        [ObservableProperty]
        private string amountColumn;

        [ObservableProperty]
        private string categoryColumn;

        [ObservableProperty]
        private string payeeColumn;

        [ObservableProperty]
        private string commentsColumn;

        [ObservableProperty]
        private string extIdColumn;

        [ObservableProperty]
        private string accountToColumn;

        [ObservableProperty]
        private string amountToColumn;

        /// <summary>
        /// Keys are fixed field names; an unmapped column is stored as an empty string rather than
        /// the NotMapped placeholder.
        /// </summary>
        private Dictionary<string, string> CurrentColumnMap() => new()
        {
            ["Date"]       = Clean(DateColumn),
            ["Type"]       = Clean(TypeColumn),
            ["Title"]      = Clean(TitleColumn),
            ["Amount"]     = Clean(AmountColumn),
            ["Category"]   = Clean(CategoryColumn),
            ["Payee"]      = Clean(PayeeColumn),
            ["Comments"]   = Clean(CommentsColumn),
            ["ExtId"]      = Clean(ExtIdColumn),
            ["AccountTo"]  = Clean(AccountToColumn),
            ["AmountTo"]   = Clean(AmountToColumn),
        };

        private static string Clean(string column) => string.IsNullOrEmpty(column) || column == NotMapped
            ? ""
            : column;

        /// <summary>
        /// A field keeps its column only if the map has a non-empty name for it that also exists in
        /// the current header list, e.g. a template mapping Amount to a column the new file lacks
        /// leaves AmountColumn as NotMapped.
        /// </summary>
        private void ApplyColumnMap(Dictionary<string, string> map)
        {
            string Pick(string field) =>
                map.TryGetValue(field, out string? column) && !string.IsNullOrEmpty(column) && HeaderColumns.Contains(column)
                    ? column
                    : NotMapped;

            // Ten column assignments each fire a change hook that would rebuild the preview;
            // suspension reduces that to the caller's single rebuild.
            bool wasSuspended = _suspendPreview;
            _suspendPreview = true;

            DateColumn = Pick("Date");
            TypeColumn = Pick("Type");
            TitleColumn = Pick("Title");
            AmountColumn = Pick("Amount");
            CategoryColumn = Pick("Category");
            PayeeColumn = Pick("Payee");
            CommentsColumn = Pick("Comments");
            ExtIdColumn = Pick("ExtId");
            AccountToColumn = Pick("AccountTo");
            AmountToColumn = Pick("AmountTo");

            _suspendPreview = wasSuspended;
        }

        /// <summary>
        /// Each column hook coerces an emptied selection back to NotMapped and otherwise rebuilds
        /// the preview; the same pattern repeats for all ten columns.
        /// </summary>
        partial void OnDateColumnChanged(string value)
        {
            if (Coerce(value, ref dateColumn, nameof(DateColumn), NotMapped)) return;
            RebuildPreview();
        }

        partial void OnTypeColumnChanged(string value)
        {
            if (Coerce(value, ref typeColumn, nameof(TypeColumn), NotMapped)) return;
            RebuildPreview();
        }

        partial void OnTitleColumnChanged(string value)
        {
            if (Coerce(value, ref titleColumn, nameof(TitleColumn), NotMapped)) return;
            RebuildPreview();
        }

        partial void OnAmountColumnChanged(string value)
        {
            if (Coerce(value, ref amountColumn, nameof(AmountColumn), NotMapped)) return;
            RebuildPreview();
        }

        partial void OnCategoryColumnChanged(string value)
        {
            if (Coerce(value, ref categoryColumn, nameof(CategoryColumn), NotMapped)) return;
            RebuildPreview();
        }

        partial void OnPayeeColumnChanged(string value)
        {
            if (Coerce(value, ref payeeColumn, nameof(PayeeColumn), NotMapped)) return;
            RebuildPreview();
        }

        partial void OnCommentsColumnChanged(string value)
        {
            if (Coerce(value, ref commentsColumn, nameof(CommentsColumn), NotMapped)) return;
            RebuildPreview();
        }

        partial void OnExtIdColumnChanged(string value)
        {
            if (Coerce(value, ref extIdColumn, nameof(ExtIdColumn), NotMapped)) return;
            RebuildPreview();
        }

        partial void OnAccountToColumnChanged(string value)
        {
            if (Coerce(value, ref accountToColumn, nameof(AccountToColumn), NotMapped)) return;
            RebuildPreview();
        }

        partial void OnAmountToColumnChanged(string value)
        {
            if (Coerce(value, ref amountToColumn, nameof(AmountToColumn), NotMapped)) return;
            RebuildPreview();
        }

        [RelayCommand]
        private void ResetPeriod()
        {
            ResetPeriodToFileRange();
            RebuildPreview();
        }

        /// <summary>
        /// Parses the table with the current settings and sets the period to the earliest and
        /// latest dates that parsed; rows without a date are ignored, and if none parsed the period
        /// is left unchanged.
        /// </summary>
        private void ResetPeriodToFileRange()
        {
            if (_table == null)
                return;

            List<DateTime> dates = CsvService.MapRows(_table, BuildTemplate())
                .Where(r => r.Date.HasValue)
                .Select(r => r.Date!.Value)
                .ToList();

            if (dates.Count == 0)
                return;

            // Suspended so assigning both ends does not rebuild the preview twice; both callers
            // rebuild right after.
            bool wasSuspended = _suspendPreview;
            _suspendPreview = true;
            PeriodFrom = dates.Min();
            PeriodTo = dates.Max();
            _suspendPreview = wasSuspended;
        }

        [ObservableProperty]
        private DateTime periodFrom;

        [ObservableProperty]
        private DateTime periodTo;

        /// <summary>
        /// Any change of either end immediately reclassifies rows as in or out of period.
        /// </summary>
        partial void OnPeriodFromChanged(DateTime value) => RebuildPreview();

        partial void OnPeriodToChanged(DateTime value) => RebuildPreview();

        [ObservableProperty]
        private bool skipDuplicates;

        [ObservableProperty]
        private bool createMissingCategoriesAndPayees;

        /// <summary>
        /// CreateMissingCategoriesAndPayees has no hook because it affects only Import, not the
        /// preview.
        /// </summary>
        partial void OnSkipDuplicatesChanged(bool value) => RebuildPreview();

        public ObservableCollection<CsvImportTemplate> Templates { get; }

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DeleteTemplateCommand))]
        private CsvImportTemplate? selectedTemplate;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveTemplateCommand))]
        private string templateName;

        /// <summary>
        /// Clearing the selection leaves all current settings in place; choosing a template
        /// overwrites them and its name fills the name box.
        /// </summary>
        partial void OnSelectedTemplateChanged(CsvImportTemplate? value)
        {
            if (value == null)
                return;

            TemplateName = value.Name;
            ApplyTemplate(value);
        }

        private void ReloadTemplates()
        {
            Templates.Clear();
            foreach (CsvImportTemplate template in CsvImportTemplateRepository.LoadTemplates())
                Templates.Add(template);
        }

        /// <summary>
        /// Snapshot of the dialog's current settings; the Id is the selected template's, or 0 when
        /// none is selected. Used both for parsing rows and for saving.
        /// </summary>
        private CsvImportTemplate BuildTemplate() => new()
        {
            Id = SelectedTemplate?.Id ?? 0,
            Name = TemplateName,
            Delimiter = Delimiter,
            Encoding = Encoding,
            DateFormat = DateFormat,
            DecimalSeparator = DecimalSeparator,
            TypeSource = TypeSource,
            IncomeMarkers = IncomeMarkers,
            TransferMarkers = TransferMarkers,
            Columns = CurrentColumnMap(),
            SkipDuplicates = SkipDuplicates,
            CreateMissingCategoriesAndPayees = CreateMissingCategoriesAndPayees
        };

        private void ApplyTemplate(CsvImportTemplate template)
        {
            // Unlike the other suspensions, this one ends by setting the flag to false rather than
            // restoring an earlier value.
            _suspendPreview = true;

            Delimiter = template.Delimiter;
            Encoding = template.Encoding;
            DateFormat = template.DateFormat;
            DecimalSeparator = template.DecimalSeparator;
            TypeSourceLabel = LabelFor(template.TypeSource);
            IncomeMarkers = template.IncomeMarkers;
            TransferMarkers = template.TransferMarkers;
            SkipDuplicates = template.SkipDuplicates;
            CreateMissingCategoriesAndPayees = template.CreateMissingCategoriesAndPayees;

            _suspendPreview = false;

            // The file is re-read here with the template's delimiter and encoding, since their
            // change hooks were suppressed above.
            if (FilePath.Length > 0)
                TryReadTable(guessColumns: false);

            // Applied after the re-read so the template's columns are matched against the header
            // of the file as now parsed.
            ApplyColumnMap(template.Columns);
            RebuildPreview();
        }

        public bool CanSaveTemplate => !string.IsNullOrWhiteSpace(TemplateName);

        [RelayCommand(CanExecute = nameof(CanSaveTemplate))]
        private void SaveTemplate()
        {
            // The name is trimmed before matching, so surrounding spaces never create a separate
            // template.
            string name = TemplateName.Trim();
            if (name.Length == 0)
                return;

            // Names are matched case-insensitively, so saving under an existing name in different
            // case overwrites that template.
            CsvImportTemplate? existing = Templates.FirstOrDefault(t =>
                StringComparer.OrdinalIgnoreCase.Equals(t.Name, name));

            CsvImportTemplate template = BuildTemplate();
            template.Name = name;

            if (existing == null)
            {
                template.Id = CsvImportTemplateRepository.Insert(template);
            }
            else
            {
                template.Id = existing.Id;
                CsvImportTemplateRepository.Update(template);
            }

            ReloadTemplates();
            // Reselecting by id fires OnSelectedTemplateChanged, which reapplies the just-saved
            // settings and re-reads the file.
            SelectedTemplate = Templates.FirstOrDefault(t => t.Id == template.Id);

            ErrorText = "";
            ResultText = string.Format(Properties.Resources.Text_TemplateSaved, name);
        }

        /// <summary>
        /// Only a selected template with a positive id, i.e. one that has been stored, can be
        /// deleted.
        /// </summary>
        public bool CanDeleteTemplate => SelectedTemplate is { Id: > 0 };

        [RelayCommand(CanExecute = nameof(CanDeleteTemplate))]
        private void DeleteTemplate()
        {
            CsvImportTemplate? template = SelectedTemplate;
            if (template == null || template.Id <= 0)
                return;

            CsvImportTemplateRepository.Delete(template.Id);
            ReloadTemplates();
            // Clearing the selection does not reapply anything, so the deleted template's settings
            // remain in the dialog.
            SelectedTemplate = null;
            TemplateName = "";

            ResultText = string.Format(Properties.Resources.Text_TemplateDeleted, template.Name);
        }

        public ObservableCollection<CsvPreviewRowViewModel> PreviewRows { get; }

        [ObservableProperty]
        private int totalCount;

        [ObservableProperty]
        private int readyCount;

        [ObservableProperty]
        private int duplicateCount;

        [ObservableProperty]
        private int outOfPeriodCount;

        [ObservableProperty]
        private int errorCount;

        /// <summary>
        /// Without a table only the no-file text is shown, whatever the counters hold.
        /// </summary>
        public string SummaryText =>
            _table != null
                ? string.Format(Properties.Resources.Text_CsvSummary,
                    TotalCount, ReadyCount, DuplicateCount, OutOfPeriodCount, ErrorCount)
                : Properties.Resources.Text_NoFileChosen;

        partial void OnSelectedAccountIdChanged(long value) => RebuildPreview();

        /// <summary>
        /// Rebuilds the preview from scratch: maps every table row with the current settings,
        /// assigns each one status in priority order (parse error, unknown transfer target account,
        /// outside the period, duplicate, otherwise new) and updates the counters.
        /// </summary>
        private void RebuildPreview()
        {
            if (_suspendPreview)
                return;

            PreviewRows.Clear();

            if (_table == null)
            {
                TotalCount = ReadyCount = DuplicateCount = OutOfPeriodCount = ErrorCount = 0;
                RefreshSummary();
                return;
            }

            CsvImportTemplate template = BuildTemplate();
            List<CsvMappedRow> rows = CsvService.MapRows(_table, template);

            // Only the date parts are compared, so both ends of the period are inclusive whole
            // days.
            DateTime from = PeriodFrom.Date;
            DateTime to = PeriodTo.Date;

            // Stored transactions are looked up only inside the period and only for the selected
            // account, while external ids are loaded for the account without a date limit.
            HashSet<string> existing = LoadExistingKeys(from, to);
            HashSet<string> existingExtIds = TransactionRepository.LoadExtIds(SelectedAccountId);
            Dictionary<string, long> accountsByName = Accounts.ToDictionary(a => a.Name, a => a.Id, StringComparer.OrdinalIgnoreCase);

            // These sets catch duplicates inside the file itself: the second row with the same key
            // or external id is marked duplicate even if nothing is stored yet.
            HashSet<string> seenKeys = new();
            HashSet<string> seenExtIds = new(StringComparer.OrdinalIgnoreCase);

            int readyCount = 0, duplicateCount = 0, outOfPeriodCount = 0, errorCount = 0;

            foreach (CsvMappedRow row in rows)
            {
                CsvRowStatus status = CsvRowStatus.New;
                string message = "";

                if (row.Error != null)
                {
                    status = CsvRowStatus.Error;
                    message = string.Format(Properties.Resources.Text_CsvLineError, row.LineNumber, row.Error);
                }
                else if (row.Type == TransactionType.Transfer && row.AccountTo.Length > 0 &&
                         !accountsByName.ContainsKey(row.AccountTo))
                {
                    status = CsvRowStatus.Error;
                    message = string.Format(Properties.Resources.Text_CsvUnknownTargetAccount, row.LineNumber, row.AccountTo);
                }
                else
                {
                    // A row without a parsed date skips the period check and goes on to duplicate
                    // detection.
                    if (row.Date is { } rowDate && (rowDate < from || rowDate > to))
                    {
                        status = CsvRowStatus.OutOfPeriod;
                        message = string.Format(Properties.Resources.Text_CsvOutsidePeriod,
                            rowDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                            from.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                            to.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else if (SkipDuplicates)
                    {
                        // When a row has an external id, only that id decides whether it is a
                        // duplicate (case-insensitively); the date, type, amount and title key is
                        // used only for rows without one.
                        if (row.ExtId.Length > 0)
                        {
                            if (existingExtIds.Contains(row.ExtId) || !seenExtIds.Add(row.ExtId))
                            {
                                status = CsvRowStatus.Duplicate;
                                message = string.Format(Properties.Resources.Text_CsvDuplicateId, row.ExtId);
                            }
                        }
                        else
                        {
                            string key = DuplicateKey(row);
                            if (existing.Contains(key) || !seenKeys.Add(key))
                            {
                                status = CsvRowStatus.Duplicate;
                                message = Properties.Resources.Text_CsvDuplicateRow;
                            }
                        }
                    }
                }

                // Any status other than New, Duplicate or OutOfPeriod is counted as an error.
                switch (status)
                {
                    case CsvRowStatus.New: readyCount++; break;
                    case CsvRowStatus.Duplicate: duplicateCount++; break;
                    case CsvRowStatus.OutOfPeriod: outOfPeriodCount++; break;
                    default: errorCount++; break;
                }

                CsvPreviewRowViewModel previewRow = new(row, status, message);
                // Toggling a row's inclusion refreshes the summary and the Import command state;
                // the counters themselves are not recomputed.
                previewRow.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(CsvPreviewRowViewModel.IsIncluded))
                        RefreshSummary();
                };
                PreviewRows.Add(previewRow);
            }

            TotalCount = rows.Count;
            ReadyCount = readyCount;
            DuplicateCount = duplicateCount;
            OutOfPeriodCount = outOfPeriodCount;
            ErrorCount = errorCount;

            RefreshSummary();
        }

        /// <summary>
        /// Also re-evaluates CanImport, which depends on the preview rows' IsIncluded flags.
        /// </summary>
        private void RefreshSummary()
        {
            OnPropertyChanged(nameof(SummaryText));
            ImportCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Builds duplicate keys for stored transactions whose time falls between the start of the
        /// first day and the end of the last day of the period, keeping only those of the selected
        /// account.
        /// </summary>
        private HashSet<string> LoadExistingKeys(DateTime from, DateTime to)
        {
            long unixFrom = CalendarHelper.UnixTimeDayStart(from.Year, from.Month, from.Day);
            long unixTo = CalendarHelper.UnixTimeDayFinish(to.Year, to.Month, to.Day);

            HashSet<string> keys = new();
            foreach (TransactionRepository.DedupRow row in TransactionRepository.DedupRows(unixFrom, unixTo))
            {
                if (row.AccountId != SelectedAccountId)
                    continue;

                keys.Add(DuplicateKey(row.DateTimeUnix, row.Type, row.Amount, row.Title));
            }

            return keys;
        }

        /// <summary>
        /// A CSV row is turned into the start of its day in Unix seconds, so it passes through the
        /// same conversion as stored transactions and both sides produce comparable keys.
        /// </summary>
        private static string DuplicateKey(CsvMappedRow row)
        {
            DateTime date = row.Date ?? DateTime.MinValue;
            long unix = CalendarHelper.UnixTimeDayStart(date.Year, date.Month, date.Day);
            return DuplicateKey(unix, row.Type, row.Amount, row.Title);
        }

        /// <summary>
        /// The stored time is converted to a local calendar day, so a stored transaction at any
        /// hour matches a CSV row on the same day. The amount is rounded to two decimals and the
        /// title trimmed and lowercased, so 10.004 and 10 with titles " Rent" and "rent" give the
        /// same key.
        /// </summary>
        private static string DuplicateKey(long dateTimeUnix, TransactionType type, double amount, string title)
        {
            DateTimeOffset date = DateTimeOffset.FromUnixTimeSeconds(dateTimeUnix).ToLocalTime();
            string day = date.ToString("yyyy-MM-dd");
            return $"{day}|{(int)type}|{Math.Round(amount, 2)}|{title.Trim().ToLowerInvariant()}";
        }

        /// <summary>
        /// Both an account and at least one included preview row are required.
        /// </summary>
        public bool CanImport => SelectedAccountId != 0 && PreviewRows.Any(r => r.IsIncluded);

        [RelayCommand(CanExecute = nameof(CanImport))]
        private void Import()
        {
            // Without access to the import feature the command returns silently, leaving the
            // result and error texts unchanged.
            if (!FeatureAccessService.Shared.CanUse(ProFeature.Import))
                return;

            // Imports every row the user left included, whatever status the preview gave it.
            List<CsvMappedRow> rows = PreviewRows.Where(r => r.IsIncluded).Select(r => r.Row).ToList();
            // The account check repeats CanImport because the command can still be invoked
            // directly.
            if (rows.Count == 0 || SelectedAccountId == 0)
                return;

            List<DataCategory> categories = CategoryRepository.LoadCategories();
            // Payee names are compared case-insensitively, and each name created during this run
            // is added so it is inserted only once.
            HashSet<string> payees = new(PayeeRepository.LoadPayees().Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, long> accountsByName = Accounts.ToDictionary(a => a.Name, a => a.Id, StringComparer.OrdinalIgnoreCase);

            int imported = 0;

            foreach (CsvMappedRow row in rows)
            {
                // Rows without a parsed date are skipped and not counted as imported.
                if (row.Date is not { } rowDate)
                    continue;

                long dateUnix = CalendarHelper.UnixTimeDayStart(rowDate.Year, rowDate.Month, rowDate.Day);

                if (CreateMissingCategoriesAndPayees && row.Payee.Length > 0 && !payees.Contains(row.Payee))
                {
                    PayeeRepository.Insert(new DataPayee { Name = row.Payee });
                    payees.Add(row.Payee);
                }

                // The target account is resolved by name, case-insensitively; a missing or unknown
                // name gives 0.
                long toAccountId = row.Type == TransactionType.Transfer && row.AccountTo.Length > 0 &&
                                   accountsByName.TryGetValue(row.AccountTo, out long toId) ? toId : 0;

                // Each row is stored with the done state on the selected account; AmountTo is kept
                // only for transfers.
                long transactionId = TransactionRepository.InsertTransaction(new DataTransaction
                {
                    Title = row.Title,
                    DateTimeUnix = dateUnix,
                    Comments = row.Comments,
                    Payee = row.Payee,
                    State = TransactionState.Done,
                    Type = row.Type,
                    AccountId = SelectedAccountId,
                    AccountToId = toAccountId,
                    Amount = row.Amount,
                    AmountTo = row.Type == TransactionType.Transfer ? row.AmountTo : 0,
                    ExtId = row.ExtId
                });

                if (row.Category.Length > 0)
                {
                    // Income categories for income, expense categories for everything else,
                    // including transfers.
                    long categoryType = row.Type == TransactionType.Income ? (long)TransactionType.Income : (long)TransactionType.Expense;

                    // Categories are matched by name alone, case-insensitively, regardless of
                    // their income or expense type.
                    DataCategory? category = categories.FirstOrDefault(c =>
                        string.Equals(c.Name, row.Category, StringComparison.OrdinalIgnoreCase));

                    if (category == null && CreateMissingCategoriesAndPayees)
                    {
                        category = new DataCategory
                        {
                            ParentId = 0,
                            Name = row.Category,
                            Type = categoryType,
                            Icon = "tag",
                            Color = ""
                        };
                        category.Id = CategoryRepository.Insert(category);
                        // Adding the new category to the local list lets later rows with the same
                        // name reuse it instead of creating another.
                        categories.Add(category);
                    }

                    // When the category is missing and creation is off, the transaction is still
                    // stored, just without a category item.
                    if (category != null)
                    {
                        // A single item carries the row's full amount under its category.
                        TransactionRepository.InsertTrsItem(new DataTrsItem
                        {
                            TransactionId = transactionId,
                            CategoryId = category.Id,
                            Amount = row.Amount
                        });
                    }
                }

                imported++;
            }

            // Categories and payees may have been created, so the reference data is reloaded too.
            _main.ReloadReferenceData();

            ResultText = string.Format(Properties.Resources.Text_CsvImported, imported);
            ErrorText = "";

            // The rebuild reloads stored keys and external ids, so rows just imported now show as
            // duplicates when duplicate skipping is on.
            RebuildPreview();
        }

        [RelayCommand]
        private void CloseDialog() => CloseRequested?.Invoke();

        /// <summary>
        /// Maps the localized labels shown in the type-source picker to their enum values;
        /// TypeSourceOptions and LabelFor both read from it.
        /// </summary>
        private static readonly Dictionary<string, CsvTypeSource> TypeSourceByLabel = new()
        {
            [Properties.Resources.Option_CsvTypeFromColumn] = CsvTypeSource.Column,
            [Properties.Resources.Option_CsvTypeFromAmountSign] = CsvTypeSource.AmountSign,
            [Properties.Resources.Option_CsvTypeAlwaysExpense] = CsvTypeSource.AlwaysExpense,
            [Properties.Resources.Option_CsvTypeAlwaysIncome] = CsvTypeSource.AlwaysIncome
        };
    }
}
