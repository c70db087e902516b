namespace CALDAREX.Export;

public sealed record ContaDestinationCatalog(
    IReadOnlyList<ContaCompany> Companies,
    IReadOnlyList<ContaFiscalYear> FiscalYears,
    int SchemaVersion);

/// <summary>
/// Positional record, so a preview is immutable and equals another only when every count, total and
/// status string matches.
/// </summary>
public sealed record ContaImportPreview(
    int SourceAccounts,
    int SourceEntries,
    int SourceMovements,
    int BalancedEntries,
    int UnbalancedEntries,
    int MonetaryDifferenceEntries,
    int IncompleteEntries,
    int OpeningAccounts,
    decimal OpeningDebit,
    decimal OpeningCredit,
    int ExistingA3Drafts,
    int ExistingA3Posted,
    int ExistingOtherEntries,
    string FiscalYearStatus);

/// <summary>
/// Nothing here stops both flags being set together.
/// </summary>
public sealed record ContaImportOptions(
    int TargetCompanyId,
    int TargetFiscalYearId,
    bool DeletePreviousDraftImports,
    bool PostAutomatically);

public sealed record ContaImportResult(
    int ImportedEntries,
    int SkippedEntries,
    int ImportedAccounts,
    int DeletedDraftEntries,
    string EntryBackupTable,
    string LineBackupTable,
    long IntegrationBatchId);

/// <summary>
/// A company of the accounting database; the combo box shows its code and name.
/// </summary>
public sealed record ContaCompany(int Id, string Code, string Name)
{
    public override string ToString() => Code + " · " + Name;
}

/// <summary>
/// A fiscal year of one company; the combo box shows the year and its status.
/// </summary>
public sealed record ContaFiscalYear(int Id, int CompanyId, int Year, string Status)
{
    public override string ToString() => $"{Year} ({Status})";
}
