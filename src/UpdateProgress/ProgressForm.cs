/*
 * A fixed, always-on-top dialog with no close box that shows a status line and a 0–100 bar. It
 * owns the cancellation source the updater uses. The Cancel button cancels that source, and
 * SetProgress can be called from any thread.
 */
using System.Runtime.Versioning;

namespace UpdateProgress;

[SupportedOSPlatform("windows")]
internal sealed class ProgressForm : Form
{
    private readonly Label _status = new();
    private readonly ProgressBar _bar = new();
    private readonly Button _cancel = new();
    private readonly CancellationTokenSource _cts = new();

    public ProgressForm(string version)
    {
        Text = "Update G-Macro";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        ControlBox = false;
        TopMost = true;
        ClientSize = new Size(440, 140);
        BackColor = Color.FromArgb(16, 24, 40);
        ForeColor = Color.White;
        _status.Text = $"Updating to {version}…";
        _status.AutoSize = false;
        _status.Location = new Point(15, 15);
        _status.Size = new Size(410, 22);
        _bar.Location = new Point(15, 45);
        _bar.Size = new Size(410, 22);
        _bar.Minimum = 0;
        _bar.Maximum = 100;
        _cancel.Text = "Cancel";
        _cancel.FlatStyle = FlatStyle.Flat;
        _cancel.FlatAppearance.BorderSize = 0;
        _cancel.BackColor = Color.FromArgb(220, 38, 38);
        _cancel.ForeColor = Color.White;
        _cancel.Cursor = Cursors.Hand;
        _cancel.Size = new Size(100, 28);
        _cancel.Location = new Point(325, 90);
        // The button disables itself after the first click, so the source is canceled only once.
        _cancel.Click += (s, e) => { _cancel.Enabled = false; _cts.Cancel(); };
        Controls.Add(_status);
        Controls.Add(_bar);
        Controls.Add(_cancel);
    }

    /// <summary>
    /// Returns the form's own source. The form disposes it in Dispose, so callers must not dispose
    /// it.
    /// </summary>
    public CancellationTokenSource GetCancelSource() => _cts;

    public void SetProgress(int percent, string status)
    {
        // Updates that arrive after disposal are dropped instead of throwing.
        if (IsDisposed) return;
        // BeginInvoke queues the update on the UI thread without blocking the caller's download
        // loop.
        if (InvokeRequired) { BeginInvoke(() => SetProgress(percent, status)); return; }
        _status.Text = status;
        // Clamped because ProgressBar.Value throws outside its 0–100 Minimum..Maximum range.
        _bar.Value = Math.Max(0, Math.Min(100, percent));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _cts.Dispose();
        base.Dispose(disposing);
    }
}
