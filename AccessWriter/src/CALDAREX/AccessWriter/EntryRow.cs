namespace CALDAREX.AccessWriter;

internal sealed class EntryRow
{
    public required DateTime Date { get; init; }
    public required long EntryOrder { get; init; }
    public required long FirstRawReference { get; init; }
    public required string SourceId { get; init; }
    public required string Concept { get; init; }
    public required string Document { get; init; }
    public required IReadOnlyList<LineRow> Lines { get; init; }

    /// <summary>
    /// Totals are recomputed from Lines on every access, so an empty list gives 0.
    /// </summary>
    public decimal TotalDebit => Lines.Sum(line => line.Debit);
    public decimal TotalCredit => Lines.Sum(line => line.Credit);
    /// <summary>
    /// Needs two or more lines, positive debit, and debit and credit within half a cent: 100.00
    /// against 100.004 passes, 100.01 fails.
    /// </summary>
    public bool IsBalanced => Lines.Count >= 2 && TotalDebit > 0m && Math.Abs(TotalDebit - TotalCredit) < 0.005m;
}
