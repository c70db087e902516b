/*
 * Holds one reconstructed entry's header fields and lines, and recomputes its debit and credit
 * totals from the lines on every read to judge balance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALDAREX.Export;

/// <summary>
/// Represents one annual accounting entry reconstructed from a posted A3 document.
/// </summary>
public sealed class A3AnnualEntry
{
    public required DateTime Date { get; init; }
    public required long EntryOrder { get; init; }
    public required long FirstRawReference { get; init; }
    public required string SourceId { get; init; }

    public required string Concept { get; init; }
    public required string Document { get; init; }

    public required IReadOnlyList<A3AnnualLine> Lines { get; init; }

    public decimal TotalDebit => Lines.Sum(line => line.Debit);
    public decimal TotalCredit => Lines.Sum(line => line.Credit);
    public decimal Difference => TotalDebit - TotalCredit;

    /// <summary>
    /// Balanced needs at least two lines, a positive debit total, and totals within half a cent:
    /// 100.004 against 100.000 passes, but 100.01 against 100.00 fails.
    /// </summary>
    public bool IsBalanced =>
        Lines.Count >= 2 &&
        TotalDebit > 0 &&
        Math.Abs(Difference) < 0.005m;
}
