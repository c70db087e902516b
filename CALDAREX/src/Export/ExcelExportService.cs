/*
 * Writes an annual package to an .xlsx file on a dedicated background STA thread and reports the
 * outcome through a task. ExportAsync starts the thread and passes its result or exception to the
 * caller. Export checks the path, writes the workbook to a hidden temporary file beside the
 * target, then moves it into place, replacing an existing file only when allowed and keeping a
 * timestamped backup.
 */
namespace CALDAREX.Export;

public sealed partial class ExcelExportService
{
    public Task<ExcelExportResult> ExportAsync(
        A3AnnualPackage package,
        string outputPath,
        bool allowReplace,
        CancellationToken cancellationToken = default)
    {
        // The token is checked only here; once the thread has started, the export is not
        // cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        // RunContinuationsAsynchronously keeps awaiting code from resuming inline on the export
        // thread when the result is set.
        TaskCompletionSource<ExcelExportResult> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread thread = new(() =>
        {
            try
            {
                completion.SetResult(Export(package, outputPath, allowReplace));
            }
            catch (Exception exception)
            {
                completion.SetException(exception);
            }
        })
        {
            IsBackground = true,
            Name = "CALDAREX Excel export"
        };
        // The apartment state must be set before Start so that Export runs in a single-threaded
        // apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    private static ExcelExportResult Export(A3AnnualPackage package, string outputPath, bool allowReplace)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("La creación de Excel requiere Windows.");
        }

        string fullPath = Path.GetFullPath(outputPath);
        if (!string.Equals(Path.GetExtension(fullPath), ".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("El archivo Excel debe tener extensión .xlsx.");
        }

        if (File.Exists(fullPath) && !allowReplace)
        {
            throw new IOException("El archivo Excel ya existe y no se autorizó su sustitución.");
        }

        string directory = Path.GetDirectoryName(fullPath)!;
        Directory.CreateDirectory(directory);
        // The leading dot and GUID give each export its own temporary name, so concurrent exports
        // to the same target do not overwrite each other's temporary file.
        string temporaryPath = Path.Combine(directory, $".{Path.GetFileNameWithoutExtension(fullPath)}.{Guid.NewGuid():N}.tmp.xlsx");
        string? backupPath = null;

        try
        {
            WriteWorkbook(package, temporaryPath);
            FileInfo temporary = new(temporaryPath);
            if (!temporary.Exists || temporary.Length == 0)
            {
                throw new InvalidOperationException("Excel no generó un libro válido.");
            }

            if (File.Exists(fullPath))
            {
                backupPath = Path.Combine(
                    directory,
                    $"{Path.GetFileNameWithoutExtension(fullPath)}_BACKUP_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx");
                // The previous file is kept as the backup, named with the local time to the
                // second.
                File.Replace(temporaryPath, fullPath, backupPath, true);
            }
            else
            {
                File.Move(temporaryPath, fullPath);
            }

            return new ExcelExportResult(fullPath, backupPath, 6);
        }
        finally
        {
            // This removes the leftover file when writing, the check or the move failed. After a
            // successful move or replace, the file is already gone.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
