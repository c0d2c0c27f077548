/*
 * Keeps per-session macro statistics with a capped, timestamped event log, and runs a system-tray
 * icon whose menu and double-click raise events for the host. SessionStats counts toggles and
 * trigger activations. It adds up active time from a trigger start until the next trigger stop or
 * macro disable, and publishes each new log line through EntryAdded. TrayManager owns a NotifyIcon
 * with show, toggle and exit items and keeps its tooltip within 127 characters. The two classes
 * hold no reference to each other, so the caller wires them together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace G_Mouse_Macro.Core
{
    // =========================================================
    // SESSION STATS
    // =========================================================
    public class SessionStats
    {
        public int ToggleCount { get; private set; } = 0;
        public int TriggerCount { get; private set; } = 0;
        private TimeSpan _totalActive = TimeSpan.Zero;
        /// <summary>
        /// Non-null only while an active interval is open; StopTimer folds it into _totalActive and
        /// clears it.
        /// </summary>
        private DateTime? _actStart = null;
        private readonly DateTime _sessionStart = DateTime.Now;
        private readonly List<string> _entries = new();
        private const int MaxEntries = 300;

        // Fires with the newly added entry line. Subscribers must marshal to UI thread.
        public event Action<string>? EntryAdded;

        /// <summary>
        /// Exposes the live list rather than a copy, so it changes as entries are added or trimmed.
        /// </summary>
        public IReadOnlyList<string> Entries => _entries;

        public DateTime SessionStart => _sessionStart;

        public void RecordToggle(bool enabledNow)
        {
            ToggleCount++;
            AddEntry(enabledNow ? I18n.Strings.DiagMacroOn : I18n.Strings.DiagMacroOff);
            // Turning the macro off also closes any open active interval.
            if (!enabledNow) StopTimer();
        }

        public void RecordTriggerStart(string weaponLabel)
        {
            TriggerCount++;
            // A second start before a stop restarts the interval from now, so time since the
            // earlier start is not counted.
            _actStart = DateTime.Now;
            AddEntry(string.IsNullOrWhiteSpace(weaponLabel)
                ? I18n.Strings.DiagTriggerActive
                : I18n.Strings.DiagTriggerWeaponPrefix + weaponLabel);
        }

        public void RecordTriggerStop()
        {
            StopTimer();
        }

        private void StopTimer()
        {
            if (_actStart.HasValue)
            {
                _totalActive += DateTime.Now - _actStart.Value;
                _actStart = null;
            }
        }

        public TimeSpan TotalActiveTime
        {
            get
            {
                // Adds the still-open interval without closing it; for example, 10 s stored plus 3
                // s since the current start returns 13 s.
                var t = _totalActive;
                if (_actStart.HasValue) t += DateTime.Now - _actStart.Value;
                return t;
            }
        }

        public void Reset()
        {
            ToggleCount = 0;
            TriggerCount = 0;
            _totalActive = TimeSpan.Zero;
            _actStart = null;
            _entries.Clear();
            // The cleared log starts with a reset line, and subscribers are notified of it.
            AddEntry(I18n.Strings.DiagSessionReset);
        }

        private void AddEntry(string msg)
        {
            string entry = $"{I18n.Strings.SessionEventPrefix}{DateTime.Now.ToString(I18n.Strings.SessionEventTimeFormat)}{I18n.Strings.SessionEventSep}{msg}";
            _entries.Add(entry);
            // Caps the log at 300 lines by dropping the oldest one each time the cap is exceeded.
            if (_entries.Count > MaxEntries) _entries.RemoveAt(0);
            // Raised on whatever thread called the Record method, after the list is updated.
            EntryAdded?.Invoke(entry);
        }
    }

    // =========================================================
    // TRAY MANAGER
    // =========================================================
    public class TrayManager : IDisposable
    {
        private readonly NotifyIcon _tray;
        private bool _disposed = false;

        public event Action? ToggleRequested;
        public event Action? ShowRequested;
        public event Action? ExitRequested;

        public TrayManager(Icon appIcon, string appName)
        {
            // --- Context menu (right-click) ---
            var menu = new ContextMenuStrip();
            var showItem = new ToolStripMenuItem(I18n.Strings.TrayShow);
            showItem.Click += (_, __) => ShowRequested?.Invoke();

            var toggleItem = new ToolStripMenuItem(I18n.Strings.TrayToggle);
            toggleItem.Click += (_, __) => ToggleRequested?.Invoke();

            var exitItem = new ToolStripMenuItem(I18n.Strings.TrayExit);
            exitItem.Click += (_, __) => ExitRequested?.Invoke();

            menu.Items.Add(showItem);
            menu.Items.Add(toggleItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exitItem);

            // Visible is set at construction, so the icon appears at once. A null icon falls back
            // to the system application icon.
            _tray = new NotifyIcon
            {
                Icon          = appIcon ?? SystemIcons.Application,
                Text          = Trunc(appName),  // max 127 chars
                Visible       = true,
                ContextMenuStrip = menu
            };

            // Double-click restores the window
            _tray.DoubleClick += (_, __) => ShowRequested?.Invoke();
        }

        public void SetStatus(bool macroEnabled, string extra = "")
        {
            string state = macroEnabled ? I18n.Strings.TrayStatusEnabled : I18n.Strings.TrayStatusDisabled;
            // A blank extra adds no separator, leaving only the state text.
            string suffix = string.IsNullOrWhiteSpace(extra) ? I18n.Strings.Empty : I18n.Strings.DashJoin + extra;
            _tray.Text = Trunc(state + suffix);
        }

        public void ShowBalloon(string title, string text)
        {
            try
            {
                _tray.BalloonTipTitle = title;
                _tray.BalloonTipText  = text;
                // The balloon shows for 2500 ms. Any exception from the balloon calls is
                // swallowed, so a failed notification does not reach the caller.
                _tray.ShowBalloonTip(2500);
            }
            catch { }
        }

        private static string Trunc(string s)
        {
            // Longer text keeps its first 124 characters followed by the ellipsis string, so a
            // 200-character name is cut to 124 characters plus the ellipsis.
            if (s.Length <= 127) return s;
            return s.Substring(0, 124) + I18n.Strings.Ellipsis;
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing. Hiding the icon before disposing
            // removes it from the tray.
            if (_disposed) return;
            _disposed = true;
            try { _tray.Visible = false; _tray.Dispose(); }
            catch { }
        }
    }
}
