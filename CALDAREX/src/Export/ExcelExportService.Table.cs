/*
 * Writes a header row and data rows into a worksheet through late-bound calls, styles, filters and
 * freezes the header row, then releases the range objects it created. Text and release rules come
 * from the movement exporter.
 */
namespace CALDAREX.Export;

public sealed partial class ExcelExportService
{
    private static void WriteTable(dynamic sheet, IReadOnlyList<string> headers, IReadOnlyList<object?[]> rows)
    {
        // Row 0 holds the headers, so 2 headers and 3 rows give a 4×2 array. Each row needs at
        // least headers.Count items.
        var data = new object?[rows.Count + 1, headers.Count];
        for (var c = 0; c < headers.Count; c++)
        {
            data[0, c] = headers[c];
        }

        for (var r = 0; r < rows.Count; r++)
        {
            for (var c = 0; c < headers.Count; c++)
            {
                data[r + 1, c] = rows[r][c];
            }
        }

        dynamic start = sheet.Cells[1, 1];
        dynamic end = sheet.Cells[rows.Count + 1, headers.Count];
        dynamic range = sheet.Range[start, end];
        // The whole block is written in one assignment.
        range.Value2 = data;

        dynamic headerRange = sheet.Range[sheet.Cells[1, 1], sheet.Cells[1, headers.Count]];
        headerRange.Font.Bold = true;
        headerRange.Interior.Color = 14277081; // BGR for light grey
        headerRange.AutoFilter();
        sheet.Columns.AutoFit();

        // Freezing acts on the active window, so the sheet is activated first.
        sheet.Activate();
        sheet.Application.ActiveWindow.SplitRow = 1;
        sheet.Application.ActiveWindow.FreezePanes = true;

        Release(headerRange);
        Release(range);
        Release(end);
        Release(start);
    }

    /// <summary>
    /// Same text and release rules as the movement extract.
    /// </summary>
    private static string Text(string value) => MovementExcelExportService.Text(value);

    private static void Release(object? value) => MovementExcelExportService.Release(value);
}
