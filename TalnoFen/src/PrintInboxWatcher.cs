using System.IO;
using System.Windows.Threading;

namespace TalnoFen;

/// <summary>
/// Überwacht %LOCALAPPDATA%\Mivenia\PrintInbox: jedes dort fertig geschriebene PDF geht an den
/// Unterschriftsdialog, außer es wurde gerade schon verarbeitet.
/// </summary>
public sealed class PrintInboxWatcher : IDisposable
{
    private readonly Action<string> _onPdf;
    private readonly Dispatcher _dispatcher;
    private FileSystemWatcher? _watcher;
    private volatile bool _disposed;

    public PrintInboxWatcher(Action<string> onPdf, Dispatcher dispatcher)
    {
        _onPdf = onPdf;
        _dispatcher = dispatcher;
    }

    public static string InboxFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mivenia", "PrintInbox");

    public void Start()
    {
        Directory.CreateDirectory(InboxFolder);
        _watcher = new FileSystemWatcher(InboxFolder) { NotifyFilter = NotifyFilters.FileName };
        _watcher.Created += (_, e) => _ = HandleAsync(e.FullPath);
        // A printer driver may write under a temporary name and rename the file when done.
        _watcher.Renamed += (_, e) => _ = HandleAsync(e.FullPath);
        _watcher.EnableRaisingEvents = true;
    }

    private async Task HandleAsync(string path)
    {
        if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase)) return;
        // The file is complete once the writer has closed it and it opens exclusively; after
        // about a minute it is given up.
        for (var attempt = 0; ; attempt++)
        {
            if (_disposed || !File.Exists(path)) return;
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                break;
            }
            catch (IOException) when (attempt < 120)
            {
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                MiveniaLog.Warn($"Druckauftrag nicht lesbar: {path}: {ex.Message}");
                return;
            }
        }
        // Checked on the UI thread, where the dialog marks the file handled, so a Created and a
        // Renamed event for one file open it once.
        await _dispatcher.BeginInvoke(new Action(() =>
        {
            if (_disposed || PendingPrintSignal.WasRecentlyHandled(path)) return;
            _onPdf(path);
        }));
    }

    public void Dispose()
    {
        _disposed = true;
        _watcher?.Dispose();
    }
}
