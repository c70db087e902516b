using CALDAREX.Core;

namespace CALDAREX.Tests;

public class A3MovementReaderTests
{
    private static A3MovementQuery Query(string directory, string account, string company = "00001")
        => new(directory, company, 2024, account, new DateTime(2024, 1, 1), new DateTime(2024, 12, 31));

    [Fact]
    public void Read_returns_the_live_movements_of_the_account_over_two_months()
    {
        var directory = A3TestFiles.NewDirectory();
        A3TestFiles.WriteMonth(directory, "00001", 2024, 1,
            A3TestFiles.Record(new DateTime(2024, 1, 10), 100100, "4300001", 'D', 100m, "Factura 1"),
            A3TestFiles.Record(new DateTime(2024, 1, 10), 100200, "4300001", 'D', 999m, "Borrado", status: 0x20),
            A3TestFiles.Record(new DateTime(2024, 1, 15), 200100, "4300001", 'D', 50m, "Primera copia"),
            A3TestFiles.Record(new DateTime(2024, 1, 15), 200100, "4300001", 'D', 75m, "Copia posterior"),
            A3TestFiles.Record(new DateTime(2024, 1, 15), 200200, "7000000", 'H', 75m, "Otra cuenta"));
        A3TestFiles.WriteMonth(directory, "00001", 2024, 2,
            A3TestFiles.Record(new DateTime(2024, 2, 3), 300100, "4300001", 'H', 0m, "Cobro", amountText: "0000000001234{"));

        // The dotted code 430.0001 has to match account 4300001.
        var result = new A3MovementReader().Read(Query(directory, "430.0001"));

        // The 0x20 record is skipped as deleted, and of the two records sharing key 200100 the
        // later one is kept.
        Assert.Equal(new[] { 100m, 75m, 0m }, result.Movements.Select(m => m.Debit));
        // amountText overrides the amount argument, and the test expects this text to read as
        // 123.40 on the credit side.
        Assert.Equal(new[] { 0m, 0m, 123.40m }, result.Movements.Select(m => m.Credit));
        Assert.Equal(new[] { "Factura 1", "Copia posterior", "Cobro" }, result.Movements.Select(m => m.Description));
        Assert.All(result.Movements, m => Assert.Equal("4300001", m.Account));
        // 100 + 75 - 123.40 = 51.60.
        Assert.Equal(51.60m, result.Balance);
        Assert.Contains("Se omitieron 1 claves activas duplicadas.", result.Diagnostics);
        Assert.Contains(result.Diagnostics, line => line.StartsWith("Se ignoraron 1 registros borrados", StringComparison.Ordinal));
        // March has no file; a missing month is reported, not treated as an error.
        Assert.Contains("0000143A.DAT: no existe; el mes se considera sin apuntes.", result.Diagnostics);
    }

    [Fact]
    public void Read_keeps_the_first_100_movements_and_says_how_many_were_found()
    {
        var directory = A3TestFiles.NewDirectory();
        A3TestFiles.WriteMonth(directory, "00001", 2024, 3, Enumerable.Range(1, 105)
            .Select(entry => A3TestFiles.Record(new DateTime(2024, 3, 1), (uint)entry * 100_000 + 100, "5720000", 'D', entry))
            .ToArray());

        // An empty account selects every account.
        var result = new A3MovementReader().Read(Query(directory, string.Empty));

        Assert.Equal(100, result.Movements.Count);
        // Each amount equals its entry number, so a last debit of 100 shows that the first 100 in
        // file order are kept.
        Assert.Equal(100m, result.Movements[^1].Debit);
        Assert.Contains("Versión DEMO: se muestran y exportan los primeros 100 apuntes de 105 encontrados.", result.Diagnostics);
    }

    [Fact]
    public void Read_refuses_a_company_that_is_not_five_digits()
    {
        var error = Assert.Throws<ArgumentException>(() => new A3MovementReader().Read(Query(A3TestFiles.NewDirectory(), string.Empty, "0001")));

        Assert.Equal("La empresa debe tener exactamente cinco dígitos.", error.Message);
    }
}
