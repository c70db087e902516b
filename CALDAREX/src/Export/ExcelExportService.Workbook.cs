/*
 * Builds an .xlsx workbook by automating an installed Excel through COM late binding. It starts a
 * hidden Excel instance, trims the new workbook to one sheet, and fills six named sheets from the
 * package using the sheet writer methods, then saves and quits. Every COM reference is released in
 * the finally block, followed by a forced collection so the Excel process can exit.
 */
namespace CALDAREX.Export;

public sealed partial class ExcelExportService
{
    private static void WriteWorkbook(A3AnnualPackage package, string path)
    {
        var excelType = Type.GetTypeFromProgID("Excel.Application")
            ?? throw new InvalidOperationException("Microsoft Excel completo no está instalado.");
        dynamic? excel = null;
        dynamic? workbooks = null;
        dynamic? workbook = null;
        dynamic? sheets = null;
        var saved = false;
        try
        {
            excel = Activator.CreateInstance(excelType)
                ?? throw new InvalidOperationException("No se pudo iniciar Microsoft Excel.");
            // Keeps Excel hidden, suppresses dialogs such as the overwrite prompt at SaveAs, and
            // stops screen redraws while writing.
            excel.Visible = false;
            excel.DisplayAlerts = false;
            excel.ScreenUpdating = false;
            workbooks = excel.Workbooks;
            workbook = workbooks.Add();
            sheets = workbook.Worksheets;
            // A new workbook's sheet count follows Excel's settings, so sheets are deleted from
            // the end until one remains; that sheet becomes the summary.
            while (((int)sheets.Count) > 1)
            {
                var sobrante = sheets[sheets.Count];
                sobrante.Delete();
                Release(sobrante);
            }

            var resumen = sheets[1];
            resumen.Name = "Resumen";
            WriteSummary(resumen, package);
            Release(resumen);

            var saldos = AddSheet(sheets, "Saldos por cuenta");
            WriteBalances(saldos, package);
            Release(saldos);

            var detalle = AddSheet(sheets, "Detalle mensual");
            WriteMonthlyDetail(detalle, package);
            Release(detalle);

            var cuentas = AddSheet(sheets, "Cuentas");
            WriteAccounts(cuentas, package);
            Release(cuentas);

            var asientos = AddSheet(sheets, "Asientos");
            WriteEntries(asientos, package);
            Release(asientos);

            var apuntes = AddSheet(sheets, "Apuntes");
            WriteLines(apuntes, package);
            Release(apuntes);

            workbook.SaveAs(path, 51); // xlOpenXMLWorkbook
            workbook.Close(false);
            // Set only after Close succeeds, so the finally block does not close the workbook a
            // second time.
            saved = true;
            excel.Quit();
        }
        catch (Exception ex)
        {
            // Reports the innermost error message and keeps the full exception as the inner
            // exception.
            throw new InvalidOperationException("No se pudo crear el libro Excel: " + ex.GetBaseException().Message, ex);
        }
        finally
        {
            // Cleanup errors are swallowed so the remaining releases still run and the exception
            // already in flight is not replaced.
            if (workbook is not null && !saved) try { workbook.Close(false); } catch { }
            if (excel is not null) try { excel.Quit(); } catch { }
            // References are released in reverse order of acquisition, from sheets back to the
            // application.
            Release(sheets);
            Release(workbook);
            Release(workbooks);
            Release(excel);
            // Finalizes wrappers left by intermediate dynamic calls that are not released
            // explicitly, so Excel can shut down.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
