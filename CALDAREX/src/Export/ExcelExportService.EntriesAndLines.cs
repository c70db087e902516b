/*
 * Fills two worksheets from an annual A3 package: one row per entry with its totals, balance flag
 * and incidence type, and one row per line across all entries. Each method builds row arrays,
 * passes them with Spanish headers to WriteTable, then formats the date and amount columns.
 */
namespace CALDAREX.Export;

public sealed partial class ExcelExportService
{
    #region Private Methods

    private static void WriteEntries(dynamic sheet, A3AnnualPackage package)
    {
        // Balanced entries get an empty incidence type; unbalanced ones are split by absolute
        // difference, so 0.004 counts as empty or incomplete while 0.01 is a real imbalance.
        object[][] rows = package.Entries.Select(item => new object[]
        {
            item.Date,
            item.EntryOrder,
            item.FirstRawReference,
            Text(item.SourceId),
            Text(item.Concept),
            Text(item.Document),
            item.TotalDebit,
            item.TotalCredit,
            item.IsBalanced ? "Sí" : "No",
            item.IsBalanced ? ""
                : Math.Abs(item.Difference) >= 0.005m ? "Descuadre real" : "Vacío o incompleto"
        }).ToArray();

        WriteTable(sheet,
            new[] { "Fecha", "Asiento", "Referencia A3", "Id de origen", "Concepto", "Documento", "Debe", "Haber", "Cuadrado", "Tipo de incidencia" },
            rows);

        sheet.Columns[1].NumberFormatLocal = "dd/mm/aaaa";
        // Data spans rows 2 to count+1, so three entries format G2:H4.
        sheet.Range[$"G2:H{rows.Length + 1}"].NumberFormatLocal = "#.##0,00";
    }

    private static void WriteLines(dynamic sheet, A3AnnualPackage package)
    {
        // Flattens every entry's lines, repeating the parent entry's date and order on each line
        // row.
        object[][] rows = package.Entries.SelectMany(entry => entry.Lines.Select(line => new object[]
        {
            entry.Date,
            entry.EntryOrder,
            line.LineNumber,
            line.RawReference,
            Text(line.Account),
            Text(line.Description),
            Text(line.Document),
            line.Debit,
            line.Credit,
            Text(line.RawCounterpart),
            Text(line.SourceFile)
        })).ToArray();

        WriteTable(sheet,
            new[] { "Fecha", "Asiento", "Línea", "Referencia A3", "Cuenta", "Descripción", "Documento", "Debe", "Haber", "Contrapartida A3", "Fichero" },
            rows);

        sheet.Columns[1].NumberFormatLocal = "dd/mm/aaaa";
        sheet.Columns[5].NumberFormat = "@";
        sheet.Range[$"H2:I{rows.Length + 1}"].NumberFormatLocal = "#.##0,00";
    }

    #endregion Private Methods
}
