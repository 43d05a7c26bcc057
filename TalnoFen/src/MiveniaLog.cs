/*
 * Appends timestamped INFO, WARN or ERROR lines to one file per day under the local application
 * data folder, with one lock serialising writers across threads.
 */
using System.IO;

namespace TalnoFen;

/// <summary>
/// Tagesprotokoll unter %LOCALAPPDATA%\Mivenia\Logs\widget-yyyy-MM-dd.log. Wirft nie: ein
/// fehlgeschlagener Schreibversuch geht verloren.
/// </summary>
public static class MiveniaLog
{
    private static readonly object Gate = new();

    public static string LogFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mivenia", "Logs");

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message) => Write("WARN", message, null);

    public static void Error(string message, Exception? ex) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        try
        {
            var now = DateTime.Now;
            // The exception's ToString, including its stack trace, goes on the next line. The
            // file's day comes from the same now as the timestamp, so a line written at midnight
            // lands in the file that matches its stamp.
            var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{(ex == null ? "" : Environment.NewLine + ex)}{Environment.NewLine}";
            lock (Gate)
            {
                // The folder is created on every write, so a folder deleted while the program runs
                // comes back with the next line.
                Directory.CreateDirectory(LogFolder);
                File.AppendAllText(Path.Combine(LogFolder, $"widget-{now:yyyy-MM-dd}.log"), line);
            }
        }
        catch { }
    }
}
