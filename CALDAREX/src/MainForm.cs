/*
 * Lets the user choose an A3 data folder, company, year, account and date range, then reads the
 * matching movements on a background thread and shows them in a grid with totals and diagnostics,
 * with export to an Excel workbook. Filter values are loaded from user preferences when the form
 * is built. They are written back on close, after a search, after a folder or examiner pick, and
 * before the annual wizard opens. The _loadingPreferences flag stops the year handler from
 * rewriting the dates while the code fills fields itself. The entry point hands any command-line
 * arguments to the CLI runner and otherwise starts the Windows Forms menu.
 */
using System.ComponentModel;
using System.Globalization;
using CALDAREX.Core;
using CALDAREX.Export;
using CALDAREX.Viewer;

namespace CALDAREX;

public class MainForm : Form
{
    /// <summary>
    /// Holds the last successful query result. It is cleared when a search fails or the examiner
    /// picks a new dataset, and ToggleBusy enables export only while it is non-null.
    /// </summary>
    private A3ExtractionResult? _lastResult;
    private UserPreferences? _preferences;
    /// <summary>
    /// Set while the code fills controls, so numExercise_ValueChanged ignores the ValueChanged
    /// events raised by those assignments.
    /// </summary>
    private bool _loadingPreferences;
    private IContainer components = null!;
    private TableLayoutPanel layoutRoot = null!;
    private TableLayoutPanel layoutFilters = null!;
    private TextBox txtDataDirectory = null!;
    private Button btnBrowse = null!;
    private TextBox txtCompany = null!;
    private NumericUpDown numExercise = null!;
    private TextBox txtAccount = null!;
    private DateTimePicker dtFrom = null!;
    private DateTimePicker dtTo = null!;
    private Button btnSearch = null!;
    private Button btnExport = null!;
    private Button btnExaminer = null!;
    private Button btnAnnualExport = null!;
    private Label lblSummary = null!;
    private DataGridView gridMovements = null!;
    private TextBox txtDiagnostics = null!;

    /// <summary>
    /// InitializeComponent must run before LoadDefaults, because LoadDefaults writes into the
    /// controls it creates.
    /// </summary>
    public MainForm()
    {
        InitializeComponent();
        LoadDefaults();
        Text = "Visor A3 · Exportación y análisis · DEMO 100 apuntes";
        AppVisuals.ApplyIcon(this);
        FormClosing += (_, _) => SavePreferences();
    }

    /// <summary>
    /// The chained default constructor loads preferences first. This overload then overwrites
    /// directory, company and year, and resets the dates to the whole calendar year.
    /// </summary>
    public MainForm(string dataDirectory, string company, int exercise) : this()
    {
        _loadingPreferences = true;
        try
        {
            txtDataDirectory.Text = dataDirectory;
            txtCompany.Text = company;
            numExercise.Value = Math.Clamp(
                exercise,
                (int)numExercise.Minimum,
                (int)numExercise.Maximum);
            SetExerciseDates(exercise);
        }
        finally
        {
            _loadingPreferences = false;
        }
    }

    /// <summary>
    /// When no dates are stored, they default to 1 January and 31 December of the stored year.
    /// ClampDate keeps them inside the pickers' limits, since DateTimePicker throws when Value
    /// falls outside MinDate/MaxDate.
    /// </summary>
    private void LoadDefaults()
    {
        var settings = AppSettings.Load();
        _preferences = UserPreferences.Load(settings);
        _loadingPreferences = true;

        try
        {
            txtDataDirectory.Text = _preferences.DataDirectory;
            txtCompany.Text = _preferences.Company;
            txtAccount.Text = _preferences.Account;
            numExercise.Value = Math.Clamp(
                _preferences.Exercise,
                (int)numExercise.Minimum,
                (int)numExercise.Maximum);
            dtFrom.Value = ClampDate(
                _preferences.FromDate ?? new DateTime(_preferences.Exercise, 1, 1),
                dtFrom);
            dtTo.Value = ClampDate(
                _preferences.ToDate ?? new DateTime(_preferences.Exercise, 12, 31),
                dtTo);
        }
        finally
        {
            _loadingPreferences = false;
        }
    }

    private void SetExerciseDates(int exercise)
    {
        dtFrom.Value = new DateTime(exercise, 1, 1);
        dtTo.Value = new DateTime(exercise, 12, 31);
    }

    /// <summary>
    /// A user change of year resets both pickers to that full year; for example, 2024 gives
    /// 01/01/2024 to 31/12/2024.
    /// </summary>
    private void numExercise_ValueChanged(object sender, EventArgs e)
    {
        if (_loadingPreferences)
        {
            return;
        }

        SetExerciseDates((int)numExercise.Value);
    }

    private void btnBrowse_Click(object sender, EventArgs e)
    {
        // The dialog opens at the current folder only if it exists; otherwise it starts with no
        // preset path.
        using var dialog = new FolderBrowserDialog
        {
            Description = "Seleccione la carpeta de datos A3CONV5",
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(txtDataDirectory.Text) ? txtDataDirectory.Text : string.Empty
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            txtDataDirectory.Text = dialog.SelectedPath;
            SavePreferences();
        }
    }

    /// <summary>
    /// The reader runs through Task.Run so the UI stays responsive. After the await, execution
    /// resumes on the UI thread, so touching the controls is valid.
    /// </summary>
    private async void btnSearch_Click(object sender, EventArgs e)
    {
        try
        {
            ToggleBusy(true);
            lblSummary.Text = "Leyendo una instantánea de los ficheros…";
            txtDiagnostics.Clear();

            var query = BuildQuery();
            var result = await Task.Run(() => new A3MovementReader().Read(query));

            _lastResult = result;
            // The grid binds to a list copy of the movements.
            gridMovements.DataSource = _lastResult.Movements.ToList();
            ShowResult(_lastResult);
            SavePreferences();
        }
        catch (Exception ex)
        {
            _lastResult = null;
            gridMovements.DataSource = null;
            lblSummary.Text = "No se pudo completar la consulta.";
            MessageBox.Show(this, ex.Message, "CALDAREX", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on success and failure alike. It re-enables the buttons, and Export only if a
            // result survived.
            ToggleBusy(false);
        }
    }

    /// <summary>
    /// Does nothing until a search has succeeded. The suggested name combines trimmed company,
    /// account and year, for example "extracto-00001-430000-2024.xlsx".
    /// </summary>
    private async void btnExport_Click(object sender, EventArgs e)
    {
        if (_lastResult == null)
        {
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Title = "Guardar extracto contable",
            Filter = "Libro de Excel (*.xlsx)|*.xlsx|Todos los archivos (*.*)|*.*",
            DefaultExt = "xlsx",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = $"extracto-{txtCompany.Text.Trim()}-{txtAccount.Text.Trim()}-{numExercise.Value}.xlsx"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            ToggleBusy(true);
            lblSummary.Text = "Creando el extracto Excel…";
            var export = await new MovementExcelExportService().ExportAsync(_lastResult.Movements, dialog.FileName, true);
            // The previous-version path is added to the message only when the export reports a
            // non-blank one.
            var backup = string.IsNullOrWhiteSpace(export.BackupPath) ? string.Empty : $"\n\nCopia de la versión anterior:\n{export.BackupPath}";
            MessageBox.Show(
                this,
                $"Extracto Excel guardado en:\n{export.OutputPath}{backup}",
                "CALDAREX",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "No se pudo exportar", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Replaces the "Creando…" status with the result summary, whether the export succeeded
            // or failed.
            if (_lastResult != null)
            {
                ShowResult(_lastResult);
            }
            ToggleBusy(false);
        }
    }

    private void btnAnnualExport_Click(object sender, EventArgs e)
    {
        // Persist the current filters before showing the wizard as modal.
        SavePreferences();
        // Only the folder, company and year go to the wizard; account and dates are not passed.
        using var wizard = new ExportWizardForm(
            txtDataDirectory.Text.Trim(),
            txtCompany.Text.Trim(),
            (int)numExercise.Value);
        wizard.ShowDialog(this);
    }

    private void btnExaminer_Click(object sender, EventArgs e)
    {
        // Starts at the stored examiner root if it exists, otherwise at the current data folder.
        using var examiner = new A3ExaminerForm(
            Directory.Exists(_preferences!.ExaminerRoot)
                ? _preferences!.ExaminerRoot
                : txtDataDirectory.Text.Trim());

        var decision = examiner.ShowDialog(this);
        // The examiner root is stored whatever the dialog outcome; the dataset is applied only on
        // OK with a selection.
        _preferences!.ExaminerRoot = examiner.RootDirectory;
        SavePreferences();

        if (decision != DialogResult.OK || examiner.Selection is not { } dataset)
        {
            return;
        }

        txtDataDirectory.Text = dataset.DataDirectory;
        txtCompany.Text = dataset.Company;
        numExercise.Value = Math.Clamp(
            dataset.Exercise,
            (int)numExercise.Minimum,
            (int)numExercise.Maximum);
        SetExerciseDates(dataset.Exercise);
        // The grid no longer matches the new filters, so it is cleared and export stays off until
        // the next search.
        _lastResult = null;
        gridMovements.DataSource = null;
        btnExport.Enabled = false;
        lblSummary.Text = $"Detectado: empresa interna {dataset.Company}, ejercicio {dataset.Exercise}, " +
            $"{dataset.MovementCount:N0} apuntes. Pulse Consultar para verlos.";
        txtDiagnostics.Text = $"Carpeta seleccionada: {dataset.DataDirectory}{Environment.NewLine}" +
            $"Fechas detectadas: {dataset.FirstDate:dd/MM/yyyy} - {dataset.LastDate:dd/MM/yyyy}.";
        SavePreferences();
    }

    /// <summary>
    /// Text fields are trimmed and the time of day is removed from both dates.
    /// </summary>
    private A3MovementQuery BuildQuery() => new(
        txtDataDirectory.Text.Trim(),
        txtCompany.Text.Trim(),
        (int)numExercise.Value,
        txtAccount.Text.Trim(),
        dtFrom.Value.Date,
        dtTo.Value.Date);

    /// <summary>
    /// The amounts use es-ES formatting, so 1234.5 shows as "1.234,50". Export is enabled even when
    /// zero movements are found.
    /// </summary>
    private void ShowResult(A3ExtractionResult result)
    {
        var culture = CultureInfo.GetCultureInfo("es-ES");
        lblSummary.Text = result.Movements.Count == 0
            ? "Consulta correcta: no hay movimientos para la cuenta y fechas indicadas."
            : $"{result.Movements.Count:N0} movimientos  |  Debe {result.TotalDebit.ToString("N2", culture)}  |  " +
              $"Haber {result.TotalCredit.ToString("N2", culture)}  |  Saldo {result.Balance.ToString("N2", culture)}";
        txtDiagnostics.Text = string.Join(Environment.NewLine, result.Diagnostics);
        btnExport.Enabled = true;
    }

    private void ToggleBusy(bool busy)
    {
        UseWaitCursor = busy;
        btnSearch.Enabled = !busy;
        btnBrowse.Enabled = !busy;
        btnExaminer.Enabled = !busy;
        btnAnnualExport.Enabled = !busy;
        btnExport.Enabled = !busy && _lastResult != null;
    }

    /// <summary>
    /// Copies every filter into the preferences before saving. IO and access errors are ignored;
    /// any other exception propagates.
    /// </summary>
    private void SavePreferences()
    {
        if (_preferences == null)
        {
            return;
        }

        _preferences.DataDirectory = txtDataDirectory.Text.Trim();
        _preferences.Company = txtCompany.Text.Trim();
        _preferences.Exercise = (int)numExercise.Value;
        _preferences.Account = txtAccount.Text.Trim();
        _preferences.FromDate = dtFrom.Value.Date;
        _preferences.ToDate = dtTo.Value.Date;
        try
        {
            _preferences.Save();
        }
        catch (IOException)
        {
            // Preferences are convenient defaults, not worth interrupting the user.
        }
        catch (UnauthorizedAccessException)
        {
            // Same policy: optional local configuration should not break the app.
        }
    }

    /// <summary>
    /// Pulls a date outside the picker's range to the nearest limit; for example, a year-1700 date
    /// becomes MinDate.
    /// </summary>
    private static DateTime ClampDate(DateTime value, DateTimePicker picker) => value switch
    {
        var date when date < picker.MinDate => picker.MinDate,
        var date when date > picker.MaxDate => picker.MaxDate,
        _ => value
    };

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            components?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The root layout stacks filters (168 px), summary (38 px), grid (fills), and diagnostics (92
    /// px). The filter table has 8 columns and 4 rows. ValueChanged is attached here, so the later
    /// assignments in LoadDefaults raise it, which is why the loading flag exists.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();

        layoutRoot = new TableLayoutPanel();
        layoutFilters = new TableLayoutPanel();
        txtDataDirectory = new TextBox();
        btnBrowse = new Button();
        txtCompany = new TextBox();
        numExercise = new NumericUpDown();
        txtAccount = new TextBox();
        dtFrom = new DateTimePicker();
        dtTo = new DateTimePicker();
        btnSearch = new Button();
        btnExport = new Button();
        btnExaminer = new Button();
        btnAnnualExport = new Button();
        lblSummary = new Label();
        gridMovements = new DataGridView();
        txtDiagnostics = new TextBox();

        ((ISupportInitialize)numExercise).BeginInit();
        ((ISupportInitialize)gridMovements).BeginInit();
        SuspendLayout();

        layoutRoot.ColumnCount = 1;
        layoutRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layoutRoot.Dock = DockStyle.Fill;
        layoutRoot.Padding = new Padding(12);
        layoutRoot.RowCount = 4;
        layoutRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 168F));
        layoutRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        layoutRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layoutRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 92F));

        layoutFilters.ColumnCount = 8;
        layoutFilters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
        layoutFilters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        layoutFilters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46F));
        layoutFilters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
        layoutFilters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        layoutFilters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76F));
        layoutFilters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        layoutFilters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112F));
        layoutFilters.Dock = DockStyle.Fill;
        layoutFilters.RowCount = 4;
        layoutFilters.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        layoutFilters.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        layoutFilters.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
        layoutFilters.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));

        layoutFilters.Controls.Add(MakeLabel("Datos A3:"), 0, 0);
        txtDataDirectory.Dock = DockStyle.Fill;
        txtDataDirectory.Margin = new Padding(3, 6, 3, 3);
        layoutFilters.Controls.Add(txtDataDirectory, 1, 0);
        layoutFilters.SetColumnSpan(txtDataDirectory, 6);
        btnBrowse.Text = "…";
        btnBrowse.Dock = DockStyle.Fill;
        btnBrowse.Margin = new Padding(4);
        btnBrowse.Click += btnBrowse_Click;
        layoutFilters.Controls.Add(btnBrowse, 7, 0);

        layoutFilters.Controls.Add(MakeLabel("Empresa:"), 0, 1);
        txtCompany.Dock = DockStyle.Fill;
        txtCompany.MaxLength = 5;
        txtCompany.Margin = new Padding(3, 6, 12, 3);
        layoutFilters.Controls.Add(txtCompany, 1, 1);
        layoutFilters.Controls.Add(MakeLabel("Año:"), 2, 1);
        numExercise.Dock = DockStyle.Fill;
        numExercise.Minimum = 1990;
        numExercise.Maximum = 2099;
        numExercise.Margin = new Padding(3, 6, 12, 3);
        numExercise.ValueChanged += numExercise_ValueChanged;
        layoutFilters.Controls.Add(numExercise, 3, 1);
        layoutFilters.Controls.Add(MakeLabel("Cuenta:"), 4, 1);
        txtAccount.Dock = DockStyle.Fill;
        txtAccount.MaxLength = 12;
        txtAccount.Margin = new Padding(3, 6, 12, 3);
        layoutFilters.Controls.Add(txtAccount, 5, 1);
        layoutFilters.SetColumnSpan(txtAccount, 2);

        layoutFilters.Controls.Add(MakeLabel("Desde:"), 0, 2);
        dtFrom.Format = DateTimePickerFormat.Short;
        dtFrom.Dock = DockStyle.Fill;
        dtFrom.Margin = new Padding(3, 7, 12, 7);
        layoutFilters.Controls.Add(dtFrom, 1, 2);
        layoutFilters.Controls.Add(MakeLabel("Hasta:"), 2, 2);
        dtTo.Format = DateTimePickerFormat.Short;
        dtTo.Dock = DockStyle.Fill;
        dtTo.Margin = new Padding(3, 7, 12, 7);
        layoutFilters.Controls.Add(dtTo, 3, 2);
        layoutFilters.Controls.Add(btnSearch, 4, 2);
        layoutFilters.SetColumnSpan(btnSearch, 2);
        btnSearch.Text = "Consultar";
        btnSearch.Dock = DockStyle.Fill;
        btnSearch.Margin = new Padding(5);
        btnSearch.Click += btnSearch_Click;
        layoutFilters.Controls.Add(btnExport, 6, 2);
        layoutFilters.SetColumnSpan(btnExport, 2);
        btnExport.Text = "Exportar Excel";
        btnExport.Dock = DockStyle.Fill;
        btnExport.Margin = new Padding(5);
        btnExport.Enabled = false;
        btnExport.Click += btnExport_Click;

        layoutFilters.Controls.Add(btnExaminer, 0, 3);
        layoutFilters.SetColumnSpan(btnExaminer, 4);
        btnExaminer.Text = "Examinar carpetas A3…";
        btnExaminer.Dock = DockStyle.Fill;
        btnExaminer.Margin = new Padding(5, 3, 5, 3);
        btnExaminer.Click += btnExaminer_Click;
        layoutFilters.Controls.Add(btnAnnualExport, 4, 3);
        layoutFilters.SetColumnSpan(btnAnnualExport, 4);
        btnAnnualExport.Text = "Exportar ejercicio completo…";
        btnAnnualExport.Dock = DockStyle.Fill;
        btnAnnualExport.Margin = new Padding(5, 3, 5, 3);
        btnAnnualExport.Click += btnAnnualExport_Click;

        lblSummary.AutoSize = false;
        lblSummary.Dock = DockStyle.Fill;
        lblSummary.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        lblSummary.Padding = new Padding(4, 8, 4, 4);
        lblSummary.Text = "Indique los filtros y pulse Consultar.";

        gridMovements.AllowUserToAddRows = false;
        gridMovements.AllowUserToDeleteRows = false;
        gridMovements.AutoGenerateColumns = true;
        gridMovements.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        gridMovements.BackgroundColor = SystemColors.Window;
        gridMovements.Dock = DockStyle.Fill;
        gridMovements.ReadOnly = true;
        gridMovements.RowHeadersVisible = false;
        gridMovements.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

        txtDiagnostics.BackColor = SystemColors.ControlLightLight;
        txtDiagnostics.Dock = DockStyle.Fill;
        txtDiagnostics.Multiline = true;
        txtDiagnostics.ReadOnly = true;
        txtDiagnostics.ScrollBars = ScrollBars.Vertical;

        layoutRoot.Controls.Add(layoutFilters, 0, 0);
        layoutRoot.Controls.Add(lblSummary, 0, 1);
        layoutRoot.Controls.Add(gridMovements, 0, 2);
        layoutRoot.Controls.Add(txtDiagnostics, 0, 3);

        Controls.Add(layoutRoot);
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1180, 720);
        MinimumSize = new Size(900, 560);
        StartPosition = FormStartPosition.CenterScreen;
        Text = "CALDAREX · Extracción y exportación contable (A3 solo lectura)";

        ((ISupportInitialize)numExercise).EndInit();
        ((ISupportInitialize)gridMovements).EndInit();
        ResumeLayout(false);
    }

    /// <summary>
    /// Builds a fixed-size label that fills its cell with text centred vertically and aligned left.
    /// </summary>
    private static Label MakeLabel(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        AutoSize = false
    };
}

internal static class Program
{
    /// <summary>
    /// Windows Forms dialogs need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // UTF-8 output without a byte-order mark keeps accented text intact when the command-line
        // path writes to the console.
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);

        // Any argument selects the command-line path, and its return value becomes the process
        // exit code; the GUI path always returns 0.
        if (args.Length > 0)
        {
            return CALDAREX.Cli.CliRunner.Run(args);
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new MainMenuForm());
        return 0;
    }
}
