/*
 * Fades the widget in or out depending on which window has focus. Each FgTimer_Tick shows it when
 * the widget itself is active or the foreground window belongs to the program named by the PVS
 * setting, and hides it otherwise. PauseAutoHide stops these checks until ResumeAutoHide, which
 * checks again at once. For t2med the match uses process name, program path and window title; any
 * other setting compares the process name with MainWindow.GetSelectedExeName().
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using TalnoFen.Properties;

namespace TalnoFen
{
    public class ForegroundManager
    {
        private readonly MainWindow _mainWindow;
        private bool _paused;

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder text, int maxCount);

        public ForegroundManager(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        public void PauseAutoHide() => _paused = true;
        public void ResumeAutoHide() { _paused = false; FgTimer_Tick(null, EventArgs.Empty); }

        public void FgTimer_Tick(object? sender, EventArgs e)
        {
            if (_paused) return;
            var widgetFocused = _mainWindow.IsActive;
            bool pvsFocused = IsPVSForeground();
            SetWidgetVisible(pvsFocused || widgetFocused);
        }

        private bool IsPVSForeground()
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return false;
            GetWindowThreadProcessId(hwnd, out uint pid);
            try
            {
                // GetProcessById throws when the process has already exited, and that counts as
                // not in the foreground.
                using var proc = Process.GetProcessById((int)pid);
                if (string.Equals(Settings.Default.PVS ?? "", "t2med", StringComparison.OrdinalIgnoreCase))
                    return IsT2medClient(proc, hwnd);
                // ProcessName carries no .exe extension and is compared case-insensitively.
                return proc.ProcessName.Equals(MainWindow.GetSelectedExeName(), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// t2med ist nicht eine einzelne, fest benannte EXE. Wir akzeptieren es daher, wenn der Prozess-Name
        /// T2medClient ist, der Programmpfad in einem T2med-Ordner liegt oder der Fenstertitel nach T2med aussieht.
        /// </summary>
        private static bool IsT2medClient(Process process, IntPtr hwnd)
        {
            // The checks run from cheapest to most costly. MainModule may throw for processes this
            // one cannot inspect, and then the window title is tried.
            if (process.ProcessName.Equals("T2medClient", StringComparison.OrdinalIgnoreCase)) return true;

            try
            {
                var path = process.MainModule?.FileName ?? "";
                if (path.Contains(@"\T2med\", StringComparison.OrdinalIgnoreCase)
                    || path.Contains(@"\T2med Client\", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }

            var buffer = new System.Text.StringBuilder(256);
            // The title is read into 256 characters; a longer title is cut off, which does not
            // affect the prefix checks.
            if (GetWindowText(hwnd, buffer, buffer.Capacity) > 0)
            {
                var title = buffer.ToString();
                if (title.Equals("T2med", StringComparison.OrdinalIgnoreCase)
                    || title.StartsWith("T2med ", StringComparison.OrdinalIgnoreCase)
                    || title.StartsWith("T2med ·", StringComparison.OrdinalIgnoreCase)
                    || title.StartsWith("T2med -", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        private void SetWidgetVisible(bool show)
        {
            var target = show ? 1.0 : 0.0;
            // Within 0.01 of the target, no new animation starts: for example, at opacity 0.995
            // with a target of 1.0, only hit testing is updated.
            if (Math.Abs(_mainWindow.Opacity - target) < 0.01)
            {
                _mainWindow.IsHitTestVisible = show;
                return;
            }

            var fade = new DoubleAnimation
            {
                To = target,
                Duration = TimeSpan.FromMilliseconds(150),
                AccelerationRatio = 0.2,
                DecelerationRatio = 0.8
            };
            _mainWindow.BeginAnimation(Window.OpacityProperty, fade);
            // Hit testing switches immediately, so a widget that is fading out stops taking clicks
            // before it has vanished.
            _mainWindow.IsHitTestVisible = show;
        }
    }
}
