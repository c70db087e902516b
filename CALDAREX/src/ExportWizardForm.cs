/*
 * Runs a four-step export wizard: it reads a whole A3 exercise for one company into an annual
 * package, lets the user pick an Access file, an Excel workbook or a SQL Server accounting
 * database as destination, shows a summary, and then runs the export. The Next button drives
 * everything through NextAsync, which awaits the work for the current step and only then advances
 * _step and rebuilds the page with ShowStep. State is shared in fields: _package from step 0 feeds
 * every later step, _catalog fills the target company and year lists, and _preview feeds the
 * summary and the SQL confirmation. Each long operation goes through SetBusy, which creates a
 * fresh cancellation source that Token hands to the services and that the Cancel button triggers.
 */
using CALDAREX.Core;
using CALDAREX.Export;
using CALDAREX.Viewer;

namespace CALDAREX;

/// <summary>
/// Every input control is a field created once in the constructor and moved onto freshly built page
/// layouts, so values typed on one step survive going back and forward.
/// </summary>
public sealed class ExportWizardForm : Form
{
    private readonly Panel _content;
    private readonly Label _title;
    private readonly Label _status;
    private readonly ProgressBar _progress;
    private readonly Button _back;
    private readonly Button _next;
    private readonly Button _cancel;

    private readonly TextBox _dataDirectory;
    private readonly TextBox _company;
    private readonly NumericUpDown _exercise;

    private readonly RadioButton _access;
    private readonly RadioButton _excel;
    private readonly RadioButton _sql;
    private readonly TextBox _filePath;
    private readonly Button _browseFile;
    private readonly GroupBox _fileGroup;
    private readonly GroupBox _sqlGroup;

    private readonly TextBox _server;
    private readonly TextBox _database;
    private readonly CheckBox _windowsAuthentication;
    private readonly TextBox _sqlUser;
    private readonly TextBox _sqlPassword;
    private readonly Button _loadSql;
    private readonly ComboBox _targetCompany;
    private readonly ComboBox _targetYear;

    private readonly TextBox _summary;
    private readonly CheckBox _deleteDrafts;
    private readonly CheckBox _postAutomatically;
    private readonly TextBox _result;

    /// <summary>
    /// 0 is the source page, 1 the destination, 2 the summary and 3 the result; ShowStep sends any
    /// value of 3 or more to its result page.
    /// </summary>
    private int _step;
    /// <summary>
    /// Set only through SetBusy; while true, NextAsync returns at once and Next, Back and the SQL
    /// connect button are disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Null until step 0 succeeds; the later steps throw if it is still null.
    /// </summary>
    private A3AnnualPackage _package;
    /// <summary>
    /// Null until LoadSqlCatalogAsync succeeds; PrepareDestinationAsync loads it on demand when the
    /// user never pressed the connect button.
    /// </summary>
    private ContaDestinationCatalog _catalog;
    /// <summary>
    /// Filled only for the SQL destination on step 1 and reset to null for file destinations.
    /// </summary>
    private ContaImportPreview _preview;
    /// <summary>
    /// Replaced on every SetBusy(true), which disposes the previous source first.
    /// </summary>
    private CancellationTokenSource _cancellation;

    public ExportWizardForm(string dataDirectory, string company, int exercise)
    {
        AppVisuals.ApplyIcon(this);
        Text = "Asistente de exportación anual A3 · DEMO 100 apuntes";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(860, 650);
        MinimumSize = new Size(760, 580);
        MaximizeBox = false;

        _content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18) };
        _title = new Label
        {
            Dock = DockStyle.Top,
            Height = 44,
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            Padding = new Padding(16, 10, 8, 4)
        };
        _status = new Label { Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(16, 6, 8, 4) };
        // Marquee style because the services report no progress; SetBusy shows it only while an
        // operation runs.
        _progress = new ProgressBar { Dock = DockStyle.Bottom, Height = 5, Style = ProgressBarStyle.Marquee, Visible = false };
        _back = new Button { Text = "< Atrás", Width = 100, Height = 32 };
        _next = new Button { Text = "Siguiente >", Width = 115, Height = 32 };
        _cancel = new Button { Text = "Cancelar", Width = 100, Height = 32 };

        _dataDirectory = new TextBox { Dock = DockStyle.Fill };

        _company = new TextBox
        {
            Width = 100,
            MaxLength = 5
        };
        // The allowed range is 1990 to 2099, so the constructor must clamp the incoming exercise
        // before assigning Value.
        _exercise = new NumericUpDown { Minimum = 1990, Maximum = 2099, Width = 100 };

        _access = new RadioButton { Text = "Archivo Microsoft Access (.accdb)", AutoSize = true, Checked = true };
        _excel = new RadioButton { Text = "Libro Microsoft Excel (.xlsx)", AutoSize = true };
        _sql = new RadioButton { Text = "RALSAVAN Contabilidad (SQL Server)", AutoSize = true };
        _filePath = new TextBox { Dock = DockStyle.Fill };
        _browseFile = new Button { Text = "Examinar…", Width = 100 };
        _fileGroup = new GroupBox
        {
            Text = "Archivo de destino",
            Dock = DockStyle.Top,
            Height = 86,
            Padding = new Padding(10)
        };

        _sqlGroup = new GroupBox
        {
            Text = "Conexión y destino Contabilidad",
            Dock = DockStyle.Fill,
            Padding = new Padding(10),
            Enabled = false
        };
        _server = new TextBox { Dock = DockStyle.Fill };
        _database = new TextBox { Dock = DockStyle.Fill };
        _windowsAuthentication = new CheckBox { Text = "Autenticación integrada de Windows", AutoSize = true, Checked = true };
        _sqlUser = new TextBox { Dock = DockStyle.Fill };
        _sqlPassword = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        _loadSql = new Button { Text = "Conectar y cargar empresas", AutoSize = true };
        _targetCompany = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        _targetYear = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };

        _summary = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 10F)
        };
        _deleteDrafts = new CheckBox { Text = "Respaldar y eliminar importaciones A3 anteriores que sigan en borrador", AutoSize = true, Checked = true };
        _postAutomatically = new CheckBox { Text = "Contabilizar automáticamente (después serán inmutables)", AutoSize = true };
        _result = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 10F)
        };

        _dataDirectory.Text = dataDirectory;
        _company.Text = company;
        // Clamping keeps Value inside the control's range: an exercise of 1985 shows as 1990 and
        // one of 2150 as 2099.
        _exercise.Value = Math.Clamp(exercise, (int)_exercise.Minimum, (int)_exercise.Maximum);
        // This first default path uses the exercise argument as passed; after step 0
        // SetDefaultFilePath rewrites it with the year actually read and a new timestamp.
        _filePath.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            $"A3_{company}_{exercise}_{DateTime.Now:yyyyMMdd_HHmmss}.accdb");

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8),
            WrapContents = false
        };
        // The panel flows right to left, so _cancel sits at the right edge with _next and then
        // _back to its left.
        buttons.Controls.AddRange(new Control[] { _cancel, _next, _back });
        // WinForms docks the last-added control outermost, so the title and the button bar take
        // the edges first, the progress bar and then the status label stack above the buttons, and
        // _content, added first, fills the rest.
        Controls.Add(_content);
        Controls.Add(_status);
        Controls.Add(_progress);
        Controls.Add(buttons);
        Controls.Add(_title);

        _back.Click += (_, _) =>
        {
            // The button is already disabled on step 0, but the guard keeps _step from going
            // negative.
            if (_step > 0)
            {
                _step--;
                ShowStep();
            }
        };
        // An async lambda on an event is fire-and-forget, which is why NextAsync catches every
        // exception itself.
        _next.Click += async (_, _) => await NextAsync();
        _cancel.Click += (_, _) => CancelOrClose();
        // Selecting the SQL option unchecks whichever of the other two was checked, so these two
        // handlers also catch the switch to SQL.
        _access.CheckedChanged += (_, _) => ToggleDestination();
        _excel.CheckedChanged += (_, _) => ToggleDestination();
        _browseFile.Click += (_, _) => BrowseFile();
        _windowsAuthentication.CheckedChanged += (_, _) => ToggleSqlCredentials();
        // Like NextAsync, the handler catches what the connection throws, because an exception that
        // leaves an async event handler reaches the message loop instead of the user.
        _loadSql.Click += async (_, _) =>
        {
            try
            {
                await LoadSqlCatalogAsync();
            }
            catch (OperationCanceledException)
            {
                _status.Text = "Operación cancelada.";
            }
            catch (Exception error)
            {
                _status.Text = "No se pudo continuar.";
                MessageBox.Show(this, error.Message, "Asistente de exportación", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        // Changing the target company rebuilds the year list so only that company's fiscal years
        // can be chosen.
        _targetCompany.SelectedIndexChanged += (_, _) => BindYears();

        // Runs before the first ShowStep so a message from loading the saved profile is already in
        // the status bar.
        LoadDefaultSqlProfile();
        ShowStep();
    }

    /// <summary>
    /// Clears the content panel and rebuilds the current step's layout; the field controls are only
    /// reparented, so their values are kept.
    /// </summary>
    private void ShowStep()
    {
        _content.Controls.Clear();
        switch (_step)
        {
            case 0:
                _title.Text = "1. Empresa y ejercicio de A3";
                _content.Controls.Add(BuildSourcePage());
                break;
            case 1:
                _title.Text = "2. Destino de la exportación";
                _content.Controls.Add(BuildDestinationPage());
                break;
            case 2:
                _title.Text = "3. Comprobación y opciones";
                _content.Controls.Add(BuildSummaryPage());
                break;
            default:
                _title.Text = "4. Resultado";
                // The result box is shown directly, without a layout wrapper.
                _content.Controls.Add(_result);
                break;
        }
        // Called after every step change so the Next button reads "Exportar" on step 2 and
        // "Cerrar" on step 3.
        UpdateButtons();
    }

    private Control BuildSourcePage()
    {
        // Four rows: three of 42 pixels for the inputs and a final 90-pixel row for the
        // explanation, as NewTable sizes them.
        var table = NewTable(2, 4);
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.Controls.Add(LabelFor("Carpeta de datos A3:"), 0, 0);
        var directoryRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        directoryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        directoryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        directoryRow.Controls.Add(_dataDirectory, 0, 0);
        // This button is created anew on each build with its handler attached here, so rebuilding
        // the page never stacks handlers.
        var browse = new Button { Text = "Examinar…", Dock = DockStyle.Fill };
        browse.Click += (_, _) => BrowseDataDirectory();
        directoryRow.Controls.Add(browse, 1, 0);
        table.Controls.Add(directoryRow, 1, 0);
        table.Controls.Add(LabelFor("Empresa A3:"), 0, 1);
        table.Controls.Add(_company, 1, 1);
        table.Controls.Add(LabelFor("Ejercicio completo:"), 0, 2);
        table.Controls.Add(_exercise, 1, 2);
        var explanation = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            Text = "Se leerán los doce meses, el plan de cuentas y todos los apuntes disponibles. CALDAREX trabaja sobre instantáneas de solo lectura y no modifica A3.",
            Padding = new Padding(0, 14, 0, 0)
        };
        table.Controls.Add(explanation, 0, 3);
        // The explanation spans both columns so it uses the full width under the labels.
        table.SetColumnSpan(explanation, 2);
        return table;
    }

    private Control BuildDestinationPage()
    {
        var panel = new Panel { Dock = DockStyle.Fill };
        var choices = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 38,
            FlowDirection = FlowDirection.LeftToRight
        };
        choices.Controls.AddRange(new Control[] { _access, _excel, _sql });
        // Added in reverse of their on-screen order because the last docked control is outermost:
        // the choices sit on top, the file group below them, and the SQL group fills the rest.
        panel.Controls.Add(_sqlGroup);
        panel.Controls.Add(_fileGroup);
        panel.Controls.Add(choices);
        BuildFileGroup();
        BuildSqlGroup();
        // Syncs the enabled state of both groups and the file extension with whichever option is
        // currently checked.
        ToggleDestination();
        return panel;
    }

    private Control BuildSummaryPage()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        panel.Controls.Add(_summary, 0, 0);
        panel.Controls.Add(_deleteDrafts, 0, 1);
        panel.Controls.Add(_postAutomatically, 0, 2);
        // The draft and posting options only affect the SQL import, so they are hidden for file
        // destinations.
        _deleteDrafts.Visible = _sql.Checked;
        _postAutomatically.Visible = _sql.Checked;
        return panel;
    }

    /// <summary>
    /// Built only once because the group box is a field kept between visits; rebuilding it would
    /// add a second table holding the same text box and browse button.
    /// </summary>
    private void BuildFileGroup()
    {
        if (_fileGroup.Controls.Count > 0)
        {
            return;
        }

        var table = NewTable(2, 1);
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        table.Controls.Add(_filePath, 0, 0);
        table.Controls.Add(_browseFile, 1, 0);
        _fileGroup.Controls.Add(table);
    }

    /// <summary>
    /// Built once for the same reason as the file group. It then applies the current
    /// authentication state to the credential fields.
    /// </summary>
    private void BuildSqlGroup()
    {
        if (_sqlGroup.Controls.Count > 0)
        {
            return;
        }

        var table = NewTable(4, 6);
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        table.Controls.Add(LabelFor("Servidor:"), 0, 0);
        table.Controls.Add(_server, 1, 0);
        table.Controls.Add(LabelFor("Base de datos:"), 2, 0);
        table.Controls.Add(_database, 3, 0);
        table.Controls.Add(_windowsAuthentication, 0, 1);
        table.SetColumnSpan(_windowsAuthentication, 4);
        table.Controls.Add(LabelFor("Usuario:"), 0, 2);
        table.Controls.Add(_sqlUser, 1, 2);
        table.Controls.Add(LabelFor("Contraseña:"), 2, 2);
        table.Controls.Add(_sqlPassword, 3, 2);
        table.Controls.Add(_loadSql, 0, 3);
        table.SetColumnSpan(_loadSql, 4);
        table.Controls.Add(LabelFor("Empresa destino:"), 0, 4);
        table.Controls.Add(_targetCompany, 1, 4);
        table.Controls.Add(LabelFor("Ejercicio destino:"), 2, 4);
        table.Controls.Add(_targetYear, 3, 4);
        _sqlGroup.Controls.Add(table);
        ToggleSqlCredentials();
    }

    private async Task NextAsync()
    {
        // The disabled Next button should already block this, but the guard stops a second step
        // from starting while one is still awaited.
        if (_busy)
        {
            return;
        }

        try
        {
            // Each step's work is awaited before _step changes, so a failure or cancellation
            // leaves the wizard on the same page.
            if (_step == 0)
            {
                await BuildPackageAsync();
                _step = 1;
                ShowStep();
                return;
            }
            if (_step == 1)
            {
                await PrepareDestinationAsync();
                BuildSummaryText();
                _step = 2;
                ShowStep();
                return;
            }
            if (_step == 2)
            {
                await ExecuteExportAsync();
                _step = 3;
                ShowStep();
                return;
            }
            // Step 3 shows "Cerrar", so Next closes the dialog with an OK result.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Operación cancelada.";
        }
        catch (Exception error)
        {
            _status.Text = "No se pudo continuar.";
            MessageBox.Show(this, error.Message, "Asistente de exportación", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Always clears the busy state, even for steps that never set it, so the buttons are
            // usable again after any outcome.
            SetBusy(false);
        }
    }

    private async Task BuildPackageAsync()
    {
        var directory = _dataDirectory.Text.Trim();
        var company = _company.Text.Trim();
        var year = (int)_exercise.Value;
        // The query covers the whole calendar year, from the first of January to the thirty-first
        // of December.
        var query = new A3MovementQuery(
            directory,
            company,
            year,
            null,
            new DateTime(year, 1, 1),
            new DateTime(year, 12, 31));
        // Validation runs before SetBusy, so bad input fails without the form ever entering the
        // busy state.
        query.Validate();

        SetBusy(true, "Leyendo el ejercicio completo de A3…");
        // The read runs off the UI thread. The token comes from the source just created by
        // SetBusy, so Cancel stops the wait for it; a read already running finishes unused.
        _package = await Task.Run(() => new A3AnnualPackageBuilder().Build(directory, company, year), Token).WaitAsync(Token);
        // Replaces any path typed earlier with a fresh timestamped default for the company and
        // year just read.
        SetDefaultFilePath(company, year);
        _status.Text = $"Leídos {_package.MovementCount:N0} apuntes y {_package.Accounts.Count:N0} cuentas.";
    }

    private async Task PrepareDestinationAsync()
    {
        if (_package is null)
        {
            throw new InvalidOperationException("No se ha construido el paquete anual.");
        }
        // File destinations need no server check: the path is only tested for being non-empty and
        // given the right extension.
        if (!_sql.Checked)
        {
            var extension = _excel.Checked ? ".xlsx" : ".accdb";
            if (string.IsNullOrWhiteSpace(_filePath.Text))
            {
                throw new ArgumentException("Indique el fichero de destino.");
            }
            // The extension follows the chosen format: with Excel checked, a path ending in .accdb
            // becomes .xlsx.
            if (!string.Equals(Path.GetExtension(_filePath.Text), extension, StringComparison.OrdinalIgnoreCase))
            {
                _filePath.Text = Path.ChangeExtension(_filePath.Text, extension);
            }
            // Drops any preview from an earlier pass with the SQL destination.
            _preview = null;
            return;
        }

        // Lets the user press Next without first pressing the connect button. The catalog load
        // ends with SetBusy(false), so the next SetBusy(true) starts a fresh cancellation source
        // for the preview.
        if (_catalog is null)
        {
            await LoadSqlCatalogAsync();
        }

        // Both selections must hold the bound catalog types; an empty list leaves SelectedItem
        // null, which fails the pattern.
        if (_targetCompany.SelectedItem is not ContaCompany company ||
            _targetYear.SelectedItem is not ContaFiscalYear year)
        {
            throw new InvalidOperationException("Seleccione la empresa y el ejercicio de destino.");
        }

        SetBusy(true, "Comprobando los datos existentes en SQL Server…");
        _preview = await new ContaSqlExportService().PreviewAsync(_package, CurrentSqlSettings(), company.Id, year.Id, Token);
    }

    private async Task ExecuteExportAsync()
    {
        if (_package is null)
        {
            throw new InvalidOperationException("No se ha construido el paquete anual.");
        }
        // Cleared first so a failed export never shows the result of an earlier run.
        _result.Clear();

        if (_access.Checked)
        {
            // Whether the file exists decides both the confirmation prompt and the flag passed to
            // the export service.
            var exists = File.Exists(_filePath.Text);
            if (exists && MessageBox.Show(
                    this,
                    "El fichero Access ya existe. Se creará una copia BACKUP y se sustituirá. ¿Continuar?",
                    "Confirmar sustitución",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                // Declining throws so NextAsync treats it as a cancellation and the wizard stays
                // on the summary step.
                throw new OperationCanceledException();
            }

            // Busy starts only after the confirmation, so the cancellation source belongs to the
            // export itself.
            SetBusy(true, "Creando y verificando el fichero Access…");
            var accessResult = await new AccessExportService().ExportAsync(_package, _filePath.Text, exists, Token);
            _result.Text =
                $"EXPORTACIÓN ACCESS COMPLETADA{Environment.NewLine}{Environment.NewLine}" +
                $"Fichero: {accessResult.OutputPath}{Environment.NewLine}" +
                (accessResult.BackupPath is null ? string.Empty : $"Copia anterior: {accessResult.BackupPath}{Environment.NewLine}") +
                $"Cuentas: {_package.Accounts.Count:N0}{Environment.NewLine}" +
                $"Asientos: {_package.Entries.Count:N0}{Environment.NewLine}" +
                $"Apuntes: {_package.MovementCount:N0}{Environment.NewLine}" +
                $"Descuadres reales: {_package.MonetaryDifferenceEntryCount:N0}{Environment.NewLine}" +
                $"Vacíos o incompletos: {_package.IncompleteEntryCount:N0}{Environment.NewLine}" +
                $"Debe: {_package.TotalDebit:N2}{Environment.NewLine}" +
                $"Haber: {_package.TotalCredit:N2}";
        }
        else if (_excel.Checked)
        {
            var exists = File.Exists(_filePath.Text);
            if (exists && MessageBox.Show(
                    this,
                    "El libro Excel ya existe. Se creará una copia BACKUP y se sustituirá. ¿Continuar?",
                    "Confirmar sustitución",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                throw new OperationCanceledException();
            }

            SetBusy(true, "Creando y verificando el libro Excel…");
            var excelResult = await new ExcelExportService().ExportAsync(_package, _filePath.Text, exists, Token);
            _result.Text =
                $"EXPORTACIÓN EXCEL COMPLETADA{Environment.NewLine}{Environment.NewLine}" +
                $"Fichero: {excelResult.OutputPath}{Environment.NewLine}" +
                (excelResult.BackupPath is null ? string.Empty : $"Copia anterior: {excelResult.BackupPath}{Environment.NewLine}") +
                $"Hojas creadas: {excelResult.Worksheets:N0}{Environment.NewLine}" +
                $"Cuentas: {_package.Accounts.Count:N0}{Environment.NewLine}" +
                $"Asientos: {_package.Entries.Count:N0}{Environment.NewLine}" +
                $"Apuntes: {_package.MovementCount:N0}{Environment.NewLine}" +
                $"Debe: {_package.TotalDebit:N2}{Environment.NewLine}" +
                $"Haber: {_package.TotalCredit:N2}";
        }
        else
        {
            if (_targetCompany.SelectedItem is not ContaCompany company ||
                _targetYear.SelectedItem is not ContaFiscalYear year)
            {
                throw new InvalidOperationException("Seleccione el destino SQL.");
            }

            var confirmation = "Se importarán solamente los asientos contabilizables. Los descuadres reales y los vacíos/incompletos quedarán separados en el informe.";
            if (_deleteDrafts.Checked)
            {
                // The count comes from the preview taken on step 1, and is 0 if there is no
                // preview.
                confirmation += Environment.NewLine + $"Se respaldarán y eliminarán {_preview?.ExistingA3Drafts ?? 0} importaciones A3 en borrador.";
            }
            if ((_preview?.ExistingA3Posted ?? 0) > 0)
            {
                // The null-forgiving operator relies on the test above: with a null preview the
                // count is 0 and this line never runs.
                confirmation += Environment.NewLine + $"{_preview!.ExistingA3Posted} importaciones ya contabilizadas son inmutables y se omitirán.";
            }
            if (_postAutomatically.Checked)
            {
                confirmation += Environment.NewLine + "Los nuevos asientos se contabilizarán y quedarán inmutables.";
            }
            if (MessageBox.Show(
                    this,
                    confirmation + Environment.NewLine + Environment.NewLine + "¿Ejecutar la exportación?",
                    "Confirmar exportación SQL",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                throw new OperationCanceledException();
            }

            SetBusy(true, "Exportando a RALSAVAN Contabilidad dentro de una transacción…");
            // The two checkbox states travel to the import exactly as the user left them on the
            // summary page.
            var options = new ContaImportOptions(company.Id, year.Id, _deleteDrafts.Checked, _postAutomatically.Checked);
            var result = await new ContaSqlExportService().ImportAsync(_package, CurrentSqlSettings(), options, Token);
            _result.Text =
                $"EXPORTACIÓN SQL COMPLETADA{Environment.NewLine}{Environment.NewLine}" +
                $"Asientos importados: {result.ImportedEntries:N0}{Environment.NewLine}" +
                $"Asientos omitidos: {result.SkippedEntries:N0}{Environment.NewLine}" +
                $"Cuentas disponibles: {result.ImportedAccounts:N0}{Environment.NewLine}" +
                $"Borradores sustituidos: {result.DeletedDraftEntries:N0}{Environment.NewLine}" +
                $"Lote de integración: {result.IntegrationBatchId}{Environment.NewLine}" +
                (result.EntryBackupTable is null
                    ? string.Empty
                    : $"Backup asientos: dbo.{result.EntryBackupTable}{Environment.NewLine}" +
                      $"Backup apuntes: dbo.{result.LineBackupTable}");
        }
        // Reached only when the chosen branch finished without throwing.
        _status.Text = "Exportación terminada y verificada.";
    }

    private void BuildSummaryText()
    {
        // Without a package, the previous summary text is left as it was.
        if (_package is null)
        {
            return;
        }
        var text =
            $"ORIGEN A3{Environment.NewLine}" +
            $"  Empresa: {_package.CompanyCode}{Environment.NewLine}" +
            $"  Ejercicio: {_package.Exercise}{Environment.NewLine}" +
            $"  Dígitos de cuenta detectados: {_package.AccountDigits}{Environment.NewLine}" +
            $"  Cuentas: {_package.Accounts.Count:N0}{Environment.NewLine}" +
            $"  Asientos: {_package.Entries.Count:N0}{Environment.NewLine}" +
            $"  Descuadres reales: {_package.MonetaryDifferenceEntryCount:N0}{Environment.NewLine}" +
            $"  Vacíos o incompletos: {_package.IncompleteEntryCount:N0}{Environment.NewLine}" +
            $"  Apuntes: {_package.MovementCount:N0}{Environment.NewLine}" +
            $"  Debe: {_package.TotalDebit:N2}{Environment.NewLine}" +
            $"  Haber: {_package.TotalCredit:N2}{Environment.NewLine}{Environment.NewLine}";
        if (_access.Checked)
        {
            text +=
                $"DESTINO ACCESS{Environment.NewLine}" +
                $"  {_filePath.Text}{Environment.NewLine}" +
                "  Se incluirán por separado los descuadres reales y los vacíos/incompletos, además de saldos mensuales y consulta por cuenta.";
        }
        else if (_excel.Checked)
        {
            text +=
                $"DESTINO EXCEL{Environment.NewLine}" +
                $"  {_filePath.Text}{Environment.NewLine}" +
                "  Incluirá resumen, saldos acumulados por cuenta y mes, detalle mensual, cuentas, asientos y apuntes.";
        }
        else if (_targetCompany.SelectedItem is ContaCompany company &&
                 _targetYear.SelectedItem is ContaFiscalYear year &&
                 _preview is not null)
        {
            text +=
                $"DESTINO SQL SERVER{Environment.NewLine}" +
                $"  Empresa: {company}{Environment.NewLine}" +
                $"  Ejercicio: {year}{Environment.NewLine}" +
                $"  Importaciones A3 en borrador existentes: {_preview.ExistingA3Drafts:N0}{Environment.NewLine}" +
                $"  Importaciones A3 contabilizadas: {_preview.ExistingA3Posted:N0}{Environment.NewLine}" +
                $"  Otros asientos, que no se tocarán: {_preview.ExistingOtherEntries:N0}{Environment.NewLine}" +
                $"  Apertura: {_preview.OpeningAccounts:N0} subcuentas · Debe {_preview.OpeningDebit:N2} · Haber {_preview.OpeningCredit:N2}" +
                (Math.Abs(_preview.OpeningDebit - _preview.OpeningCredit) < 0.005m
                    ? " · cuadrada" + Environment.NewLine
                    : $" · BLOQUEADA por diferencia {_preview.OpeningDebit - _preview.OpeningCredit:N2}{Environment.NewLine}") +
                $"  Asientos A3 aptos para importar: {_preview.BalancedEntries:N0}{Environment.NewLine}" +
                $"  Descuadres reales que se omitirán: {_preview.MonetaryDifferenceEntries:N0}{Environment.NewLine}" +
                $"  Vacíos o incompletos que se omitirán: {_preview.IncompleteEntries:N0}";
        }
        _summary.Text = text;
    }

    /// <summary>
    /// No catch here: errors go to the caller, either the connect button handler or NextAsync,
    /// while the finally block always clears the busy state.
    /// </summary>
    private async Task LoadSqlCatalogAsync()
    {
        try
        {
            SetBusy(true, "Conectando con RALSAVAN Contabilidad…");
            _catalog = await new ContaSqlExportService().LoadCatalogAsync(CurrentSqlSettings(), Token);
            // Binding a new list replaces the companies from any earlier connection; BindYears
            // then fills the years for the selected company.
            _targetCompany.DataSource = _catalog.Companies.ToList();
            BindYears();
            _status.Text = $"Conexión correcta. Esquema Contabilidad versión {_catalog.SchemaVersion}.";
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void BindYears()
    {
        // Returns early when the company list changes before a catalog is loaded or while nothing
        // is selected.
        if (_catalog is null || _targetCompany.SelectedItem is not ContaCompany company)
        {
            return;
        }
        _targetYear.DataSource = _catalog.FiscalYears.Where(year => year.CompanyId == company.Id).ToList();
        // Preselects the fiscal year matching the A3 exercise, so exercise 2023 picks the year
        // whose Year is 2023; if none matches, the selection made by the binding stays.
        var sameYear = _targetYear.Items.Cast<ContaFiscalYear>().FirstOrDefault(year => year.Year == (int)_exercise.Value);
        if (sameYear is not null)
        {
            _targetYear.SelectedItem = sameYear;
        }
    }

    /// <summary>
    /// Copies a saved connection profile into the SQL fields when one is found.
    /// </summary>
    private void LoadDefaultSqlProfile()
    {
        var settings = ContaConnectionSettings.TryLoadContabilidadProfile(out var message);
        if (settings is not null)
        {
            _server.Text = settings.Server;
            _database.Text = settings.Database;
            _windowsAuthentication.Checked = settings.WindowsAuthentication;
            _sqlUser.Text = settings.UserName ?? string.Empty;
            _sqlPassword.Text = settings.Password ?? string.Empty;
        }
        // The message is shown whether or not settings were loaded.
        if (!string.IsNullOrWhiteSpace(message))
        {
            _status.Text = message;
        }
    }

    /// <summary>
    /// Builds the connection settings from the current fields, throwing ArgumentException for a
    /// missing server, database, or SQL user name when integrated authentication is off. An empty
    /// password is accepted.
    /// </summary>
    private ContaConnectionSettings CurrentSqlSettings()
    {
        if (string.IsNullOrWhiteSpace(_server.Text) || string.IsNullOrWhiteSpace(_database.Text))
        {
            throw new ArgumentException("Indique el servidor y la base de datos de Contabilidad.");
        }
        if (!_windowsAuthentication.Checked && string.IsNullOrWhiteSpace(_sqlUser.Text))
        {
            throw new ArgumentException("Indique el usuario SQL.");
        }
        return new ContaConnectionSettings(_server.Text, _database.Text, _windowsAuthentication.Checked, _sqlUser.Text, _sqlPassword.Text);
    }

    private void ToggleDestination()
    {
        _fileGroup.Enabled = !_sql.Checked;
        // Only the file group's caption changes between Access and Excel; the same path box serves
        // both formats.
        _fileGroup.Text = _excel.Checked ? "Libro Excel de destino" : "Base de datos Access de destino";
        _sqlGroup.Enabled = _sql.Checked;
        if (!_sql.Checked && !string.IsNullOrWhiteSpace(_filePath.Text))
        {
            // ChangeExtension swaps only the last extension, so switching to Excel turns
            // "A3_00001_2023_….accdb" into "….xlsx" and keeps the folder and name.
            _filePath.Text = Path.ChangeExtension(_filePath.Text, _excel.Checked ? ".xlsx" : ".accdb");
        }
    }

    private void ToggleSqlCredentials()
    {
        _sqlUser.Enabled = !_windowsAuthentication.Checked;
        _sqlPassword.Enabled = !_windowsAuthentication.Checked;
    }

    /// <summary>
    /// Starts the folder dialog at the current data directory and keeps the text unchanged if the
    /// dialog is cancelled.
    /// </summary>
    private void BrowseDataDirectory()
    {
        using var dialog = new FolderBrowserDialog { Description = "Seleccione A3CONV5", SelectedPath = _dataDirectory.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _dataDirectory.Text = dialog.SelectedPath;
        }
    }

    private void BrowseFile()
    {
        // The filter and default extension follow the format chosen when the dialog opens, and the
        // dialog starts at the current path's folder and file name.
        var excel = _excel.Checked;
        using var dialog = new SaveFileDialog
        {
            Filter = excel ? "Libro de Excel (*.xlsx)|*.xlsx" : "Base de datos Access (*.accdb)|*.accdb",
            DefaultExt = excel ? "xlsx" : "accdb",
            AddExtension = true,
            FileName = Path.GetFileName(_filePath.Text),
            InitialDirectory = Path.GetDirectoryName(_filePath.Text)
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _filePath.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// Builds the default path in the user's Documents folder, named with the company, year and a
    /// timestamp down to seconds, such as A3_00001_2023_yyyyMMdd_HHmmss.xlsx in that pattern.
    /// </summary>
    private void SetDefaultFilePath(string company, int year)
    {
        var extension = _excel.Checked ? "xlsx" : "accdb";
        _filePath.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            $"A3_{company}_{year}_{DateTime.Now:yyyyMMdd_HHmmss}.{extension}");
    }

    /// <summary>
    /// Central switch for the busy state: it toggles the wait cursor and progress bar, and on entry
    /// swaps in a new cancellation source so a cancel from an earlier operation cannot affect the
    /// new one.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        UseWaitCursor = busy;
        _progress.Visible = busy;
        if (busy)
        {
            _cancellation?.Dispose();
            _cancellation = new CancellationTokenSource();
        }
        // A null status keeps the current text, so SetBusy(false) leaves the last result message
        // visible.
        if (status is not null)
        {
            _status.Text = status;
        }
        UpdateButtons();
    }

    /// <summary>
    /// Before the first busy operation there is no source, so callers get CancellationToken.None
    /// instead of a null reference.
    /// </summary>
    private CancellationToken Token => _cancellation?.Token ?? CancellationToken.None;

    private void UpdateButtons()
    {
        // Cancel is re-enabled on every refresh, which undoes the disabling done by CancelOrClose
        // once the next SetBusy runs.
        _cancel.Enabled = true;
        // Back is offered only on steps 1 and 2: there is nothing before step 0, and after the
        // export the result is final.
        _back.Enabled = !_busy && _step > 0 && _step < 3;
        _next.Enabled = !_busy;
        _loadSql.Enabled = !_busy;
        _next.Text = _step switch
        {
            2 => "Exportar",
            3 => "Cerrar",
            _ => "Siguiente >"
        };
        _cancel.Text = _busy ? "Cancelar operación" : "Cancelar";
    }

    /// <summary>
    /// While busy, Cancel signals the current token and disables itself so it is not pressed twice;
    /// otherwise it closes the form.
    /// </summary>
    private void CancelOrClose()
    {
        if (_busy)
        {
            _cancellation?.Cancel();
            _cancel.Enabled = false;
        }
        else
        {
            Close();
        }
    }

    /// <summary>
    /// Creates a scrollable table whose rows are 42 pixels high except the last, which is 90:
    /// NewTable(2, 4) gives 42, 42, 42 and 90.
    /// </summary>
    private static TableLayoutPanel NewTable(int columns, int rows)
    {
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = columns,
            RowCount = rows,
            AutoScroll = true
        };
        for (var row = 0; row < rows; row++)
        {
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, row == rows - 1 ? 90 : 42));
        }
        return table;
    }

    /// <summary>
    /// Labels fill their cell and keep the text left-aligned and vertically centered next to the
    /// input beside them.
    /// </summary>
    private static Label LabelFor(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        AutoSize = false
    };
}
