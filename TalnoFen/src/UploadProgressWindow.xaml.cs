using System.Windows;
using System.Windows.Media;

namespace TalnoFen;

/// Zeigt den Fortschritt des PDF-Versands und danach Fehler oder Erfolg mit dem Link.
public partial class UploadProgressWindow : Window
{
    private readonly TaskCompletionSource _closed = new();

    public UploadProgressWindow()
    {
        InitializeComponent();
        Closed += (_, _) => _closed.TrySetResult();
    }

    public void SetBusy(string message)
    {
        MessageText.Text = message;
        BusyBar.Visibility = Visibility.Visible;
        LinkBox.Visibility = CloseBtn.Visibility = Visibility.Collapsed;
    }

    /// <summary>Completes when the user has closed the window.</summary>
    public Task ShowErrorAsync(string? error)
    {
        MessageText.Foreground = Brushes.DarkRed;
        return ShowResultAsync(string.IsNullOrWhiteSpace(error) ? "Senden fehlgeschlagen." : error, null);
    }

    /// <summary>Shows the message and the returned link, selectable; completes when closed.</summary>
    public Task ShowSuccessAsync(string message, string? link) => ShowResultAsync(message, link);

    private Task ShowResultAsync(string message, string? link)
    {
        MessageText.Text = message;
        BusyBar.Visibility = Visibility.Collapsed;
        LinkBox.Text = link ?? "";
        LinkBox.Visibility = string.IsNullOrWhiteSpace(link) ? Visibility.Collapsed : Visibility.Visible;
        CloseBtn.Visibility = Visibility.Visible;
        CloseBtn.Focus();
        return _closed.Task;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
