/*
 * Builds the balances worksheet by grouping the package's monthly balances by raw account code. It
 * then writes one row per account, in ordinal code order, holding the opening figures, twelve
 * month-end cumulative balances, the debit and credit totals and the closing balance, and formats
 * the columns.
 */
namespace CALDAREX.Export;

public sealed partial class ExcelExportService
{
    private static void WriteBalances(dynamic sheet, A3AnnualPackage package)
    {
        string[] headers =
        [
            "Cuenta", "Descripción", "Debe inicial", "Haber inicial", "Saldo inicial",
            "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio", "Agosto",
            "Septiembre", "Octubre", "Noviembre", "Diciembre", "Total Debe", "Total Haber", "Saldo final"
        ];

        var balancesByRawCode = package.MonthlyBalances
            .GroupBy(item => item.RawAccount, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(item => item.Month).ToArray(),
                StringComparer.Ordinal);

        var rows = new List<object?[]>(package.Accounts.Count);
        foreach (var account in package.Accounts.OrderBy(item => item.Code, StringComparer.Ordinal))
        {
            // The indexer throws if an account has no monthly balances, and the loop below needs
            // at least twelve entries.
            var items = balancesByRawCode[account.RawCode];
            object?[] values = new object?[20];
            values[0] = Text(account.Code);
            values[1] = Text(account.Description);
            values[2] = account.InitialDebit;
            values[3] = account.InitialCredit;
            values[4] = account.InitialBalance;
            for (var month = 0; month < 12; month++)
            {
                values[5 + month] = items[month].CumulativeBalance;
            }

            values[17] = items.Sum(item => item.Debit);
            values[18] = items.Sum(item => item.Credit);
            values[19] = items[^1].CumulativeBalance;
            rows.Add(values);
        }

        WriteTable(sheet, headers, rows);
        sheet.Columns[1].NumberFormat = "@";
        // Data starts on row 2, below the header; with 3 accounts this gives C2:T4, covering the
        // 18 numeric columns.
        sheet.Range[$"C2:T{rows.Count + 1}"].NumberFormatLocal = "#.##0,00";
        sheet.Columns[1].ColumnWidth = 16;
        sheet.Columns[2].ColumnWidth = 42;
    }
}
