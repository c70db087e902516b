/*
 * Tests the A3 data examiner and the command-line runner against fixture files written to fresh
 * temporary directories. The scan test writes a LISEMP.DAT company list and two dataset folders.
 * One folder's movements use the company code that LISEMP.DAT assigns to it and the other's do
 * not, and the test checks names, exercises, totals and the mismatch diagnostic. The command-line
 * tests run CliRunner through A3TestFiles.Capture, which returns the exit code, standard output
 * and standard error, and check that a failing query exits with 1 while an unknown option exits
 * with 2.
 */
using System.Text;
using CALDAREX.Cli;
using CALDAREX.Core;

namespace CALDAREX.Tests;

public class ExaminerAndCommandLineTests
{
    /// <summary>
    /// Builds one 256-byte LISEMP.DAT record with the company code at offset 0, the name
    /// space-padded to 40 characters at offset 5 and the folder path at offset 120; every other
    /// byte stays zero.
    /// </summary>
    private static byte[] CompanyRecord(string company, string name, string folder)
    {
        var record = new byte[256];
        Encoding.ASCII.GetBytes(company).CopyTo(record, 0);
        Encoding.ASCII.GetBytes(name.PadRight(40)).CopyTo(record, 5);
        Encoding.ASCII.GetBytes($@"C:\A3\{folder}\").CopyTo(record, 120);
        return record;
    }

    [Fact]
    public void Scan_finds_each_dataset_and_names_it_from_LISEMP()
    {
        var root = A3TestFiles.NewDirectory();
        var a3 = Directory.CreateDirectory(Path.Combine(root, "A3")).FullName;
        // Two records concatenated give a 512-byte file in which E00001 maps to company 00001 and
        // E00002 to company 00002.
        File.WriteAllBytes(Path.Combine(a3, "LISEMP.DAT"),
            CompanyRecord("00001", "EMPRESA UNO SL", "E00001").Concat(CompanyRecord("00002", "EMPRESA DOS SL", "E00002")).ToArray());
        var first = Directory.CreateDirectory(Path.Combine(a3, "E00001")).FullName;
        A3TestFiles.WriteMonth(first, "00001", 2024, 1,
            A3TestFiles.Record(new DateTime(2024, 1, 5), 100100, "4300001", 'D', 100m),
            A3TestFiles.Record(new DateTime(2024, 1, 5), 100200, "5720000", 'H', 100m));
        var second = Directory.CreateDirectory(Path.Combine(a3, "E00002")).FullName;
        // E00002 holds December 2023 movements under company 00003, so the scan has to read
        // company and exercise from the movement files rather than from LISEMP.DAT.
        A3TestFiles.WriteMonth(second, "00003", 2023, 12,
            A3TestFiles.Record(new DateTime(2023, 12, 31), 100100, "4300001", 'D', 7m));

        var result = new A3DataExaminer().Scan(root);

        Assert.Equal(2, result.Datasets.Count);
        var named = result.Datasets[0];
        Assert.Equal((first, "00001", "EMPRESA UNO SL", 2024), (named.DataDirectory, named.Company, named.CompanyName, named.Exercise));
        Assert.Equal((2, 100m, 100m), (named.MovementCount, named.TotalDebit, named.TotalCredit));
        var mismatched = result.Datasets[1];
        // The name stays empty because LISEMP.DAT maps this folder to company 00002 while the
        // movements use 00003.
        Assert.Equal(("00003", string.Empty, 2023), (mismatched.Company, mismatched.CompanyName, mismatched.Exercise));
        Assert.Contains($"{second}: LISEMP.DAT relaciona E00002 con la empresa 00002, pero los apuntes usan 00003.", result.Diagnostics);
    }

    [Fact]
    public void Command_line_prints_the_movements_and_the_summary()
    {
        var directory = A3AnnualPackageBuilderTests.WriteYear();

        var (exitCode, output, error) = A3TestFiles.Capture(() => CliRunner.Run(new[]
        {
            "--datos", directory, "--empresa", "00001", "--ejercicio", "2024", "--cuenta", "", "--hasta", "31/01/2024"
        }));

        Assert.Equal(0, exitCode);
        Assert.Equal(string.Empty, error);
        var lines = output.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        Assert.Equal("05/01/2024\t1\t1\t430000100000\t100,00\t0,00\tFactura CAFÉ Ñandú", lines[0]);
        Assert.Equal("5 movimientos  |  Debe 150,00  |  Haber 140,00  |  Saldo 10,00", lines[5]);
        Assert.Contains("0000141A.DAT: 5 registros físicos, 5 movimientos seleccionados.", lines);
    }

    [Fact]
    public void Command_line_reports_a_failing_query_and_a_bad_option_apart()
    {
        // A two-digit company fails validation and exits with 1, while --empresas is not a
        // recognised option and exits with 2 with usage text.
        var failed = A3TestFiles.Capture(() => CliRunner.Run(new[] { "--datos", A3TestFiles.NewDirectory(), "--empresa", "12" }));
        var usage = A3TestFiles.Capture(() => CliRunner.Run(new[] { "--empresas", "00001" }));

        Assert.Equal((1, "La empresa debe tener exactamente cinco dígitos."), (failed.Result, failed.Error.Trim()));
        Assert.Equal(2, usage.Result);
        Assert.StartsWith("Uso: CALDAREX", usage.Error);
    }
}
