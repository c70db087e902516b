namespace CALDAREX.Export;

/// <summary>
/// The year's chart of accounts. The layout of A3's own account file is not known here, so the
/// catalogue is made of the accounts that the year's movements use.
/// </summary>
public sealed class A3AccountCatalogReader
{
    public IReadOnlyList<A3AccountRecord> Read(
        string dataDirectory,
        string company,
        int exercise,
        IReadOnlyCollection<string> used,
        out int accountDigits,
        out IReadOnlyList<string> diagnostics)
    {
        // The widest code without its trailing zeros sets the digits, kept in the 6 to 12 range
        // that A3MovementQuery.NormalizeAccount accepts: 430000100000 gives 7.
        int digits = Math.Clamp(used.Select(code => code.TrimEnd('0').Length).DefaultIfEmpty(6).Max(), 6, 12);
        accountDigits = digits;
        var accounts = used
            .OrderBy(code => code, StringComparer.Ordinal)
            .Select(code => new A3AccountRecord(code, DisplayCode(code, digits), string.Empty, digits, true, true, 0m, 0m))
            .ToArray();
        diagnostics = new[]
        {
            $"Plan de cuentas: {accounts.Length} cuentas tomadas de los apuntes de la empresa {company} en {exercise} ({dataDirectory}), sin descripción ni saldo inicial; {digits} dígitos de cuenta."
        };
        return accounts;
    }

    /// <summary>
    /// Keeps the first digits of the 12-digit stored code, the same cut that A3RecordDecoder makes
    /// for a requested account width: 430000100000 with 7 digits is 4300001.
    /// </summary>
    public static string DisplayCode(string rawAccount, int digits)
        => rawAccount.Length <= digits ? rawAccount : rawAccount[..digits];
}
