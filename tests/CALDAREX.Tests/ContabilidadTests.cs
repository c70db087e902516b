using CALDAREX.Export;
using Microsoft.Data.SqlClient;

namespace CALDAREX.Tests;

public class ContabilidadTests
{
    [Fact]
    public void Profile_beside_the_program_fills_the_wizard_or_says_why_not()
    {
        try
        {
            File.Delete(ContaConnectionSettings.ProfilePath);
            Assert.Null(ContaConnectionSettings.TryLoadContabilidadProfile(out var absentMessage));
            Assert.Null(absentMessage);

            File.WriteAllText(ContaConnectionSettings.ProfilePath, "{ \"Server\": ");
            Assert.Null(ContaConnectionSettings.TryLoadContabilidadProfile(out var invalidMessage));
            Assert.StartsWith($"No se pudo leer el perfil {ContaConnectionSettings.ProfilePath}:", invalidMessage);

            File.WriteAllText(ContaConnectionSettings.ProfilePath,
                "{\"server\":\"sqlconta\",\"database\":\"Conta\",\"windowsAuthentication\":false,\"userName\":\"admin\",\"password\":\"clave\"}");
            var loaded = ContaConnectionSettings.TryLoadContabilidadProfile(out var loadedMessage);
            Assert.Equal(new ContaConnectionSettings("sqlconta", "Conta", false, "admin", "clave"), loaded);
            Assert.Equal("Perfil de Contabilidad cargado: servidor sqlconta, base de datos Conta.", loadedMessage);
        }
        finally
        {
            File.Delete(ContaConnectionSettings.ProfilePath);
        }
    }

    [Fact]
    public void Settings_describe_integrated_or_sql_sign_in()
    {
        var integrated = new SqlConnectionStringBuilder(new ContaConnectionSettings("sqlconta", "Conta", true, "ignorado", "ignorada").ConnectionString);
        var sqlUser = new SqlConnectionStringBuilder(new ContaConnectionSettings("sqlconta", "Conta", false, "admin", "clave").ConnectionString);

        Assert.Equal(("sqlconta", "Conta", true, string.Empty), (integrated.DataSource, integrated.InitialCatalog, integrated.IntegratedSecurity, integrated.UserID));
        Assert.Equal((false, "admin", "clave"), (sqlUser.IntegratedSecurity, sqlUser.UserID, sqlUser.Password));
    }

    [Fact]
    public async Task Catalog_without_a_reachable_server_ends_in_the_connection_error()
    {
        var settings = new ContaConnectionSettings("localhost,1", "Conta", false, "admin", "clave");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new ContaSqlExportService().LoadCatalogAsync(settings));

        Assert.StartsWith("No se pudo conectar con Contabilidad (localhost,1, Conta): ", error.Message);
    }
}
