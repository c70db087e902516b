/*
 * Upgrades an Access database file in place. One OLE DB connection checks six opening-balance
 * columns across two tables through EnsureCurrencyColumn, then drops and recreates the
 * vw_SaldosMensuales view. After that connection is closed, the forms step runs, and RebuildForms
 * runs only that step.
 */
using System.Data.OleDb;
using System.IO;

internal static partial class AccessDatabaseWriter
{
    /// <summary>
    /// Lists 13 SaldosMensuales columns by name, including the three Inicial columns, so
    /// UpgradeTemplate checks those columns before executing this.
    /// </summary>
    private const string CreateViewSql =
        "CREATE VIEW vw_SaldosMensuales AS " +
        "SELECT CuentaId,CodigoCuentaA3Raw,CodigoCuenta,Descripcion,DebeInicial,HaberInicial,SaldoInicial,Mes,MesNombre,DebeMes,HaberMes,SaldoMes,SaldoAcumulado " +
        "FROM SaldosMensuales";

    public static void RebuildForms(string databasePath)
    {
        UpdateExistingAccessForms(databasePath);
    }

    public static void UpgradeTemplate(string databasePath)
    {
        // Resolves the path once so provider lookup, connection and form update all target the
        // same absolute file.
        string full = Path.GetFullPath(databasePath);
        string provider = FindAceProvider(full);
        using (var conn = new OleDbConnection($"Provider={provider};Data Source={full};Persist Security Info=False;"))
        {
            conn.Open();
            EnsureCurrencyColumn(conn, "Cuentas", "DebeInicial");
            EnsureCurrencyColumn(conn, "Cuentas", "HaberInicial");
            EnsureCurrencyColumn(conn, "Cuentas", "SaldoInicial");
            EnsureCurrencyColumn(conn, "SaldosMensuales", "DebeInicial");
            EnsureCurrencyColumn(conn, "SaldosMensuales", "HaberInicial");
            EnsureCurrencyColumn(conn, "SaldosMensuales", "SaldoInicial");

            // An OleDbException from the drop, such as when the view is absent, is ignored so
            // CREATE VIEW still runs. Other exception types propagate.
            try
            {
                using var drop = new OleDbCommand("DROP VIEW vw_SaldosMensuales", conn);
                drop.ExecuteNonQuery();
            }
            catch (OleDbException)
            {
            }

            using var cmd = new OleDbCommand(CreateViewSql, conn);
            cmd.ExecuteNonQuery();
            conn.Close();
        }

        // Runs outside the using block, after the connection is closed and disposed.
        UpdateExistingAccessForms(full);
    }
}
