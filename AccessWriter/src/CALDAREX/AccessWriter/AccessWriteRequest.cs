namespace CALDAREX.AccessWriter;

/// <summary>
/// The year that the desktop program hands over as a JSON file. Every member is required, so a
/// request that lacks one is refused before the database is created.
/// </summary>
internal sealed class AccessWriteRequest
{
    public required string OutputPath { get; init; }
    public required string CompanyCode { get; init; }
    public required int Exercise { get; init; }
    public required IReadOnlyList<AccountRow> Accounts { get; init; }
    public required IReadOnlyList<EntryRow> Entries { get; init; }
    public required IReadOnlyList<MonthlyBalanceRow> MonthlyBalances { get; init; }
}

/// <summary>
/// Named like the desktop program's A3AccountRecord.
/// </summary>
internal sealed class AccountRow
{
    public required string RawCode { get; init; }
    public required string Code { get; init; }
    public required string Description { get; init; }
    public required decimal InitialDebit { get; init; }
    public required decimal InitialCredit { get; init; }
    public required decimal InitialBalance { get; init; }
}

/// <summary>
/// Named like the desktop program's A3MonthlyBalance.
/// </summary>
internal sealed class MonthlyBalanceRow
{
    public required string RawAccount { get; init; }
    public required string Account { get; init; }
    public required string Description { get; init; }
    public required decimal InitialDebit { get; init; }
    public required decimal InitialCredit { get; init; }
    public required decimal InitialBalance { get; init; }
    public required int Month { get; init; }
    public required string MonthName { get; init; }
    public required decimal Debit { get; init; }
    public required decimal Credit { get; init; }
    public required decimal Balance { get; init; }
    public required decimal CumulativeBalance { get; init; }
}
