using System;
using System.Collections.Generic;
using System.Linq;

namespace CALDAREX.Export;

/// <summary>
/// One whole fiscal year read from A3: accounts, entries and monthly balances, ready for the Excel,
/// Access and SQL exports and for the viewer cache.
/// </summary>
public sealed class A3AnnualPackage
{
    /// <summary>
    /// Layout version of this package, recorded by the viewer cache.
    /// </summary>
    public int FormatVersion => 1;

    public required string SourceDataDirectory { get; init; }
    public required string CompanyCode { get; init; }
    public required string CompanyName { get; init; }
    public required int Exercise { get; init; }
    public required int AccountDigits { get; init; }
    public required DateTime GeneratedAtUtc { get; init; }

    public required IReadOnlyList<A3AccountRecord> Accounts { get; init; }
    public required IReadOnlyList<A3AnnualEntry> Entries { get; init; }
    public required IReadOnlyList<A3MonthlyBalance> MonthlyBalances { get; init; }
    public required IReadOnlyList<string> Diagnostics { get; init; }

    /// <summary>
    /// Counts and totals are recomputed from Entries on every read, like the entry totals.
    /// </summary>
    public int MovementCount => Entries.Sum(entry => entry.Lines.Count);
    public decimal TotalDebit => Entries.Sum(entry => entry.TotalDebit);
    public decimal TotalCredit => Entries.Sum(entry => entry.TotalCredit);
    public int UnbalancedEntryCount => Entries.Count(entry => !entry.IsBalanced);

    /// <summary>
    /// A difference of half a cent or more is a real mismatch; an entry that is not balanced
    /// without such a difference is empty or incomplete, so the two counts never overlap.
    /// </summary>
    public int MonetaryDifferenceEntryCount => Entries.Count(entry => Math.Abs(entry.Difference) >= 0.005m);
    public int IncompleteEntryCount => Entries.Count(entry => !entry.IsBalanced && Math.Abs(entry.Difference) < 0.005m);
}
