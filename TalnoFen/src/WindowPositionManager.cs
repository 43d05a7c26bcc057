using System.Windows;
using TalnoFen.Properties;

namespace TalnoFen
{
    public class WindowPositionManager
    {
        private readonly MainWindow _mainWindow;

        public WindowPositionManager(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        public void SaveWindowPosition()
        {
            try
            {
                // Before the window has a position there is nothing to remember.
                if (double.IsNaN(_mainWindow.Left) || double.IsNaN(_mainWindow.Top)) return;
                Settings.Default.WindowLeft = _mainWindow.Left;
                Settings.Default.WindowTop = _mainWindow.Top;
                Settings.Default.Save();
            }
            catch { }
        }

        /// <summary>
        /// Puts the saved position back, kept inside the virtual screen so a removed monitor cannot
        /// hide the widget; with none saved the window stays where it is.
        /// </summary>
        public void RestoreWindowPosition()
        {
            var left = Settings.Default.WindowLeft;
            var top = Settings.Default.WindowTop;
            if (double.IsNaN(left) || double.IsNaN(top)) return;

            var right = SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - _mainWindow.ActualWidth;
            var bottom = SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - _mainWindow.ActualHeight;
            _mainWindow.Left = Math.Max(SystemParameters.VirtualScreenLeft, Math.Min(left, right));
            _mainWindow.Top = Math.Max(SystemParameters.VirtualScreenTop, Math.Min(top, bottom));
        }
    }
}
