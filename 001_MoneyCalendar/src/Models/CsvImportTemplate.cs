namespace Money_Calendar.Models
{
    /// <summary>
    /// Stored configuration of CSV import.
    /// </summary>
    public sealed class CsvImportTemplate
    {
        /// <summary>
        /// Database id (0 for new templates).
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Template name for the settings dropdown.
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// Delimiter — <c>Auto</c> or a delimiter token.
        /// </summary>
        public string Delimiter { get; set; } = "Auto";

        /// <summary>
        /// Encoding — <c>Auto</c> or a <see cref="ViewModels.CsvImportViewModel.EncodingOptions"/> token.
        /// </summary>
        public string Encoding { get; set; } = "Auto";

        /// <summary>
        /// Date format — <c>Auto</c> or a .NET date format (<see cref="Services.CsvService.SupportedDateFormats"/>).
        /// </summary>
        public string DateFormat { get; set; } = "Auto";

        /// <summary>
        /// Decimal separator — <c>Auto</c> or a <see cref="ViewModels.CsvImportViewModel.DecimalSeparatorOptions"/> token.
        /// </summary>
        public string DecimalSeparator { get; set; } = "Auto";

        /// <summary>
        /// Where the transaction type comes from.
        /// </summary>
        public CsvTypeSource TypeSource { get; set; }

        /// <summary>
        /// Semicolon-separated markers recognising income rows.
        /// </summary>
        public string IncomeMarkers { get; set; } = "income;credit";

        /// <summary>
        /// Semicolon-separated markers recognising transfer rows.
        /// </summary>
        public string TransferMarkers { get; set; } = "transfer;xfer";

        /// <summary>
        /// Field key → source column name, for the entity-linked fields.
        /// </summary>
        public Dictionary<string, string> Columns { get; set; } = [];

        /// <summary>
        /// Whether to skip rows already existing in the target account.
        /// </summary>
        public bool SkipDuplicates { get; set; } = true;

        /// <summary>
        /// Whether to create categories/payees that do not exist yet.
        /// </summary>
        public bool CreateMissingCategoriesAndPayees { get; set; } = true;


        /// <summary>
        /// Column configured for <paramref name="field"/> (empty when unbound).
        /// </summary>
        /// <param name="field">Key from <see cref="CsvField"/>.</param>
        /// <returns>Source column name.</returns>
        public string ColumnFor(string field)
        {
            // Columns itself may be null, and so may a stored value. Both give an empty string, so
            // callers always get a non-null result. Keys are matched by the dictionary's own
            // comparer.
            if(Columns == null || !Columns.TryGetValue(field, out string? column) || column == null)
            {
                return "";
            }
            return column;
        }

        /// <summary>
        /// Copies this template.
        /// </summary>
        /// <returns>New independent copy.</returns>
        public CsvImportTemplate Clone()
        {
            // Columns gets its own dictionary, so editing the copy's mappings leaves this template
            // untouched. The copy uses the default case-sensitive string comparer, and a null
            // Columns throws here. Every other member is a string, enum or value, so a plain
            // member copy is enough. Id is kept, so the copy still refers to the same database
            // row.
            return new CsvImportTemplate
            {
                Id = Id,
                Name = Name,
                Delimiter = Delimiter,
                Encoding = Encoding,
                DateFormat = DateFormat,
                DecimalSeparator = DecimalSeparator,
                TypeSource = TypeSource,
                IncomeMarkers = IncomeMarkers,
                TransferMarkers = TransferMarkers,
                Columns = new Dictionary<string, string>(Columns),
                SkipDuplicates = SkipDuplicates,
                CreateMissingCategoriesAndPayees = CreateMissingCategoriesAndPayees
            };
        }
    }
}
