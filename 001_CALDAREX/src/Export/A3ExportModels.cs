namespace CALDAREX.Export;

/// <summary>
/// One account's balance for a single month, including a running balance.
/// </summary>
public sealed record A3MonthlyBalance(
    string RawAccount,
    string Account,
    string Description,
    decimal InitialDebit,
    decimal InitialCredit,
    decimal InitialBalance,
    int Month,
    string MonthName,
    decimal Debit,
    decimal Credit,
    decimal Balance,
    decimal CumulativeBalance
);

/// <summary>
/// One yearly journal line; records compare equal only when every field matches.
/// </summary>
public sealed record A3AnnualLine(
    int LineNumber,
    long RawReference,
    int ReferenceLine,
    string RawAccount,
    string Account,
    string Description,
    string Document,
    decimal Debit,
    decimal Credit,
    string RawCounterpart,
    char EntryType,
    char SourceApplication,
    bool Reconciled,
    string SourceFile
);
