using System.Data;
using System.Data.OleDb;
using System.Runtime.InteropServices;

internal static partial class AccessDatabaseWriter
{
    /// <summary>
    /// Returns the newest installed Microsoft ACE OLE DB provider that opens the file, so the same
    /// code works with the 12.0 and 16.0 engines.
    /// </summary>
    private static string FindAceProvider(string databasePath)
    {
        DataTable sources = new OleDbEnumerator().GetElements();
        string? lastError = null;
        foreach (string provider in sources.Rows.Cast<DataRow>()
            .Select(row => Convert.ToString(row["SOURCES_NAME"]) ?? string.Empty)
            .Where(name => name.StartsWith("Microsoft.ACE.OLEDB.", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(name => name, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                using var conn = new OleDbConnection($"Provider={provider};Data Source={databasePath};Persist Security Info=False;");
                conn.Open();
                return provider;
            }
            catch (OleDbException ex)
            {
                lastError = ex.Message;
            }
        }

        throw new InvalidOperationException(
            "No hay instalado ningún proveedor Microsoft ACE OLE DB que abra " + databasePath + "." +
            (lastError is null ? " Instale Microsoft Access Database Engine." : " " + lastError));
    }

    /// <summary>
    /// Adds the column as CURRENCY when the table does not have it yet, so upgrading a template
    /// twice changes nothing.
    /// </summary>
    private static void EnsureCurrencyColumn(OleDbConnection conn, string table, string column)
    {
        using DataTable columns = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object?[] { null, null, table, column })!;
        if (columns.Rows.Count > 0)
        {
            return;
        }

        using var alter = new OleDbCommand($"ALTER TABLE [{table}] ADD COLUMN [{column}] CURRENCY", conn);
        alter.ExecuteNonQuery();
    }

    private static void SetControlLayout(dynamic controls, string controlName, int left, int width)
    {
        object control = controls.Item(controlName);
        try
        {
            dynamic item = control;
            item.Left = left;
            item.Width = width;
        }
        finally
        {
            ReleaseCom(control);
        }
    }

    /// <summary>
    /// Access raises an error when the form has no control of that name; that case is the one
    /// this method lets pass.
    /// </summary>
    private static void DeleteControlIfPresent(dynamic access, string formName, string controlName)
    {
        try
        {
            access.DeleteControl(formName, controlName);
        }
        catch (COMException)
        {
        }
    }

    /// <summary>
    /// Text box (type 109) in the detail section of a form open in design view, bound to the field
    /// and placed in the single row of a continuous form.
    /// </summary>
    private static void CreateBoundText(dynamic access, string formName, string controlName, string field,
        int left, int width, string? format)
    {
        object control = access.CreateControl(formName, 109, 0, string.Empty, field, left, 0, width, 300);
        try
        {
            dynamic text = control;
            text.Name = controlName;
            if (format is not null)
            {
                text.Format = format;
            }
        }
        finally
        {
            ReleaseCom(control);
        }
    }

    private static void CreateLabel(dynamic access, string formName, string controlName, string caption,
        int left, int top, int width, int height, int? foreColor = null)
    {
        object control = access.CreateControl(formName, 100, 0, string.Empty, string.Empty, left, top, width, height);
        try
        {
            dynamic label = control;
            label.Name = controlName;
            label.Caption = caption;
            if (foreColor is not null)
            {
                label.ForeColor = foreColor.Value;
            }
        }
        finally
        {
            ReleaseCom(control);
        }
    }

    /// <summary>
    /// StartupForm is a property of the database that exists only once it has been set, so it is
    /// created (type 10, dbText) when assigning it fails.
    /// </summary>
    private static void SetStartupForm(dynamic access, string formName)
    {
        object database = access.CurrentDb();
        try
        {
            dynamic db = database;
            try
            {
                db.Properties["StartupForm"].Value = formName;
            }
            catch (COMException)
            {
                db.Properties.Append(db.CreateProperty("StartupForm", 10, formName));
            }
        }
        finally
        {
            ReleaseCom(database);
        }
    }

    private static void ReleaseCom(object? value)
    {
        if (value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }
}
