using System.Windows;

namespace TalnoFen;

public static class WindowFocusHelper
{
    /// <summary>
    /// Brings a dialog opened from a print job or the widget in front of the practice software.
    /// </summary>
    public static void ActivateAggressively(Window window)
    {
        try
        {
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
            // Topmost on and back lifts the window above the others without keeping it there.
            var topmost = window.Topmost;
            window.Topmost = true;
            window.Topmost = topmost;
            window.Focus();
        }
        catch { }
    }
}
