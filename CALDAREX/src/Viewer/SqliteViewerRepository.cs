/*
 * Serves read-only queries over one exercise's SQLite database for the viewer: metadata counts,
 * account lookup, entries, movements with running balances, entry lines and monthly balances.
 * Every public query opens its own read-only connection through Open and disposes it when done.
 * FindAccounts, FindEntries and FindMovements also call LoadMetadata, which opens a second
 * connection, to get the account digit count that the code normalizer needs. Filters are built as
 * SQL fragments joined with AND, with their named parameters added to the same command. Rows are
 * mapped by column position, and cent amounts are turned into decimals through Money.
 */
using Microsoft.Data.Sqlite;

namespace CALDAREX.Viewer;

public sealed class SqliteViewerRepository
{
    /// <summary>
    /// Checked for existence only in the constructor; every later call reopens this path.
    /// </summary>
    private readonly string _databasePath;

    public SqliteViewerRepository(string databasePath)
    {
        // Fails early with FileNotFoundException carrying the path, so a repository is never built
        // for a file that is absent at that moment.
        if (!File.Exists(databasePath))
        {
            throw new FileNotFoundException("No se ha actualizado todavía este ejercicio.", databasePath);
        }

        _databasePath = databasePath;
    }

    public ViewerMetadata LoadMetadata()
    {
        using var connection = Open();
        // Keys are case-insensitive, so the lookups below match any casing stored in Metadata; if
        // two rows share a key ignoring case, the one read last wins.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT Key, Value FROM Metadata";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                values[reader.GetString(0)] = reader.GetString(1);
            }
        }

        // When the stored text does not parse, generated stays DateTime.MinValue and is still
        // passed through ToLocalTime below.
        DateTime.TryParse(Value("generated_at_utc"), out var generated);
        // Stored counts take priority, and the counts are computed from Entries only when the key
        // is absent. A key that is present with a non-numeric value yields 0 through Int, not the
        // fallback query.
        var monetaryDifferences = values.ContainsKey("monetary_difference_entry_count")
            ? Int("monetary_difference_entry_count")
            : Scalar("SELECT COUNT(*) FROM Entries WHERE ABS(DifferenceCents)>0");
        // Incomplete means flagged as not balanced while the debit-credit difference is zero, the
        // same test BuildFilters and BuildMovementFilters use for IncompleteOnly.
        var incompleteEntries = values.ContainsKey("incomplete_entry_count")
            ? Int("incomplete_entry_count")
            : Scalar("SELECT COUNT(*) FROM Entries WHERE IsBalanced=0 AND DifferenceCents=0");
        return new ViewerMetadata(
            Value("company_name"),
            Value("a3_company_code"),
            Int("exercise"),
            Int("account_digits"),
            generated.ToLocalTime(),
            Int("account_count"),
            Int("entry_count"),
            Int("movement_count"),
            Int("unbalanced_entry_count"),
            monetaryDifferences,
            incompleteEntries,
            Value("source_data_directory"));

        // Missing keys read as empty strings, and Int turns empty or non-numeric text into 0, so
        // absent metadata gives blanks and zeros instead of an exception.
        string Value(string key, string fallback = "") =>
            values.GetValueOrDefault(key, fallback);
        int Int(string key) => int.TryParse(Value(key), out var value) ? value : 0;
        // Runs on the connection that is still open in this method; it is called before the using
        // disposes it. COUNT comes back as a 64-bit value, hence the conversion.
        int Scalar(string sql)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            return Convert.ToInt32(command.ExecuteScalar());
        }
    }

    /// <summary>
    /// Looks up accounts by code and by name words, both optional; with neither, it returns the
    /// first limit accounts in the query's order.
    /// </summary>
    public IReadOnlyList<AccountLookupItem> FindAccounts(
        string? accountText,
        string? accountName,
        int limit = 250)
    {
        using var connection = Open();
        // Opens a second connection of its own, and only AccountDigits is used, as input to the
        // code normalizer.
        var metadata = LoadMetadata();
        var code = AccountCodeNormalizer.Normalize(accountText, metadata.AccountDigits);
        var name = TextSearchNormalizer.Normalize(accountName);
        using var command = connection.CreateCommand();
        var filters = new List<string>();
        // An empty normalized code adds no condition. Exact chooses equality; otherwise the value
        // is a prefix, so a value of 57 would match codes 570 and 5720000.
        if (code.Value.Length > 0)
        {
            filters.Add(code.Exact ? "Code = $account" : "Code LIKE $account || '%'");
            command.Parameters.AddWithValue("$account", code.Value);
        }

        // Each word of the normalized name must appear somewhere in SearchName; see AddWords.
        AddWords(filters, command, "SearchName", "$name", name);
        command.Parameters.AddWithValue("$limit", limit);
        // Accounts used in more entries come first, then accounts are ordered by code; the WHERE
        // clause is left out entirely when no filter was added.
        command.CommandText = $"""
            SELECT AccountId, Code, Description, InitialDebitCents, InitialCreditCents, InitialBalanceCents
            FROM Accounts
            {(filters.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", filters))}
            ORDER BY UsedInEntries DESC, Code
            LIMIT $limit
            """;
        var output = new List<AccountLookupItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Columns are read by position, so this mapping must follow the SELECT list; the three
            // amounts are stored as cents.
            output.Add(new AccountLookupItem(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                Money(reader.GetInt64(3)),
                Money(reader.GetInt64(4)),
                Money(reader.GetInt64(5))));
        }

        return output;
    }

    /// <summary>
    /// Returns entries ordered by date and then entry order, capped at query.Limit. Account and
    /// text conditions reach an entry's movements through the EXISTS subquery built in
    /// BuildFilters, so an entry qualifies when any one of its lines meets all of them at once.
    /// </summary>
    public IReadOnlyList<EntryViewRow> FindEntries(ViewerQuery query)
    {
        using var connection = Open();
        var metadata = LoadMetadata();
        using var command = connection.CreateCommand();
        var filters = BuildFilters(query, metadata.AccountDigits, command, "e", true);
        command.Parameters.AddWithValue("$limit", query.Limit);
        command.CommandText = $"""
            SELECT e.EntryId, e.EntryDate, e.EntryOrder, e.Concept, e.Document, e.LineCount,
                   e.TotalDebitCents, e.TotalCreditCents, e.DifferenceCents, e.IsBalanced
            FROM Entries e
            {(filters.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", filters))}
            ORDER BY e.EntryDate, e.EntryOrder
            LIMIT $limit
            """;
        var output = new List<EntryViewRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // EntryDate is stored as text and parsed with DateTime.Parse; IsBalanced is an integer
            // where any non-zero value counts as balanced.
            output.Add(new EntryViewRow
            {
                EntryId = reader.GetInt64(0),
                Fecha = DateTime.Parse(reader.GetString(1)),
                Asiento = reader.GetInt64(2),
                Concepto = reader.GetString(3),
                Documento = reader.GetString(4),
                Lineas = reader.GetInt32(5),
                Debe = Money(reader.GetInt64(6)),
                Haber = Money(reader.GetInt64(7)),
                Diferencia = Money(reader.GetInt64(8)),
                Cuadrado = reader.GetInt32(9) != 0,
            });
        }

        return output;
    }

    /// <summary>
    /// Returns individual movements with CumulativeBalanceCents from MovementBalancesCte. The CTE
    /// computes the running balance over all movements before the WHERE clause filters them, so
    /// narrowing by date or text does not restart the balance: a line keeps the balance it has in
    /// the full ledger.
    /// </summary>
    public IReadOnlyList<MovementViewRow> FindMovements(ViewerQuery query)
    {
        using var connection = Open();
        var metadata = LoadMetadata();
        using var command = connection.CreateCommand();
        // Uses BuildMovementFilters, not BuildFilters, because the conditions must refer to the
        // column names the CTE exposes, such as MovementSearchText and EntryDifferenceCents.
        var filters = BuildMovementFilters(query, metadata.AccountDigits, command);
        command.Parameters.AddWithValue("$limit", query.Limit);
        command.CommandText = $"""
            {MovementBalancesCte}
            SELECT m.MovementId, m.EntryId, m.EntryDate, m.EntryOrder, m.LineNumber, m.AccountCode,
                   m.AccountDescription, m.Concept, m.Document, m.DebitCents, m.CreditCents, m.AmountCents,
                   m.CumulativeBalanceCents, m.RawCounterpart, m.SourceFile
            FROM MovementBalances m
            {(filters.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", filters))}
            ORDER BY m.EntryDate, m.EntryOrder, m.LineNumber, m.MovementId
            LIMIT $limit
            """;
        // ReadMovements depends on this exact column order.
        return ReadMovements(command);
    }

    /// <summary>
    /// Returns all lines of one entry ordered by line number, or an empty list for an unknown id.
    /// Balances are computed over every movement before filtering to the entry, so each line shows
    /// its account's running balance at that point of the exercise.
    /// </summary>
    public IReadOnlyList<MovementViewRow> GetEntryLines(long entryId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The CTE text is the same as MovementBalancesCte, and GetEntryLines and FindMovements
        // report identical balances only while the two texts match.
        command.CommandText = """
            WITH MovementBalances AS
            (
                SELECT m.MovementId, m.EntryId, e.EntryDate, e.EntryOrder, m.LineNumber, m.AccountCode,
                       m.AccountDescription, e.Concept, m.Document, m.DebitCents, m.CreditCents, m.AmountCents,
                       COALESCE(a.InitialBalanceCents, 0) +
                           SUM(m.AmountCents) OVER
                           (
                               PARTITION BY m.RawAccount
                               ORDER BY e.EntryDate, e.EntryOrder, m.LineNumber, m.MovementId
                               ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW
                           ) AS CumulativeBalanceCents,
                       m.RawCounterpart, m.SourceFile, m.SearchText AS MovementSearchText,
                       a.SearchName AS AccountSearchName, e.DifferenceCents AS EntryDifferenceCents,
                       e.IsBalanced AS EntryIsBalanced
                FROM Movements m
                JOIN Entries e ON e.EntryId=m.EntryId
                LEFT JOIN Accounts a ON a.AccountId=m.AccountId
            )
            SELECT m.MovementId, m.EntryId, m.EntryDate, m.EntryOrder, m.LineNumber, m.AccountCode,
                   m.AccountDescription, m.Concept, m.Document, m.DebitCents, m.CreditCents, m.AmountCents,
                   m.CumulativeBalanceCents, m.RawCounterpart, m.SourceFile
            FROM MovementBalances m
            WHERE m.EntryId=$entry ORDER BY m.LineNumber, m.MovementId
            """;
        command.Parameters.AddWithValue("$entry", entryId);
        return ReadMovements(command);
    }

    /// <summary>
    /// Reads precomputed rows from MonthlyBalances for one account, ordered by the Month column
    /// while returning MonthName for display. An account with no rows gives an empty list.
    /// </summary>
    public IReadOnlyList<(string Month, decimal Debit, decimal Credit, decimal Balance)> GetAccountMonthly(long accountId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT MonthName, DebitCents, CreditCents, CumulativeBalanceCents
            FROM MonthlyBalances WHERE AccountId=$account ORDER BY Month
            """;
        command.Parameters.AddWithValue("$account", accountId);
        var output = new List<(string, decimal, decimal, decimal)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            output.Add((reader.GetString(0), Money(reader.GetInt64(1)), Money(reader.GetInt64(2)), Money(reader.GetInt64(3))));
        }

        return output;
    }

    /// <summary>
    /// Builds the WHERE conditions for entry queries, adding each parameter to command as it goes.
    /// Code, account name and movement text conditions refer to aliases m and a. With
    /// movementExists they are wrapped in an EXISTS subquery that binds those aliases and ties each
    /// movement to the outer entry through entryAlias. Otherwise they are added as plain
    /// conditions, and the caller's FROM must define m and a. Date, unbalanced and incomplete
    /// conditions use entryAlias columns.
    /// </summary>
    private static List<string> BuildFilters(
        ViewerQuery query,
        int accountDigits,
        SqliteCommand command,
        string entryAlias,
        bool movementExists)
    {
        var filters = new List<string>();
        var code = AccountCodeNormalizer.Normalize(query.AccountText, accountDigits);
        var accountName = TextSearchNormalizer.Normalize(query.AccountName);
        var movementText = TextSearchNormalizer.Normalize(query.MovementText);
        var movementFilters = new List<string>();
        if (code.Value.Length > 0)
        {
            movementFilters.Add(code.Exact ? "m.AccountCode=$account" : "m.AccountCode LIKE $account || '%'");
            command.Parameters.AddWithValue("$account", code.Value);
        }

        // Name words match the account's SearchName, or the movement's own SearchText when the
        // LEFT JOIN finds no account. The prefixes $accountName and $movementText keep the
        // numbered parameters of the two calls apart.
        AddWords(movementFilters, command, "COALESCE(a.SearchName, m.SearchText)", "$accountName", accountName);
        AddWords(movementFilters, command, "m.SearchText", "$movementText", movementText);
        if (movementFilters.Count > 0)
        {
            // All movement conditions go into one EXISTS, so they must hold on the same movement
            // row, not on different lines of the entry.
            var condition = string.Join(" AND ", movementFilters);
            filters.Add(movementExists
                ? $"EXISTS(SELECT 1 FROM Movements m LEFT JOIN Accounts a ON a.AccountId=m.AccountId WHERE m.EntryId={entryAlias}.EntryId AND {condition})"
                : condition);
        }

        // Bounds are inclusive and compared as yyyy-MM-dd text, which orders correctly only while
        // EntryDate is stored in that same form.
        if (query.From is not null)
        {
            filters.Add(entryAlias + ".EntryDate >= $from");
            command.Parameters.AddWithValue("$from", query.From.Value.ToString("yyyy-MM-dd"));
        }

        if (query.To is not null)
        {
            filters.Add(entryAlias + ".EntryDate <= $to");
            command.Parameters.AddWithValue("$to", query.To.Value.ToString("yyyy-MM-dd"));
        }

        // Unbalanced means a non-zero difference in either direction. Setting both UnbalancedOnly
        // and IncompleteOnly selects nothing, because one needs a non-zero difference and the
        // other a zero difference.
        if (query.UnbalancedOnly)
        {
            filters.Add("ABS(" + entryAlias + ".DifferenceCents)>0");
        }

        if (query.IncompleteOnly)
        {
            filters.Add(entryAlias + ".IsBalanced=0 AND " + entryAlias + ".DifferenceCents=0");
        }

        return filters;
    }

    /// <summary>
    /// Counterpart of BuildFilters for FindMovements: it applies the same conditions directly to
    /// rows of the MovementBalances CTE using its renamed columns, so each movement is tested on
    /// its own rather than through its entry.
    /// </summary>
    private static List<string> BuildMovementFilters(
        ViewerQuery query,
        int accountDigits,
        SqliteCommand command)
    {
        var filters = new List<string>();
        var code = AccountCodeNormalizer.Normalize(query.AccountText, accountDigits);
        var accountName = TextSearchNormalizer.Normalize(query.AccountName);
        var movementText = TextSearchNormalizer.Normalize(query.MovementText);
        if (code.Value.Length > 0)
        {
            filters.Add(code.Exact ? "m.AccountCode=$account" : "m.AccountCode LIKE $account || '%'");
            command.Parameters.AddWithValue("$account", code.Value);
        }

        // Same account-name fallback as BuildFilters, through the CTE's AccountSearchName and
        // MovementSearchText columns.
        AddWords(filters, command, "COALESCE(m.AccountSearchName, m.MovementSearchText)", "$accountName", accountName);
        AddWords(filters, command, "m.MovementSearchText", "$movementText", movementText);
        if (query.From is not null)
        {
            filters.Add("m.EntryDate >= $from");
            command.Parameters.AddWithValue("$from", query.From.Value.ToString("yyyy-MM-dd"));
        }

        if (query.To is not null)
        {
            filters.Add("m.EntryDate <= $to");
            command.Parameters.AddWithValue("$to", query.To.Value.ToString("yyyy-MM-dd"));
        }

        // These entry-level values are repeated on every line of the entry, so all lines of a
        // matching entry pass the test.
        if (query.UnbalancedOnly)
        {
            filters.Add("ABS(m.EntryDifferenceCents)>0");
        }

        if (query.IncompleteOnly)
        {
            filters.Add("m.EntryIsBalanced=0 AND m.EntryDifferenceCents=0");
        }

        return filters;
    }

    /// <summary>
    /// Adds one substring LIKE condition per space-separated word, each with its own parameter
    /// named prefix plus the word's index. For text "north bank" and prefix $name it adds column
    /// LIKE '%' || $name0 || '%' and the same with $name1, bound to north and bank. Empty or
    /// all-space text adds nothing.
    /// </summary>
    private static void AddWords(
        List<string> filters,
        SqliteCommand command,
        string column,
        string prefix,
        string text)
    {
        // RemoveEmptyEntries drops the blanks left by repeated spaces, so the parameter indexes
        // stay consecutive.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var index = 0; index < words.Length; index++)
        {
            var parameter = prefix + index;
            filters.Add($"{column} LIKE '%' || {parameter} || '%'");
            command.Parameters.AddWithValue(parameter, words[index]);
        }
    }

    /// <summary>
    /// Maps the fifteen columns selected by FindMovements and GetEntryLines by position. The
    /// command stays owned by the caller, and only the reader is disposed here.
    /// </summary>
    private static IReadOnlyList<MovementViewRow> ReadMovements(SqliteCommand command)
    {
        var output = new List<MovementViewRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            output.Add(new MovementViewRow
            {
                MovementId = reader.GetInt64(0),
                EntryId = reader.GetInt64(1),
                Fecha = DateTime.Parse(reader.GetString(2)),
                Asiento = reader.GetInt64(3),
                Linea = reader.GetInt32(4),
                Cuenta = reader.GetString(5),
                Descripcion = reader.GetString(6),
                Concepto = reader.GetString(7),
                Documento = reader.GetString(8),
                Debe = Money(reader.GetInt64(9)),
                Haber = Money(reader.GetInt64(10)),
                Movimiento = Money(reader.GetInt64(11)),
                SaldoAcumulado = Money(reader.GetInt64(12)),
                Contrapartida = reader.GetString(13),
                Fichero = reader.GetString(14),
            });
        }

        return output;
    }

    /// <summary>
    /// Each call returns a new open connection that the caller must dispose. ReadOnly mode opens
    /// the file without creating or writing it, and with pooling off the file handle is released on
    /// dispose.
    /// </summary>
    private SqliteConnection Open()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Shared,
            Pooling = false,
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Decimal division keeps the value exact: 12345 cents gives 123.45, and -50 gives -0.50.
    /// </summary>
    public static decimal Money(long cents) => cents / 100m;

    /// <summary>
    /// Running balance per RawAccount: the account's initial balance, or 0 when the LEFT JOIN finds
    /// no account, plus the AmountCents of every movement up to and including the current one,
    /// ordered by date, entry order, line and movement id. With an initial 10000 and amounts 2500
    /// then -1000, the two rows show 12500 and 11500. The CTE also renames search and entry columns
    /// for BuildMovementFilters.
    /// </summary>
    private const string MovementBalancesCte = """
        WITH MovementBalances AS
        (
            SELECT m.MovementId, m.EntryId, e.EntryDate, e.EntryOrder, m.LineNumber, m.AccountCode,
                   m.AccountDescription, e.Concept, m.Document, m.DebitCents, m.CreditCents, m.AmountCents,
                   COALESCE(a.InitialBalanceCents, 0) +
                       SUM(m.AmountCents) OVER
                       (
                           PARTITION BY m.RawAccount
                           ORDER BY e.EntryDate, e.EntryOrder, m.LineNumber, m.MovementId
                           ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW
                       ) AS CumulativeBalanceCents,
                   m.RawCounterpart, m.SourceFile, m.SearchText AS MovementSearchText,
                   a.SearchName AS AccountSearchName, e.DifferenceCents AS EntryDifferenceCents,
                   e.IsBalanced AS EntryIsBalanced
            FROM Movements m
            JOIN Entries e ON e.EntryId=m.EntryId
            LEFT JOIN Accounts a ON a.AccountId=m.AccountId
        )
        """;
}
