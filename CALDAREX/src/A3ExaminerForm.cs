using CALDAREX.Core;
using CALDAREX.Viewer;

namespace CALDAREX;

/// <summary>
/// Scans a folder tree for A3 movement files and lets the user pick one of the detected company
/// and exercise datasets.
/// </summary>
public sealed class A3ExaminerForm : Form
{
    private readonly TextBox _folder;
    private readonly Button _browse;
    private readonly Button _scan;
    private readonly ProgressBar _progress;
    private readonly Label _status;
    private readonly DataGridView _datasets;
    private readonly TextBox _diagnostics;
    private readonly Button _accept;
    private readonly Button _cancel;
    /// <summary>
    /// Non-null exactly while a scan runs. Accept, CancelOrClose, the selection handler and
    /// FormClosing all test it to tell scanning from idle.
    /// </summary>
    private CancellationTokenSource? _scanning;

    /// <summary>
    /// The folder the user ended with, kept even when the dialog is cancelled.
    /// </summary>
    public string RootDirectory => _folder.Text.Trim();

    /// <summary>
    /// Stays null unless Accept runs with a bound row. It is set only together with
    /// DialogResult.OK.
    /// </summary>
    public A3DetectedDataset? Selection { get; private set; }

    public A3ExaminerForm(string rootDirectory)
    {
        Text = "Examinar carpetas A3";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1000, 620);
        MinimumSize = new Size(760, 460);
        BackColor = AppVisuals.Background;
        AppVisuals.ApplyIcon(this);

        _folder = new TextBox { Dock = DockStyle.Fill, Text = rootDirectory };
        _browse = new Button { Text = "…", Dock = DockStyle.Right, Width = 40 };
        _scan = new Button { Text = "Examinar", Dock = DockStyle.Right, Width = 110 };
        _progress = new ProgressBar { Dock = DockStyle.Top, Height = 18 };
        _status = new Label { Dock = DockStyle.Top, Height = 26, ForeColor = AppVisuals.Muted, Text = "Indique la carpeta y pulse Examinar." };
        _datasets = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White
        };
        // With AutoGenerateColumns off, only these ten columns appear. nameof keeps each binding
        // in step if a property of A3DetectedDataset is renamed.
        AddColumn(nameof(A3DetectedDataset.DataDirectory), "Carpeta");
        AddColumn(nameof(A3DetectedDataset.Company), "Empresa");
        AddColumn(nameof(A3DetectedDataset.CompanyName), "Nombre");
        AddColumn(nameof(A3DetectedDataset.Exercise), "Ejercicio");
        AddColumn(nameof(A3DetectedDataset.FirstDate), "Primera fecha", "dd/MM/yyyy");
        AddColumn(nameof(A3DetectedDataset.LastDate), "Última fecha", "dd/MM/yyyy");
        AddColumn(nameof(A3DetectedDataset.FileCount), "Ficheros", "N0");
        AddColumn(nameof(A3DetectedDataset.MovementCount), "Apuntes", "N0");
        AddColumn(nameof(A3DetectedDataset.TotalDebit), "Debe", "N2");
        AddColumn(nameof(A3DetectedDataset.TotalCredit), "Haber", "N2");
        _diagnostics = new TextBox
        {
            Dock = DockStyle.Bottom,
            Height = 110,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.White
        };
        _accept = new Button { Text = "Usar selección", AutoSize = true, Enabled = false };
        _cancel = new Button { Text = "Cancelar", AutoSize = true };

        var folderRow = new Panel { Dock = DockStyle.Top, Height = 30 };
        folderRow.Controls.Add(_folder);
        folderRow.Controls.Add(_browse);
        folderRow.Controls.Add(_scan);
        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14) };
        // Docked controls are laid out in reverse order of addition, so the folder row sits on top.
        content.Controls.Add(_datasets);
        content.Controls.Add(_diagnostics);
        content.Controls.Add(_status);
        content.Controls.Add(_progress);
        content.Controls.Add(folderRow);
        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(10), FlowDirection = FlowDirection.RightToLeft };
        footer.Controls.Add(_cancel);
        footer.Controls.Add(_accept);
        Controls.Add(content);
        Controls.Add(footer);

        _browse.Click += (_, _) => BrowseFolder();
        _scan.Click += async (_, _) => await ScanAsync();
        _accept.Click += (_, _) => Accept();
        _cancel.Click += (_, _) => CancelOrClose();
        // A selected row cannot be accepted while a scan is running.
        _datasets.SelectionChanged += (_, _) => _accept.Enabled = _scanning is null && _datasets.CurrentRow is not null;
        _datasets.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0)
            {
                Accept();
            }
        };
        // Closing the form during a scan cancels the token, so the background scan stops at its
        // next cancellation check instead of running to the end.
        FormClosing += (_, _) => _scanning?.Cancel();
    }

    private void AddColumn(string property, string header, string? format = null)
    {
        var column = new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header };
        if (format is not null)
        {
            column.DefaultCellStyle.Format = format;
        }
        _datasets.Columns.Add(column);
    }

    private void BrowseFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Seleccione la carpeta que contiene los datos A3",
            SelectedPath = Directory.Exists(RootDirectory) ? RootDirectory : string.Empty
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _folder.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// The scan runs off the UI thread; Progress reports come back on it. Every exception is
    /// caught here, because the caller is an async event handler.
    /// </summary>
    private async Task ScanAsync()
    {
        // Read on the UI thread, because the Task.Run lambda must not touch controls.
        var root = RootDirectory;
        _scanning = new CancellationTokenSource();
        var token = _scanning.Token;
        SetScanning(true);
        // Unbinding the old results clears the current row, so Accept stays disabled until the new
        // rows arrive.
        _datasets.DataSource = null;
        _diagnostics.Clear();
        var progress = new Progress<A3ExaminerProgress>(value =>
        {
            // Maximum is set before Value so the clamp uses the new limit. With zero candidates
            // the maximum is 1. The clamp matters because ProgressBar throws when Value is outside
            // its range.
            _progress.Maximum = Math.Max(1, value.CandidateFiles);
            _progress.Value = Math.Clamp(value.ProcessedFiles, 0, _progress.Maximum);
            _status.Text = $"{value.ProcessedFiles:N0} de {value.CandidateFiles:N0} ficheros · {value.CurrentFile}";
        });
        try
        {
            // Passing the token to Task.Run as well means a cancel before the task starts ends in
            // OperationCanceledException without scanning.
            var result = await Task.Run(() => new A3DataExaminer().Scan(root, progress, token), token);
            // Each grid row's DataBoundItem is then an A3DetectedDataset, which Accept relies on.
            _datasets.DataSource = result.Datasets.ToList();
            _diagnostics.Text = string.Join(Environment.NewLine, result.Diagnostics);
            _status.Text = $"{result.Datasets.Count:N0} conjuntos de datos en {result.FilesRead:N0} de {result.CandidateFiles:N0} ficheros de movimientos.";
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Examen cancelado.";
        }
        catch (Exception exception)
        {
            _status.Text = exception.Message;
            MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs after every outcome, so _scanning is always null again and the buttons are
            // restored even after an error or a cancel.
            _scanning.Dispose();
            _scanning = null;
            SetScanning(false);
        }
    }

    private void SetScanning(bool scanning)
    {
        UseWaitCursor = scanning;
        _scan.Enabled = !scanning;
        _browse.Enabled = !scanning;
        _folder.Enabled = !scanning;
        _accept.Enabled = !scanning && _datasets.CurrentRow is not null;
        _cancel.Text = scanning ? "Detener" : "Cancelar";
    }

    private void Accept()
    {
        // Covers a double-click during a scan and a click with no bound row.
        if (_scanning is not null || _datasets.CurrentRow?.DataBoundItem is not A3DetectedDataset dataset)
        {
            return;
        }

        Selection = dataset;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void CancelOrClose()
    {
        if (_scanning is not null)
        {
            // During a scan this button reads "Detener" and only stops the scan; the dialog stays
            // open.
            _scanning.Cancel();
            return;
        }

        DialogResult = DialogResult.Cancel;
        Close();
    }
}
