using System;
using System.Collections.Generic;
using System.IO;

namespace TalnoFen;

/// <summary>
/// Übergabe gedruckter PDFs an das Widget:
///
/// Ein neues PDF wird über eine Signaldatei unter
/// "%LOCALAPPDATA%\Mivenia\pending-print.txt" gemeldet und beim Abholen
/// wieder gelöscht. Zusätzlich merkt sich der Mechanismus kürzlich
/// verarbeitete PDFs, um Doppelaufnahmen zu vermeiden.
/// </summary>
public static class PendingPrintSignal
{
    /// <summary>
    /// Zuletzt von diesem Mechanismus verarbeitete PDFs (normalisierter Pfad →
    /// Zeitpunkt). Schutz gegen Doppelaufnahme bei doppelten Druckjobs.
    /// </summary>
    private static readonly object HandledGate = new();
    /// <summary>
    /// Keys compare case-insensitively, so "C:\Scan\A.pdf" and "c:\scan\a.pdf" count as the same
    /// PDF.
    /// </summary>
    private static readonly Dictionary<string, DateTime> RecentlyHandled = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Pfad der Signaldatei (existent ⇔ neues PDF wartet auf Aufnahme).</summary>
    public static string PendingFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Mivenia",
            "pending-print.txt");

    /// <summary>Schreibt das Signal: dieses PDF wartet auf Aufnahme.</summary>
    public static void WritePending(string pdfPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PendingFilePath)!);
        File.WriteAllText(PendingFilePath, pdfPath); // bewusst atomar genug (< 1 KB)
    }

    /// <summary>
    /// Liest das Signal und löscht es. Null wenn keines anliegt.
    /// Nicht abgeholte Signale bleiben liegen und werden beim nächsten
    /// Aufruf abgeholt.
    /// </summary>
    public static string? ConsumePending()
    {
        try
        {
            // A missing file means nothing is waiting, so the call returns null without touching
            // the disk further.
            if (!File.Exists(PendingFilePath)) return null;
            // The signal is first moved aside, so a newer one written meanwhile stays for the next
            // call; it is deleted only after it has been read. If the move, read or delete throws,
            // the catch returns null, and a file still present is picked up on the next call.
            var claimed = PendingFilePath + ".consumed";
            File.Move(PendingFilePath, claimed, true);
            var p = File.ReadAllText(claimed).Trim();
            File.Delete(claimed);
            // A signal holding only whitespace is consumed but reported as no PDF.
            return string.IsNullOrWhiteSpace(p) ? null : p;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// CLI-Parser: liefert den Wert des ersten "--from-print &lt;pdfPath&gt;"-Arguments
    /// oder null.
    /// </summary>
    public static string? ParseFromPrintArg(string[] args)
    {
        // A trailing "--from-print" with no value after it is skipped, and scanning continues to
        // the end.
        for (int i = 0; i < args.Length; i++)
            if (string.Equals(args[i], "--from-print", StringComparison.OrdinalIgnoreCase)
                && i + 1 < args.Length)
                return args[i + 1];
        return null;
    }

    /// <summary>Merkt ein verarbeitetes PDF (Pfad normalisiert).</summary>
    public static void MarkHandled(string pdfPath)
    {
        if (string.IsNullOrWhiteSpace(pdfPath)) return;
        lock (HandledGate)
        {
            PruneLocked();
            // Marking again refreshes the timestamp, which restarts the five-minute window.
            RecentlyHandled[Normalize(pdfPath)] = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Whitespace or null paths are never treated as handled.
    /// </summary>
    public static bool WasRecentlyHandled(string pdfPath)
    {
        if (string.IsNullOrWhiteSpace(pdfPath)) return false;
        lock (HandledGate)
        {
            PruneLocked();
            return RecentlyHandled.ContainsKey(Normalize(pdfPath));
        }
    }

    private static string Normalize(string path)
    {
        // If the path cannot be made absolute, the raw string is used as the key, so such paths
        // only match their exact spelling.
        try { return Path.GetFullPath(path); } catch { return path; }
    }

    private static void PruneLocked()
    {
        // Entries older than five minutes are dropped. For example, an entry marked at 10:00:00
        // UTC is gone from 10:05:00.001 onward.
        var cutoff = DateTime.UtcNow.AddMinutes(-5);
        // Keys are gathered first and removed afterwards.
        var expired = new List<string>();
        foreach (var kv in RecentlyHandled)
            if (kv.Value < cutoff) expired.Add(kv.Key);
        foreach (var k in expired) RecentlyHandled.Remove(k);
    }
}
