/*
 * Keeps the viewer's settings in their own SQLite file at ViewerSettings.DatabasePath. The
 * selected company and exercise go in the single-row MasterSettings table, and the company list
 * goes in Companies. Load and Save each create the folder, open the file in read-write-create mode
 * and run EnsureSchema first, so either can be called before the file exists. Save rewrites the
 * whole list in one transaction with SortOrder set to each company's index, and Load uses it to
 * return the companies in the order saved.
 */
using Microsoft.Data.Sqlite;

namespace CALDAREX.Viewer;

public static class ViewerMasterDatabase
{
    public static ViewerSettings Load()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ViewerSettings.DatabasePath)!);
        using var connection = Open(SqliteOpenMode.ReadWriteCreate);
        EnsureSchema(connection);
        var settings = new ViewerSettings();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT SelectedCompanyId,SelectedExercise FROM MasterSettings WHERE SettingsId=1";
            using var reader = command.ExecuteReader();
            // With no settings row yet, the selected company and exercise keep the values a new
            // ViewerSettings starts with.
            if (reader.Read())
            {
                // A NULL company id reads as an empty string, matching the column default.
                settings.SelectedCompanyId = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                settings.SelectedExercise = reader.GetInt32(1);
            }
        }

        using (var command = connection.CreateCommand())
        {
            // Name only breaks ties between equal SortOrder values, and Save never writes equal
            // values because it numbers companies by index.
            command.CommandText = """
                SELECT CompanyId,Name,A3CompanyCode,DataDirectory,ViewerEnabled,ExportEnabled
                FROM Companies ORDER BY SortOrder,Name
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                settings.Companies.Add(new ViewerCompany
                {
                    Id = reader.GetString(0),
                    Name = reader.GetString(1),
                    A3CompanyCode = reader.GetString(2),
                    DataDirectory = reader.GetString(3),
                    ViewerEnabled = reader.GetInt32(4) != 0,
                    ExportEnabled = reader.GetInt32(5) != 0,
                });
            }
        }

        return settings;
    }

    public static void Save(ViewerSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ViewerSettings.DatabasePath)!);
        using var connection = Open(SqliteOpenMode.ReadWriteCreate);
        EnsureSchema(connection);
        // Everything below runs in one transaction. If any insert fails, for example two companies
        // sharing an Id against the primary key, Commit is never reached and disposing the
        // transaction rolls back, so the previous settings and list stay intact.
        using var transaction = connection.BeginTransaction();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Upsert on the fixed key 1, which the CHECK constraint makes the only allowed row.
            command.CommandText = """
                INSERT INTO MasterSettings(SettingsId,SelectedCompanyId,SelectedExercise,UpdatedAtUtc)
                VALUES(1,$company,$exercise,$updated)
                ON CONFLICT(SettingsId) DO UPDATE SET SelectedCompanyId=excluded.SelectedCompanyId,
                    SelectedExercise=excluded.SelectedExercise,UpdatedAtUtc=excluded.UpdatedAtUtc
                """;
            // Null becomes empty text to satisfy NOT NULL.
            command.Parameters.AddWithValue("$company", settings.SelectedCompanyId ?? string.Empty);
            command.Parameters.AddWithValue("$exercise", settings.SelectedExercise);
            // Round-trip O format keeps the UTC marker in the stored text.
            command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Deleting every row and reinserting makes the table mirror the list exactly,
            // including any removals.
            command.CommandText = "DELETE FROM Companies";
            command.ExecuteNonQuery();
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO Companies(CompanyId,Name,A3CompanyCode,DataDirectory,ViewerEnabled,ExportEnabled,SortOrder)
                VALUES($id,$name,$code,$directory,$viewer,$export,$sort)
                """;
            // The parameters are created once, and only their values change for each company, so
            // one command serves every insert.
            foreach (var name in new[] { "$id", "$name", "$code", "$directory", "$viewer", "$export", "$sort" })
            {
                command.Parameters.Add(new SqliteParameter(name, DBNull.Value));
            }

            for (var index = 0; index < settings.Companies.Count; index++)
            {
                var company = settings.Companies[index];
                command.Parameters["$id"].Value = company.Id;
                command.Parameters["$name"].Value = company.Name;
                command.Parameters["$code"].Value = company.A3CompanyCode;
                command.Parameters["$directory"].Value = company.DataDirectory;
                command.Parameters["$viewer"].Value = company.ViewerEnabled ? 1 : 0;
                command.Parameters["$export"].Value = company.ExportEnabled ? 1 : 0;
                // The list index becomes SortOrder, which Load sorts by.
                command.Parameters["$sort"].Value = index;
                command.ExecuteNonQuery();
            }
        }

        transaction.Commit();
    }

    /// <summary>
    /// Private cache and no pooling mean the file is released when each connection is disposed.
    /// </summary>
    private static SqliteConnection Open(SqliteOpenMode mode)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = ViewerSettings.DatabasePath,
            Mode = mode,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// IF NOT EXISTS leaves existing tables and the index as they are, so running this on each call
    /// is harmless but never changes an older table layout. The WAL journal mode persists in the
    /// file once set.
    /// </summary>
    private static void EnsureSchema(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            PRAGMA journal_mode=WAL;
            PRAGMA foreign_keys=ON;
            CREATE TABLE IF NOT EXISTS MasterSettings(
                SettingsId INTEGER PRIMARY KEY CHECK(SettingsId=1),
                SelectedCompanyId TEXT NOT NULL DEFAULT '',
                SelectedExercise INTEGER NOT NULL,
                UpdatedAtUtc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS Companies(
                CompanyId TEXT PRIMARY KEY,
                Name TEXT NOT NULL,
                A3CompanyCode TEXT NOT NULL,
                DataDirectory TEXT NOT NULL,
                ViewerEnabled INTEGER NOT NULL,
                ExportEnabled INTEGER NOT NULL,
                SortOrder INTEGER NOT NULL);
            CREATE INDEX IF NOT EXISTS IX_Companies_A3Code ON Companies(A3CompanyCode);
            """;
        command.ExecuteNonQuery();
    }
}
