using CALDAREX.Core;
using CALDAREX.Viewer;

namespace CALDAREX;

/// <summary>
/// Start window: one button for each of the program's windows.
/// </summary>
public sealed class MainMenuForm : Form
{
    public MainMenuForm()
    {
        Text = "CALDAREX · " + DemoPolicy.Label;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 430);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = AppVisuals.Background;
        Font = new Font("Segoe UI", 9.5F);
        AppVisuals.ApplyIcon(this);

        var header = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = AppVisuals.Navy };
        header.Controls.Add(new Label
        {
            Text = "CALDAREX" + Environment.NewLine + "Extracción y exportación contable A3",
            Dock = DockStyle.Fill,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 15F),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 0, 0, 0)
        });
        // Added after the title, so the logo is docked first and the title fills what is left.
        var logo = AppVisuals.LoadLogo();
        if (logo is not null)
        {
            header.Controls.Add(new PictureBox { Image = logo, Dock = DockStyle.Left, Width = 96, SizeMode = PictureBoxSizeMode.Zoom });
        }
        var accent = new Panel { Dock = DockStyle.Top, Height = 4, BackColor = AppVisuals.Gold };

        var query = AppVisuals.CreateMenuButton("Consulta y extracto Excel", "Movimientos de una cuenta en un rango de fechas");
        var export = AppVisuals.CreateMenuButton("Exportación anual", "Ejercicio completo a Access, Excel o Contabilidad (SQL Server)");
        var viewer = AppVisuals.CreateMenuButton("Visor de datos", "Asientos, movimientos, cuentas y saldos mensuales");
        query.Click += (_, _) =>
        {
            using var form = new MainForm();
            form.ShowDialog(this);
        };
        export.Click += (_, _) =>
        {
            var preferences = UserPreferences.Load(AppSettings.Load());
            using var wizard = new ExportWizardForm(preferences.DataDirectory, preferences.Company, preferences.Exercise);
            wizard.ShowDialog(this);
        };
        viewer.Click += (_, _) =>
        {
            using var form = new ViewerForm();
            form.ShowDialog(this);
        };

        var buttons = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 20, 24, 10) };
        // Docked to the top in reverse order, so the query button ends up first.
        buttons.Controls.Add(viewer);
        buttons.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 12 });
        buttons.Controls.Add(export);
        buttons.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 12 });
        buttons.Controls.Add(query);
        var footer = new Label
        {
            Text = DemoPolicy.Label,
            Dock = DockStyle.Bottom,
            Height = 30,
            ForeColor = AppVisuals.Muted,
            TextAlign = ContentAlignment.MiddleCenter
        };

        Controls.Add(buttons);
        Controls.Add(footer);
        Controls.Add(accent);
        Controls.Add(header);
    }
}
