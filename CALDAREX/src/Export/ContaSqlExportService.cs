using Microsoft.Data.SqlClient;

namespace CALDAREX.Export;

/// <summary>
/// Reads the destination catalogue and imports a yearly package into the accounting database laid
/// out in ContabilidadSchema.sql. Every value travels as a parameter; the import runs in one
/// transaction, so any failure leaves the database as it was.
/// </summary>
public sealed class ContaSqlExportService
{
    private const string Origin = "A3";
    private const string Draft = "Borrador";
    private const string Posted = "Contabilizado";
    private const string DraftImports = "e.FiscalYearId=@year AND e.Origin=@origin AND e.Status=@draft";

    public async Task<ContaDestinationCatalog> LoadCatalogAsync(
        ContaConnectionSettings settings,
        CancellationToken cancellationToken = default)
    {
        using var connection = await OpenAsync(settings, cancellationToken);
        var companies = new List<ContaCompany>();
        using (var command = Command(connection, null, "SELECT CompanyId, Code, Name FROM dbo.Companies ORDER BY Code"))
        using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                companies.Add(new ContaCompany(reader.GetInt32(0), reader.GetString(1), reader.GetString(2)));
            }
        }

        var years = new List<ContaFiscalYear>();
        using (var command = Command(connection, null, "SELECT FiscalYearId, CompanyId, [Year], Status FROM dbo.FiscalYears ORDER BY CompanyId, [Year] DESC"))
        using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                years.Add(new ContaFiscalYear(reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2), reader.GetString(3)));
            }
        }

        var version = await ScalarAsync(connection, null, "SELECT ISNULL(MAX(Version), 0) FROM dbo.SchemaVersion", cancellationToken);
        return new ContaDestinationCatalog(companies, years, Convert.ToInt32(version));
    }

    public async Task<ContaImportPreview> PreviewAsync(
        A3AnnualPackage package,
        ContaConnectionSettings settings,
        int companyId,
        int fiscalYearId,
        CancellationToken cancellationToken = default)
    {
        using var connection = await OpenAsync(settings, cancellationToken);
        var status = await FiscalYearStatusAsync(connection, null, companyId, fiscalYearId, cancellationToken);
        int drafts, posted, others;
        using (var command = Command(connection, null, """
            SELECT COUNT(CASE WHEN Origin=@origin AND Status=@draft THEN 1 END),
                   COUNT(CASE WHEN Origin=@origin AND Status=@posted THEN 1 END),
                   COUNT(CASE WHEN Origin<>@origin THEN 1 END)
            FROM dbo.Entries WHERE FiscalYearId=@year
            """, ("@origin", Origin), ("@draft", Draft), ("@posted", Posted), ("@year", fiscalYearId)))
        using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            await reader.ReadAsync(cancellationToken);
            drafts = reader.GetInt32(0);
            posted = reader.GetInt32(1);
            others = reader.GetInt32(2);
        }

        var opening = OpeningAccounts(package);
        return new ContaImportPreview(
            package.Accounts.Count,
            package.Entries.Count,
            package.MovementCount,
            package.Entries.Count(entry => entry.IsBalanced),
            package.UnbalancedEntryCount,
            package.MonetaryDifferenceEntryCount,
            package.IncompleteEntryCount,
            opening.Length,
            opening.Sum(account => account.InitialDebit),
            opening.Sum(account => account.InitialCredit),
            drafts,
            posted,
            others,
            status);
    }

    public async Task<ContaImportResult> ImportAsync(
        A3AnnualPackage package,
        ContaConnectionSettings settings,
        ContaImportOptions options,
        CancellationToken cancellationToken = default)
    {
        var opening = OpeningAccounts(package);
        var openingDifference = opening.Sum(account => account.InitialDebit) - opening.Sum(account => account.InitialCredit);
        if (Math.Abs(openingDifference) >= 0.005m)
        {
            throw new InvalidOperationException($"La apertura tiene una diferencia de {openingDifference:N2} entre Debe y Haber; no se ha importado nada.");
        }

        using var connection = await OpenAsync(settings, cancellationToken);
        // Disposing the transaction without Commit rolls back everything written below.
        using var transaction = connection.BeginTransaction();
        var year = ("@year", (object?)options.TargetFiscalYearId);
        var origin = ("@origin", (object?)Origin);
        var draft = ("@draft", (object?)Draft);
        await FiscalYearStatusAsync(connection, transaction, options.TargetCompanyId, options.TargetFiscalYearId, cancellationToken);

        string? entryBackup = null;
        string? lineBackup = null;
        var deletedDrafts = 0;
        if (options.DeletePreviousDraftImports)
        {
            deletedDrafts = Convert.ToInt32(await ScalarAsync(connection, transaction,
                $"SELECT COUNT(*) FROM dbo.Entries e WHERE {DraftImports}", cancellationToken, year, origin, draft));
            if (deletedDrafts > 0)
            {
                // The names come from the clock, never from input, so they may stand in the SQL.
                var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                entryBackup = $"A3Backup_Entries_{stamp}";
                lineBackup = $"A3Backup_EntryLines_{stamp}";
                foreach (var sql in new[]
                {
                    $"SELECT l.* INTO dbo.[{lineBackup}] FROM dbo.EntryLines l JOIN dbo.Entries e ON e.EntryId=l.EntryId WHERE {DraftImports}",
                    $"SELECT e.* INTO dbo.[{entryBackup}] FROM dbo.Entries e WHERE {DraftImports}",
                    $"DELETE l FROM dbo.EntryLines l JOIN dbo.Entries e ON e.EntryId=l.EntryId WHERE {DraftImports}",
                    $"DELETE e FROM dbo.Entries e WHERE {DraftImports}"
                })
                {
                    await ScalarAsync(connection, transaction, sql, cancellationToken, year, origin, draft);
                }
            }
        }

        var batchId = Convert.ToInt64(await ScalarAsync(connection, transaction, """
            INSERT INTO dbo.IntegrationBatches (FiscalYearId, Origin, SourceDirectory, CreatedAtUtc)
            OUTPUT INSERTED.IntegrationBatchId VALUES (@year, @origin, @source, @created)
            """, cancellationToken, year, origin, ("@source", package.SourceDataDirectory), ("@created", DateTime.UtcNow)));

        // Entries imported before keep their SourceId, so they are never written twice.
        var imported = new HashSet<string>(StringComparer.Ordinal);
        using (var command = Command(connection, transaction,
            "SELECT OriginId FROM dbo.Entries WHERE FiscalYearId=@year AND Origin=@origin AND OriginId IS NOT NULL", year, origin))
        using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                imported.Add(reader.GetString(0));
            }
        }

        var openingId = $"{package.CompanyCode}:{package.Exercise}:APERTURA";
        var writeOpening = opening.Length > 0 && !imported.Contains(openingId);
        var entries = package.Entries.Where(entry => entry.IsBalanced && !imported.Contains(entry.SourceId)).ToArray();
        var accountIds = await EnsureAccountsAsync(connection, transaction, package, options.TargetCompanyId,
            entries.SelectMany(entry => entry.Lines.Select(line => line.Account))
                .Concat(writeOpening ? opening.Select(account => account.Code) : Enumerable.Empty<string>()),
            cancellationToken);

        var number = Convert.ToInt32(await ScalarAsync(connection, transaction,
            "SELECT ISNULL(MAX(EntryNumber), 0) FROM dbo.Entries WHERE FiscalYearId=@year", cancellationToken, year));
        var status = options.PostAutomatically ? Posted : Draft;
        if (writeOpening)
        {
            await InsertEntryAsync(connection, transaction, options.TargetFiscalYearId, batchId, ++number, status,
                new DateTime(package.Exercise, 1, 1), "Asiento de apertura A3", string.Empty, openingId,
                opening.Select(account => (account.Code, "Apertura", string.Empty, account.InitialDebit, account.InitialCredit)),
                accountIds, cancellationToken);
        }

        foreach (var entry in entries)
        {
            await InsertEntryAsync(connection, transaction, options.TargetFiscalYearId, batchId, ++number, status,
                entry.Date, entry.Concept, entry.Document, entry.SourceId,
                entry.Lines.Select(line => (line.Account, line.Description, line.Document, line.Debit, line.Credit)),
                accountIds, cancellationToken);
        }

        transaction.Commit();
        return new ContaImportResult(
            entries.Length + (writeOpening ? 1 : 0),
            package.Entries.Count - entries.Length,
            accountIds.Count,
            deletedDrafts,
            entryBackup!,
            lineBackup!,
            batchId);
    }

    private static A3AccountRecord[] OpeningAccounts(A3AnnualPackage package)
        => package.Accounts.Where(account => account.InitialDebit != 0m || account.InitialCredit != 0m).ToArray();

    /// <summary>
    /// Refuses a fiscal year that does not belong to the company and returns its status.
    /// </summary>
    private static async Task<string> FiscalYearStatusAsync(SqlConnection connection, SqlTransaction? transaction,
        int companyId, int fiscalYearId, CancellationToken cancellationToken)
    {
        var status = await ScalarAsync(connection, transaction,
            "SELECT Status FROM dbo.FiscalYears WHERE FiscalYearId=@year AND CompanyId=@company",
            cancellationToken, ("@year", fiscalYearId), ("@company", companyId));
        return status as string
            ?? throw new InvalidOperationException("El ejercicio de destino no pertenece a la empresa seleccionada.");
    }

    /// <summary>
    /// Returns the id of every account code the import uses, adding to the company the ones it lacks.
    /// </summary>
    private static async Task<Dictionary<string, int>> EnsureAccountsAsync(SqlConnection connection,
        SqlTransaction transaction, A3AnnualPackage package, int companyId, IEnumerable<string> codes,
        CancellationToken cancellationToken)
    {
        var existing = new Dictionary<string, int>(StringComparer.Ordinal);
        using (var command = Command(connection, transaction,
            "SELECT Code, AccountId FROM dbo.Accounts WHERE CompanyId=@company", ("@company", companyId)))
        using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                existing[reader.GetString(0)] = reader.GetInt32(1);
            }
        }

        var used = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var code in codes.Distinct(StringComparer.Ordinal))
        {
            if (!existing.TryGetValue(code, out var id))
            {
                var description = package.Accounts.FirstOrDefault(account => account.Code == code)?.Description ?? string.Empty;
                id = Convert.ToInt32(await ScalarAsync(connection, transaction,
                    "INSERT INTO dbo.Accounts (CompanyId, Code, Description) OUTPUT INSERTED.AccountId VALUES (@company, @code, @description)",
                    cancellationToken, ("@company", companyId), ("@code", code), ("@description", description)));
            }
            used[code] = id;
        }

        return used;
    }

    private static async Task InsertEntryAsync(SqlConnection connection, SqlTransaction transaction,
        int fiscalYearId, long batchId, int number, string status, DateTime date, string concept, string document,
        string originId, IEnumerable<(string Account, string Concept, string Document, decimal Debit, decimal Credit)> lines,
        IReadOnlyDictionary<string, int> accountIds, CancellationToken cancellationToken)
    {
        var entryId = Convert.ToInt64(await ScalarAsync(connection, transaction, """
            INSERT INTO dbo.Entries (FiscalYearId, IntegrationBatchId, EntryDate, EntryNumber, Concept, Document, Origin, OriginId, Status)
            OUTPUT INSERTED.EntryId
            VALUES (@year, @batch, @date, @number, @concept, @document, @origin, @originId, @status)
            """, cancellationToken, ("@year", fiscalYearId), ("@batch", batchId), ("@date", date.Date), ("@number", number),
            ("@concept", concept), ("@document", document), ("@origin", Origin), ("@originId", originId), ("@status", status)));

        var lineNumber = 0;
        foreach (var line in lines)
        {
            await ScalarAsync(connection, transaction, """
                INSERT INTO dbo.EntryLines (EntryId, LineNumber, AccountId, Concept, Document, Debit, Credit)
                VALUES (@entry, @line, @account, @concept, @document, @debit, @credit)
                """, cancellationToken, ("@entry", entryId), ("@line", ++lineNumber), ("@account", accountIds[line.Account]),
                ("@concept", line.Concept), ("@document", line.Document), ("@debit", line.Debit), ("@credit", line.Credit));
        }
    }

    /// <summary>
    /// A connection that cannot be made reports the client's own innermost message, which the
    /// wizard shows.
    /// </summary>
    private static async Task<SqlConnection> OpenAsync(ContaConnectionSettings settings, CancellationToken cancellationToken)
    {
        SqlConnection? connection = null;
        try
        {
            connection = settings.CreateConnection();
            await connection.OpenAsync(cancellationToken);
            return connection;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            connection?.Dispose();
            throw new InvalidOperationException(
                $"No se pudo conectar con Contabilidad ({settings.Server}, {settings.Database}): {exception.GetBaseException().Message}",
                exception);
        }
    }

    private static SqlCommand Command(SqlConnection connection, SqlTransaction? transaction, string sql,
        params (string Name, object? Value)[] parameters)
    {
        var command = new SqlCommand(sql, connection, transaction);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }

    private static async Task<object?> ScalarAsync(SqlConnection connection, SqlTransaction? transaction, string sql,
        CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(connection, transaction, sql, parameters);
        return await command.ExecuteScalarAsync(cancellationToken);
    }
}
