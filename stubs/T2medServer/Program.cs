// Stand-in for T2med's server (its FHIR R4 interface and OAuth token endpoint), which cannot be
// had here. Serves http://127.0.0.1:<port>/fhir with the users, keys and patients of
// t2med-data.json beside it; created patients live until the process ends.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = 8780;
for (var i = 0; i + 1 < args.Length; i++)
    if (args[i] == "--port") port = int.Parse(args[i + 1]);

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "t2med-data.json")))!;
var patients = data["patients"]!.AsArray().Select(p => p!.DeepClone()).ToList();
var tokens = new HashSet<string> { (string)data["token"]! };
var gate = new object();

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/fhir/");
listener.Start();
Console.WriteLine($"T2med-Server (Stand-in): http://127.0.0.1:{port}/fhir");
while (true)
{
    var context = listener.GetContext();
    _ = Task.Run(() =>
    {
        int status; JsonNode body;
        lock (gate) (status, body) = Handle(context.Request);
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/fhir+json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    });
}

(int, JsonNode) Handle(HttpListenerRequest request)
{
    var path = request.Url!.AbsolutePath["/fhir/".Length..].TrimEnd('/');
    var input = new StreamReader(request.InputStream).ReadToEnd();
    if (request.HttpMethod == "POST" && path == "oauth/token")
    {
        var form = input.Split('&').Select(part => part.Split('=', 2))
            .ToDictionary(pair => pair[0], pair => pair.Length == 2 ? WebUtility.UrlDecode(pair[1]) : "");
        var user = data["users"]!.AsArray().FirstOrDefault(u =>
            (string?)u!["username"] == form.GetValueOrDefault("username") && (string?)u!["password"] == form.GetValueOrDefault("password"));
        // Any grant_type other than password gets invalid_grant in this stub, whereas RFC 6749
        // answers an unsupported grant type with unsupported_grant_type.
        if (form.GetValueOrDefault("grant_type") != "password" || user == null)
            return (400, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Benutzername oder Passwort falsch." });
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        // Tokens never expire in this stub even though the answer states expires_in 3600; under
        // OAuth 2.0 that value is the token's lifetime in seconds.
        tokens.Add(token);
        return (200, new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 });
    }

    var bearer = request.Headers["Authorization"] is { } auth && auth.StartsWith("Bearer ") ? auth["Bearer ".Length..] : "";
    var contextId = request.Headers["X-Context-Id"];
    if (!tokens.Contains(bearer) || request.Headers["X-Api-Key"] != (string?)data["apiKey"]
        || (contextId != null && contextId != (string?)data["contextId"]))
        return (401, Outcome("Nicht angemeldet: Token, API-Key oder Kontext ungültig."));

    if (request.HttpMethod == "GET" && path.StartsWith("Patient/"))
    {
        var patient = patients.FirstOrDefault(p => (string?)p["id"] == path["Patient/".Length..]);
        return patient == null ? (404, Outcome($"Patient {path["Patient/".Length..]} nicht gefunden.")) : (200, Resource(patient));
    }
    if (request.HttpMethod == "POST" && path == "Patient")
    {
        var resource = JsonNode.Parse(input)!;
        var name = resource["name"]?[0];
        var patient = new JsonObject
        {
            ["id"] = (patients.Max(p => int.Parse((string)p["id"]!)) + 1).ToString(),
            ["firstName"] = (string?)name?["given"]?[0] ?? "",
            ["lastName"] = (string?)name?["family"] ?? "",
            ["birthDate"] = (string?)resource["birthDate"] ?? ""
        };
        patients.Add(patient);
        return (201, Resource(patient));
    }
    return (404, Outcome("Unbekannte Ressource."));
}

static JsonNode Resource(JsonNode patient) => new JsonObject
{
    ["resourceType"] = "Patient",
    ["id"] = (string?)patient["id"],
    ["name"] = new JsonArray(new JsonObject { ["family"] = (string?)patient["lastName"], ["given"] = new JsonArray((string?)patient["firstName"]) }),
    ["birthDate"] = (string?)patient["birthDate"]
};

static JsonNode Outcome(string diagnostics) => new JsonObject
{
    ["resourceType"] = "OperationOutcome",
    ["issue"] = new JsonArray(new JsonObject { ["severity"] = "error", ["code"] = "processing", ["diagnostics"] = diagnostics })
};
