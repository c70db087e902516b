/*
 * Immutable row records holding monthly VAT and profit figures and per-account debit, credit and
 * volume totals for viewer reports.
 */
namespace CALDAREX.Viewer;

public sealed record MonthlyVat(int Month, string Name, decimal InputVat472, decimal OutputVat477, decimal Difference);

public sealed record MonthlyProfit(int Month, string Name, decimal Revenue, decimal Expenses, decimal Result);

public sealed record TopAccount(string Account, string Description, decimal Debit, decimal Credit, decimal Volume);
