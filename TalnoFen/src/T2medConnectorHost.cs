/*
 * Makes sure the local connector process is running before it is used. If the health check fails,
 * one caller starts the bundled executable hidden, registers it to run at user logon, and polls
 * until it reports healthy. A flag swapped atomically lets only that caller launch the process,
 * while concurrent callers only wait for health.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace TalnoFen;

internal static class T2medConnectorHost
{
    /// <summary>
    /// 0 when idle and 1 while a caller owns the launch; it is reset in finally so that a failed
    /// start does not block later attempts.
    /// </summary>
    private static int _starting;
    private const string RunValue = "MiveniaT2medConnector";

    public static async Task EnsureRunningAsync()
    {
        if (await IsHealthyAsync())
            return;

        if (Interlocked.CompareExchange(ref _starting, 1, 0) != 0)
        {
            if (!await WaitUntilHealthyAsync())
                throw new InvalidOperationException("T2med-Konnektor (Port 8773) startet noch.");
            return;
        }

        try
        {
            // Checked again after winning the flag, because another caller's launch may have
            // finished between the first check and the swap.
            if (await IsHealthyAsync())
                return;

            var exe = FindExe();
            if (exe == null)
                throw new InvalidOperationException("T2med-Konnektor fehlt in der Installation. Bitte das Setup erneut ausführen.");

            RememberAutostart(exe);

            var psi = new ProcessStartInfo(exe, "--t2demo")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe)!,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process.Start(psi);

            if (!await WaitUntilHealthyAsync())
                throw new InvalidOperationException("T2med-Konnektor (Port 8773) ist nicht gestartet.");
        }
        finally
        {
            Interlocked.Exchange(ref _starting, 0);
        }
    }

    private static string? FindExe()
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "T2med", "T2medConnector.exe"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "T2med", "T2medConnector.exe"))
        };
        foreach (var path in candidates)
        {
            if (File.Exists(path))
                return path;
        }
        return null;
    }

    private static void RememberAutostart(string exe)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            // Stores the quoted path plus its argument under the per-user Run key; a failure is
            // only logged and does not stop the launch.
            key?.SetValue(RunValue, "\"" + exe + "\" --t2demo");
        }
        catch (Exception ex)
        {
            MiveniaLog.Warn("T2med-Konnektor-Autostart nicht gesetzt: " + ex.Message);
        }
    }

    private static async Task<bool> WaitUntilHealthyAsync()
    {
        // 40 tries with 250 ms pauses wait about 10 seconds, plus the time each health request
        // takes.
        for (var i = 0; i < 40; i++)
        {
            if (await IsHealthyAsync())
                return true;
            await Task.Delay(250);
        }
        return false;
    }

    private static async Task<bool> IsHealthyAsync()
    {
        try
        {
            var health = await T2medConnectorClient.GetHealthAsync();
            // The reply must name the expected service, so another program on the port does not
            // count; any exception also counts as unhealthy.
            return health.TryGetProperty("service", out var svc) && svc.GetString() == "t2med-connector";
        }
        catch
        {
            return false;
        }
    }
}
