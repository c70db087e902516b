/*
 * Immutable record summarising one detected dataset's location, company, exercise, date range,
 * counts and totals.
 */
namespace CALDAREX.Core;

public sealed record A3DetectedDataset(
    string DataDirectory,
    string PhysicalFolder,
    string Company,
    string CompanyName,
    int Exercise,
    DateTime FirstDate,
    DateTime LastDate,
    int FileCount,
    int ActiveDatedRecords,
    int MovementCount,
    int RejectedRecords,
    int DeletedRecords,
    decimal TotalDebit,
    decimal TotalCredit)
{
    /// <summary>
    /// Debit minus credit, so 500 debit and 300 credit give 200.
    /// </summary>
    public decimal Balance => TotalDebit - TotalCredit;
}
