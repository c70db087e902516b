/*
 * Writes two worksheets from an annual package: month-by-month balances per account, and the
 * account list sorted by code. Each method builds rows whose column order matches its Spanish
 * header array, passes both to WriteTable, then formats code columns as text and amount columns
 * with a localized number format. The ranges assume one header row above the data.
 */
using System;
using System.Linq;

namespace CALDAREX.Export;

public sealed partial class ExcelExportService
{
    private static void WriteMonthlyDetail(dynamic sheet, A3AnnualPackage package)
    {
        object[][] rows = package.MonthlyBalances.Select(item => new object[]
        {
            Text(item.Account), Text(item.Description), item.InitialDebit, item.InitialCredit, item.InitialBalance, item.Month, Text(item.MonthName), item.Debit, item.Credit, item.Balance, item.CumulativeBalance
        }).ToArray();
        WriteTable(sheet, new[] { "Cuenta", "Descripción", "Debe inicial", "Haber inicial", "Saldo inicial", "Mes", "Nombre del mes", "Debe", "Haber", "Saldo del mes", "Saldo acumulado" }, rows);
        sheet.Columns(1).NumberFormat = "@";  // Format as text to preserve leading zeros in account codes
        // With 12 rows this formats C2:E13, the three initial amounts; the local format uses dot
        // for thousands and comma for decimals.
        sheet.Range($"C2:E{rows.Length + 1}").NumberFormatLocal = "#.##0,00";
        sheet.Range($"H2:K{rows.Length + 1}").NumberFormatLocal = "#.##0,00";
    }

    private static void WriteAccounts(dynamic sheet, A3AnnualPackage package)
    {
        // Ordinal ordering compares characters one by one, so "10" sorts before "2".
        object[][] rows = package.Accounts.OrderBy(item => item.Code, StringComparer.Ordinal).Select(item => new object[]
        {
            Text(item.Code), Text(item.RawCode), Text(item.Description), item.AccountDigits, item.AllowsPosting ? "Sí" : "No", item.UsedInEntries ? "Sí" : "No", item.InitialDebit, item.InitialCredit, item.InitialBalance
        }).ToArray();
        WriteTable(sheet, new[] { "Cuenta", "Código A3", "Descripción", "Dígitos", "Permite apuntes", "Usada", "Debe inicial", "Haber inicial", "Saldo inicial" }, rows);
        sheet.Columns(1).NumberFormat = "@";  // Canonical A3ERP account codes must preserve leading zeros.
        sheet.Columns(2).NumberFormat = "@";  // The raw A3 account is also text, not a number.
        sheet.Range($"G2:I{rows.Length + 1}").NumberFormatLocal = "#.##0,00";
    }
}
