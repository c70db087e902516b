/*
 * Decodes fixed-size big-endian binary accounting records into movements, checking the date year,
 * an optional account filter, the debit/credit flag and a signed zoned-decimal amount. It also
 * loads application defaults and per-user preferences from JSON. AppSettings.Load supplies the
 * defaults that UserPreferences.Load uses to fill blank or out-of-range fields, and Save writes
 * preferences back through a temporary file. DemoPolicy caps a sequence at 100 items.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Linq;

namespace CALDAREX.Core;

internal static class A3RecordDecoder
{
    public const int HeaderSize = 128;
    public const int RecordSize = 132;

    /// <summary>
    /// A false result with a reason marks a malformed record, while a false result with a null
    /// reason only means the account did not match the filter. Callers must tell skipped records
    /// apart from rejected ones.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> record, int expectedYear, string? normalizedAccountFilter, int? requestedAccountDigits, string sourceFile, out A3Movement? movement, out string? rejectionReason)
    {
        movement = null; rejectionReason = null;
        if (record.Length < RecordSize) { rejectionReason = "Registro físico incompleto."; return false; }
        // The date is stored as a yyyymmdd integer in bytes 2–5; for example, 20240315 becomes
        // year 2024, month 3, day 15.
        var dateNumber = BinaryPrimitives.ReadUInt32BigEndian(record.Slice(2, 4));
        if (!TryDate(dateNumber, expectedYear, out var date)) { rejectionReason = $"Fecha binaria no válida: {dateNumber}."; return false; }
        // The account is a 5-byte unsigned value padded to 12 digits, so the filter must already
        // be in that zero-padded 12-digit form to match ordinally.
        var accountNumber = ReadUInt40BigEndian(record.Slice(55, 5));
        var account = accountNumber.ToString("D12", CultureInfo.InvariantCulture);
        if (normalizedAccountFilter is not null && !string.Equals(account, normalizedAccountFilter, StringComparison.Ordinal)) return false;
        // Lowercase 'd' and 'h' are accepted because the byte is upper-cased before the check.
        var debitCredit = char.ToUpperInvariant((char)record[60]);
        if (debitCredit is not ('D' or 'H')) { rejectionReason = $"Indicador Debe/Haber no válido: 0x{record[60]:X2}."; return false; }
        if (!TryAmount(record.Slice(61, 14), out var amount)) { rejectionReason = "Importe COBOL no válido."; return false; }
        var entryReference = BinaryPrimitives.ReadUInt32BigEndian(record.Slice(6, 4));
        var line = BinaryPrimitives.ReadUInt16BigEndian(record.Slice(11, 2));
        var counterpart = ReadUInt40BigEndian(record.Slice(75, 5));
        var entryType = PrintableChar(record[80]);
        var sourceApplication = PrintableChar(record[81]);
        // Unprintable bytes become a space, so only 'S' or 'X' in either case marks the record as
        // reconciled.
        var reconciled = char.ToUpperInvariant(PrintableChar(record[82])) is 'S' or 'X';
        // Keeps the first N of the 12 digits: 477000123456 with 6 digits gives "477000". The value
        // must lie between 0 and 12, or the range slice throws.
        var requestedAccount = requestedAccountDigits is null ? account : account[..requestedAccountDigits.Value];
        // The amount is stored as an absolute value, so its sign is carried only by the D/H
        // indicator.
        movement = new A3Movement(date, entryReference, line, requestedAccount, ReadText(record.Slice(15, 30)), ReadText(record.Slice(45, 10)), debitCredit, decimal.Abs(amount), counterpart.ToString("D12", CultureInfo.InvariantCulture), entryType, sourceApplication, reconciled, sourceFile)
        {
            StoredAccount = account,
            LineType = record[10],
            ConceptCode = BinaryPrimitives.ReadUInt16BigEndian(record.Slice(13, 2)),
            PhysicalMarker = record[0],
            ActualEntryNumber = BinaryPrimitives.ReadUInt16BigEndian(record.Slice(112, 2))
        };
        return true;
    }

    private static bool TryDate(uint value, int expectedYear, out DateTime date)
    {
        // Splits the integer into year, month and day. Impossible dates such as 20240230 make the
        // constructor throw, and that exception is turned into false.
        date = default; var year = checked((int)(value / 10000)); var month = checked((int)((value / 100) % 100)); var day = checked((int)(value % 100));
        if (year != expectedYear) return false;
        try { date = new DateTime(year, month, day); return true; } catch (ArgumentOutOfRangeException) { return false; }
    }

    /// <summary>
    /// Folds the bytes most-significant first. A 5-byte field gives values up to 2^40−1.
    /// </summary>
    private static ulong ReadUInt40BigEndian(ReadOnlySpan<byte> value) { ulong result = 0; foreach (var b in value) result = (result << 8) | b; return result; }
    /// <summary>
    /// Latin-1 maps each byte to exactly one char; trailing NULs and spaces are removed.
    /// </summary>
    private static string ReadText(ReadOnlySpan<byte> value) => Encoding.Latin1.GetString(value).TrimEnd('\0', ' ');
    private static char PrintableChar(byte value) => value is >= 32 and <= 126 ? (char)value : ' ';

    /// <summary>
    /// A blank field counts as a valid zero. The result has two implied decimals, and the last
    /// character may carry the sign as an overpunch.
    /// </summary>
    private static bool TryAmount(ReadOnlySpan<byte> value, out decimal amount)
    {
        amount = 0;
        var text = Encoding.ASCII.GetString(value).Trim('\0', ' ');
        if (text.Length == 0) return true;
        var negative = false;
        // A leading sign is stripped, but a negative trailing overpunch can still set negative
        // afterwards.
        if (text[0] is '+' or '-') { negative = text[0] == '-'; text = text[1..]; }
        if (text.Length == 0) return false;
        var overpunch = text[^1];
        var overpunchDigit = "{ABCDEFGHI".IndexOf(overpunch);
        // For example, "00001234J" matches the second set at index 1 and becomes "000012341". That
        // parses to 12341, which gives −123.41.
        if (overpunchDigit >= 0) text = text[..^1] + overpunchDigit.ToString(CultureInfo.InvariantCulture);
        else
        {
            overpunchDigit = "}JKLMNOPQR".IndexOf(overpunch);
            if (overpunchDigit >= 0) { negative = true; text = text[..^1] + overpunchDigit.ToString(CultureInfo.InvariantCulture); }
            else if (overpunch is '+' or '-') { negative = overpunch == '-'; text = text[..^1]; }
        }
        // After the sign is removed, only digits may remain; decimal points and embedded spaces
        // make the parse fail.
        if (text.Length == 0 || text.Any(c => c is < '0' or > '9') || !decimal.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var digits)) return false;
        amount = digits / 100m; if (negative) amount = -amount; return true;
    }

}

public sealed class AppSettings
{
    public string DataDirectory { get; set; } = @"C:\A3DEMO\A3CONV5";
    public string Company { get; set; } = "00001";
    public int Exercise { get; set; } = DateTime.Today.Year;
    public string Account { get; set; } = "477000";

    public static AppSettings Load()
    {
        // Checks the app base directory, then the current directory, with Distinct dropping the
        // duplicate when both are the same. The first file that deserializes to a non-null object
        // wins; malformed JSON is skipped, and other exceptions propagate.
        foreach (var path in new[] { Path.Combine(AppContext.BaseDirectory, "appsettings.json"), Path.Combine(Environment.CurrentDirectory, "appsettings.json") }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(path)) continue;
            try
            {
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (loaded is not null) return loaded;
            }
            catch (JsonException)
            {
            }
        }
        return new AppSettings();
    }
}

internal static class DemoPolicy
{
    public const int MaxRecords = 100;
    public const string Label = "DEMO · máximo 100 apuntes por consulta o exportación";

    /// <summary>
    /// Enumerates the source only up to 100 items before building the array.
    /// </summary>
    public static T[] Limit<T>(IEnumerable<T> values) => values.Take(MaxRecords).ToArray();
}

public sealed class UserPreferences
{
    public string DataDirectory { get; set; } = string.Empty;
    public string Company { get; set; } = string.Empty;
    public int Exercise { get; set; }
    public string Account { get; set; } = string.Empty;
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public string ExaminerRoot { get; set; } = string.Empty;

    public static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALDAREX", "preferences.json");

    /// <summary>
    /// A missing, unparsable or unreadable file gives a fresh object, and that object is then
    /// filled from the defaults.
    /// </summary>
    public static UserPreferences Load(AppSettings defaults)
    {
        UserPreferences? loaded = null;
        try
        {
            if (File.Exists(SettingsPath))
                loaded = JsonSerializer.Deserialize<UserPreferences>(File.ReadAllText(SettingsPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException) { }
        catch (IOException) { }

        loaded ??= new UserPreferences();
        if (string.IsNullOrWhiteSpace(loaded.DataDirectory)) loaded.DataDirectory = defaults.DataDirectory;
        if (string.IsNullOrWhiteSpace(loaded.Company)) loaded.Company = defaults.Company;
        // Exercises outside 1900–2200 are replaced before the date defaults are computed from
        // them.
        if (loaded.Exercise is < 1900 or > 2200) loaded.Exercise = defaults.Exercise;
        loaded.FromDate ??= new DateTime(loaded.Exercise, 1, 1);
        loaded.ToDate ??= new DateTime(loaded.Exercise, 12, 31);
        // The default account is used only when no preferences file exists, so an account the user
        // saved as empty stays empty.
        if (loaded.Account.Length == 0 && !File.Exists(SettingsPath)) loaded.Account = defaults.Account;
        // Runs after the data-directory fallback so it inherits the resolved value.
        if (string.IsNullOrWhiteSpace(loaded.ExaminerRoot)) loaded.ExaminerRoot = loaded.DataDirectory;
        return loaded;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var temporary = SettingsPath + ".tmp";
        // The JSON is written to a temporary file and then moved over the real one, so a failed
        // write leaves the previous preferences in place.
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, SettingsPath, overwrite: true);
    }
}
