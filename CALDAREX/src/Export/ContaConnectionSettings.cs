using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace CALDAREX.Export;

/// <summary>
/// Where the accounting database lives and how to sign in: integrated Windows security, or a SQL
/// user and password.
/// </summary>
public sealed record ContaConnectionSettings(
    string Server,
    string Database,
    bool WindowsAuthentication,
    string? UserName,
    string? Password)
{
    public static string ProfilePath => Path.Combine(AppContext.BaseDirectory, "contabilidad.json");

    public string ConnectionString
    {
        get
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = Server,
                InitialCatalog = Database,
                IntegratedSecurity = WindowsAuthentication,
                ApplicationName = "CALDAREX"
            };
            if (!WindowsAuthentication)
            {
                builder.UserID = UserName ?? string.Empty;
                builder.Password = Password ?? string.Empty;
            }
            return builder.ConnectionString;
        }
    }

    public SqlConnection CreateConnection() => new(ConnectionString);

    /// <summary>
    /// Reads contabilidad.json beside the program. No file gives null and no message; a file that
    /// cannot be read gives null and the reason.
    /// </summary>
    public static ContaConnectionSettings? TryLoadContabilidadProfile(out string? message)
    {
        message = null;
        if (!File.Exists(ProfilePath))
        {
            return null;
        }

        try
        {
            var settings = JsonSerializer.Deserialize<ContaConnectionSettings>(
                File.ReadAllText(ProfilePath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (settings is null || string.IsNullOrWhiteSpace(settings.Server) || string.IsNullOrWhiteSpace(settings.Database))
            {
                message = $"El perfil {ProfilePath} no indica el servidor y la base de datos de Contabilidad.";
                return null;
            }

            message = $"Perfil de Contabilidad cargado: servidor {settings.Server}, base de datos {settings.Database}.";
            return settings;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            message = $"No se pudo leer el perfil {ProfilePath}: {exception.Message}";
            return null;
        }
    }
}
