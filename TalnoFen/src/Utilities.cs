using Microsoft.Win32;

namespace TalnoFen;

public static class Utilities
{
    // The key and value that AutostartManager writes for the checkbox.
    private const string AutostartRegPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AutostartValue = "TalnoFen";

    /// <summary>
    /// Removes the Run value when autostart is off; when on, only points an existing value at the
    /// running program (after a move or update) and adds none, so the checkbox stays the user's.
    /// </summary>
    public static void EnsureAutoStart(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(AutostartRegPath, true);
            if (key == null) return;
            if (!enabled)
            {
                key.DeleteValue(AutostartValue, false);
                return;
            }
            var current = key.GetValue(AutostartValue) as string;
            var wanted = $"\"{Environment.ProcessPath}\"";
            if (!string.IsNullOrEmpty(current) && !string.Equals(current, wanted, StringComparison.OrdinalIgnoreCase))
                key.SetValue(AutostartValue, wanted);
        }
        catch (Exception ex)
        {
            MiveniaLog.Warn("Autostart konnte nicht angepasst werden: " + ex.Message);
        }
    }

    /// <summary>
    /// A practice-software patient number: 1 to 64 letters, digits, '-' or '_', with at least one
    /// digit, so labels and names read from a window are not taken for an id.
    /// </summary>
    public static bool IsLikelyValidId(string id)
        => !string.IsNullOrEmpty(id) && id.Length <= 64
           && id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_')
           && id.Any(char.IsDigit);
}
