/*
 * Switches the main window between a compact layout showing only the header buttons and a full
 * layout with title and body, and stores the choice in user settings.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using TalnoFen.Properties;

namespace TalnoFen
{
    public class CompactModeManager
    {
        private readonly MainWindow _mainWindow;
        private bool _isCompact;

        public bool IsCompact => _isCompact;

        public CompactModeManager(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        public void SetCompactMode(bool compact)
        {
            // A call with the current state does nothing. Since _isCompact starts false, restoring
            // a saved false leaves the layout as it is.
            if (_isCompact == compact) return;
            _isCompact = compact;

            _mainWindow.TitleText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            _mainWindow.BodyPanel.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            _mainWindow.HeaderButtons.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
            _mainWindow.BodyRow.Height = compact ? new GridLength(0) : GridLength.Auto;

            // SizeToContent.Height makes the window resize to the rows that remain visible, and
            // the body row is forced to zero height in compact mode.
            _mainWindow.SizeToContent = SizeToContent.Height;
            _mainWindow.ChevronPath.Data = Geometry.Parse(compact
              ? "M4,6 L8,10 L12,6"
              : "M4,8 L8,4 L12,8");
        }

        public void RestoreCompactMode()
        {
            try
            {
                SetCompactMode(Settings.Default.IsCompact);
            }
            catch { }
        }

        public void SaveCompactSetting()
        {
            try
            {
                Settings.Default.IsCompact = _isCompact;
                Settings.Default.Save();
            }
            catch { }
        }
    }
}
