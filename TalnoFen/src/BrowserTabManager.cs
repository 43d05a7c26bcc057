/*
 * Opens a URL, preferring a browser connector on the local named pipe so that an existing tab can
 * be reused. If the setting asks for a new tab every time, or no connector answers within two
 * seconds, the default browser opens the URL instead. After a successful pipe message, the newest
 * Chrome window with a usable handle is maximized and brought forward. Raising the window
 * escalates from a plain foreground request to a topmost toggle and then to thread-input
 * attachment.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TalnoFen.Properties;
using System.IO.Pipes;

namespace TalnoFen
{
    public static class BrowserTabManager
    {
        private const int SW_SHOWMAXIMIZED = 3;
        private const string PipeName = "MiveniaPipe";

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindowAsync(nint hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int dwProcessId);
        [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);
        [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
        private static readonly nint HWND_TOPMOST = new nint(-1);
        private static readonly nint HWND_NOTOPMOST = new nint(-2);

        public static async Task OpenOrFocusTab(string baseUrl, string targetUrl)
        {
            // targetUrl wins unless it is null or empty; with an empty targetUrl, baseUrl is
            // opened. This value is used only on the default-browser paths, while the pipe message
            // carries both original values.
            var url = string.IsNullOrEmpty(targetUrl) ? baseUrl : targetUrl;
            if (Settings.Default.AlwaysOpenNewBrowserTab)
            {
                OpenInDefaultBrowser(url);
                return;
            }

            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                // With 2000 ms, ConnectAsync throws TimeoutException when no server is listening
                // in time. That is the only exception caught below, so other pipe or write errors
                // reach the caller.
                await pipe.ConnectAsync(2000);
                using var writer = new StreamWriter(pipe, Encoding.UTF8) { AutoFlush = true };
                // One JSON object per line, with the fields action, baseUrl and targetUrl;
                // AutoFlush sends it as soon as the line is written.
                var json = JsonSerializer.Serialize(new { action = "openOrFocus", baseUrl, targetUrl });
                await writer.WriteLineAsync(json);
                BringChromeToFrontMaximized();
            }
            catch (TimeoutException)
            {
                MiveniaLog.Warn("Kein Browser-Connector erreichbar, öffne neuen Tab.");
                OpenInDefaultBrowser(url);
            }
        }

        private static void OpenInDefaultBrowser(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                // UseShellExecute lets the shell open the URL with the registered default browser;
                // failures are logged and then rethrown to the caller.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MiveniaLog.Error("Standardbrowser konnte nicht geöffnet werden", ex);
                throw;
            }
        }

        [DllImport("user32.dll", SetLastError = true)] private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hWnd);
        [DllImport("user32.dll", SetLastError = true)] private static extern int GetWindowText(nint hWnd, StringBuilder lpString, int nMaxCount);
        [DllImport("user32.dll")] private static extern int GetWindowTextLength(nint hWnd);
        [DllImport("user32.dll")] private static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);
        [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        private const uint SWP_NOMOVE = 0x0002, SWP_NOSIZE = 0x0001;
        private const int ASFW_ANY = -1;

        public static bool BringChromeToFrontMaximized()
        {
            AllowSetForegroundWindow(ASFW_ANY);
            // A helper process that has exited meanwhile has no start time and sorts last.
            var chromes = Process.GetProcessesByName("chrome").OrderByDescending(pr =>
            {
                try { return pr.StartTime; }
                catch { return DateTime.MinValue; }
            });
            // Chrome runs several processes, many without a main window, so each one is tried in
            // turn. The first window that accepts the foreground ends the search with true.
            foreach (var chrome in chromes)
            {
                var hWnd = chrome.MainWindowHandle;
                if (hWnd == IntPtr.Zero) hWnd = FindTopLevelWindowForProcess(chrome.Id);
                if (hWnd != IntPtr.Zero)
                {
                    ShowWindowAsync(hWnd, SW_SHOWMAXIMIZED);
                    if (TrySetForeground(hWnd)) return true;
                    // Toggling topmost and then not-topmost lifts the window to the top of the
                    // z-order without leaving it pinned above other windows, and then the
                    // foreground request is retried.
                    SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE);
                    SetWindowPos(hWnd, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE);
                    if (TrySetForeground(hWnd)) return true;
                }
            }
            return false;
        }

        private static bool TrySetForeground(nint hwnd)
        {
            if (SetForegroundWindow(hwnd)) return true;
            var fgHwnd = GetForegroundWindow();
            uint fgThread = GetWindowThreadProcessId(fgHwnd, out _);
            uint targetThread = GetWindowThreadProcessId(hwnd, out _);
            if (fgThread == 0 || targetThread == 0) return false;
            // Attaching the foreground thread's input to the target thread lets
            // SetForegroundWindow succeed where it was refused before; the finally detaches again
            // on both outcomes.
            if (AttachThreadInput(fgThread, targetThread, true))
            {
                try { if (SetForegroundWindow(hwnd)) return true; }
                finally { AttachThreadInput(fgThread, targetThread, false); }
            }
            return false;
        }

        private static nint FindTopLevelWindowForProcess(int pid)
        {
            nint found = IntPtr.Zero;
            // The callback returns true to keep enumerating and false to stop. It takes the first
            // visible window of the process that has one of the two Chrome class names or a
            // non-blank title, and zero is returned if none matches.
            EnumWindows((h, l) =>
            {
                if (!IsWindowVisible(h)) return true;
                GetWindowThreadProcessId(h, out uint wpid);
                if (wpid != pid) return true;
                var cls = GetText(h, 256, isClass: true);
                if (cls == "Chrome_WidgetWin_1" || cls == "Chrome_WidgetWin_0") { found = h; return false; }
                if (!string.IsNullOrWhiteSpace(GetText(h, 512, false))) { found = h; return false; }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        private static string GetText(nint h, int cap, bool isClass)
        {
            var sb = new StringBuilder(cap);
            if (isClass) GetClassName(h, sb, sb.Capacity);
            else
            {
                int len = GetWindowTextLength(h);
                if (len == 0) return string.Empty;
                // The buffer is grown to the reported length plus one for the terminating null, so
                // titles longer than cap are still read whole.
                sb.EnsureCapacity(len + 1);
                GetWindowText(h, sb, sb.Capacity);
            }
            return sb.ToString();
        }
        private delegate bool EnumWindowsProc(nint hWnd, nint lParam);
    }
}
