/*
 * Builds the summary worksheet of an Excel export through late-bound COM calls. AddSheet appends a
 * named sheet after the current last one, and WriteSummary fills a sheet with concept/value rows
 * taken from the annual package, then sets column widths and number formats.
 */
using System;
using System.Linq;

namespace CALDAREX.Export;

public sealed partial class ExcelExportService
{
    private static object AddSheet(object worksheets, string name)
    {
        dynamic sheets = worksheets;
        // Excel sheet collections are 1-based, so index Count is the last sheet.
        object after = sheets[sheets.Count];
        dynamic sheet = sheets.Add(Type.Missing, after, 1, Type.Missing);
        // The last-sheet reference is handed to Release once Add no longer needs it.
        Release(after);
        sheet.Name = name;
        return sheet;
    }

    private static void WriteSummary(object sheet, A3AnnualPackage package)
    {
        object[][] rows =
        [
            new object[] { "Empresa A3", Text(package.CompanyCode) },
            new object[] { "Ejercicio", package.Exercise },
            new object[] { "Carpeta de origen", Text(package.SourceDataDirectory) },
            new object[] { "Fecha de generación", package.GeneratedAtUtc.ToLocalTime() },
            new object[] { "Cuentas", package.Accounts.Count },
            new object[] { "Asientos", package.Entries.Count },
            new object[] { "Apuntes", package.MovementCount },
            new object[] { "Debe inicial", package.Accounts.Sum(account => account.InitialDebit) },
            new object[] { "Haber inicial", package.Accounts.Sum(account => account.InitialCredit) },
            new object[] { "Saldo inicial neto", package.Accounts.Sum(account => account.InitialBalance) },
            new object[] { "Total Debe", package.TotalDebit },
            new object[] { "Total Haber", package.TotalCredit },
            new object[] { "Diferencia", package.TotalDebit - package.TotalCredit },
            new object[] { "Descuadres reales", package.MonetaryDifferenceEntryCount },
            new object[] { "Vacíos o incompletos", package.IncompleteEntryCount }
        ];
        WriteTable(sheet, new[] { "Concepto", "Valor" }, rows);

        dynamic worksheet = sheet;
        worksheet.Columns[1].ColumnWidth = 28;
        worksheet.Columns[2].ColumnWidth = 70;
        // These fixed addresses match the rows array only if the header sits in row 1. Then B5 is
        // the generation date and B9:B14 run from "Debe inicial" to "Diferencia".
        worksheet.Range["B9:B14"].NumberFormatLocal = "#.##0,00";
        worksheet.Range["B5"].NumberFormatLocal = "dd/mm/aaaa hh:mm";
    }
}
