/*
 * Turns an agent status JSON into the visibility, value and text of a panel, progress bar and
 * label. Per process it remembers the process start time and which client, location and source
 * combinations were seen running. A paused or completed sync is therefore shown only when it
 * relates to this session. The status must contain progress, initialSync, clientId, locationId and
 * source, or Update throws.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace TalnoFen;

/// Zeigt den Fortschritt des Patienten-Syncs aus dem Agentenstatus an.
internal static class SyncProgressView
{
    /// <summary>
    /// Local process start time, used to ignore completions from before this run.
    /// </summary>
    private static readonly DateTimeOffset SessionStarted =
        new(Process.GetCurrentProcess().StartTime);
    /// <summary>
    /// Keys are only added, never removed, for the process lifetime.
    /// </summary>
    private static readonly HashSet<string> ObservedSyncs = new();

    public static void Update(FrameworkElement panel, ProgressBar bar, TextBlock label, JsonElement status)
    {
        var progress = status.GetProperty("progress");
        var running = progress.GetProperty("running").GetBoolean();
        var resumable = progress.TryGetProperty("resumable", out var resumableValue)
            && resumableValue.GetBoolean();
        var initialSync = status.GetProperty("initialSync");
        var hasInitialSync = initialSync.ValueKind == JsonValueKind.Object;
        // Example: client "c1", location "l2", source "s" give the key "c1:l2:s".
        var key = $"{status.GetProperty("clientId").GetString()}:{status.GetProperty("locationId").GetString()}:{status.GetProperty("source").GetString()}";
        if (running) ObservedSyncs.Add(key);

        // Ein Abschluss zählt nur, wenn er in der laufenden Sitzung erfolgt ist.
        var completedThisSession = hasInitialSync
            && initialSync.TryGetProperty("lastCompletedAt", out var completedAt)
            && DateTimeOffset.TryParse(completedAt.GetString(), out var completed)
            && completed >= SessionStarted;

        // Example: a paused sync seen running earlier in this session stays visible, while one
        // paused before the app started stays hidden until it runs again.
        panel.Visibility = running
            || (resumable && ObservedSyncs.Contains(key))
            || (!resumable && completedThisSession)
            ? Visibility.Visible
            : Visibility.Collapsed;
        bar.IsIndeterminate = running;
        // Full only in the finished state; running is shown as indeterminate and paused as empty.
        bar.Value = hasInitialSync && !running && !resumable ? 100 : 0;

        // Defaults to 0 when the agent omits the count.
        var processed = progress.TryGetProperty("processed", out var processedValue)
            ? processedValue.GetInt32() : 0;
        if (running)
        {
            label.Text = $"Patienten-Sync läuft · {processed:N0} Akten bestätigt";
            return;
        }
        if (resumable)
        {
            label.Text = $"Patienten-Sync pausiert · {processed:N0} Akten bestätigt";
            return;
        }
        // The final count comes from initialSync, not from progress; with no state matching, the
        // label keeps its previous text.
        if (hasInitialSync)
            label.Text = $"Patienten-Sync abgeschlossen · {initialSync.GetProperty("processed").GetInt32():N0} Akten";
    }
}
