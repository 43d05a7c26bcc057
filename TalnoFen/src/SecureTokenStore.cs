using System.Security.Cryptography;
using System.Text;
using TalnoFen.Properties;

namespace TalnoFen;

/// <summary>
/// Firebase-Refresh-Token, mit DPAPI für den aktuellen Windows-Benutzer geschützt und als Base64
/// in Settings.ProtectedRefreshToken abgelegt. Gespeichert wird von den Aufrufern.
/// </summary>
public static class SecureTokenStore
{
    public static string GetRefreshToken()
    {
        try
        {
            var stored = Settings.Default.ProtectedRefreshToken;
            if (string.IsNullOrWhiteSpace(stored)) return "";
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            // Another user's or a damaged value reads as not signed in.
            return "";
        }
    }

    public static void SetRefreshToken(string token)
    {
        Settings.Default.ProtectedRefreshToken = string.IsNullOrEmpty(token)
            ? ""
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
    }
}
