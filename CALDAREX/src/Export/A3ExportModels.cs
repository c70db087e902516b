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

/// <summary>
/// One account of the yearly package: the 12-digit stored code and its display code cut to the
/// detected account digits. The opening balance is debit less credit.
/// </summary>
public sealed record A3AccountRecord(
    string RawCode,
    string Code,
    string Description,
    int AccountDigits,
    bool AllowsPosting,
    bool UsedInEntries,
    decimal InitialDebit,
    decimal InitialCredit
)
{
    public decimal InitialBalance => InitialDebit - InitialCredit;
}
