/*
 * Finds the dsWin program file dsprg.exe. Load and Save keep a user-chosen path under a
 * current-user registry key, and IsValid checks a candidate path. Detect looks first at running
 * dsprg processes and then at a fixed folder on each fixed or network drive. Load and Detect
 * return an empty string when nothing is found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace TalnoFen
{
    /// <summary>Programmpfad von dsWin (<c>dsprg.exe</c>) — Registry + Auto-Erkennung.</summary>
    public static class DsWinProgram
    {
        private const string KeyPath = @"Software\Mivenia\DsWin";
        private const string ValueName = "ProgramPath";

        public static string Load()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
                return key?.GetValue(ValueName) as string ?? "";
            }
            catch
            {
                return "";
            }
        }

        public static void Save(string path)
        {
            // Surrounding whitespace and quotes are stripped, so a pasted value like
            // "D:\App\dsprg.exe"  is stored as D:\App\dsprg.exe. An empty result deletes the value
            // instead, and registry errors are not caught here.
            path = path?.Trim().Trim('"') ?? "";
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            if (path.Length == 0)
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            else
                key.SetValue(ValueName, path);
        }

        public static bool IsValid(string? path)
            => !string.IsNullOrWhiteSpace(path)
               && string.Equals(Path.GetFileName(path.Trim()), "dsprg.exe", StringComparison.OrdinalIgnoreCase)
               && File.Exists(path.Trim());

        /// <summary>Läuft dsprg bereits, sonst auf Laufwerken typischerweise <c>\TDAMP\DS\dsprg.exe</c>.</summary>
        public static string Detect()
        {
            // Reading MainModule can throw for processes this one cannot inspect, and such errors
            // are skipped. Each Process is disposed in finally, even when its path is the one
            // returned.
            foreach (var p in Process.GetProcessesByName("dsprg"))
            {
                try
                {
                    var path = p.MainModule?.FileName;
                    if (IsValid(path))
                        return path!;
                }
                catch { }
                finally { p.Dispose(); }
            }

            foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType is DriveType.Fixed or DriveType.Network))
            {
                try
                {
                    var candidate = Path.Combine(drive.RootDirectory.FullName, "TDAMP", "DS", "dsprg.exe");
                    if (File.Exists(candidate))
                        return candidate;
                }
                catch { }
            }

            return "";
        }
    }
}
