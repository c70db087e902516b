/*
 * Builds an annual export package from one company's movements for one exercise. Movements for the
 * calendar year are read first, and the account catalogue is then read against the set of account
 * codes those movements use. Movements are grouped into entries by date and entry order, and
 * monthly balances are derived from the selected accounts and those entries. Diagnostics from both
 * readers are merged with package summaries, and both the account list and the balance rows are
 * capped at 100 items.
 */
using CALDAREX.Core;

namespace CALDAREX.Export;

/// <summary>Demo de paquete anual: asientos, cuentas y saldos mensuales del ejercicio.</summary>
public sealed class A3AnnualPackageBuilder
{
    public A3AnnualPackage Build(string dataDirectory, string company, int exercise)
    {
        var query = new A3MovementQuery(dataDirectory, company, exercise, null, new DateTime(exercise, 1, 1), new DateTime(exercise, 12, 31));
        var extraction = new A3MovementReader().Read(query);
        // Ordinal set of the raw account codes that actually carry movements; it feeds the
        // catalogue read and the account ordering below.
        var used = extraction.Movements.Select(m => m.StoredAccount).ToHashSet(StringComparer.Ordinal);
        var accounts = new A3AccountCatalogReader().Read(dataDirectory, company, exercise, used, out var digits, out var catalogDiagnostics);
        // Accounts with movements sort before unused ones, then by display code, before the
        // 100-account cap, so used accounts survive the cut first.
        var selectedAccounts = accounts.OrderByDescending(account => used.Contains(account.RawCode)).ThenBy(account => account.Code, StringComparer.Ordinal).Take(100).ToArray();
        // ToDictionary throws if two selected accounts share a raw code.
        var byRaw = selectedAccounts.ToDictionary(account => account.RawCode, StringComparer.Ordinal);
        // An entry is every movement sharing a calendar day and entry order; entries come out
        // sorted by date, then order.
        var rawEntries = extraction.Movements.GroupBy(movement => new { movement.Date.Date, movement.EntryOrder }).OrderBy(group => group.Key.Date).ThenBy(group => group.Key.EntryOrder)
            .Select(group => BuildEntry(group.Key.Date, group.Key.EntryOrder, group.ToArray(), byRaw, digits, company, exercise)).ToArray();
        var diagnostics = extraction.Diagnostics.Concat(catalogDiagnostics).ToList();
        // Half a cent is the threshold: a difference of 0.004 is not counted here, while 0.005 is.
        var unbalanced = rawEntries.Count(entry => Math.Abs(entry.Difference) >= 0.005m);
        // This counts entries that IsBalanced rejects even though their difference is below half a
        // cent, so they are reported apart from monetary imbalances.
        var incompleteEntries = rawEntries.Count(entry => !entry.IsBalanced && Math.Abs(entry.Difference) < 0.005m);
        diagnostics.Add($"Paquete anual: {rawEntries.Length} asientos, {extraction.Movements.Count} apuntes y {selectedAccounts.Length} cuentas.");
        diagnostics.Add("DEMO · máximo 100 apuntes por consulta o exportación.");
        diagnostics.Add($"Saldo inicial neto del ejercicio: {selectedAccounts.Sum(account => account.InitialBalance):N2}.");
        diagnostics.Add(unbalanced == 0 ? "No se detectaron descuadres monetarios." : $"Advertencia: {unbalanced} asientos tienen diferencia entre Debe y Haber.");
        if (incompleteEntries > 0) diagnostics.Add($"Incidencia separada: {incompleteEntries} asientos están vacíos o no tienen la estructura mínima contabilizable.");
        // Each account yields 12 rows, so the 100-row cap keeps 8 full accounts plus the first 4
        // months of the ninth.
        var balances = BuildMonthlyBalances(selectedAccounts, rawEntries).Take(100).ToArray();
        return new A3AnnualPackage { SourceDataDirectory = Path.GetFullPath(dataDirectory), CompanyCode = company, CompanyName = "Empresa A3 " + company, Exercise = exercise, AccountDigits = digits, GeneratedAtUtc = DateTime.UtcNow, Accounts = selectedAccounts, Entries = rawEntries, MonthlyBalances = balances, Diagnostics = diagnostics };
    }

    private static IReadOnlyList<A3MonthlyBalance> BuildMonthlyBalances(IReadOnlyList<A3AccountRecord> accounts, IReadOnlyList<A3AnnualEntry> entries)
    {
        var months = new[] { "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre" };
        // Debit and credit totals are keyed by raw account and entry month; lines on accounts
        // outside the selection are never looked up.
        var movements = entries.SelectMany(entry => entry.Lines.Select(line => new { Month = entry.Date.Month, Line = line })).GroupBy(item => new { item.Line.RawAccount, item.Month })
            .ToDictionary(group => (group.Key.RawAccount, group.Key.Month), group => (Debit: group.Sum(item => item.Line.Debit), Credit: group.Sum(item => item.Line.Credit)));
        var rows = new List<A3MonthlyBalance>(accounts.Count * 12);
        foreach (var account in accounts.OrderBy(item => item.Code, StringComparer.Ordinal))
        {
            var running = account.InitialBalance;
            for (var month = 1; month <= 12; month++)
            {
                // A month without movements gets the default (0, 0) tuple, leaving the running
                // balance unchanged.
                var monthTotals = movements.GetValueOrDefault((account.RawCode, month));
                var monthBalance = monthTotals.Debit - monthTotals.Credit;
                // The running balance accumulates debit minus credit from the initial balance:
                // starting at 100, a month with debit 50 and credit 20 gives 30 and a running
                // total of 130.
                running += monthBalance;
                rows.Add(new A3MonthlyBalance(account.RawCode, account.Code, account.Description, account.InitialDebit, account.InitialCredit, account.InitialBalance, month, months[month - 1], monthTotals.Debit, monthTotals.Credit, monthBalance, running));
            }
        }
        return rows;
    }

    private static A3AnnualEntry BuildEntry(DateTime date, long order, IReadOnlyList<A3Movement> movements, IReadOnlyDictionary<string, A3AccountRecord> accountByRaw, int accountDigits, string company, int exercise)
    {
        // Lines are ordered by reference line, then physical record, and numbered from 1.
        var ordered = movements.OrderBy(movement => movement.ReferenceLine).ThenBy(movement => movement.PhysicalRecordNumber).ToArray();
        var lines = ordered.Select((movement, index) =>
            new A3AnnualLine(index + 1, movement.EntryReference, movement.ReferenceLine, movement.StoredAccount,
                accountByRaw.TryGetValue(movement.StoredAccount, out var account) ? account.Code : A3AccountCatalogReader.DisplayCode(movement.StoredAccount, accountDigits),
                movement.Description, movement.Document, movement.Debit, movement.Credit, movement.Counterpart, movement.EntryType, movement.SourceApplication, movement.Reconciled, movement.SourceFile)).ToArray();
        // Concept is the first non-blank description, otherwise a label built from the entry
        // order.
        var concept = ordered.Select(movement => movement.Description).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? $"Asiento A3 {order}";
        var document = ordered.Select(movement => movement.Document).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        // SourceId joins company, exercise, the yyyyMMdd date and order.
        return new A3AnnualEntry { Date = date, EntryOrder = order, FirstRawReference = ordered.Min(movement => movement.EntryReference), SourceId = $"{company}:{exercise}:{date:yyyyMMdd}:{order}", Concept = concept, Document = document, Lines = lines };
    }
}
