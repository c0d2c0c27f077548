using System;
using System.Drawing;
using System.Windows.Forms;
using Core;
using G_Mouse_Macro.Core;
using G_Mouse_Macro.I18n;

namespace G_Mouse_Macro
{
    // =========================================================
    // MAIN WINDOW
    // =========================================================
    public class MainForm : Form
    {
        private readonly SessionStats _stats = new();
        private readonly TrayManager _tray;
        private readonly ListBox _log = new();
        private readonly string[] _args;
        private bool _macroEnabled = false;

        public MainForm(string[] args)
        {
            _args = args;
            Text = "G-Macro";
            ClientSize = new Size(480, 320);
            _log.Dock = DockStyle.Fill;
            _stats.EntryAdded += entry => BeginInvoke(() => _log.Items.Add(entry));
            Controls.Add(_log);

            _tray = new TrayManager(Icon, Text);
            _tray.ToggleRequested += ToggleMacro;
            _tray.ShowRequested += ShowFromTray;
            _tray.ExitRequested += Application.Exit;
        }

        private void ToggleMacro()
        {
            _macroEnabled = !_macroEnabled;
            _stats.RecordToggle(_macroEnabled);
            _tray.SetStatus(_macroEnabled);
            _tray.ShowBalloon(Text, _macroEnabled ? Strings.DiagMacroOn : Strings.DiagMacroOff);
        }

        private void ShowFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        // --update <version> <https-url> [sha256]: installs the version when it is newer than this build.
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_args.Length < 3 || _args[0] != "--update" || !Updater.IsNewerVersion(_args[1], Application.ProductVersion)) return;
            var error = await Updater.DownloadAndStartAsync(this, _args[2], _args.Length > 3 ? _args[3] : null, _args[1]);
            if (error is null) Application.Exit();
            else MessageBox.Show(this, error, Text);
        }

        protected override void Dispose(bool disposing)
        {
            // Application.Exit disposes the window; the tray icon leaves the notification area with it.
            if (disposing) _tray.Dispose();
            base.Dispose(disposing);
        }
    }
}
