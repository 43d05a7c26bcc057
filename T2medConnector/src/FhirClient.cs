/*
 * Talks to a FHIR R4 server in JSON, reading a Patient by id and creating one from first name,
 * last name and birth date. The constructor checks the base URL, can pin trust to a CA file, and
 * sets the Accept, bearer, API-key and context headers on one HttpClient that every call reuses.
 * Both calls pass the answer to ReadResourceAsync. It maps the first name entry onto the
 * connector's Patient, or throws FhirException carrying the server's diagnostics.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace SybeRo.T2med;

/// <summary>
/// Reads and creates patients through T2med's FHIR R4 interface (JSON).
/// </summary>
public sealed class FhirClient : IPatientSource
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public FhirClient(string baseUrl, string apiKey, string oauthToken, string contextId, string? caFile)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException($"T2MED_FHIR_BASE_URL ist keine gültige http- oder https-Adresse: {baseUrl}");
        _baseUrl = baseUrl.TrimEnd('/');

        var handler = new HttpClientHandler();
        if (!string.IsNullOrEmpty(caFile))
        {
            X509Certificate2 ca;
            // Read and certificate errors are rethrown as IOException naming the file, with the
            // original error kept as the inner exception.
            try { ca = new X509Certificate2(File.ReadAllBytes(caFile)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                throw new IOException($"CA-Datei nicht lesbar: {caFile}", ex);
            }
            // A certificate the system already accepts passes unchanged; only certificates with
            // policy errors are tried against the CA file.
            handler.ServerCertificateCustomValidationCallback = (_, cert, _, errors) => errors == SslPolicyErrors.None || EndsInCa(cert, ca, errors);
        }

        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/fhir+json");
        // An empty token, key or context id leaves that header out entirely rather than sending it
        // empty.
        if (!string.IsNullOrEmpty(oauthToken)) _http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + oauthToken);
        if (!string.IsNullOrEmpty(apiKey)) _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Api-Key", apiKey);
        if (!string.IsNullOrEmpty(contextId)) _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Context-Id", contextId);
    }

    public async Task<Patient> ReadPatientAsync(string id)
    {
        // The id is escaped, so a slash or question mark in it stays inside the one path segment.
        using var response = await _http.GetAsync($"{_baseUrl}/Patient/{Uri.EscapeDataString(id)}");
        return await ReadResourceAsync(response);
    }

    public async Task<Patient> CreatePatientAsync(Patient patient)
    {
        // Serializes to a FHIR Patient with one name entry holding one given name; empty fields
        // are sent as empty strings.
        var resource = new
        {
            resourceType = "Patient",
            name = new[] { new { family = patient.LastName, given = new[] { patient.FirstName } } },
            birthDate = patient.BirthDate
        };
        using var content = new StringContent(JsonSerializer.Serialize(resource), Encoding.UTF8, "application/fhir+json");
        using var response = await _http.PostAsync($"{_baseUrl}/Patient", content);
        return await ReadResourceAsync(response);
    }

    /// <summary>
    /// Maps a Patient resource to the connector's patient; a non-success answer throws with the
    /// OperationOutcome's diagnostics, or the status when there are none.
    /// </summary>
    private static async Task<Patient> ReadResourceAsync(HttpResponseMessage response)
    {
        // The body is parsed before the status is checked, so an error answer can still supply
        // diagnostics; a body that is not JSON leaves root at its default, Undefined kind.
        var body = await response.Content.ReadAsStringAsync();
        JsonElement root = default;
        try { root = JsonDocument.Parse(body).RootElement; } catch (JsonException) { }
        if (!response.IsSuccessStatusCode)
        {
            string? diagnostics = null;
            // Only the diagnostics of the first issue are used; without any, the message carries
            // the numeric status, such as 404.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("issue", out var issues) && issues.GetArrayLength() > 0
                && issues[0].TryGetProperty("diagnostics", out var text))
                diagnostics = text.GetString();
            throw new FhirException((int)response.StatusCode, diagnostics ?? $"T2med FHIR HTTP {(int)response.StatusCode}");
        }
        // A success answer whose body is empty, an array or not JSON also throws, carrying the
        // success status.
        if (root.ValueKind != JsonValueKind.Object)
            throw new FhirException((int)response.StatusCode, "T2med hat keinen Patienten geliefert.");

        var patient = new Patient
        {
            Id = Text(root, "id"),
            BirthDate = Text(root, "birthDate")
        };
        // Only the first name entry and its first given name are read; without them, the names are
        // not set here.
        if (root.TryGetProperty("name", out var names) && names.ValueKind == JsonValueKind.Array && names.GetArrayLength() > 0)
        {
            patient.LastName = Text(names[0], "family");
            if (names[0].TryGetProperty("given", out var given) && given.ValueKind == JsonValueKind.Array && given.GetArrayLength() > 0)
                patient.FirstName = given[0].GetString() ?? "";
        }
        return patient;
    }

    /// <summary>
    /// A missing property, or one that is not a string, gives "".
    /// </summary>
    private static string Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    /// <summary>
    /// Accepts a certificate whose chain ends in the configured CA; a name mismatch still fails.
    /// </summary>
    private static bool EndsInCa(X509Certificate2 cert, X509Certificate2 ca, SslPolicyErrors errors)
    {
        // A host name mismatch is refused even when the chain ends in the CA, and so is a missing
        // certificate.
        if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0 || cert == null) return false;
        using var chain = new X509Chain();
        // Putting the CA in ExtraStore and allowing an unknown authority lets the chain build up
        // to a CA that is not in the system store; revocation is not checked.
        chain.ChainPolicy.ExtraStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
        // The last chain element must be the configured CA itself, compared by thumbprint, so a
        // chain that ends in some other unknown root is refused.
        return chain.Build(cert) && chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Thumbprint == ca.Thumbprint;
    }
}
