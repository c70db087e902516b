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
