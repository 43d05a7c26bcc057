/*
 * Pairs the widget with a Mivenia account through Firebase Authentication's REST endpoints and
 * keeps the resulting refresh token in SecureTokenStore. SignInAsync, GetIdTokenAsync and
 * ClearPairing update the stored token and related settings, then call SharedAgentPairing.Publish
 * so that the new pairing state is shared. The two async methods turn exceptions into an error
 * message instead of throwing.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TalnoFen.Properties;

namespace TalnoFen
{
    /// <summary>
    /// Verbindet dieses Widget mit dem Mivenia-Konto dieses Benutzers:
    /// Firebase Email/Passwort → refresh token → daraus frische id_token.
    /// "Koppeln" ist eine einmalige Anmeldung; das Widget speichert nur den refresh token, nie das Passwort.
    /// </summary>
    public static class FirebaseAuthService
    {
        private static readonly HttpClient Http = new();
        /// <summary>
        /// Pairing needs all three: a stored refresh token plus a client id and a location id.
        /// Right after SignInAsync the ids are empty, so this stays false until they are filled in.
        /// </summary>
        public static bool IsPaired =>
            !string.IsNullOrWhiteSpace(SecureTokenStore.GetRefreshToken())
            && !string.IsNullOrWhiteSpace(Settings.Default.PairedClientId)
            && !string.IsNullOrWhiteSpace(Settings.Default.PairedLocationId);

        /// <summary>
        /// Meldet sich mit Mivenia-E-Mail & Passwort an und speichert den refresh token.
        /// Gibt (Erfolg, Fehlermeldung) zurück.
        /// </summary>
        public static async Task<(bool ok, string? error)> SignInAsync(string email, string password)
        {
            try
            {
                var apiKey = Settings.Default.FirebaseApiKey;
                var url = $"https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key={apiKey}";
                var payload = JsonSerializer.Serialize(new { email, password, returnSecureToken = true });
                using var resp = await Http.PostAsync(url, new StringContent(payload, Encoding.UTF8, "application/json"));
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                // JsonDocument.Parse runs before the status check. A body that is not JSON, or an
                // error object without a message field, therefore throws and is reported through
                // the catch with the exception message.
                if (!resp.IsSuccessStatusCode)
                {
                    var err = doc.RootElement.TryGetProperty("error", out var e) ? e.GetProperty("message").GetString() : "Login fehlgeschlagen";
                    MiveniaLog.Warn($"Firebase sign-in failed: {err ?? "unknown"}");
                    return (false, err ?? "Login fehlgeschlagen");
                }

                // Neues Konto → Client/Standort muss neu aufgelöst werden, nicht vom alten Konto mitnehmen.
                Settings.Default.PairedClientId = "";
                Settings.Default.PairedLocationId = "";
                Settings.Default.DeviceId = "";

                Settings.Default.FirebaseEmail = email;
                SecureTokenStore.SetRefreshToken(doc.RootElement.GetProperty("refreshToken").GetString() ?? "");
                // Settings are saved and published only after the new token is stored, so the
                // pairing is shared in its new state.
                Settings.Default.Save();
                SharedAgentPairing.Publish();
                MiveniaLog.Info($"Firebase sign-in OK for {email}");
                // On success, the error string is empty, not null.
                return (true, "");
            }
            catch (Exception ex)
            {
                MiveniaLog.Error("Firebase sign-in exception", ex);
                return (false, ex.Message);
            }
        }

        /// <summary>Frische id_token (läuft nach ~1 h aus) mit dem gespeicherten refresh token holen.</summary>
        public static async Task<(string? idToken, string? error)> GetIdTokenAsync()
        {
            try
            {
                var refresh = SecureTokenStore.GetRefreshToken();
                if (string.IsNullOrWhiteSpace(refresh))
                    return (null, "Nicht angemeldet. Bitte unter Einstellungen koppeln.");

                var apiKey = Settings.Default.FirebaseApiKey;
                var url = $"https://securetoken.googleapis.com/v1/token?key={apiKey}";
                // The refresh token is URL-encoded because it is sent in a form body.
                var form = $"grant_type=refresh_token&refresh_token={Uri.EscapeDataString(refresh)}";
                using var resp = await Http.PostAsync(url, new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded"));
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                if (!resp.IsSuccessStatusCode)
                {
                    MiveniaLog.Warn("Firebase token refresh failed.");
                    // A failed refresh leaves the stored token in place, and the caller gets a
                    // fixed message asking to sign in again.
                    return (null, "Sitzung abgelaufen. Bitte erneut anmelden.");
                }

                var idToken = doc.RootElement.GetProperty("id_token").GetString();

                // Liefert der Dienst einen neuen refresh token, diesen statt des alten speichern.
                if (doc.RootElement.TryGetProperty("refresh_token", out var rotated))
                {
                    var newRefresh = rotated.GetString();
                    if (!string.IsNullOrWhiteSpace(newRefresh))
                    {
                        // Only a non-blank rotated token replaces the stored one, and only then
                        // are settings saved and published.
                        SecureTokenStore.SetRefreshToken(newRefresh);
                        Settings.Default.Save();
                        SharedAgentPairing.Publish();
                    }
                }

                return (idToken, "");
            }
            catch (Exception ex)
            {
                MiveniaLog.Error("Firebase GetIdToken exception", ex);
                return (null, ex.Message);
            }
        }

        public static void ClearPairing()
        {
            // Clearing writes an empty token. Unlike the async methods, this method does not catch
            // exceptions.
            SecureTokenStore.SetRefreshToken("");
            Settings.Default.FirebaseEmail = "";
            Settings.Default.PairedClientId = "";
            Settings.Default.PairedLocationId = "";
            Settings.Default.DeviceId = "";
            Settings.Default.Save();
            SharedAgentPairing.Publish();
            MiveniaLog.Info("Pairing cleared.");
        }
    }
}
