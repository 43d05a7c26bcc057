using SybeRo.T2med;

namespace T2medConnector;

public static class Program
{
    public static int Main(string[] args)
    {
        var port = 8773; var demo = false; var write = false; var t2demo = false; var register = false; string? url = null;
        for (int i = 0; i < args.Length; i++)
        {
            // A trailing --port with no value after it is skipped, so the port stays 8773.
            if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
            else if (args[i] == "--enable-write") write = true;
            else if (args[i] == "--demo") demo = true;
            else if (args[i] == "--t2demo") t2demo = true;
            else if (args[i] == "--register") register = true;
            else if (args[i].StartsWith("t2demo://", StringComparison.OrdinalIgnoreCase)) url = args[i];
        }
        // --register wins over a start-link URL, and both paths return before any server is
        // created.
        try
        {
            if (register) { Deeplink.Register(port); Console.WriteLine("T2demo-Startlink registriert. In T2med: Geraeteliste > T2demo starten."); return 0; }
            if (url is not null) { Deeplink.Deliver(url, port); return 0; }
        }
        catch (Exception ex) when (ex is InvalidOperationException or FhirException or IOException)
        {
            Console.Error.WriteLine("T2med-Start fehlgeschlagen. Server, Drittanbieter-Freigabe und URL-Handler prüfen."); return 1;
        }
        if (t2demo && !demo && url is null)
        {
            // Without demo mode, registration is attempted, but an already registered handler is
            // kept and startup continues.
            try { Deeplink.Register(port); Console.WriteLine("T2demo-Startlink bereit. In T2med: Patient oeffnen, Geraeteliste, T2demo starten."); }
            catch (InvalidOperationException) { Console.Error.WriteLine("Ein anderer T2demo-Handler ist registriert. Er wird nicht ueberschrieben."); }
        }
        IPatientSource? source = null;
        if (demo) source = new DemoClient();
        else
        {
            var fhirBase = Environment.GetEnvironmentVariable("T2MED_FHIR_BASE_URL");
            if (!string.IsNullOrEmpty(fhirBase))
            {
                try { source = new FhirClient(fhirBase, Environment.GetEnvironmentVariable("T2MED_API_KEY") ?? "", Environment.GetEnvironmentVariable("T2MED_OAUTH_TOKEN") ?? "", Environment.GetEnvironmentVariable("T2MED_CONTEXT_ID") ?? "", Environment.GetEnvironmentVariable("T2MED_CA_FILE")); }
                catch (Exception ex) when (ex is ArgumentException or IOException) { Console.Error.WriteLine(ex.Message); return 2; }
            }
        }
        // Demo mode allows writes even without --enable-write, and openT2med is true only when no
        // FHIR source was configured outside demo mode.
        var server = new ConnectorServer(source: source, port: port, allowWrite: write || demo, t2demo: t2demo, openT2med: !demo && source is null);
        Console.WriteLine($"T2med-Connector: http://127.0.0.1:{server.Port} ({(demo ? "demo" : "FHIR")})");
        server.Run();
        return 0;
    }
}
