/*
 * Writes the current cloud pairing (API key, refresh token, client, location and device ids,
 * source system and a local API token) as DPAPI-encrypted JSON for a local agent, registers the
 * agent's start script in the user's Run key and launches it, then talks to that agent over
 * loopback HTTP. Publish is the central step: each HTTP helper calls it first while the cached
 * local token is still empty, so the Bearer token it sends is the one Publish stored. The static
 * fields localToken and lastJson are shared across all calls. The configured source value decides
 * whether the pairing is removed, only stored, or stored and started.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace TalnoFen;

/// Übergibt nach dem Firebase-Pairing die Cloud-Zugangsdaten und den
/// DPAPI-geschützten Refresh-Token an den PVS-Agenten.
public static class SharedAgentPairing
{
    /// <summary>
    /// Per-user folder for the encrypted pairing file; Publish creates it before each write check.
    /// </summary>
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Mivenia", "PvsAgent");
    /// <summary>
    /// Holds Base64 text of UTF-8 JSON protected with DPAPI CurrentUser scope, so only the same
    /// Windows user can decrypt it.
    /// </summary>
    private static readonly string StorePath = Path.Combine(DirectoryPath, "credentials.dpapi");
    /// <summary>
    /// Cached for the process lifetime; empty means not yet loaded, which makes every HTTP helper
    /// call Publish first.
    /// </summary>
    private static string localToken = "";
    /// <summary>
    /// The JSON last written by this process; reset on unpairing so a later pairing always rewrites
    /// the file.
    /// </summary>
    private static string lastJson = "";

    /// <summary>
    /// Prefers the PvsAgent folder next to the executable when its start script exists there;
    /// otherwise falls back to the project-root layout.
    /// </summary>
    private static string AgentDirectory
    {
        get
        {
            var installed = Path.Combine(AppContext.BaseDirectory, "PvsAgent");
            if (File.Exists(Path.Combine(installed, "StartAgent.ps1"))) return installed;

            // `dotnet run` oder Visual Studio: Skripte liegen beim Projektstamm, drei Ebenen über bin/<Konfiguration>/<Framework>/.
            return Path.GetFullPath(Path.Combine(
                AppContext.BaseDirectory, "..", "..", "..", "PvsAgent"));
        }
    }

    public static void Publish()
    {
        try
        {
            // Opens or creates the per-user Run key, whose values Windows starts at this user's
            // logon.
            using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
            // Unpaired, or a source that keeps no pairing: delete the file and the autostart entry
            // so the agent gets no stale credentials.
            if (!StoresPairing(Properties.Settings.Default.PVS)
                || !FirebaseAuthService.IsPaired)
            {
                if (File.Exists(StorePath)) File.Delete(StorePath);
                // Passing false makes a missing value a no-op instead of an exception.
                run.DeleteValue("MiveniaPvsAgent", false);
                lastJson = "";
                return;
            }

            // Lokalen API-Token aus der bestehenden Ablage übernehmen oder neu erzeugen.
            if (string.IsNullOrEmpty(localToken))
            {
                // Reuses the token from an earlier file so the agent and this app keep agreeing
                // across restarts.
                if (File.Exists(StorePath))
                {
                    try
                    {
                        // Any failure here (bad Base64, data protected for another user, invalid
                        // JSON, missing localApiToken) is swallowed and a new token is generated
                        // below.
                        var old = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                            Convert.FromBase64String(File.ReadAllText(StorePath)), null,
                            DataProtectionScope.CurrentUser));
                        using var doc = JsonDocument.Parse(old);
                        localToken = doc.RootElement.GetProperty("localApiToken").GetString() ?? "";
                    }
                    catch { }
                }
                // 32 random bytes become 64 uppercase hex characters.
                if (string.IsNullOrEmpty(localToken)) localToken =
                    Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            }

            // Property names of the anonymous object become the JSON keys as written; the refresh
            // token is read fresh on each call, so a renewed token changes the JSON.
            var json = JsonSerializer.Serialize(new
            {
                slug = "meltera",
                apiKey = Properties.Settings.Default.FirebaseApiKey,
                refreshToken = SecureTokenStore.GetRefreshToken(),
                clientId = Properties.Settings.Default.PairedClientId,
                locationId = Properties.Settings.Default.PairedLocationId,
                deviceId = Properties.Settings.Default.DeviceId,
                pvs = AgentSource(Properties.Settings.Default.PVS),
                localApiToken = localToken
            });
            Directory.CreateDirectory(DirectoryPath);
            // Skips encryption and writing when nothing changed since the last write; the first
            // call in a process always writes, because lastJson starts empty.
            if (lastJson != json)
            {
                var protectedJson = Convert.ToBase64String(ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser));
                // Writing to a temp file and then moving it with overwrite keeps a half-written
                // file from appearing at the final path.
                File.WriteAllText(StorePath + ".tmp", protectedJson);
                File.Move(StorePath + ".tmp", StorePath, true);
                lastJson = json;
            }

            // A source accepted by StoresPairing but not by StartsPvsAgent keeps the file but
            // loses the autostart entry.
            if (!StartsPvsAgent(Properties.Settings.Default.PVS))
            {
                run.DeleteValue("MiveniaPvsAgent", false); return;
            }

            // Über PowerShell starten, damit eine `.ps1`-Zuordnung zum Editor
            // das Skript nicht nur öffnet.
            var script = Path.Combine(AgentDirectory, "StartAgent.ps1");
            // Without the script the credentials stay written and the Run value is left untouched.
            if (!File.Exists(script))
            {
                MiveniaLog.Warn("PVS Agent fehlt im Installationspaket.");
                return;
            }
            // The same command line is stored for logon and started now; every Publish call that
            // gets this far starts the script again.
            run.SetValue("MiveniaPvsAgent",
                $"powershell.exe -NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"{script}\"");
            // UseShellExecute must be false for CreateNoWindow to take effect.
            Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"{script}\"")
            { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
        }
        catch (Exception ex)
        {
            // Every failure ends here; callers get no exception and cannot tell whether the file
            // was written.
            MiveniaLog.Error("Agent-Pairing konnte nicht gespeichert werden", ex);
        }
    }

    public static bool UsesPvsAgent(string pvs) => pvs == "dens";
    public static bool StartsPvsAgent(string pvs) =>
        pvs == "dens" || pvs == "dampsoft_dswin";
    /// <summary>
    /// Renames the one compound source value for the agent; every other value, empty included,
    /// passes through unchanged.
    /// </summary>
    public static string AgentSource(string pvs) =>
        pvs == "dampsoft_dswin" ? "dampsoft" : pvs;
    public static bool StoresPairing(string pvs) =>
        pvs == "dens" || pvs == "t2med" || pvs == "dampsoft_dswin";

    /// <summary>
    /// Both are reset at the start of each ReadContext call and filled only by it.
    /// </summary>
    public static string? LastDocumentStatus { get; private set; }
    public static string? LastContextError { get; private set; }

    /// <summary>
    /// Throws HttpRequestException on a non-success status and on connection failures; an 8-second
    /// timeout surfaces as a cancellation exception.
    /// </summary>
    public static async Task<JsonElement> GetSyncStatusAsync()
    {
        if (string.IsNullOrEmpty(localToken)) Publish();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", localToken);
        using var response = await http.GetAsync("http://127.0.0.1:8772/status");
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // Clone is required because the root element becomes invalid once the document is
        // disposed.
        return document.RootElement.Clone();
    }

    public static async Task StartInitialSyncAsync()
    {
        if (string.IsNullOrEmpty(localToken)) Publish();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", localToken);
        // Posts an empty JSON object; on success the body is not read at all.
        using var response = await http.PostAsync("http://127.0.0.1:8772/initial-sync",
            new StringContent("{}", Encoding.UTF8, "application/json"));
        if (!response.IsSuccessStatusCode)
        {
            // Expects a JSON body with an "error" string; a non-JSON body throws JsonException and
            // a missing property throws KeyNotFoundException instead.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            throw new InvalidOperationException(document.RootElement.GetProperty("error").GetString());
        }
        MiveniaLog.Info("Initialer Patienten-Sync im Widget gestartet.");
    }

    /// <summary>
    /// A null argument reads the current mapping with GET; otherwise POST sends {"choices": …}. The
    /// 340-second timeout lets a long agent operation finish.
    /// </summary>
    public static async Task<JsonElement> ProviderMappingAsync(object? choices = null)
    {
        if (string.IsNullOrEmpty(localToken)) Publish();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(340) };
        http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", localToken);
        using var response = choices == null
            ? await http.GetAsync("http://127.0.0.1:8772/provider-mapping")
            : await http.PostAsync("http://127.0.0.1:8772/provider-mapping",
                new StringContent(JsonSerializer.Serialize(new { choices }),
                    Encoding.UTF8, "application/json"));
        // The body is parsed before the status check, so any response, error or not, must be JSON.
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                document.RootElement.GetProperty("error").GetString());
        return document.RootElement.Clone();
    }

    /// Liest den authentifizierten, lokalen PVS-Patientenkontext (`GET /context`).
    public static PvsPatientHint ReadContext()
    {
        // Synchronous: it blocks the calling thread on the HTTP call and never throws, reporting
        // problems through LastContextError and an empty or partly filled hint.
        var hint = new PvsPatientHint();
        LastDocumentStatus = null;
        LastContextError = null;
        try
        {
            if (string.IsNullOrEmpty(localToken)) Publish();
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", localToken);
            using var response = http.GetAsync("http://127.0.0.1:8772/context")
                .GetAwaiter().GetResult();
            using var document = JsonDocument.Parse(
                response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            if (!response.IsSuccessStatusCode)
            {
                // Prefers the agent's own error text and falls back to a fixed message when it is
                // missing or blank.
                LastContextError = document.RootElement
                    .TryGetProperty("error", out var error)
                    ? error.GetString() : null;
                if (string.IsNullOrWhiteSpace(LastContextError))
                    LastContextError = "DENS-Patientenkontext nicht erreichbar. Bitte Konnektor und DENSoffice prüfen.";
                return hint;
            }
            // A missing externalId throws and ends in the catch block with the generic message,
            // even when the agent answered.
            hint.ExtId = document.RootElement.GetProperty("externalId").GetString();
            if (document.RootElement.TryGetProperty("firstName", out var first))
                hint.FirstName = first.GetString();
            if (document.RootElement.TryGetProperty("lastName", out var last))
                hint.LastName = last.GetString();
            // A blank id still returns any names and document status read alongside it.
            if (string.IsNullOrWhiteSpace(hint.ExtId))
                LastContextError =
                    "Kein DENS-Patient erkannt. Bitte zuerst die Patientenakte in DENSoffice öffnen und erneut versuchen.";
            // Document status is read only when "documents" is an object that has a "status"
            // property.
            if (document.RootElement.TryGetProperty("documents", out var docs) &&
                docs.ValueKind == JsonValueKind.Object &&
                docs.TryGetProperty("status", out var status))
                LastDocumentStatus = status.GetString();
        }
        catch (Exception ex)
        {
            // Covers timeouts, refused connections, non-JSON bodies and missing required
            // properties alike.
            LastContextError =
                "DENS-Patientenkontext nicht erreichbar. Bitte Konnektor und DENSoffice prüfen.";
            MiveniaLog.Warn("PVS-Patientenkontext nicht verfügbar: " + ex.Message);
        }
        return hint;
    }
}
