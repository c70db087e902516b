/*
 * Turns one company's exercise into a new SQLite file for the viewer, building it in a temporary
 * file and swapping it in only at the end. Build reads an annual package from the A3 data folder.
 * WriteDatabase creates the schema and fills every table inside one transaction. ValidateDatabase
 * then reopens the file read-only and compares row counts and debit and credit totals with the
 * package. Only after that check does the temporary file replace the live path; any failure leaves
 * the live file untouched and removes the temporary one.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using CALDAREX.Export;

namespace CALDAREX.Viewer;

/// <summary>
/// Builds the read-only disposable cache used by the viewer. A3 remains the only source of the data.
/// </summary>
public sealed class A3SqliteCacheBuilder
{
    /// <summary>
    /// Written into the Metadata table as schema_version, so anything reading the cache can tell
    /// which table layout the file uses.
    /// </summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// Table layout created on an empty file. Accounts, Entries and Movements use integer ids
    /// assigned by this class rather than by SQLite. Movements and MonthlyBalances link to Accounts
    /// through a nullable AccountId, so a line whose raw account is not in the chart is still
    /// stored, with a NULL link. The indexes serve lookups by code, date order, balance state,
    /// search text and account per month.
    /// </summary>
    private const string SchemaSql = """
        CREATE TABLE Metadata(Key TEXT PRIMARY KEY, Value TEXT NOT NULL);
        CREATE TABLE Accounts(
            AccountId INTEGER PRIMARY KEY, RawCode TEXT NOT NULL UNIQUE, Code TEXT NOT NULL, Description TEXT NOT NULL,
            SearchName TEXT NOT NULL, AccountDigits INTEGER NOT NULL, AllowsPosting INTEGER NOT NULL, UsedInEntries INTEGER NOT NULL,
            InitialDebitCents INTEGER NOT NULL, InitialCreditCents INTEGER NOT NULL, InitialBalanceCents INTEGER NOT NULL);
        CREATE TABLE Entries(
            EntryId INTEGER PRIMARY KEY, EntryDate TEXT NOT NULL, EntryOrder INTEGER NOT NULL, FirstRawReference INTEGER NOT NULL,
            SourceId TEXT NOT NULL UNIQUE, Concept TEXT NOT NULL, Document TEXT NOT NULL, SearchText TEXT NOT NULL,
            TotalDebitCents INTEGER NOT NULL, TotalCreditCents INTEGER NOT NULL, DifferenceCents INTEGER NOT NULL,
            IsBalanced INTEGER NOT NULL, LineCount INTEGER NOT NULL);
        CREATE TABLE Movements(
            MovementId INTEGER PRIMARY KEY, EntryId INTEGER NOT NULL REFERENCES Entries(EntryId), LineNumber INTEGER NOT NULL,
            RawReference INTEGER NOT NULL, ReferenceLine INTEGER NOT NULL, AccountId INTEGER NULL REFERENCES Accounts(AccountId),
            RawAccount TEXT NOT NULL, AccountCode TEXT NOT NULL, AccountDescription TEXT NOT NULL, Document TEXT NOT NULL,
            SearchText TEXT NOT NULL, DebitCents INTEGER NOT NULL, CreditCents INTEGER NOT NULL, AmountCents INTEGER NOT NULL,
            RawCounterpart TEXT NOT NULL, EntryType TEXT NOT NULL, SourceApplication TEXT NOT NULL, Reconciled INTEGER NOT NULL,
            SourceFile TEXT NOT NULL);
        CREATE TABLE MonthlyBalances(
            AccountId INTEGER NULL REFERENCES Accounts(AccountId), RawAccount TEXT NOT NULL, AccountCode TEXT NOT NULL,
            Description TEXT NOT NULL, Month INTEGER NOT NULL, MonthName TEXT NOT NULL,
            InitialDebitCents INTEGER NOT NULL, InitialCreditCents INTEGER NOT NULL, InitialBalanceCents INTEGER NOT NULL,
            DebitCents INTEGER NOT NULL, CreditCents INTEGER NOT NULL, BalanceCents INTEGER NOT NULL,
            CumulativeBalanceCents INTEGER NOT NULL, PRIMARY KEY(RawAccount, Month));
        CREATE TABLE Diagnostics(DiagnosticOrder INTEGER PRIMARY KEY, Message TEXT NOT NULL);
        CREATE INDEX IX_Accounts_Code ON Accounts(Code);
        CREATE INDEX IX_Accounts_SearchName ON Accounts(SearchName);
        CREATE INDEX IX_Entries_DateOrder ON Entries(EntryDate, EntryOrder);
        CREATE INDEX IX_Entries_Balanced ON Entries(IsBalanced, EntryDate);
        CREATE INDEX IX_Entries_Search ON Entries(SearchText);
        CREATE INDEX IX_Movements_Entry ON Movements(EntryId, LineNumber);
        CREATE INDEX IX_Movements_Account ON Movements(AccountCode, EntryId);
        CREATE INDEX IX_Movements_Search ON Movements(SearchText);
        CREATE INDEX IX_Monthly_AccountMonth ON MonthlyBalances(AccountCode, Month);
        """;

    /// <summary>
    /// Runs the whole synchronous build on a thread-pool thread. Passing the token to Task.Run
    /// means a token that is already cancelled stops the task before it starts; later cancellation
    /// is caught by the checks inside Build and the insert loops.
    /// </summary>
    public Task<DataUpdateResult> BuildAsync(
        ViewerCompany company,
        int exercise,
        IProgress<DataUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => Task.Run(() => Build(company, exercise, progress, cancellationToken), cancellationToken);

    private static DataUpdateResult Build(
        ViewerCompany company,
        int exercise,
        IProgress<DataUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Checks the cheap preconditions before reading A3, so a bad company or year fails without
        // touching any file.
        Validate(company, exercise);
        progress?.Report(new DataUpdateProgress(3, "Lectura de A3", "Creando una instantánea de cuentas y asientos…"));
        cancellationToken.ThrowIfCancellationRequested();

        // Reads one in-memory snapshot of accounts, entries, monthly balances and diagnostics.
        // Everything written later comes from this single package, so the file reflects a single
        // read of A3.
        var package = new A3AnnualPackageBuilder().Build(company.DataDirectory, company.A3CompanyCode, exercise);
        cancellationToken.ThrowIfCancellationRequested();

        Directory.CreateDirectory(ViewerCacheLocator.CacheDirectory);
        var databasePath = ViewerCacheLocator.GetDatabasePath(company, exercise);
        // The unique suffix stops two builds from writing into the same temporary file. It also
        // keeps the file in the same folder as the live one, so the final move or replace stays on
        // one volume.
        var temporaryPath = databasePath + $".tmp-{Guid.NewGuid():N}";
        string? backupPath = null;

        try
        {
            progress?.Report(new DataUpdateProgress(24, "Base de consulta", "Preparando el archivo SQLite temporal…"));
            WriteDatabase(temporaryPath, company, package, progress, cancellationToken);
            // Validation opens its own connection only after WriteDatabase has disposed its
            // connection, so it sees exactly what was committed. A mismatch throws here, before
            // the live file is touched.
            ValidateDatabase(temporaryPath, package);
            cancellationToken.ThrowIfCancellationRequested();

            progress?.Report(new DataUpdateProgress(96, "Sustitución segura", "Guardando la versión anterior y activando los datos nuevos…"));
            // When a cache already exists, File.Replace puts the new file in place and keeps the
            // previous file at backupPath in one call. Otherwise a plain move is enough, and
            // backupPath stays null in the result.
            if (File.Exists(databasePath))
            {
                backupPath = ViewerCacheLocator.GetBackupPath(databasePath);
                // The backup's folder is created first so Replace has somewhere to put the old
                // file.
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                File.Replace(temporaryPath, databasePath, backupPath, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temporaryPath, databasePath);
            }

            progress?.Report(new DataUpdateProgress(100, "Completado", "Los datos ya están disponibles para consulta."));
            // The counts come from the package, not from reading the file back. Accounts, entries
            // and movements have just been checked against the file; the unbalanced count has not.
            return new DataUpdateResult(
                databasePath,
                backupPath,
                package.GeneratedAtUtc.ToLocalTime(),
                package.Accounts.Count,
                package.Entries.Count,
                package.MovementCount,
                package.UnbalancedEntryCount);
        }
        finally
        {
            // Runs on both success and failure. After a successful move or replace the temporary
            // file no longer exists, so this only removes what a failed build left behind. Errors
            // here are swallowed so they cannot hide the exception that brought control here.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
        }
    }

    private static void Validate(ViewerCompany company, int exercise)
    {
        if (string.IsNullOrWhiteSpace(company.A3CompanyCode))
            throw new InvalidOperationException("La empresa no tiene código interno de A3.");
        if (!Directory.Exists(company.DataDirectory))
            throw new DirectoryNotFoundException("No existe la carpeta de datos: " + company.DataDirectory);
        // Accepts years 1900 through 2200 inclusive: 2024 passes, while 1899 and 2201 throw.
        if (exercise is < 1900 or > 2200)
            throw new InvalidOperationException("El ejercicio no es válido.");
    }

    private static void WriteDatabase(
        string path,
        ViewerCompany company,
        A3AnnualPackage package,
        IProgress<DataUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Pooling is off, so disposing the connection really closes the file. A pooled connection
        // could otherwise keep the temporary file open and block the later move or replace.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        // DELETE journaling leaves no extra journal files beside the database after it closes, so
        // the single file is all that is moved. foreign_keys=ON makes SQLite enforce the
        // REFERENCES clauses, which is why accounts and entries are inserted before the rows that
        // point to them.
        Execute(connection, "PRAGMA journal_mode=DELETE; PRAGMA synchronous=NORMAL; PRAGMA temp_store=MEMORY; PRAGMA foreign_keys=ON;");
        Execute(connection, SchemaSql);

        // One transaction keeps the inserts fast and all-or-nothing. If any step throws, disposing
        // the uncommitted transaction rolls everything back, and Build then deletes the temporary
        // file.
        using var transaction = connection.BeginTransaction();
        InsertMetadata(connection, transaction, company, package);
        // The returned map from raw account code to assigned AccountId is what later links
        // movements and monthly balances to their accounts, so accounts must be inserted first.
        var accountIds = InsertAccounts(connection, transaction, package.Accounts, cancellationToken);

        progress?.Report(new DataUpdateProgress(42, "Asientos", $"Guardando {package.Entries.Count:N0} asientos…"));
        InsertEntriesAndMovements(connection, transaction, package.Entries, accountIds, progress, cancellationToken);

        progress?.Report(new DataUpdateProgress(78, "Saldos", $"Guardando {package.MonthlyBalances.Count:N0} saldos mensuales…"));
        InsertMonthlyBalances(connection, transaction, package.MonthlyBalances, accountIds, cancellationToken);
        InsertDiagnostics(connection, transaction, package.Diagnostics);
        transaction.Commit();
        // Runs after the commit so the statistics the query planner uses for the indexes cover the
        // full data.
        Execute(connection, "ANALYZE; PRAGMA optimize;");
    }

    private static void InsertMetadata(SqliteConnection connection, SqliteTransaction transaction, ViewerCompany company, A3AnnualPackage package)
    {
        // Every value is stored as text. Numbers use the invariant culture and the generation time
        // uses the round-trip "O" format, so they parse back the same on any machine. The opening
        // balance is summed in decimal and rounded once, so it can differ from the sum of the
        // rounded balances in Accounts: two accounts of 0.005 give 1 cent here, but 1 + 1 = 2
        // cents there.
        var metadata = new Dictionary<string, string>
        {
            ["schema_version"] = SchemaVersion.ToString(CultureInfo.InvariantCulture),
            ["format_version"] = package.FormatVersion.ToString(CultureInfo.InvariantCulture),
            ["company_id"] = company.Id,
            ["company_name"] = company.Name,
            ["a3_company_code"] = company.A3CompanyCode,
            ["source_data_directory"] = package.SourceDataDirectory,
            ["exercise"] = package.Exercise.ToString(CultureInfo.InvariantCulture),
            ["account_digits"] = package.AccountDigits.ToString(CultureInfo.InvariantCulture),
            ["generated_at_utc"] = package.GeneratedAtUtc.ToString("O", CultureInfo.InvariantCulture),
            ["account_count"] = package.Accounts.Count.ToString(CultureInfo.InvariantCulture),
            ["entry_count"] = package.Entries.Count.ToString(CultureInfo.InvariantCulture),
            ["movement_count"] = package.MovementCount.ToString(CultureInfo.InvariantCulture),
            ["unbalanced_entry_count"] = package.UnbalancedEntryCount.ToString(CultureInfo.InvariantCulture),
            ["monetary_difference_entry_count"] = package.MonetaryDifferenceEntryCount.ToString(CultureInfo.InvariantCulture),
            ["incomplete_entry_count"] = package.IncompleteEntryCount.ToString(CultureInfo.InvariantCulture),
            ["total_debit_cents"] = ToCents(package.TotalDebit).ToString(CultureInfo.InvariantCulture),
            ["total_credit_cents"] = ToCents(package.TotalCredit).ToString(CultureInfo.InvariantCulture),
            ["opening_balance_cents"] = ToCents(package.Accounts.Sum(a => a.InitialBalance)).ToString(CultureInfo.InvariantCulture)
        };
        // One command is reused for every pair; only the two parameter values change per row.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO Metadata(Key, Value) VALUES($key, $value)";
        var key = command.Parameters.Add("$key", SqliteType.Text);
        var value = command.Parameters.Add("$value", SqliteType.Text);
        foreach (var item in metadata)
        {
            key.Value = item.Key;
            value.Value = item.Value;
            command.ExecuteNonQuery();
        }
    }

    private static Dictionary<string, long> InsertAccounts(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyList<A3AccountRecord> accounts, CancellationToken cancellationToken)
    {
        // Ordinal comparison means a movement or balance finds its account only when the raw codes
        // match exactly, including case and spacing.
        var accountIds = new Dictionary<string, long>(StringComparer.Ordinal);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO Accounts(AccountId, RawCode, Code, Description, SearchName, AccountDigits,
                AllowsPosting, UsedInEntries, InitialDebitCents, InitialCreditCents, InitialBalanceCents)
            VALUES($id,$raw,$code,$description,$search,$digits,$posting,$used,$debit,$credit,$balance)
            """;
        AddParameters(command, "$id", "$raw", "$code", "$description", "$search", "$digits", "$posting", "$used", "$debit", "$credit", "$balance");
        // Ids start at 1 and follow the order of the accounts list, so the third account gets id
        // 3.
        long id = 0;
        foreach (var account in accounts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            id++;
            Set(command, "$id", id);
            Set(command, "$raw", account.RawCode);
            Set(command, "$code", account.Code);
            Set(command, "$description", account.Description);
            // The search name is the normalized description, which backs the
            // IX_Accounts_SearchName lookup.
            Set(command, "$search", TextSearchNormalizer.Normalize(account.Description));
            Set(command, "$digits", account.AccountDigits);
            Set(command, "$posting", account.AllowsPosting ? 1 : 0);
            Set(command, "$used", account.UsedInEntries ? 1 : 0);
            Set(command, "$debit", ToCents(account.InitialDebit));
            Set(command, "$credit", ToCents(account.InitialCredit));
            Set(command, "$balance", ToCents(account.InitialBalance));
            command.ExecuteNonQuery();
            // The mapping is recorded only after the insert succeeds. A repeated RawCode fails the
            // UNIQUE constraint at ExecuteNonQuery and aborts the whole build before reaching this
            // line.
            accountIds[account.RawCode] = id;
        }
        return accountIds;
    }

    private static void InsertEntriesAndMovements(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<A3AnnualEntry> entries,
        IReadOnlyDictionary<string, long> accountIds,
        IProgress<DataUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var entryCommand = connection.CreateCommand();
        entryCommand.Transaction = transaction;
        entryCommand.CommandText = """
            INSERT INTO Entries(EntryId, EntryDate, EntryOrder, FirstRawReference, SourceId, Concept, Document,
                SearchText, TotalDebitCents, TotalCreditCents, DifferenceCents, IsBalanced, LineCount)
            VALUES($id,$date,$order,$reference,$source,$concept,$document,$search,$debit,$credit,$difference,$balanced,$lines)
            """;
        AddParameters(entryCommand, "$id", "$date", "$order", "$reference", "$source", "$concept", "$document",
            "$search", "$debit", "$credit", "$difference", "$balanced", "$lines");

        using var movementCommand = connection.CreateCommand();
        movementCommand.Transaction = transaction;
        movementCommand.CommandText = """
            INSERT INTO Movements(MovementId, EntryId, LineNumber, RawReference, ReferenceLine, AccountId, RawAccount,
                AccountCode, AccountDescription, Document, SearchText, DebitCents, CreditCents, AmountCents,
                RawCounterpart, EntryType, SourceApplication, Reconciled, SourceFile)
            VALUES($id,$entry,$line,$reference,$referenceLine,$accountId,$rawAccount,$account,$description,$document,
                $search,$debit,$credit,$amount,$counterpart,$type,$application,$reconciled,$file)
            """;
        AddParameters(movementCommand, "$id", "$entry", "$line", "$reference", "$referenceLine", "$accountId", "$rawAccount",
            "$account", "$description", "$document", "$search", "$debit", "$credit", "$amount", "$counterpart", "$type",
            "$application", "$reconciled", "$file");

        // Both ids are 1-based counters, and movement ids keep counting across entries. For
        // example, entries with 3 and 2 lines get movements 1–3 for entry 1 and 4–5 for entry 2.
        long entryId = 0;
        long movementId = 0;
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            entryId++;
            Set(entryCommand, "$id", entryId);
            // Year-month-day text sorts in date order, which the EntryDate, EntryOrder index
            // relies on.
            Set(entryCommand, "$date", entry.Date.ToString("yyyy-MM-dd"));
            Set(entryCommand, "$order", entry.EntryOrder);
            Set(entryCommand, "$reference", entry.FirstRawReference);
            Set(entryCommand, "$source", entry.SourceId);
            Set(entryCommand, "$concept", entry.Concept);
            Set(entryCommand, "$document", entry.Document);
            // Entry search text joins the concept and the document with a space before
            // normalizing.
            Set(entryCommand, "$search", TextSearchNormalizer.Normalize($"{entry.Concept} {entry.Document}"));
            Set(entryCommand, "$debit", ToCents(entry.TotalDebit));
            Set(entryCommand, "$credit", ToCents(entry.TotalCredit));
            Set(entryCommand, "$difference", ToCents(entry.Difference));
            Set(entryCommand, "$balanced", entry.IsBalanced ? 1 : 0);
            Set(entryCommand, "$lines", entry.Lines.Count);
            // The entry row must exist before its lines, because foreign keys are on and each
            // movement's EntryId has to refer to it.
            entryCommand.ExecuteNonQuery();
            foreach (var line in entry.Lines)
            {
                movementId++;
                Set(movementCommand, "$id", movementId);
                Set(movementCommand, "$entry", entryId);
                Set(movementCommand, "$line", line.LineNumber);
                Set(movementCommand, "$reference", line.RawReference);
                Set(movementCommand, "$referenceLine", line.ReferenceLine);
                // A raw account missing from the chart stores NULL, which the foreign key allows;
                // RawAccount and AccountCode still keep the account text.
                Set(movementCommand, "$accountId", accountIds.TryGetValue(line.RawAccount, out var accountId) ? accountId : DBNull.Value);
                Set(movementCommand, "$rawAccount", line.RawAccount);
                Set(movementCommand, "$account", line.Account);
                Set(movementCommand, "$description", line.Description);
                Set(movementCommand, "$document", line.Document);
                // Movement search text also includes the parent entry's concept, so a search over
                // movements can find every line of an entry by that concept.
                Set(movementCommand, "$search", TextSearchNormalizer.Normalize(string.Join(' ', line.Account, line.Description, line.Document, line.RawCounterpart, entry.Concept)));
                var debit = ToCents(line.Debit);
                var credit = ToCents(line.Credit);
                Set(movementCommand, "$debit", debit);
                Set(movementCommand, "$credit", credit);
                // The amount is computed from the already rounded cents, so in every row it equals
                // DebitCents minus CreditCents. For example, a debit of 10.005 and a credit of 0
                // give 1001.
                Set(movementCommand, "$amount", debit - credit);
                Set(movementCommand, "$counterpart", line.RawCounterpart);
                // Both values are stored as their ToString text.
                Set(movementCommand, "$type", line.EntryType.ToString());
                Set(movementCommand, "$application", line.SourceApplication.ToString());
                Set(movementCommand, "$reconciled", line.Reconciled ? 1 : 0);
                Set(movementCommand, "$file", line.SourceFile);
                movementCommand.ExecuteNonQuery();
            }
            // Progress is reported every 400 entries and spans 42 to 72 percent. With 2000
            // entries, entry 400 reports 42 + 6 = 48 and entry 2000 reports 72.
            if (entryId % 400 == 0)
            {
                var percentage = 42 + (int)(30d * entryId / Math.Max(1, entries.Count));
                progress?.Report(new DataUpdateProgress(percentage, "Asientos", $"{entryId:N0} de {entries.Count:N0} asientos…"));
            }
        }
    }

    private static void InsertMonthlyBalances(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<A3MonthlyBalance> balances,
        IReadOnlyDictionary<string, long> accountIds,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO MonthlyBalances(AccountId, RawAccount, AccountCode, Description, Month, MonthName,
                InitialDebitCents, InitialCreditCents, InitialBalanceCents, DebitCents, CreditCents, BalanceCents, CumulativeBalanceCents)
            VALUES($accountId,$raw,$code,$description,$month,$monthName,$initialDebit,$initialCredit,$initialBalance,
                $debit,$credit,$balance,$cumulative)
            """;
        AddParameters(command, "$accountId", "$raw", "$code", "$description", "$month", "$monthName", "$initialDebit",
            "$initialCredit", "$initialBalance", "$debit", "$credit", "$balance", "$cumulative");
        foreach (var balance in balances)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The (RawAccount, Month) primary key rejects a second balance for the same account
            // and month, which aborts the build.
            Set(command, "$accountId", accountIds.TryGetValue(balance.RawAccount, out var accountId) ? accountId : DBNull.Value);
            Set(command, "$raw", balance.RawAccount);
            Set(command, "$code", balance.Account);
            Set(command, "$description", balance.Description);
            Set(command, "$month", balance.Month);
            Set(command, "$monthName", balance.MonthName);
            Set(command, "$initialDebit", ToCents(balance.InitialDebit));
            Set(command, "$initialCredit", ToCents(balance.InitialCredit));
            Set(command, "$initialBalance", ToCents(balance.InitialBalance));
            Set(command, "$debit", ToCents(balance.Debit));
            Set(command, "$credit", ToCents(balance.Credit));
            Set(command, "$balance", ToCents(balance.Balance));
            Set(command, "$cumulative", ToCents(balance.CumulativeBalance));
            command.ExecuteNonQuery();
        }
    }

    private static void InsertDiagnostics(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyList<string> diagnostics)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO Diagnostics(DiagnosticOrder, Message) VALUES($order,$message)";
        AddParameters(command, "$order", "$message");
        for (var i = 0; i < diagnostics.Count; i++)
        {
            // Diagnostic order is the 1-based list position, so messages keep the package's order.
            Set(command, "$order", i + 1);
            Set(command, "$message", diagnostics[i]);
            command.ExecuteNonQuery();
        }
    }

    private static void ValidateDatabase(string path, A3AnnualPackage package)
    {
        // Read-only mode means the check cannot change the file it is checking.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Cache = SqliteCacheMode.Private, Pooling = false };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        // COUNT and SUM over integer columns come back as 64-bit integers, which the cast relies
        // on.
        long Scalar(string sql)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            return (long)command.ExecuteScalar()!;
        }
        // Compares the row counts of the four data tables and the debit and credit totals with the
        // package. Totals are compared in cents, so a difference of one cent fails; Metadata and
        // Diagnostics are not checked. COALESCE turns the SUM over an empty Movements table into 0
        // instead of NULL, which the cast could not handle.
        if (Scalar("SELECT COUNT(*) FROM Accounts") != package.Accounts.Count ||
            Scalar("SELECT COUNT(*) FROM Entries") != package.Entries.Count ||
            Scalar("SELECT COUNT(*) FROM Movements") != package.MovementCount ||
            Scalar("SELECT COUNT(*) FROM MonthlyBalances") != package.MonthlyBalances.Count ||
            Scalar("SELECT COALESCE(SUM(DebitCents),0) FROM Movements") != ToCents(package.TotalDebit) ||
            Scalar("SELECT COALESCE(SUM(CreditCents),0) FROM Movements") != ToCents(package.TotalCredit))
        {
            throw new InvalidDataException("La comprobación del SQLite temporal no coincide con la instantánea leída de A3.");
        }
        using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA integrity_check";
        // integrity_check returns the single text "ok" when the file is sound; anything else is a
        // description of problems and fails the build.
        if (!string.Equals(Convert.ToString(pragma.ExecuteScalar()), "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SQLite no superó la comprobación de integridad.");
    }

    /// <summary>
    /// Declares every named parameter once with a NULL value, so the insert loops only need to
    /// change values by name through Set.
    /// </summary>
    private static void AddParameters(SqliteCommand command, params string[] names)
    {
        foreach (var name in names)
            command.Parameters.Add(new SqliteParameter(name, DBNull.Value));
    }

    /// <summary>
    /// A null value is sent as SQL NULL.
    /// </summary>
    private static void Set(SqliteCommand command, string name, object? value)
        => command.Parameters[name].Value = value ?? DBNull.Value;

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Multiplies by 100 and rounds halves away from zero: 12.345 becomes 1235, -12.345 becomes
    /// -1235 and 0.004 becomes 0. Amounts too large for a long throw an OverflowException on the
    /// cast.
    /// </summary>
    public static long ToCents(decimal value)
        => (long)decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero);
}
