/*
 * Reads the monthly DAT files for a query's month range and returns the movements that pass its
 * filters, with counters and human-readable diagnostics. Each file is copied into memory, then
 * split into fixed-size records after the header. Records are filtered by a status nibble, decoded
 * through A3RecordDecoder and then filtered by date. All selected movements are then deduplicated
 * by logical key, sorted, passed through DemoPolicy.Limit and returned. Validate runs first,
 * before any file is opened.
 */
namespace CALDAREX.Core;

/// <summary>
/// Lector de apuntes de los ficheros DAT mensuales.
///
/// El DAT mantiene un cabecero binario de 128 bytes y después registros fijos de
/// 132 bytes. Se recorren los DAT mensuales correspondientes al rango pedido y
/// se descodifican registro a registro.
/// </summary>
public sealed class A3MovementReader
{
    /// <summary>
    /// Indexed by month minus one to give the month character of the file name; months 1–9 use
    /// their digit, and months 10, 11 and 12 use 'O', 'N' and 'I'.
    /// </summary>
    private static readonly char[] MonthTokens = ['1', '2', '3', '4', '5', '6', '7', '8', '9', 'O', 'N', 'I'];

    public A3ExtractionResult Read(A3MovementQuery query)
    {
        query.Validate();

        var movements = new List<A3Movement>();
        var diagnostics = new List<string>();
        int filesRead = 0;
        int physicalRecords = 0;
        int rejectedRecords = 0;
        int skippedDeletedRecords = 0;

        string account = query.NormalizedAccount;
        int? accountDigits = query.RequestedAccountDigits;

        // Only the month parts of From and To drive this loop, so if From's month is later than
        // To's, no file is opened.
        for (int month = query.From.Month; month <= query.To.Month; month++)
        {
            // The name is built from the company, the last digit of the exercise, the month token
            // and "A.DAT"; exercise 2024 in month 11 yields "…4NA.DAT".
            string suffix = $"{query.Company}{query.Exercise % 10}{MonthTokens[month - 1]}A.DAT";
            string path = Path.Combine(query.DataDirectory, suffix);

            // A missing month is not an error: it is reported and contributes no movements.
            if (!File.Exists(path))
            {
                diagnostics.Add($"{suffix}: no existe; el mes se considera sin apuntes.");
                continue;
            }

            byte[] data;
            try
            {
                // Lectura compartida y en memoria: jamás se modifica el fichero fuente.
                using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var snapshot = new MemoryStream();
                source.CopyTo(snapshot);
                // Decoding works on this in-memory copy, so later writes to the file by another
                // process do not change what is decoded.
                data = snapshot.ToArray();
            }
            catch (IOException ex)
            {
                diagnostics.Add($"{suffix}: no se pudo obtener una instantánea de lectura ({ex.Message}).");
                continue;
            }
            // The count includes files copied successfully but then rejected as too short.
            filesRead++;

            if (data.Length < A3RecordDecoder.HeaderSize)
            {
                diagnostics.Add($"{suffix}: fichero demasiado corto ({data.Length} bytes).");
                continue;
            }

            // For example, 534 bytes gives (534 − 128) / 132 = 3 records with 10 trailing bytes,
            // which are reported but never decoded.
            int claimedRecords = Math.DivRem(
                data.Length - A3RecordDecoder.HeaderSize,
                A3RecordDecoder.RecordSize,
                out int trailing);

            // This total includes deleted and unrecognised records, not just selected ones.
            physicalRecords += claimedRecords;

            if (trailing != 0)
            {
                diagnostics.Add($"{suffix}: quedan {trailing} bytes fuera de registros completos.");
            }

            int selectedInFile = 0;
            for (int index = 0; index < claimedRecords; index++)
            {
                int offset = A3RecordDecoder.HeaderSize + index * A3RecordDecoder.RecordSize;
                ReadOnlySpan<byte> encoded = data.AsSpan(offset, A3RecordDecoder.RecordSize);

                // Only the high nibble of the first byte is checked; 0x40 marks a record to
                // decode, and any value other than 0x20 or 0x40 is skipped without being counted.
                byte tag = (byte)(encoded[0] & 0xF0);
                if (tag == 0x20)
                {
                    // Registro lógicamente borrado pero físicamente presente.
                    skippedDeletedRecords++;
                    continue;
                }
                if (tag != 0x40)
                {
                    continue;
                }

                if (!A3RecordDecoder.TryDecode(encoded, query.Exercise, account, accountDigits, suffix, out var movement, out string? rejection))
                {
                    // A failed decode with no rejection reason is skipped silently, so
                    // RejectedRecords counts only failures that carry a reason.
                    if (rejection is not null)
                    {
                        rejectedRecords++;
                    }
                    continue;
                }

                // Only calendar days are compared, so the time parts of From and To have no
                // effect.
                if (movement.Date.Date < query.From.Date ||
                    movement.Date.Date > query.To.Date)
                {
                    continue;
                }

                // The record's index within its own file is kept for deduplication and is also the
                // last sort key.
                movements.Add(movement with { PhysicalRecordNumber = index });
                selectedInFile++;
            }

            diagnostics.Add($"{suffix}: {claimedRecords} registros físicos, {selectedInFile} movimientos seleccionados.");
        }

        // Pueden conservarse claves lógicas duplicadas en los DAT.
        // Se prefiere el registro físico más reciente.
        var unique = movements
            .GroupBy(m => new { m.Date, m.EntryReference, m.LineType, m.LineNumber, m.ConceptCode, m.StoredAccount })
            .Select(group => group.OrderByDescending(m => m.PhysicalRecordNumber).First())
            .ToArray();

        // Within each key group, the movement with the highest PhysicalRecordNumber is kept;
        // because indices restart at zero in every month's file, that is a position within its
        // file.
        int duplicateRecords = movements.Count - unique.Length;
        if (duplicateRecords > 0)
        {
            diagnostics.Add($"Se omitieron {duplicateRecords} claves activas duplicadas.");
        }
        if (skippedDeletedRecords > 0)
        {
            diagnostics.Add($"Se ignoraron {skippedDeletedRecords} registros borrados que permanecían físicamente en los DAT.");
        }

        var ordered = unique
            .OrderBy(m => m.Date)
            .ThenBy(m => m.EntryReference)
            .ThenBy(m => m.ReferenceLine)
            .ThenBy(m => m.PhysicalRecordNumber)
            .ToArray();

        // The limit receives the fully ordered array, so any movements it keeps follow date, entry
        // reference and line order.
        var limited = DemoPolicy.Limit(ordered);
        if (ordered.Length > 100)
        {
            diagnostics.Add($"Versión DEMO: se muestran y exportan los primeros {100} apuntes de {ordered.Length} encontrados.");
        }

        diagnostics.Add(limited.Length == 0
            ? "La consulta es válida y no encontró movimientos para los filtros indicados."
            : $"Consulta finalizada: {limited.Length} movimientos disponibles en la DEMO.");

        // Movements holds only the limited list, while PhysicalRecords and RejectedRecords cover
        // every file read, so the counters can exceed the visible movements.
        return new A3ExtractionResult
        {
            Movements = limited,
            Diagnostics = diagnostics,
            FilesRead = filesRead,
            PhysicalRecords = physicalRecords,
            RejectedRecords = rejectedRecords
        };
    }
}
