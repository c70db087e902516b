using CALDAREX.Export;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;

namespace CALDAREX.Tests;

public class ContabilidadTests
{
    [Fact]
    public void Profile_beside_the_program_fills_the_wizard_or_says_why_not()
    {
        try
        {
            // The profile lives at one fixed path, so the test clears it first and again in
            // finally.
            File.Delete(ContaConnectionSettings.ProfilePath);
            // A missing file is not an error: both result and message are null.
            Assert.Null(ContaConnectionSettings.TryLoadContabilidadProfile(out var absentMessage));
            Assert.Null(absentMessage);

            File.WriteAllText(ContaConnectionSettings.ProfilePath, "{ \"Server\": ");
            // Malformed JSON gives null with a message naming the path.
            Assert.Null(ContaConnectionSettings.TryLoadContabilidadProfile(out var invalidMessage));
            Assert.StartsWith($"No se pudo leer el perfil {ContaConnectionSettings.ProfilePath}:", invalidMessage);

            // camelCase keys must still map onto the settings.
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
        // With integrated security the user and password are dropped, so UserID comes back empty.
        var integrated = new SqlConnectionStringBuilder(new ContaConnectionSettings("sqlconta", "Conta", true, "ignorado", "ignorada").ConnectionString);
        var sqlUser = new SqlConnectionStringBuilder(new ContaConnectionSettings("sqlconta", "Conta", false, "admin", "clave").ConnectionString);

        Assert.Equal(("sqlconta", "Conta", true, string.Empty), (integrated.DataSource, integrated.InitialCatalog, integrated.IntegratedSecurity, integrated.UserID));
        Assert.Equal((false, "admin", "clave"), (sqlUser.IntegratedSecurity, sqlUser.UserID, sqlUser.Password));
    }

    [Fact]
    public async Task Catalog_without_a_reachable_server_ends_in_the_connection_error()
    {
        // Port 1 on localhost is expected to refuse, so the catalog load fails on connecting.
        var settings = new ContaConnectionSettings("localhost,1", "Conta", false, "admin", "clave");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new ContaSqlExportService().LoadCatalogAsync(settings));

        Assert.StartsWith("No se pudo conectar con Contabilidad (localhost,1, Conta): ", error.Message);
    }

    /// <summary>
    /// Drives the wizard on a window thread of its own: Next reads the year, the SQL destination is
    /// chosen and its connect button pressed with the server field empty. The error must reach the
    /// user as a message box, which the timer closes, and not leave the click handler.
    /// </summary>
    [Fact]
    public void Wizard_connect_without_a_server_shows_the_error()
    {
        // Controls are found by their text, so renaming a caption breaks the test.
        static Control? Find(Control root, string text) => root.Text == text
            ? root
            : root.Controls.Cast<Control>().Select(child => Find(child, text)).FirstOrDefault(found => found is not null);
        string? caption = null, status = null;
        // WinForms needs an STA thread with its own message loop; the timer ticks on that thread.
        var window = new Thread(() =>
        {
            using var wizard = new ExportWizardForm(A3AnnualPackageBuilderTests.WriteYear(), "00001", 2024);
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            var ticks = 0;
            timer.Tick += (_, _) =>
            {
                // Looked for first on every tick so the message is closed as soon as it opens.
                var message = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Asistente de exportación");
                if (message is not null)
                {
                    caption = message.Text;
                    status = Find(wizard, "No se pudo continuar.")?.Text;
                    message.Close();
                }
                else if (++ticks == 1)
                {
                    ((Button)Find(wizard, "Siguiente >")!).PerformClick();
                }
                else if (Find(wizard, "RALSAVAN Contabilidad (SQL Server)") is RadioButton { Checked: false } sql)
                {
                    sql.Checked = true;
                    // BeginInvoke lets the tick return before the click runs, so later ticks can
                    // still find and close the message.
                    wizard.BeginInvoke(new Action(((Button)Find(wizard, "Conectar y cargar empresas")!).PerformClick));
                }
                else if (caption is not null || ticks >= 50)
                {
                    // Closes once the message was seen, or after 50 ticks of 100 ms if it never
                    // appears.
                    wizard.Close();
                }
            };
            wizard.Shown += (_, _) => timer.Start();
            Application.Run(wizard);
        });
        window.SetApartmentState(ApartmentState.STA);

        window.Start();

        // If the window never closes, the join times out and the test fails.
        Assert.True(window.Join(TimeSpan.FromSeconds(60)));
        Assert.Equal(("Asistente de exportación", "No se pudo continuar."), (caption, status));
    }
}
