using System.Globalization;
using CALDAREX.Core;

namespace CALDAREX.Cli;

/// <summary>
/// Command-line mode: the same movement query as the window, printed as tab-separated lines, then
/// the summary and the diagnostics. Options left out take the values of appsettings.json.
/// </summary>
public static class CliRunner
{
    private const string Usage =
        "Uso: CALDAREX [--datos <carpeta>] [--empresa <00001>] [--ejercicio <aaaa>] [--cuenta <cuenta>] [--desde <fecha>] [--hasta <fecha>]" +
        "\nFechas como aaaa-MM-dd, dd/MM/aaaa o dd-MM-aaaa; sin fechas se consulta el ejercicio completo.";

    private static readonly string[] Options = { "--datos", "--empresa", "--ejercicio", "--cuenta", "--desde", "--hasta" };

    /// <summary>
    /// Returns 0 after printing the result, 1 when the query fails and 2 when the arguments are
    /// not understood.
    /// </summary>
    public static int Run(string[] args)
    {
        // Option names match case-insensitively, and a repeated option keeps its last value.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Arguments are read as name/value pairs. An unknown name, or a name with nothing after it
        // (for example a lone "--cuenta"), prints the usage and returns 2.
        for (var index = 0; index < args.Length; index += 2)
        {
            if (!Options.Contains(args[index], StringComparer.OrdinalIgnoreCase) || index + 1 >= args.Length)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            values[args[index]] = args[index + 1];
        }

        // Amounts use Spanish formatting, so 1234.5 prints as 1.234,50.
        var culture = CultureInfo.GetCultureInfo("es-ES");
        try
        {
            var settings = AppSettings.Load();
            var exercise = settings.Exercise;
            // NumberStyles.None accepts digits only, so "-2024" or " 2024" is rejected.
            if (values.TryGetValue("--ejercicio", out var exerciseText) &&
                !int.TryParse(exerciseText, NumberStyles.None, CultureInfo.InvariantCulture, out exercise))
            {
                throw new ArgumentException("El ejercicio no es válido: " + exerciseText);
            }

            // Without --desde or --hasta, the range is the whole exercise, from 1 January to 31
            // December of that year.
            var query = new A3MovementQuery(
                values.GetValueOrDefault("--datos", settings.DataDirectory),
                values.GetValueOrDefault("--empresa", settings.Company),
                exercise,
                values.GetValueOrDefault("--cuenta", settings.Account),
                values.TryGetValue("--desde", out var from) ? A3MovementQuery.ParseDate(from, "--desde") : new DateTime(exercise, 1, 1),
                values.TryGetValue("--hasta", out var to) ? A3MovementQuery.ParseDate(to, "--hasta") : new DateTime(exercise, 12, 31));
            var result = new A3MovementReader().Read(query);

            foreach (var movement in result.Movements)
            {
                // Dates and the two counters use the invariant culture so the columns parse the
                // same on any machine; only the amounts are Spanish-formatted.
                Console.WriteLine(string.Join("\t",
                    movement.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    movement.EntryOrder.ToString(CultureInfo.InvariantCulture),
                    movement.LineNumber.ToString(CultureInfo.InvariantCulture),
                    movement.Account,
                    movement.Debit.ToString("N2", culture),
                    movement.Credit.ToString("N2", culture),
                    movement.Description));
            }

            // The summary uses the same words and Spanish number format as the window.
            Console.WriteLine(result.Movements.Count == 0
                ? "Consulta correcta: no hay movimientos para la cuenta y fechas indicadas."
                : $"{result.Movements.Count.ToString("N0", culture)} movimientos  |  Debe {result.TotalDebit.ToString("N2", culture)}  |  " +
                  $"Haber {result.TotalCredit.ToString("N2", culture)}  |  Saldo {result.Balance.ToString("N2", culture)}");
            foreach (var diagnostic in result.Diagnostics)
            {
                Console.WriteLine(diagnostic);
            }
            return 0;
        }
        catch (Exception exception)
        {
            // Every failure, whether loading settings, parsing a date or reading the data, ends
            // here with its message on stderr and exit code 1.
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }
}
