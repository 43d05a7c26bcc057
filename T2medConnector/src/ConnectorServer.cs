/*
 * Runs a loopback HTTP service that answers in JSON, so a widget can learn which patient is open
 * and, when writing is allowed, create patients through an IPatientSource. Run accepts requests in
 * a blocking loop and hands each one to HandleAsync on the thread pool. HandleAsync routes the
 * request, turns exceptions into 502 or 500 error bodies and writes the JSON answer. A start link
 * reaches LaunchAsync, which records the server address and the patient id. ConnectAsync then
 * signs in at that address with a password grant, installs a FhirClient as the source and reads
 * the waiting patient. The shared fields are changed only under _gate, and remote calls run
 * outside the lock.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace SybeRo.T2med;

/// <summary>
/// The connector's loopback HTTP interface for the widget and for start links.
/// </summary>
public sealed class ConnectorServer
{
    /// <summary>
    /// Guards _iss, _launchPatient, _current and the writes to _source, which concurrent request
    /// tasks share; no await ever happens while the lock is held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// ConnectAsync answers 409 unless _openT2med is set, POST /patients answers 403 unless
    /// _allowWrite is set, and _t2demo is only reported by /health.
    /// </summary>
    private readonly bool _allowWrite, _t2demo, _openT2med;
    private readonly string _origin;
    /// <summary>
    /// Null until a source is passed in or ConnectAsync signs in; while it is null, /patients
    /// answers 409 and /launch only stores the link.
    /// </summary>
    private IPatientSource? _source;
    /// <summary>FHIR base URL and patient of the last start link.</summary>
    private string? _iss, _launchPatient;
    /// <summary>
    /// The patient last read by SetCurrentAsync, which GET /context serves; while it is null,
    /// /context answers 404.
    /// </summary>
    private Patient? _current;

    public ConnectorServer(IPatientSource? source, int port, bool allowWrite, bool t2demo, bool openT2med)
    {
        _source = source;
        Port = port;
        _allowWrite = allowWrite;
        _t2demo = t2demo;
        _openT2med = openT2med;
        _origin = $"http://127.0.0.1:{port}";
    }

    public int Port { get; }

    /// <summary>Serves until the process ends.</summary>
    public void Run()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(_origin + "/");
        listener.Start();
        while (true)
        {
            // GetContext blocks until a request arrives, and each request runs on its own task so
            // a slow remote call does not hold up the next one; nothing observes the discarded
            // task, so HandleAsync has to catch everything itself.
            var context = listener.GetContext();
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        int status; object body;
        // Any FhirException becomes 502, including the 404 that DemoClient throws for an unknown
        // id; so a start link naming patient 9 in demo mode is answered with 502 and that message.
        try { (status, body) = await RouteAsync(context.Request); }
        catch (FhirException ex) { (status, body) = (502, Error(ex.Message)); }
        catch (Exception ex) { (status, body) = (500, Error("Interner Fehler im T2med-Konnektor: " + ex.Message)); }

        try
        {
            // If writing fails, for example because the caller has already gone, the error is only
            // logged to stderr.
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        catch (Exception ex) { Console.Error.WriteLine("Antwort nicht gesendet: " + ex.Message); }
    }

    private async Task<(int, object)> RouteAsync(HttpListenerRequest request)
    {
        // Only the connector's own origin may call it, so a web page in the browser cannot.
        if (request.Headers["Origin"] != _origin)
            return (403, Error("Anfrage abgelehnt: fremde Herkunft."));

        // The route key is the method plus the path with trailing slashes removed, so "/health/"
        // matches "GET /health" and the query string is ignored; the bare path "/" becomes "GET "
        // and falls to 404.
        var route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/');
        switch (route)
        {
            case "GET /health":
                return (200, new { service = "t2med-connector", connected = _source != null, write = _allowWrite, t2demo = _t2demo });
            case "POST /oauth/connect":
                // ReadBody never throws on a bad body, and Text turns missing fields into empty
                // strings, so bad input shows up later as a refused sign-in or a bad link.
                return await ConnectAsync(ReadBody(request));
            case "POST /launch":
                return await LaunchAsync(Text(ReadBody(request), "url"));
            case "GET /context":
                lock (_gate)
                    return _current != null ? (200, ToJson(_current)) : (404, Error("Kein Patient in T2med geöffnet."));
            case "POST /patients":
                if (!_allowWrite) return (403, Error("Schreibzugriff auf T2med ist nicht freigegeben."));
                // The source is read once into a local, so the null check and the create call use
                // the same instance.
                var source = _source;
                if (source == null) return (409, Error("Nicht mit T2med verbunden."));
                var input = ReadBody(request);
                // Fields missing from the body reach the source as empty strings; nothing is
                // checked here.
                var created = await source.CreatePatientAsync(new Patient
                {
                    FirstName = Text(input, "firstName"),
                    LastName = Text(input, "lastName"),
                    BirthDate = Text(input, "birthDate")
                });
                return (201, ToJson(created));
            default:
                return (404, Error("Unbekannter Pfad."));
        }
    }

    /// <summary>
    /// Password grant at the T2med server named by the last start link; its token becomes the
    /// FHIR source.
    /// </summary>
    private async Task<(int, object)> ConnectAsync(JsonElement input)
    {
        if (!_openT2med) return (409, Error("Die Anmeldung ist nur ohne Demo- oder FHIR-Konfiguration möglich."));
        string? iss;
        // Sign-in needs an earlier /launch whose link carried an iss, because that is the only
        // place the server address comes from.
        lock (_gate) iss = _iss;
        if (iss == null) return (409, Error("Noch kein T2med-Server bekannt. Bitte zuerst in T2med T2demo starten."));

        // Credentials come straight from the request body, and any that are missing are sent as
        // empty strings.
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["client_id"] = Text(input, "clientId"),
            ["client_secret"] = Text(input, "clientSecret"),
            ["username"] = Text(input, "username"),
            ["password"] = Text(input, "password"),
        });
        string body; bool ok;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var response = await http.PostAsync(iss.TrimEnd('/') + "/oauth/token", form);
            body = await response.Content.ReadAsStringAsync();
            ok = response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (502, Error("T2med-Server nicht erreichbar: " + iss));
        }

        string? token = null, refusal = null;
        try
        {
            // A non-JSON body, or a success answer without access_token, leaves token empty and
            // ends in 401. The refusal prefers error_description over error, so
            // {"error":"invalid_grant"} alone is shown as invalid_grant.
            var root = JsonDocument.Parse(body).RootElement;
            token = ok ? Text(root, "access_token") : null;
            refusal = Text(root, "error_description") is { Length: > 0 } description ? description : Text(root, "error");
        }
        catch (JsonException) { }
        if (string.IsNullOrEmpty(token))
            return (401, Error("T2med-Anmeldung abgelehnt: " + (string.IsNullOrEmpty(refusal) ? "keine gültige Antwort" : refusal)));

        // The new client gets no context id and no CA file. Its constructor throws
        // ArgumentException if iss is not an absolute http or https URL, and HandleAsync turns
        // that into 500.
        var source = new FhirClient(iss, Text(input, "apiKey"), token!, "", null);
        string? waiting;
        // The new source and the pending patient are taken in one lock, so a launch running at the
        // same time is either picked up here or finds the new source itself.
        lock (_gate) { _source = source; waiting = _launchPatient; }
        // A start link that arrived before the sign-in is read now.
        if (waiting != null)
        {
            // A failed read is only logged, and the sign-in is still reported as connected.
            try { await SetCurrentAsync(source, waiting); }
            catch (FhirException ex) { Console.Error.WriteLine("T2med-Patient nicht gelesen: " + ex.Message); }
        }
        return (200, new { state = "connected" });
    }

    private async Task<(int, object)> LaunchAsync(string url)
    {
        // A link without a patient is refused with 400. A link that carries an iss replaces the
        // stored server address, and one without an iss keeps the previous address.
        var link = Deeplink.Parse(url);
        if (link?.Patient is not { } patientId) return (400, Error("Ungültiger T2demo-Startlink."));
        IPatientSource? source;
        lock (_gate)
        {
            if (link.Value.Iss != null) _iss = link.Value.Iss;
            _launchPatient = patientId;
            source = _source;
        }
        // With no source yet, the answer is 202, and ConnectAsync reads this patient after
        // sign-in.
        if (source == null) return (202, new { state = "waiting" });
        // A failed read propagates to HandleAsync as 502, and _current keeps the previous patient.
        return (200, ToJson(await SetCurrentAsync(source, patientId)));
    }

    private async Task<Patient> SetCurrentAsync(IPatientSource source, string id)
    {
        // _current changes only after a read succeeds.
        var patient = await source.ReadPatientAsync(id);
        lock (_gate) _current = patient;
        return patient;
    }

    /// <summary>
    /// The source's Id is exposed under the name externalId.
    /// </summary>
    private static object ToJson(Patient patient)
        => new { externalId = patient.Id, firstName = patient.FirstName, lastName = patient.LastName, birthDate = patient.BirthDate };

    private static object Error(string message) => new { error = message };

    /// <summary>An empty or broken body reads as an empty object.</summary>
    private static JsonElement ReadBody(HttpListenerRequest request)
    {
        // The body is always decoded as UTF-8, whatever charset the request declares.
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        try { return JsonDocument.Parse(reader.ReadToEnd()).RootElement; }
        catch (JsonException) { return JsonDocument.Parse("{}").RootElement; }
    }

    /// <summary>
    /// Returns "" for an element that is not an object, a missing property or a value that is not a
    /// string; for example, "birthDate": 19640812 reads as "".
    /// </summary>
    private static string Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    /// <summary>The "error" text of a connector answer, or null.</summary>
    internal static string? ReadError(string body)
    {
        // A body whose error field is missing or empty gives null, just like a body that is not
        // JSON.
        try { return Text(JsonDocument.Parse(body).RootElement, "error") is { Length: > 0 } error ? error : null; }
        catch (JsonException) { return null; }
    }
}
