/*
 * Talks over HTTP to a connector service on a fixed loopback port. The health query returns the
 * parsed JSON body, and a direct sign-in posts the credentials as JSON. The sign-in succeeds only
 * when the reply reports state "connected". Each call builds its own short-lived client that sends
 * an Origin header. Failed replies raise InvalidOperationException with the server's error text,
 * or with the status code when the body has no error text.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TalnoFen;

internal static class T2medConnectorClient
{
    public const int Port = 8773;
    private static readonly Uri Base = new($"http://127.0.0.1:{Port}/");
    private static readonly string Origin = $"http://127.0.0.1:{Port}";

    public static async Task<JsonElement> GetHealthAsync()
    {
        using var http = CreateClient();
        using var response = await http.GetAsync("health");
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ReadError(body) ?? $"T2med-Konnektor HTTP {(int)response.StatusCode}");
        using var doc = JsonDocument.Parse(body);
        // Clone detaches the element from the document that the using statement disposes, so the
        // returned value stays valid after the method returns.
        return doc.RootElement.Clone();
    }

    public static async Task ConnectDirectAsync(
        string clientSecret,
        string username,
        string password,
        string clientId = "t2demo",
        string apiKey = "")
    {
        if (string.IsNullOrWhiteSpace(username))
            throw new InvalidOperationException("T2med-Benutzer fehlt.");

        // A blank clientId falls back to "t2demo", a null apiKey becomes empty, and the password
        // is sent untrimmed.
        var payload = new
        {
            clientSecret = clientSecret.Trim(),
            username = username.Trim(),
            password = password ?? "",
            clientId = string.IsNullOrWhiteSpace(clientId) ? "t2demo" : clientId.Trim(),
            apiKey = apiKey?.Trim() ?? "",
            mode = "direct"
        };

        using var http = CreateClient();
        using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using var response = await http.PostAsync("oauth/connect", content);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ReadError(body) ?? $"Anmeldung fehlgeschlagen (HTTP {(int)response.StatusCode}).");
        using var doc = JsonDocument.Parse(body);
        // A success status alone is not enough: any body without state "connected" still throws
        // below.
        if (doc.RootElement.TryGetProperty("state", out var state) && state.GetString() == "connected")
            return;
        throw new InvalidOperationException("T2med hat die Anmeldung nicht bestätigt.");
    }

    private static HttpClient CreateClient()
    {
        var http = new HttpClient { BaseAddress = Base, Timeout = TimeSpan.FromSeconds(45) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("Origin", Origin);
        return http;
    }

    /// <summary>
    /// Gives the body's "error" property, or null when the body is not JSON or has no such
    /// property, so callers fall back to a status-code message.
    /// </summary>
    private static string? ReadError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err))
                return err.GetString();
        }
        catch { }
        return null;
    }
}
