/*
 * Rebuilds the viewer's local query database for one company and exercise, starting as soon as the
 * dialog is shown. The build runs asynchronously with a progress reporter that updates the phase
 * label, detail label, progress bar and a timestamped log. The footer button and any attempt to
 * close the window share one cancellation source. The _finished flag keeps the window open until
 * the build has ended. Callers read Result and DialogResult afterwards.
 */
using System.Drawing;

namespace CALDAREX.Viewer;

public sealed class DataUpdateForm : Form
{
    private readonly ViewerCompany _company;
    private readonly int _exercise;
    private readonly Label _phase;
    private readonly Label _detail;
    private readonly ProgressBar _progress;
    private readonly TextBox _log;
    private readonly Button _close;
    /// <summary>
    /// Cancelled by the button and by any close attempt made while the build is still running.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Set on every exit path of RunUpdate (success, cancellation or error); until then FormClosing
    /// refuses to close the window.
    /// </summary>
    private bool _finished;

    public DataUpdateResult? Result { get; private set; }

    public DataUpdateForm(ViewerCompany company, int exercise)
    {
        _company = company;
        _exercise = exercise;
        Text = "Actualizar datos del visor";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(720, 440);
        MinimumSize = new Size(620, 380);
        Font = new Font("Segoe UI", 9.5F);
        BackColor = AppVisuals.Background;
        AppVisuals.ApplyIcon(this);

        var title = new Label
        {
            Text = $"{company.Name} · ejercicio {exercise}",
            Dock = DockStyle.Top,
            Height = 48,
            Font = new Font("Segoe UI Semibold", 16F),
            ForeColor = AppVisuals.Navy
        };
        _phase = new Label
        {
            Dock = DockStyle.Top,
            Height = 34,
            Font = new Font("Segoe UI Semibold", 12F)
        };
        _detail = new Label
        {
            Dock = DockStyle.Top,
            Height = 48,
            ForeColor = AppVisuals.Muted
        };
        _progress = new ProgressBar
        {
            Dock = DockStyle.Top,
            Height = 25,
            Minimum = 0,
            Maximum = 100
        };
        _log = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.White
        };
        _close = new Button { Text = "Cancelar", AutoSize = true };

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };
        // Docked controls are laid out from the last added to the first. The title therefore ends
        // up on top, followed by phase, progress bar and detail, and the log fills what remains.
        content.Controls.Add(_log);
        content.Controls.Add(_detail);
        content.Controls.Add(_progress);
        content.Controls.Add(_phase);
        content.Controls.Add(title);
        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(12), FlowDirection = FlowDirection.RightToLeft };
        footer.Controls.Add(_close);
        _close.Click += CloseOrCancel;
        Controls.Add(content);
        Controls.Add(footer);
        Shown += RunUpdate;
        FormClosing += (_, eventArgs) =>
        {
            if (!_finished)
            {
                _cancellation.Cancel();
                // While the build runs, the first close attempt only requests cancellation. The
                // user has to close again once the build has ended.
                eventArgs.Cancel = true;
            }
        };
    }

    private async void RunUpdate(object? sender, EventArgs e)
    {
        _close.Enabled = true;
        // Created inside the Shown handler on the UI thread, so the callback runs on that thread
        // and can touch the controls directly.
        var progress = new Progress<DataUpdateProgress>(value =>
        {
            // The bar accepts only 0 to 100, so a report of 130 shows as 100 and -5 shows as 0.
            _progress.Value = Math.Clamp(value.Percentage, 0, 100);
            _phase.Text = value.Phase;
            _detail.Text = value.Detail;
            _log.AppendText($"{DateTime.Now:HH:mm:ss}  {value.Phase}: {value.Detail}{Environment.NewLine}");
        });
        try
        {
            var builder = new A3SqliteCacheBuilder();
            Result = await builder.BuildAsync(_company, _exercise, progress, _cancellation.Token);
            _finished = true;
            _close.Text = "Cerrar";
            _close.Enabled = true;
            _detail.Text = $"{Result.EntryCount:N0} asientos y {Result.MovementCount:N0} apuntes disponibles.";
            if (!string.IsNullOrWhiteSpace(Result.BackupPath))
            {
                _log.AppendText($"Copia anterior: {Result.BackupPath}{Environment.NewLine}");
            }
        }
        catch (OperationCanceledException)
        {
            _finished = true;
            _phase.Text = "Cancelado";
            _detail.Text = "No se modificó la base de consulta anterior.";
            _close.Text = "Cerrar";
            _close.Enabled = true;
        }
        catch (Exception exception)
        {
            _finished = true;
            _phase.Text = "No se pudo actualizar";
            _detail.Text = exception.Message;
            _close.Text = "Cerrar";
            _close.Enabled = true;
            MessageBox.Show(this, exception.Message, "Actualizar datos", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void CloseOrCancel(object? sender, EventArgs e)
    {
        // After the build ends the button text is "Cerrar", so the same button closes instead of
        // cancelling.
        if (Result is null && _close.Text == "Cancelar")
        {
            _cancellation.Cancel();
            // Disabled so a second click cannot arrive before the cancellation is observed; the
            // build re-enables it when it ends, cancelled or not.
            _close.Enabled = false;
            return;
        }
        // OK only when the build produced a result; a cancelled or failed build closes with
        // Cancel.
        DialogResult = Result is null ? DialogResult.Cancel : DialogResult.OK;
        Close();
    }
}
