using System.Data.OleDb;
using System.Text;
using System.Text.Json;
using CALDAREX.AccessWriter;

internal static partial class AccessDatabaseWriter
{
    private const string Usage =
        "Uso: AccessWriter <peticion.json>" + "\n" +
        "     AccessWriter --actualizar-plantilla <base.accdb>" + "\n" +
        "     AccessWriter --reconstruir-formularios <base.accdb>";

    /// <summary>
    /// Exit code 0 when the job succeeds, 1 with the message on standard error when it fails, and 2
    /// with the usage when the arguments do not name a job.
    /// </summary>
    public static int Main(string[] args)
    {
        // UTF-8 without a byte order mark, so the accented Spanish messages reach the caller
        // intact and the output starts with no marker bytes.
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            switch (args)
            {
                case ["--actualizar-plantilla", var database]:
                    UpgradeTemplate(database);
                    return 0;
                case ["--reconstruir-formularios", var database]:
                    RebuildForms(database);
                    return 0;
                // A single argument that starts with "-" falls through to the usage, so an unknown
                // option is never read as a request path.
                case [var requestPath] when !requestPath.StartsWith("-", StringComparison.Ordinal):
                    WriteDatabase(ReadRequest(requestPath));
                    return 0;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    private static AccessWriteRequest ReadRequest(string requestPath)
    {
        AccessWriteRequest? request;
        try
        {
            // File errors such as a missing file are not wrapped and reach Main, which returns 1.
            request = JsonSerializer.Deserialize<AccessWriteRequest>(File.ReadAllText(requestPath));
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("La petición no es un JSON válido: " + exception.Message, exception);
        }

        // Deserialize returns null when the file holds the JSON literal null.
        if (request is null)
        {
            throw new InvalidDataException("La petición está vacía.");
        }
        if (!string.Equals(Path.GetExtension(request.OutputPath), ".accdb", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("La base de datos de destino debe tener extensión .accdb.");
        }
        // The database is always created new; replacing an existing file is the caller's job.
        if (File.Exists(request.OutputPath))
        {
            throw new IOException("La base de datos de destino ya existe: " + request.OutputPath);
        }

        return request;
    }

    /// <summary>
    /// Creates the database through Access, fills its tables and views through the ACE provider,
    /// then builds the balance forms and makes the lookup form open at startup.
    /// </summary>
    private static void WriteDatabase(AccessWriteRequest request)
    {
        const int acQuitSaveNone = 2;
        // Access and the OLE DB provider both receive this same absolute path.
        string full = Path.GetFullPath(request.OutputPath);
        object? access = null;

        try
        {
            Type accessType = Type.GetTypeFromProgID("Access.Application")
                ?? throw new InvalidOperationException("Microsoft Access completo no está instalado; no se puede crear la base de datos.");
            access = Activator.CreateInstance(accessType)
                ?? throw new InvalidOperationException("No se pudo iniciar Microsoft Access.");
            dynamic app = access;
            // The instance stays hidden, and UserControl false leaves it under this program's
            // control rather than the user's.
            app.Visible = false;
            app.UserControl = false;
            app.NewCurrentDatabase(full);
            // Closed while the tables are written, so the provider is the only one using the file.
            app.CloseCurrentDatabase();

            WriteTables(full, request);

            app.OpenCurrentDatabase(full, false);
            // The subform must exist before the main form, whose subform control points at it by
            // name.
            CreateBalanceSubform(app);
            CreateBalanceMainForm(app);
            SetStartupForm(app, "frmConsultaSaldosCuenta");
            app.CloseCurrentDatabase();
            app.Quit(acQuitSaveNone);
        }
        catch (Exception ex)
        {
            // GetBaseException surfaces the innermost message, typically the Access or provider
            // error, and not the wrapper's.
            throw new InvalidOperationException(
                "No se pudo crear la base de datos Access: " + ex.GetBaseException().Message,
                ex);
        }
        finally
        {
            if (access != null)
            {
                // On success these calls fail because Access has already quit, which is ignored.
                // After a failure they shut down the hidden instance.
                try { dynamic app = access; app.CloseCurrentDatabase(); } catch { }
                try { dynamic app = access; app.Quit(acQuitSaveNone); } catch { }
                ReleaseCom(access);
            }
            // Collecting the garbage finalizes any COM wrappers still held by dynamic temporaries,
            // so the Access process can exit.
            GC.Collect(); GC.WaitForPendingFinalizers();
        }
    }

    private static void WriteTables(string databasePath, AccessWriteRequest request)
    {
        string provider = FindAceProvider(databasePath);
        using var conn = new OleDbConnection($"Provider={provider};Data Source={databasePath};Persist Security Info=False;");
        conn.Open();
        // Tables and views are created outside the transaction, so a failed insert leaves them in
        // place but empty.
        foreach (string sql in new[]
        {
            "CREATE TABLE Cuentas (CuentaId INTEGER NOT NULL PRIMARY KEY, CodigoA3Raw TEXT(12) NOT NULL, " +
                "Codigo TEXT(12) NOT NULL, Descripcion TEXT(255) NOT NULL, DebeInicial CURRENCY NOT NULL, " +
                "HaberInicial CURRENCY NOT NULL, SaldoInicial CURRENCY NOT NULL)",
            "CREATE TABLE SaldosMensuales (CuentaId INTEGER, CodigoCuentaA3Raw TEXT(12) NOT NULL, " +
                "CodigoCuenta TEXT(12) NOT NULL, Descripcion TEXT(255) NOT NULL, DebeInicial CURRENCY NOT NULL, " +
                "HaberInicial CURRENCY NOT NULL, SaldoInicial CURRENCY NOT NULL, Mes INTEGER NOT NULL, " +
                "MesNombre TEXT(20) NOT NULL, DebeMes CURRENCY NOT NULL, HaberMes CURRENCY NOT NULL, " +
                "SaldoMes CURRENCY NOT NULL, SaldoAcumulado CURRENCY NOT NULL, PRIMARY KEY (CodigoCuentaA3Raw, Mes))",
            "CREATE TABLE Asientos (AsientoId INTEGER NOT NULL PRIMARY KEY, Fecha DATETIME NOT NULL, " +
                "Asiento INTEGER NOT NULL, ReferenciaA3 DOUBLE NOT NULL, IdOrigen TEXT(60) NOT NULL, " +
                "Concepto TEXT(255) NOT NULL, Documento TEXT(50) NOT NULL, Debe CURRENCY NOT NULL, " +
                "Haber CURRENCY NOT NULL, Cuadrado BIT NOT NULL)",
            "CREATE TABLE Apuntes (AsientoId INTEGER NOT NULL REFERENCES Asientos (AsientoId), " +
                "Linea INTEGER NOT NULL, CodigoCuenta TEXT(12) NOT NULL, Descripcion TEXT(255) NOT NULL, " +
                "Documento TEXT(50) NOT NULL, Debe CURRENCY NOT NULL, Haber CURRENCY NOT NULL, " +
                "PRIMARY KEY (AsientoId, Linea))",
            CreateViewSql,
            // Half a cent is the rounding tolerance of the desktop program: a larger difference
            // is a real mismatch, a smaller one in an entry that is not balanced means an empty or
            // incomplete entry.
            "CREATE VIEW vw_DescuadresReales AS SELECT * FROM Asientos WHERE Abs(Debe-Haber)>=0.005",
            "CREATE VIEW vw_AsientosIncompletos AS SELECT * FROM Asientos WHERE Cuadrado=False AND Abs(Debe-Haber)<0.005"
        })
        {
            using var command = new OleDbCommand(sql, conn);
            command.ExecuteNonQuery();
        }

        // Without Commit, disposing the transaction rolls back every insert, so the data is
        // written in full or not at all.
        using var transaction = conn.BeginTransaction();
        var accountIds = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var account in request.Accounts)
        {
            // Ids follow request order: the first account gets CuentaId 1, the second gets 2.
            accountIds[account.RawCode] = accountIds.Count + 1;
            Insert(conn, transaction, "INSERT INTO Cuentas VALUES (?,?,?,?,?,?,?)",
                accountIds.Count, account.RawCode, account.Code, account.Description,
                account.InitialDebit, account.InitialCredit, account.InitialBalance);
        }

        foreach (var balance in request.MonthlyBalances)
        {
            // A balance whose RawAccount matches no account is stored with a null CuentaId.
            // (CodigoCuentaA3Raw, Mes) must be unique.
            Insert(conn, transaction, "INSERT INTO SaldosMensuales VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?)",
                accountIds.TryGetValue(balance.RawAccount, out int accountId) ? accountId : DBNull.Value,
                balance.RawAccount, balance.Account, balance.Description, balance.InitialDebit,
                balance.InitialCredit, balance.InitialBalance, balance.Month, balance.MonthName,
                balance.Debit, balance.Credit, balance.Balance, balance.CumulativeBalance);
        }

        // AsientoId counts from 1 in request order and is reused as the key of that entry's lines.
        int entryId = 0;
        foreach (var entry in request.Entries)
        {
            entryId++;
            // The checked cast throws OverflowException when EntryOrder falls outside the int
            // range, which aborts the whole transaction.
            Insert(conn, transaction, "INSERT INTO Asientos VALUES (?,?,?,?,?,?,?,?,?,?)",
                entryId, entry.Date, checked((int)entry.EntryOrder), (double)entry.FirstRawReference,
                entry.SourceId, entry.Concept, entry.Document, entry.TotalDebit, entry.TotalCredit,
                entry.IsBalanced);
            foreach (var line in entry.Lines)
            {
                // (AsientoId, Linea) is the key, so a line number repeated within one entry fails
                // the insert.
                Insert(conn, transaction, "INSERT INTO Apuntes VALUES (?,?,?,?,?,?,?)",
                    entryId, line.LineNumber, line.Account, line.Description, line.Document,
                    line.Debit, line.Credit);
            }
        }

        transaction.Commit();
    }

    /// <summary>
    /// Positional parameters with the Access types: money as Currency, dates as Date, so no value
    /// is ever written into the SQL text.
    /// </summary>
    private static void Insert(OleDbConnection conn, OleDbTransaction transaction, string sql, params object[] values)
    {
        using var command = new OleDbCommand(sql, conn, transaction);
        foreach (object value in values)
        {
            // Strings and DBNull both fall through to VarWChar.
            OleDbType type = value switch
            {
                decimal => OleDbType.Currency,
                DateTime => OleDbType.Date,
                int => OleDbType.Integer,
                double => OleDbType.Double,
                bool => OleDbType.Boolean,
                _ => OleDbType.VarWChar
            };
            // OLE DB binds parameters by position and the INSERTs list no columns, so values must
            // follow the table's column order.
            command.Parameters.Add(new OleDbParameter { OleDbType = type, Value = value });
        }
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Continuous form over vw_SaldosMensuales with the text boxes that UpdateExistingAccessForms
    /// lays out; CreateBalanceMainForm shows it as subSaldosMensuales.
    /// </summary>
    private static void CreateBalanceSubform(dynamic access)
    {
        const int acForm = 2;
        const int acSaveNo = 2;
        object formObject = access.CreateForm();
        object? doCmdObject = null;
        try
        {
            dynamic form = formObject;
            form.RecordSource = "vw_SaldosMensuales";
            // DefaultView 1 shows the form as a continuous list of rows.
            form.DefaultView = 1;
            form.AllowAdditions = false;
            form.AllowDeletions = false;
            string formName = (string)form.Name;

            // Each box starts 50 twips after the one before ends, for example 0 + 1250 = 1250, so
            // txtMes starts at 1300. The last box ends at 8750, within the 9000-twip subform.
            CreateBoundText(access, formName, "txtCuenta", "CodigoCuenta", 0, 1250, null);
            CreateBoundText(access, formName, "txtMes", "MesNombre", 1300, 1050, null);
            CreateBoundText(access, formName, "txtSaldoInicial", "SaldoInicial", 2400, 1250, "#,##0.00");
            CreateBoundText(access, formName, "txtDebe", "DebeMes", 3700, 1150, "#,##0.00");
            CreateBoundText(access, formName, "txtHaber", "HaberMes", 4900, 1150, "#,##0.00");
            CreateBoundText(access, formName, "txtSaldoMes", "SaldoMes", 6100, 1200, "#,##0.00");
            CreateBoundText(access, formName, "txtAcumulado", "SaldoAcumulado", 7350, 1400, "#,##0.00");

            doCmdObject = access.DoCmd;
            dynamic doCmd = doCmdObject;
            // Saved and closed before the rename, because Access cannot rename an open object.
            doCmd.Save(acForm, formName);
            doCmd.Close(acForm, formName, acSaveNo);
            doCmd.Rename("sfrmSaldosMensuales", acForm, formName);
        }
        finally
        {
            ReleaseCom(doCmdObject);
            ReleaseCom(formObject);
        }
    }
}
