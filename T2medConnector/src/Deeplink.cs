using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace SybeRo.T2med;

/// <summary>
/// The t2demo: start link that T2med opens from its device list: registered for the current
/// user, and handed from a second run of the program to the running connector.
/// </summary>
public static class Deeplink
{
    private const string Scheme = "t2demo";
    private const string CommandKey = @"Software\Classes\t2demo\shell\open\command";

    /// <summary>
    /// Writes HKCU\Software\Classes\t2demo; a command naming another program is left alone.
    /// </summary>
    public static void Register(int port)
    {
        var exe = Assembly.GetEntryAssembly()!.Location;
        using (var existing = Registry.CurrentUser.OpenSubKey(CommandKey))
        {
            var command = existing?.GetValue("") as string;
            if (!string.IsNullOrWhiteSpace(command) && !command!.StartsWith("\"" + exe + "\"", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Ein anderer T2demo-Handler ist registriert: " + command);
        }
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme))
        {
            key.SetValue("", "URL:T2demo");
            key.SetValue("URL Protocol", "");
        }
        using var open = Registry.CurrentUser.CreateSubKey(CommandKey);
        open.SetValue("", $"\"{exe}\" --port {port} \"%1\"");
    }

    /// <summary>
    /// Posts the link to the connector on the port; see Program for the exceptions it reports.
    /// </summary>
    public static void Deliver(string url, int port)
    {
        if (Parse(url)?.Patient is null)
            throw new InvalidOperationException("Ungültiger T2demo-Startlink: " + url);

        var origin = $"http://127.0.0.1:{port}";
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("Origin", origin);
        using var content = new StringContent(JsonSerializer.Serialize(new { url }), Encoding.UTF8, "application/json");
        HttpResponseMessage response;
        try { response = http.PostAsync(origin + "/launch", content).GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new IOException("T2med-Konnektor nicht erreichbar.", ex);
        }
        using (response)
        {
            if (response.IsSuccessStatusCode) return;
            var error = ConnectorServer.ReadError(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()) ?? $"HTTP {(int)response.StatusCode}";
            if ((int)response.StatusCode == 502) throw new FhirException(502, error);
            throw new InvalidOperationException(error);
        }
    }

    /// <summary>
    /// Reads t2demo://launch?iss=…&amp;patient=…; null for a link of another scheme. Missing
    /// parameters stay null.
    /// </summary>
    public static (string? Iss, string? Patient)? Parse(string url)
    {
        if (!url.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase)) return null;
        string? iss = null, patient = null;
        var query = url.IndexOf('?') is var start and >= 0 ? url.Substring(start + 1) : "";
        foreach (var part in query.Split('&'))
        {
            var pair = part.Split(new[] { '=' }, 2);
            var value = pair.Length == 2 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "";
            if (value.Length == 0) continue;
            if (pair[0] == "iss") iss = value;
            else if (pair[0] == "patient") patient = value;
        }
        return (iss, patient);
    }
}
