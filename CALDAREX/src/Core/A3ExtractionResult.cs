/*
 * Holds extracted movements with read and reject counts; debit, credit and balance totals are
 * summed again from the movement list on each access.
 */
namespace CALDAREX.Core;

public sealed class A3ExtractionResult
{
    public required IReadOnlyList<A3Movement> Movements { get; init; }
    public required IReadOnlyList<string> Diagnostics { get; init; }
    public int FilesRead { get; init; }
    public int PhysicalRecords { get; init; }
    public int RejectedRecords { get; init; }
    /// <summary>
    /// An empty movement list gives zero totals.
    /// </summary>
    public decimal TotalDebit => Movements.Sum(m => m.Debit);
    public decimal TotalCredit => Movements.Sum(m => m.Credit);
    public decimal Balance => TotalDebit - TotalCredit;
}
