/*
 * Checks a movement lookup: Validate rejects a missing data folder, a company that is not five
 * digits, an exercise outside 1990–2099, a malformed account, and dates out of order or outside
 * the exercise. Accounts are normalized by removing dots and dashes and padding to twelve digits,
 * while a blank or "*" account yields null.
 */
namespace CALDAREX.Core;

public sealed record A3MovementQuery(
    string DataDirectory,
    string Company,
    int Exercise,
    string Account,
    DateTime From,
    DateTime To)
{
    public string? NormalizedAccount => NormalizeAccount(Account);
    /// <summary>
    /// Counts the digits typed before padding, for example "43.0001" gives 6; this is null when no
    /// account is given, and it throws first if the account is invalid.
    /// </summary>
    public int? RequestedAccountDigits
    {
        get
        {
            if (NormalizeAccount(Account) is null) return null;
            var digits = Account.Trim().Replace(".", string.Empty, StringComparison.Ordinal)
                .Replace("-", string.Empty, StringComparison.Ordinal);
            return digits.Length;
        }
    }

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(DataDirectory) || !Directory.Exists(DataDirectory))
            throw new DirectoryNotFoundException($"No existe la carpeta de datos: {DataDirectory}");
        if (Company.Length != 5 || !Company.All(char.IsDigit))
            throw new ArgumentException("La empresa debe tener exactamente cinco dígitos.");
        if (Exercise is < 1990 or > 2099)
            throw new ArgumentOutOfRangeException(nameof(Exercise), "El ejercicio no es válido.");
        // Called only for its exception; the normalized result is discarded.
        NormalizeAccount(Account);
        if (From.Date > To.Date)
            throw new ArgumentException("La fecha inicial no puede ser posterior a la final.");
        if (From.Year != Exercise || To.Year != Exercise)
            throw new ArgumentException("Las dos fechas deben pertenecer al ejercicio indicado.");
    }

    public static string? NormalizeAccount(string? account)
    {
        if (string.IsNullOrWhiteSpace(account) || account.Trim() == "*") return null;
        var normalized = account.Trim().Replace(".", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal);
        if (normalized.Length is < 6 or > 12 || !normalized.All(char.IsDigit))
            throw new ArgumentException("La cuenta debe contener entre 6 y 12 dígitos (o quedar vacía para todas).");
        // For example, "430.001" becomes "430001" and then "430001000000".
        return normalized.PadRight(12, '0');
    }

    public static DateTime ParseDate(string value, string argumentName)
    {
        // Each format is tried with the invariant culture, and any time part is dropped from the
        // result.
        var formats = new[] { "yyyy-MM-dd", "dd/MM/yyyy", "dd-MM-yyyy" };
        if (DateTime.TryParseExact(value, formats, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var result)) return result.Date;
        throw new ArgumentException($"Fecha no válida en {argumentName}: {value}");
    }
}
