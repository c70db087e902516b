using CALDAREX.Export;

namespace CALDAREX.Tests;

public class A3AnnualPackageBuilderTests
{
    /// <summary>
    /// January: a balanced entry written lines-last-first, an entry with a real difference and an
    /// incomplete one on the same day; February: a balanced entry that reuses entry number 1.
    /// </summary>
    internal static string WriteYear()
    {
        var directory = A3TestFiles.NewDirectory();
        A3TestFiles.WriteMonth(directory, "00001", 2024, 1,
            A3TestFiles.Record(new DateTime(2024, 1, 5), 100200, "5720000", 'H', 100m, "Cobro factura"),
            A3TestFiles.Record(new DateTime(2024, 1, 5), 100100, "4300001", 'D', 100m, "Factura CAFÉ Ñandú", document: "F-1"),
            A3TestFiles.Record(new DateTime(2024, 1, 20), 200100, "4300001", 'D', 50m, "Venta"),
            A3TestFiles.Record(new DateTime(2024, 1, 20), 200200, "7000000", 'H', 40m, "Venta"),
            A3TestFiles.Record(new DateTime(2024, 1, 20), 300100, "4300001", 'D', 0m, "Sin importe"));
        A3TestFiles.WriteMonth(directory, "00001", 2024, 2,
            A3TestFiles.Record(new DateTime(2024, 2, 10), 100100, "5720000", 'D', 30m, "Devolución"),
            A3TestFiles.Record(new DateTime(2024, 2, 10), 100200, "4300001", 'H', 30m, "Devolución"));
        return directory;
    }

    [Fact]
    public void Build_groups_the_year_into_entries_accounts_and_monthly_balances()
    {
        var package = new A3AnnualPackageBuilder().Build(WriteYear(), "00001", 2024);

        // SourceId is company:year:yyyymmdd:entry. Entry 1 recurs in February and stays apart
        // because the date differs.
        Assert.Equal(new[] { "00001:2024:20240105:1", "00001:2024:20240120:2", "00001:2024:20240120:3", "00001:2024:20240210:1" },
            package.Entries.Select(entry => entry.SourceId));
        var first = package.Entries[0];
        Assert.Equal(new[] { (1, "4300001"), (2, "5720000") }, first.Lines.Select(line => (line.LineNumber, line.Account)));
        Assert.Equal("Factura CAFÉ Ñandú", first.Concept);
        Assert.Equal(7, package.MovementCount);
        // Debit 100 + 50 + 0 + 30 = 180; credit 100 + 40 + 30 = 170.
        Assert.Equal(180m, package.TotalDebit);
        Assert.Equal(170m, package.TotalCredit);
        // Entry 2 (50 against 40) and the zero-amount entry 3 both count as unbalanced; only entry
        // 2 has a monetary difference.
        Assert.Equal(2, package.UnbalancedEntryCount);
        Assert.Equal(1, package.MonetaryDifferenceEntryCount);
        Assert.Equal(1, package.IncompleteEntryCount);
        Assert.Contains("Advertencia: 1 asientos tienen diferencia entre Debe y Haber.", package.Diagnostics);

        Assert.Equal(7, package.AccountDigits);
        Assert.Equal(new[] { "4300001", "5720000", "7000000" }, package.Accounts.Select(account => account.Code));
        // RawCode is the 7-digit code right-padded with zeros to 12.
        Assert.Equal("430000100000", package.Accounts[0].RawCode);

        // Three accounts times twelve months, with every month present even without movements.
        Assert.Equal(36, package.MonthlyBalances.Count);
        var customer = package.MonthlyBalances.Where(row => row.Account == "4300001").ToArray();
        Assert.Equal(Enumerable.Range(1, 12), customer.Select(row => row.Month));
        // January is 100 + 50 + 0 = 150; February takes 30 off, and later months carry 120
        // forward.
        Assert.Equal(150m, customer[0].CumulativeBalance);
        Assert.Equal(120m, customer[1].CumulativeBalance);
        Assert.Equal(120m, customer[11].CumulativeBalance);
    }

    [Fact]
    public void Build_keeps_at_most_100_monthly_balance_rows()
    {
        var directory = A3TestFiles.NewDirectory();
        A3TestFiles.WriteMonth(directory, "00001", 2024, 6, Enumerable.Range(1, 9)
            .Select(index => A3TestFiles.Record(new DateTime(2024, 6, 1), (uint)index * 100_000 + 100, $"60000{index}", 'D', index))
            .ToArray());

        var package = new A3AnnualPackageBuilder().Build(directory, "00001", 2024);

        Assert.Equal(9, package.Accounts.Count);
        // Nine accounts would give 108 rows; the cap stops after 8 × 12 = 96 plus four months of
        // 600009.
        Assert.Equal(100, package.MonthlyBalances.Count);
        Assert.Equal("600009", package.MonthlyBalances[^1].Account);
        Assert.Equal(4, package.MonthlyBalances[^1].Month);
    }
}
