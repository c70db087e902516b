/*
 * Scans a folder tree for monthly movement files whose names encode a five-digit company, the last
 * digit of the year and a month token. It reads their fixed-size records after a header and groups
 * the dated records by data directory, company and calendar year into counts, a date range and
 * debit and credit totals. Each detected group can receive a company name from
 * A3CompanyDirectoryCatalog, which walks up from the data directory to a LISEMP.DAT table and
 * matches the E-style folder recorded there. Scan reports progress for each file, checks
 * cancellation between files and periodically inside them, and records read failures and company
 * mismatches as diagnostics instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CALDAREX.Core;

internal static partial class A3CompanyDirectoryCatalog
{
    /// <summary>
    /// Each LISEMP.DAT entry is a fixed 256-byte record, and the file length must be a whole,
    /// nonzero multiple of this size.
    /// </summary>
    private const int RecordSize = 256;

    /// <summary>
    /// Matches a folder name made of E and exactly five digits, such as E00012; only such folders
    /// get a catalog lookup.
    /// </summary>
    [GeneratedRegex("^E\\d{5}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PhysicalFolderPattern();

    /// <summary>
    /// Finds an E-plus-five-digits segment followed by a backslash anywhere in a record's text, for
    /// example "E00012\" inside a stored path.
    /// </summary>
    [GeneratedRegex(@"(?<folder>E\d{5})\\", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PhysicalFolderInRecordPattern();

    /// <summary>
    /// Returns the catalog entry whose physical folder equals the last segment of dataDirectory. It
    /// returns null when the folder name is not E-style, when no LISEMP.DAT is found, or when no
    /// entry matches.
    /// </summary>
    public static A3CompanyDirectoryRegistration? FindForDataDirectory(string dataDirectory)
    {
        // Trimming trailing separators first keeps GetFileName from returning an empty string for
        // a path that ends in a slash.
        string physicalFolder = Path.GetFileName(dataDirectory.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar));

        if (!PhysicalFolderPattern().IsMatch(physicalFolder))
        {
            // A manually chosen folder outside A3 keeps the empty-company fallback.
            return null;
        }

        var parent = new DirectoryInfo(dataDirectory);
        // Checks the data directory itself and up to seven ancestors; the loop also stops at the
        // root, where Parent is null.
        for (int depth = 0; parent is not null && depth < 8; depth++, parent = parent.Parent)
        {
            string candidate = Path.Combine(parent.FullName, "LISEMP.DAT");
            // The nearest LISEMP.DAT wins. Its result is returned even when no entry matches, so
            // higher ancestors are not searched.
            if (File.Exists(candidate))
            {
                // The comparison ignores case, so the upper-cased folder stored by Read matches a
                // directory name written in any case.
                return Read(candidate).FirstOrDefault(item =>
                    string.Equals(item.PhysicalFolder, physicalFolder,
                        StringComparison.OrdinalIgnoreCase));
            }
        }

        return null;
    }

    private static IReadOnlyList<A3CompanyDirectoryRegistration> Read(string path)
    {
        // Sharing ReadWrite and Delete lets the table be read while other processes keep it open.
        using var input = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 16 << 10,
            FileOptions.SequentialScan);

        // An empty or truncated table yields no entries instead of partial ones; for example, a
        // 600-byte file is rejected because 600 % 256 is 88.
        if (input.Length < RecordSize || input.Length % RecordSize != 0)
        {
            return Array.Empty<A3CompanyDirectoryRegistration>();
        }

        var result = new List<A3CompanyDirectoryRegistration>();
        var record = new byte[RecordSize];
        while (ReadRecord(input, record))
        {
            // The first five bytes hold the company code, and entries whose trimmed code is not
            // exactly five ASCII digits are skipped.
            string company = Encoding.Latin1.GetString(record, 0, 5).Trim();
            if (company.Length != 5 || company.Any(character => !char.IsAsciiDigit(character)))
            {
                continue;
            }

            // Bytes 5 to 44 hold the name, padded at the end with NULs or spaces.
            string name = Encoding.Latin1.GetString(record, 5, 40).TrimEnd('\0', ' ');

            // The table stores a partial Windows path in the same fixed record.
            // The physical folder is more stable than the drive letter, which may
            // differ between machines that share the same data profile.
            string value = Encoding.Latin1.GetString(record);
            // The match searches all 256 bytes, so the folder may sit at any offset; a record that
            // has no folder is dropped.
            Match match = PhysicalFolderInRecordPattern().Match(value);
            if (match.Success)
            {
                result.Add(new A3CompanyDirectoryRegistration(
                    company,
                    name,
                    match.Groups["folder"].Value.ToUpperInvariant(),
                    path));
            }
        }

        return result;
    }

    /// <summary>
    /// Keeps reading until the buffer is full even when Read returns fewer bytes; a trailing
    /// partial record returns false and is discarded.
    /// </summary>
    private static bool ReadRecord(Stream input, byte[] buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = input.Read(buffer, offset, buffer.Length - offset);
            if (read == 0)
            {
                return false;
            }

            offset += read;
        }

        return true;
    }
}

/// <summary>
/// Holds no instance state, so each Scan call builds its own accumulators and one instance can run
/// repeated scans.
/// </summary>
public sealed class A3DataExaminer
{
    /// <summary>
    /// Example: "000123OA.DAT" is company 00012, year digit 3 and month token O; months 10, 11 and
    /// 12 use O, N and I.
    /// </summary>
    private static readonly Regex MovementFilePattern = new(
        @"^(?<company>\d{5})(?<year>\d)(?<month>[1-9ONI])A\.DAT$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The year comes from each record's date rather than the file name, so records dated 2013 and
    /// 2023 in the same file fall into different groups.
    /// </summary>
    private sealed record DatasetKey(
        string DataDirectory,
        string Company,
        int Exercise);

    /// <summary>
    /// FirstDate and LastDate stay null until the first dated record. ActiveDatedRecords counts
    /// status 0x40 records, and DeletedRecords counts status 0x20 records.
    /// </summary>
    private sealed class DatasetAccumulator
    {
        public DateTime? FirstDate { get; set; }
        public DateTime? LastDate { get; set; }
        public int ActiveDatedRecords { get; set; }
        public int MovementCount { get; set; }
        public int RejectedRecords { get; set; }
        public int DeletedRecords { get; set; }
        public decimal TotalDebit { get; set; }
        public decimal TotalCredit { get; set; }
        public HashSet<string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public A3ExaminerResult Scan(
        string rootDirectory,
        IProgress<A3ExaminerProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A blank or missing root throws instead of returning an empty result.
        if (string.IsNullOrWhiteSpace(rootDirectory) || !Directory.Exists(rootDirectory))
        {
            throw new DirectoryNotFoundException("No existe la carpeta que se desea examinar: "
                + rootDirectory);
        }

        // IgnoreInaccessible skips folders the process cannot open instead of failing the whole
        // enumeration.
        var enumeration = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            ReturnSpecialDirectories = false,
            MatchCasing = MatchCasing.CaseInsensitive
        };

        // The "*.DAT" filter is coarse, and the regex then keeps only movement file names; the
        // list is built up front so progress can report a total.
        string[] files = Directory.EnumerateFiles(rootDirectory, "*.DAT", enumeration)
            .Where(path => MovementFilePattern.IsMatch(Path.GetFileName(path)))
            .ToArray();

        var datasets = new Dictionary<DatasetKey, DatasetAccumulator>();
        var diagnostics = new List<string>();
        // Counts files that were opened, including ones later flagged as too short; files that
        // fail to open are not counted.
        int validatedMovementFiles = 0;

        for (int fileIndex = 0; fileIndex < files.Length; fileIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string filePath = files[fileIndex];
            string fileName = Path.GetFileName(filePath);
            if (progress is not null)
            {
                progress.Report(new A3ExaminerProgress(fileIndex, files.Length, filePath));
            }

            // This match always succeeds because the array was filtered with the same pattern.
            Match nameMatch = MovementFilePattern.Match(fileName);
            string company = nameMatch.Groups["company"].Value;
            // Converts the digit character to its value; for example, '3' - '0' gives 3.
            int expectedYearDigit = nameMatch.Groups["year"].Value[0] - '0';
            // Upper-casing lets a lower-case o, n or i in the file name equal the tokens from
            // MonthToken.
            char expectedMonthToken = char.ToUpperInvariant(nameMatch.Groups["month"].Value[0]);

            try
            {
                using var input = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete,
                    bufferSize: 64 << 10,
                    FileOptions.SequentialScan);

                validatedMovementFiles++;
                if (input.Length < A3RecordDecoder.HeaderSize)
                {
                    diagnostics.Add($"{filePath}: fichero demasiado corto ({input.Length} bytes).");
                    continue;
                }

                // Consulta.buscarEjercicios salta sólo este bloque inicial. No
                // existe un registro de fin: la lectura se detiene en el primer
                // registro incompleto, igual que OperacionesDatos.lecturaOperaciones.
                input.Position = A3RecordDecoder.HeaderSize;
                var record = new byte[A3RecordDecoder.RecordSize];
                int records = 0;

                while (ReadRecord(input, record))
                {
                    // Comprobar la cancelación en un límite fijo de registros
                    // evita una operación de sistema por cada registro histórico.
                    if ((records++ & 0x3ff) == 0)
                    {
                        // The check uses the count before the increment, so it runs on records 0,
                        // 1024, 2048 and so on.
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    // The high nibble of the first byte is the record status. Only 0x20 (logically
                    // deleted) and 0x40 (active) take part, and any other value is skipped without
                    // being counted.
                    int status = record[0] & 0xF0;
                    if (status is not (0x20 or 0x40))
                    {
                        continue;
                    }

                    // Records whose date is invalid or disagrees with the file name's year digit
                    // or month are skipped entirely, deleted ones included.
                    if (!TryGetDate(record, expectedYearDigit, expectedMonthToken, out DateTime date))
                    {
                        continue;
                    }

                    var key = new DatasetKey(Path.GetDirectoryName(filePath)!, company, date.Year);
                    if (!datasets.TryGetValue(key, out var dataset))
                    {
                        dataset = new DatasetAccumulator();
                        datasets.Add(key, dataset);
                    }

                    // The file and the date range are updated before the deleted check, so deleted
                    // records still widen the range and count their file.
                    dataset.Files.Add(filePath);
                    dataset.FirstDate = dataset.FirstDate is null || date < dataset.FirstDate.Value
                        ? date : dataset.FirstDate;
                    dataset.LastDate = dataset.LastDate is null || date > dataset.LastDate.Value
                        ? date : dataset.LastDate;

                    if (status == 0x20)
                    {
                        // LectorFicheroIndexado borra lógicamente depositando
                        // 00100000 en el primer byte del registro.
                        dataset.DeletedRecords++;
                        continue;
                    }

                    dataset.ActiveDatedRecords++;
                    // A decoded movement adds to the count and totals. A failure counts as
                    // rejected only when a reason is returned, so a failure with a null reason is
                    // not counted anywhere.
                    if (A3RecordDecoder.TryDecode(record, date.Year, null, null, fileName,
                        out A3Movement movement, out string? rejection))
                    {
                        dataset.MovementCount++;
                        dataset.TotalDebit += movement.Debit;
                        dataset.TotalCredit += movement.Credit;
                    }
                    else if (rejection is not null)
                    {
                        dataset.RejectedRecords++;
                    }
                }
            }
            catch (IOException exception)
            {
                // An I/O or access error abandons the rest of the file but keeps what was already
                // accumulated from it, and the scan then moves to the next file.
                diagnostics.Add($"{filePath}: no se pudo leer ({exception.Message}).");
            }
            catch (UnauthorizedAccessException exception)
            {
                diagnostics.Add($"{filePath}: acceso denegado ({exception.Message}).");
            }
        }

        if (progress is not null)
        {
            // A final report with the index equal to the total and an empty path signals
            // completion.
            progress.Report(new A3ExaminerProgress(files.Length, files.Length, string.Empty));
        }

        // Caches lookups per directory, null results included, so each directory's table is read
        // at most once even when several companies or years share it.
        var directoryRegistrations = new Dictionary<string, A3CompanyDirectoryRegistration?>(
            StringComparer.OrdinalIgnoreCase);

        // Groups with only deleted records are dropped. The Select runs inside ToArray, before
        // diagnostics is returned, so its mismatch messages are part of the result.
        var detected = datasets
            .Where(item => item.Value.ActiveDatedRecords > 0)
            .Select(item =>
            {
                if (!directoryRegistrations.TryGetValue(item.Key.DataDirectory, out var registration))
                {
                    registration = A3CompanyDirectoryCatalog.FindForDataDirectory(item.Key.DataDirectory);
                    directoryRegistrations.Add(item.Key.DataDirectory, registration);
                }

                string directoryName = Path.GetFileName(item.Key.DataDirectory.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar));

                // A catalog entry whose company differs from the company in the file names is
                // reported, and the dataset then gets an empty company name.
                if (registration is not null
                    && !string.Equals(
                        registration.Company,
                        item.Key.Company,
                        StringComparison.Ordinal))
                {
                    diagnostics.Add(
                        $"{item.Key.DataDirectory}: LISEMP.DAT relaciona {directoryName} con la "
                        + $"empresa {registration.Company}, pero los apuntes usan {item.Key.Company}.");
                }

                return new A3DetectedDataset(
                    item.Key.DataDirectory,
                    Path.GetFileName(item.Key.DataDirectory.TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar)),
                    item.Key.Company,
                    registration is not null
                        && string.Equals(registration.Company, item.Key.Company,
                            StringComparison.Ordinal)
                            ? registration.CompanyName : string.Empty,
                    item.Key.Exercise,
                    item.Value.FirstDate!.Value,
                    item.Value.LastDate!.Value,
                    item.Value.Files.Count,
                    item.Value.ActiveDatedRecords,
                    item.Value.MovementCount,
                    item.Value.RejectedRecords,
                    item.Value.DeletedRecords,
                    item.Value.TotalDebit,
                    item.Value.TotalCredit);
            })
            .OrderBy(item => item.DataDirectory, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Company, StringComparer.Ordinal)
            .ThenByDescending(item => item.Exercise)
            .ToArray();

        // The first count is the number of matching file names, and the second is the number of
        // files that were opened.
        return new A3ExaminerResult(detected, files.Length, validatedMovementFiles, diagnostics);
    }

    /// <summary>
    /// A short final record ends the scan of the file, which matches the header comment's rule of
    /// stopping at the first incomplete record.
    /// </summary>
    private static bool ReadRecord(Stream input, byte[] record)
    {
        int offset = 0;
        while (offset < record.Length)
        {
            int read = input.Read(record, offset, record.Length - offset);
            if (read == 0)
            {
                return false;
            }

            offset += read;
        }

        return true;
    }

    /// <summary>
    /// Reads bytes 2 to 5 as a big-endian yyyymmdd number; for example, 20230315 gives year 2023,
    /// month 3 and day 15. The date is accepted only if the year is between 1990 and 2099, its last
    /// digit equals the file's year digit, and its month token equals the file's token.
    /// </summary>
    private static bool TryGetDate(
        ReadOnlySpan<byte> record,
        int expectedYearDigit,
        char expectedMonthToken,
        out DateTime date)
    {
        date = default;
        uint value = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(record.Slice(2, 4));
        int year = (int)(value / 10_000);
        int month = (int)(value / 100 % 100);
        int day = (int)(value % 100);

        if (year is < 1990 or > 2099 || year % 10 != expectedYearDigit
            || MonthToken(month) != expectedMonthToken)
        {
            return false;
        }

        // Impossible days such as 20230231 pass the earlier checks and are rejected here when the
        // DateTime constructor throws.
        try
        {
            date = new DateTime(year, month, day);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// Any month outside 1 to 12, such as 0 or 13, maps to '\0', which never equals a token taken
    /// from a file name.
    /// </summary>
    private static char MonthToken(int month) => month switch
    {
        >= 1 and <= 9 => (char)('0' + month),
        10 => 'O',
        11 => 'N',
        12 => 'I',
        _ => '\0'
    };
}
