/*
 * Runs the connector executable under mono with HOME pointed at a temp folder, so mono's registry
 * files land there, and drives it over HTTP on loopback. StartConnectorAsync and StartStandInAsync
 * launch long-lived servers and poll them through WaitForAsync until they answer. Run starts a
 * short-lived second instance the way a start link would, and returns its exit code and stderr.
 * Every long-lived process goes into _processes, which Dispose kills before deleting the temp
 * HOME. Each test uses its own connector ports, and the FHIR tests first start the server built
 * from stubs.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;

namespace TalnoFen.Tests;

/// <summary>
/// The connector as the widget and T2med start it: under mono, with its registry in a temp HOME;
/// T2med's server is the stand-in from stubs/.
/// </summary>
public sealed class ConnectorTests : IDisposable
{
    /// <summary>
    /// StandInBase repeats this port inside its URL, so changing one means changing the other.
    /// </summary>
    private const int StandInPort = 8794;
    private const string StandInBase = "http://127.0.0.1:8794/fhir";
    private readonly string _home = Directory.CreateTempSubdirectory("t2med-home").FullName;
    private readonly List<Process> _processes = new();

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
        Directory.Delete(_home, true);
    }

    private static string Exe => Path.Combine(Repo.Output("T2medConnector", "net48"), "T2medConnector.exe");

    /// <summary>
    /// Copying the dictionary leaves the caller's own dictionary untouched. HOME is assigned after
    /// the copy, so it overrides any HOME passed in.
    /// </summary>
    private Dictionary<string, string> Env(Dictionary<string, string>? more = null)
        => new(more ?? new()) { ["HOME"] = _home };

    /// <summary>Starts the connector as a server and waits for its health check.</summary>
    private async Task StartConnectorAsync(int port, string args, Dictionary<string, string>? env = null)
    {
        // The process is registered before the wait, so Dispose kills it even if the health check
        // never succeeds.
        _processes.Add(Repo.Start("mono", $"\"{Exe}\" --port {port} {args}", env: Env(env)));
        await WaitForAsync(() => SendAsync(port, HttpMethod.Get, "health"));
    }

    private async Task StartStandInAsync()
    {
        _processes.Add(Repo.Start("dotnet", $"\"{Path.Combine(Repo.Output("stubs/T2medServer", "net10.0"), "T2medServer.dll")}\" --port {StandInPort}"));
        using var http = new HttpClient();
        await WaitForAsync(() => http.GetAsync(StandInBase + "/Patient/1001"));
    }

    private static async Task WaitForAsync(Func<Task<HttpResponseMessage>> request)
    {
        for (var i = 0; ; i++)
        {
            // Any response counts as ready, even an error status. Only HttpRequestException is
            // retried, and only while i is below 100. Failures 0 through 99 each wait 200 ms,
            // about 20 seconds in all, and the exception on the 101st attempt escapes and fails
            // the test.
            try { (await request()).Dispose(); return; }
            catch (HttpRequestException) when (i < 100) { await Task.Delay(200); }
        }
    }

    /// <summary>A second run of the program, as T2med starts it with a start link.</summary>
    private (int ExitCode, string Error) Run(string args)
    {
        using var process = Repo.Start("mono", $"\"{Exe}\" {args}", env: Env());
        // Reading stderr starts before the wait, so a full stderr pipe cannot block the process.
        // The result is taken only after it has exited.
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(30000));
        return (process.ExitCode, error.Result);
    }

    private static async Task<HttpResponseMessage> SendAsync(int port, HttpMethod method, string path, object? body = null, string? origin = null)
    {
        using var http = new HttpClient();
        var request = new HttpRequestMessage(method, $"http://127.0.0.1:{port}/{path}");
        // Without an explicit origin, the request claims the connector's own loopback address,
        // which the tests expect to be accepted.
        request.Headers.TryAddWithoutValidation("Origin", origin ?? $"http://127.0.0.1:{port}");
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return await http.SendAsync(request);
    }

    private static async Task<JsonElement> ContextAsync(int port)
    {
        using var response = await SendAsync(port, HttpMethod.Get, "context");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private static readonly object NewPatient = new { firstName = "Jan", lastName = "Meier", birthDate = "1999-02-02" };

    [Fact]
    public async Task DemoStartLinkSetsTheCurrentPatient()
    {
        await StartConnectorAsync(8791, "--demo");
        using (var health = await SendAsync(8791, HttpMethod.Get, "health"))
            Assert.Contains("\"service\":\"t2med-connector\"", await health.Content.ReadAsStringAsync());

        // The second run hands the link to the connector already listening on 8791 and exits with
        // 0. The context then names patient 2.
        Assert.Equal(0, Run("--port 8791 t2demo://launch?patient=2").ExitCode);
        var context = await ContextAsync(8791);
        Assert.Equal("2", context.GetProperty("externalId").GetString());
        Assert.Equal("Mustermann", context.GetProperty("lastName").GetString());

        // An unknown patient number makes the run exit with 1 and print a German error message on
        // stderr.
        var unknown = Run("--port 8791 t2demo://launch?patient=99");
        Assert.Equal(1, unknown.ExitCode);
        Assert.Contains("T2med-Start fehlgeschlagen", unknown.Error);
    }

    [Fact]
    public async Task DemoWritesAndRefusesForeignOrigins()
    {
        await StartConnectorAsync(8791, "--demo");
        using (var created = await SendAsync(8791, HttpMethod.Post, "patients", NewPatient))
        {
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            Assert.Contains("\"externalId\":\"4\"", await created.Content.ReadAsStringAsync());
        }
        using var foreign = await SendAsync(8791, HttpMethod.Get, "health", origin: "https://example.org");
        Assert.Equal(HttpStatusCode.Forbidden, foreign.StatusCode);
    }

    /// <summary>
    /// Switches the connector to FHIR mode against StandInBase. The same token and key are later
    /// sent straight to that server to check the write.
    /// </summary>
    private static Dictionary<string, string> FhirEnv() => new()
    {
        ["T2MED_FHIR_BASE_URL"] = StandInBase,
        ["T2MED_API_KEY"] = "local-api-key",
        ["T2MED_OAUTH_TOKEN"] = "local-fixed-token",
        ["T2MED_CONTEXT_ID"] = "praxis-1"
    };

    [Fact]
    public async Task FhirModeReadsLinkedPatientAndWritesOnlyWhenEnabled()
    {
        await StartStandInAsync();
        await StartConnectorAsync(8792, "", FhirEnv());
        Assert.Equal(0, Run("--port 8792 t2demo://launch?patient=1002").ExitCode);
        Assert.Equal("Becker", (await ContextAsync(8792)).GetProperty("lastName").GetString());
        // Without --enable-write, creating a patient is forbidden even though reading the linked
        // patient works.
        using (var refused = await SendAsync(8792, HttpMethod.Post, "patients", NewPatient))
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

        await StartConnectorAsync(8793, "--enable-write", FhirEnv());
        using var created = await SendAsync(8793, HttpMethod.Post, "patients", NewPatient);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("externalId").GetString();

        // Reads the new patient directly from the server built from stubs, which proves that the
        // write reached it and not just the connector.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("Authorization", "Bearer local-fixed-token");
        http.DefaultRequestHeaders.Add("X-Api-Key", "local-api-key");
        Assert.Contains("\"family\":\"Meier\"", await http.GetStringAsync($"{StandInBase}/Patient/{id}"));
    }

    [Fact]
    public void MissingCaFileExitsWithTwo()
    {
        var env = FhirEnv();
        env["T2MED_CA_FILE"] = Path.Combine(_home, "missing-ca.pem");
        // The CA file path does not exist, and startup must end with exit code 2. This process is
        // not in _processes, so the using disposes it.
        using var process = Repo.Start("mono", $"\"{Exe}\" --port 8792", env: Env(env));
        Assert.True(process.WaitForExit(30000));
        Assert.Equal(2, process.ExitCode);
    }

    [Fact]
    public async Task T2demoRegistersWaitsForLinkAndConnectsWithTheWidgetsClient()
    {
        await StartStandInAsync();
        await StartConnectorAsync(T2medConnectorClient.Port, "--t2demo");
        // Mono keeps registry values as XML files under HOME, so the registered command is
        // HTML-encoded, and the expected text is encoded the same way.
        var command = File.ReadAllText(Path.Combine(_home, ".mono/registry/CurrentUser/software/classes/t2demo/shell/open/command/values.xml"));
        Assert.Contains(WebUtility.HtmlEncode($"\"{Exe}\" --port 8773 \"%1\""), command);

        // Without a sign-in the link is only remembered (202).
        Assert.Equal(0, Run($"t2demo://launch?iss={StandInBase}&patient=1001").ExitCode);
        using (var none = await SendAsync(8773, HttpMethod.Get, "context"))
            Assert.Equal(HttpStatusCode.NotFound, none.StatusCode);

        // A wrong password makes the client throw with the connector's German error message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => T2medConnectorClient.ConnectDirectAsync("", "praxis", "falsch", apiKey: "local-api-key"));
        Assert.Contains("Benutzername oder Passwort falsch", refused.Message);

        await T2medConnectorClient.ConnectDirectAsync("", "praxis", "geheim", apiKey: "local-api-key");
        Assert.True((await T2medConnectorClient.GetHealthAsync()).GetProperty("connected").GetBoolean());
        // After sign-in, the link remembered for 1001 becomes the context without the link being
        // run again.
        Assert.Equal("1001", (await ContextAsync(8773)).GetProperty("externalId").GetString());
    }

    [Fact]
    public void RegisterLeavesAForeignHandlerAlone()
    {
        var key = Path.Combine(_home, ".mono/registry/CurrentUser/software/classes/t2demo/shell/open/command");
        Directory.CreateDirectory(key);
        var foreign = "<values>\n<value name=\"\"\ntype=\"string\">&quot;C:\\Tools\\Other.exe&quot; &quot;%1&quot;</value>\n</values>\n";
        File.WriteAllText(Path.Combine(key, "values.xml"), foreign);

        // Registration fails with exit code 1 and leaves the other program's handler file byte for
        // byte as it was.
        Assert.Equal(1, Run("--register").ExitCode);
        Assert.Equal(foreign, File.ReadAllText(Path.Combine(key, "values.xml")));
    }
}
