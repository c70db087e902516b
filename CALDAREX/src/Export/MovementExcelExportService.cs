/*
 * Builds an .xlsx extract of A3 movements by automating an installed Microsoft Excel through
 * late-bound COM calls. ExportAsync starts a dedicated STA thread and exposes its outcome as a
 * task. On that thread, Export validates the target and has WriteWorkbook fill a hidden temporary
 * file in the same directory. Export then swaps that file into place, keeping a timestamped backup
 * when it replaces an existing workbook. Every COM object the writer obtains is held in a local
 * variable so it can be released in the finally blocks, and the Excel instance is told to quit.
 */
using System.Threading;
using CALDAREX.Core;

namespace CALDAREX.Export;

public sealed class MovementExcelExportService
{
    public Task<ExcelExportResult> ExportAsync(
        IReadOnlyList<A3Movement> movements,
        string outputPath,
        bool allowReplace,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // RunContinuationsAsynchronously keeps code awaiting the task from running inline on the
        // STA worker thread when SetResult or SetException is called.
        var completion = new TaskCompletionSource<ExcelExportResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // The token is checked only once, before this thread starts. Once Excel is running, the
        // export runs to completion or failure.
        Thread worker = new(() =>
        {
            try
            {
                completion.SetResult(Export(movements, outputPath, allowReplace));
            }
            catch (Exception ex)
            {
                // Any exception, including the wrapped COM failure from WriteWorkbook, faults the
                // returned task instead of being lost on the background thread.
                completion.SetException(ex);
            }
        })
        {
            IsBackground = true,
            Name = "CALDAREX extract Excel export"
        };

        // The apartment state must be set before Start. COM automation of Excel is done from a
        // single-threaded apartment.
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();

        return completion.Task;
    }

    private static ExcelExportResult Export(
        IReadOnlyList<A3Movement> movements,
        string outputPath,
        bool allowReplace)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("La creación de Excel requiere Windows.");
        }

        string fullOutput = Path.GetFullPath(outputPath);
        // The extension is checked on the full path without regard to case, so "Extracto.XLSX"
        // passes and "extracto.xls" is rejected.
        if (!string.Equals(Path.GetExtension(fullOutput), ".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("El extracto Excel debe tener extensión .xlsx.");
        }

        // Without allowReplace, an existing file stops the export before Excel is started. The
        // later Replace branch runs only when allowReplace is true, or when a file appears at that
        // path in the meantime.
        if (File.Exists(fullOutput) && !allowReplace)
        {
            throw new IOException("El archivo Excel ya existe y no se autorizó su sustitución.");
        }

        string? directory = Path.GetDirectoryName(fullOutput);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temporary name starts with a dot and embeds a GUID, so concurrent exports to the
        // same target do not collide. Because it shares the target's directory, the later Move or
        // Replace stays within one volume.
        string temporaryPath = Path.Combine(
            directory ?? string.Empty,
            $".{Path.GetFileNameWithoutExtension(fullOutput)}.{Guid.NewGuid():N}.tmp.xlsx");
        string? backupPath = null;

        try
        {
            WriteWorkbook(movements, temporaryPath);

            // A missing or zero-length temporary file is treated as a failed save even if Excel
            // raised no error.
            if (!File.Exists(temporaryPath) || new FileInfo(temporaryPath).Length == 0)
            {
                throw new InvalidOperationException("Excel no generó un libro válido.");
            }

            if (File.Exists(fullOutput))
            {
                // The backup name carries the local time to the second, for example
                // "Extracto_BACKUP_20240131_094501.xlsx" for target "Extracto.xlsx".
                backupPath = Path.Combine(
                    directory ?? string.Empty,
                    $"{Path.GetFileNameWithoutExtension(fullOutput)}_BACKUP_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx");
                // File.Replace swaps the new workbook in and keeps the previous file at
                // backupPath. Passing true ignores metadata merge errors.
                File.Replace(temporaryPath, fullOutput, backupPath, true);
            }
            else
            {
                File.Move(temporaryPath, fullOutput);
            }

            return new ExcelExportResult(fullOutput, backupPath, 1);
        }
        finally
        {
            // After a successful Move or Replace the temporary file no longer exists, so this only
            // cleans up after a failure.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Reliability",
        "CA1416:This call site is reachable on all platforms",
        Justification = "El método solamente se invoca tras comprobar OperatingSystem.IsWindows.")]
    private static void WriteWorkbook(IReadOnlyList<A3Movement> movements, string path)
    {
        // The ProgID lookup returns null when Excel is not registered, which turns into a readable
        // error before any COM object exists.
        Type excelType = Type.GetTypeFromProgID("Excel.Application")
            ?? throw new InvalidOperationException("Microsoft Excel completo no está instalado.");

        object? application = null;
        object? workbooks = null;
        object? workbook = null;
        object? sheets = null;
        object? worksheet = null;
        // Set only after the workbook is saved and closed, so the finally block does not close it
        // a second time.
        bool saved = false;

        try
        {
            application = Activator.CreateInstance(excelType)
                ?? throw new InvalidOperationException("No se pudo iniciar Microsoft Excel.");

            dynamic app = application;
            // Hidden window, no alerts and no screen updating let SaveAs overwrite without
            // prompting and keep the fill fast.
            app.Visible = false;
            app.DisplayAlerts = false;
            app.ScreenUpdating = false;
            workbooks = app.Workbooks;
            workbook = ((dynamic)workbooks).Add();
            sheets = ((dynamic)workbook).Worksheets;
            worksheet = ((dynamic)sheets)[1];
            ((dynamic)worksheet).Name = "Movimientos";

            string[] headers = {
                "Fecha", "Referencia A3", "Asiento", "Línea", "Cuenta", "Descripción",
                "Documento", "Debe", "Haber", "Contrapartida", "Tipo", "Origen",
                "Punteado", "Fichero", "Marca física", "Registro físico",
                "Tipo de línea", "Código de concepto"
            };

            // Row 0 holds the headers and row i+1 holds movements[i]. For 3 movements this is a
            // 4×18 array written to A1:R4 in one Value2 assignment, instead of one COM call per
            // cell.
            var values = new object?[movements.Count + 1, headers.Length];
            for (int col = 0; col < headers.Length; col++)
            {
                values[0, col] = headers[col];
            }

            for (int row = 0; row < movements.Count; row++)
            {
                A3Movement movement = movements[row];
                // The order of these cells must match the headers array, because both are indexed
                // by the same column number.
                object?[] cells =
                {
                    movement.Date, movement.EntryReference, movement.ActualEntryNumber, movement.LineNumber,
                    Text(movement.Account), Text(movement.Description), Text(movement.Document),
                    movement.Debit, movement.Credit, Text(movement.Counterpart),
                    movement.EntryType.ToString(), movement.SourceApplication.ToString(),
                    movement.Reconciled ? "Sí" : "No", Text(movement.SourceFile),
                    $"0x{movement.PhysicalMarker:X2}", movement.PhysicalRecordNumber,
                    movement.LineType, movement.ConceptCode
                };

                for (int col = 0; col < headers.Length; col++)
                {
                    values[row + 1, col] = cells[col];
                }
            }

            object? start = null;
            object? end = null;
            object? range = null;
            object? headerRange = null;

            try
            {
                start = ((dynamic)worksheet).Cells[1, 1];
                // With an empty list, the range covers just the header row.
                end = ((dynamic)worksheet).Cells[movements.Count + 1, headers.Length];
                range = ((dynamic)worksheet).Range[start, end];
                ((dynamic)range).Value2 = values;

                // AutoFilter and bold apply to row 1 only. NumberFormatLocal takes codes in the
                // user's locale, which is why the date and amount masks use local tokens and
                // separators. Fixed widths are set after AutoFit so they override it. The sheet is
                // activated before ActiveWindow is used, so the freeze applies to this sheet's
                // header row.
                headerRange = ((dynamic)worksheet).Range[
                    ((dynamic)worksheet).Cells[1, 1],
                    ((dynamic)worksheet).Cells[1, headers.Length]];
                ((dynamic)headerRange).Font.Bold = true;
                ((dynamic)headerRange).Interior.Color = 0x00D9D9D9;
                ((dynamic)headerRange).AutoFilter();

                ((dynamic)worksheet).Columns[1].NumberFormatLocal = "dd/mm/aaaa";
                ((dynamic)worksheet).Columns[2].NumberFormat = "0";
                ((dynamic)worksheet).Columns[5].NumberFormat = "@";
                ((dynamic)worksheet).Columns[10].NumberFormat = "@";
                ((dynamic)worksheet).Columns[8].NumberFormatLocal = "#.##0,00";
                ((dynamic)worksheet).Columns[9].NumberFormatLocal = "#.##0,00";

                ((dynamic)worksheet).Columns.AutoFit();
                ((dynamic)worksheet).Columns[6].ColumnWidth = 42;
                ((dynamic)worksheet).Columns[7].ColumnWidth = 18;
                ((dynamic)worksheet).Columns[14].ColumnWidth = 24;

                ((dynamic)worksheet).Activate();
                ((dynamic)application).ActiveWindow.SplitRow = 1;
                ((dynamic)application).ActiveWindow.FreezePanes = true;
            }
            finally
            {
                // These ranges are released in reverse order of creation before the workbook is
                // saved, so no cell references stay alive past this block.
                Release(headerRange);
                Release(range);
                Release(end);
                Release(start);
            }

            ((dynamic)workbook).SaveAs(path, 51);
            ((dynamic)workbook).Close(false);
            saved = true;
            ((dynamic)application).Quit();
        }
        catch (Exception ex)
        {
            // The base exception message is surfaced, because late-bound COM failures usually
            // arrive wrapped in outer exceptions.
            throw new InvalidOperationException(
                "No se pudo crear el extracto Excel: " + ex.GetBaseException().Message,
                ex);
        }
        finally
        {
            // Close and Quit are retried here for failures that happen partway through. Their own
            // errors are swallowed so cleanup reaches the releases below.
            if (workbook is not null && !saved)
            {
                try
                {
                    ((dynamic)workbook).Close(false);
                }
                catch
                {
                }
            }

            if (application is not null)
            {
                try
                {
                    ((dynamic)application).Quit();
                }
                catch
                {
                }
            }

            // Release runs from innermost to outermost object, ending with the application.
            Release(worksheet);
            Release(sheets);
            Release(workbook);
            Release(workbooks);
            Release(application);

            // Collecting and waiting for finalizers drops any runtime callable wrappers still
            // held, such as intermediates created by dynamic calls, so the Excel process can exit.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    /// <summary>
    /// The leading apostrophe makes Excel keep the value as text rather than converting it, for
    /// example an account with leading zeros. Null or empty values become an empty string with no
    /// prefix.
    /// </summary>
    internal static string Text(string value) =>
        string.IsNullOrEmpty(value) ? string.Empty : "'" + value;

    internal static void Release(object? value)
    {
        // Non-COM values such as strings and nulls are ignored. FinalReleaseComObject drops the
        // wrapper's whole reference count in one call.
        if (value is not null && System.Runtime.InteropServices.Marshal.IsComObject(value))
        {
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(value);
        }
    }
}
