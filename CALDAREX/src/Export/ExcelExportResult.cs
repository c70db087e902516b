namespace CALDAREX.Export;

/// <summary>
/// Result returned after generating the Excel workbook.
/// </summary>
public sealed record ExcelExportResult(
    string OutputPath,
    string BackupPath,
    int Worksheets);
