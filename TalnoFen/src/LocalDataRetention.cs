using System.IO;

namespace TalnoFen;

/// <summary>
/// Löscht lokale Arbeitskopien gedruckter PDFs nach 7 Tagen und Protokolle nach 30 Tagen.
/// </summary>
public static class LocalDataRetention
{
    public static void RunCleanup()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mivenia");
        DeleteOlderThan(Path.Combine(root, "PrintWork"), "*", TimeSpan.FromDays(7));
        DeleteOlderThan(MiveniaLog.LogFolder, "widget-*.log", TimeSpan.FromDays(30));
    }

    private static void DeleteOlderThan(string folder, string pattern, TimeSpan age)
    {
        if (!Directory.Exists(folder)) return;
        var cutoff = DateTime.UtcNow - age;
        foreach (var file in Directory.GetFiles(folder, pattern))
        {
            // File.Copy keeps the source's write time, so a copy counts from its creation. A file
            // still open elsewhere stays until the next start.
            try
            {
                if (File.GetCreationTimeUtc(file) < cutoff && File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
