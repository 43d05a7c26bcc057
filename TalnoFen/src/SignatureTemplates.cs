/*
 * Signature positions within PDF pages, named groups of them, and a store that keeps all groups as
 * one indented JSON list in the user's local application data. The lowercase property names are
 * the JSON keys, and reading ignores case. Load returns an empty list whenever the file is missing
 * or unreadable.
 */
using System.IO;
using System.Text.Json;

namespace TalnoFen;

/// Eine Unterschriftsposition innerhalb eines PDF-Dokuments.
public sealed class SignatureTemplateField
{
    /// <summary>
    /// Zero-based; Summary adds 1 for display.
    /// </summary>
    public int page { get; set; }
    public double x { get; set; }
    public double y { get; set; }
    public double width { get; set; } = 200;
    public double height { get; set; } = 52;
    /// <summary>
    /// These defaults apply when a JSON entry omits the property.
    /// </summary>
    public string inputUser { get; set; } = "patient";
    public string label { get; set; } = "Unterschrift";
}

/// Eine benannte Feldkonstellation.
public sealed class SignatureTemplate
{
    /// GUID als Stable-ID, damit eine versehentliche Namensdopplung keine Templates überschreibt.
    public string id { get; set; } = Guid.NewGuid().ToString("N");
    public string name { get; set; } = "Vorlage";
    public List<SignatureTemplateField> fields { get; set; } = new();

    /// Kurze Zusammenfassung für die Vorlagenverwaltung (z. B. „2 Felder · Seite 1“).
    public string Summary
    {
        get
        {
            if (fields.Count == 0) return "Keine Felder";
            // Example: fields on pages 0, 0 and 2 give pages [1, 3] and "3 Felder · Seiten 1–3";
            // the range shows first and last even when pages are skipped.
            var pages = fields.Select(f => f.page + 1).Distinct().OrderBy(p => p).ToList();
            var pageText = pages.Count == 1
                ? $"Seite {pages[0]}"
                : $"Seiten {pages.First()}–{pages.Last()}";
            return $"{fields.Count} Feld{(fields.Count == 1 ? "" : "er")} · {pageText}";
        }
    }
}

/// Einfache JSON-Persistenz unter `%LocalAppData%\Mivenia\signature-templates.json`.
/// UTF-8-kodiert (keine BOM), tolerant gegenüber fehlender/defekter Datei.
public static class SignatureTemplateStore
{
    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Mivenia", "signature-templates.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public static List<SignatureTemplate> Load()
    {
        try
        {
            // A missing file, invalid JSON or a literal null all yield an empty list.
            if (!File.Exists(StorePath)) return new();
            var templates = JsonSerializer.Deserialize<List<SignatureTemplate>>(
                File.ReadAllText(StorePath), JsonOpts);
            return templates ?? new();
        }
        catch { return new(); }
    }

    public static void Save(IEnumerable<SignatureTemplate> templates)
    {
        var dir = Path.GetDirectoryName(StorePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(templates.ToList(), JsonOpts);
        // Unlike Load, Save lets I/O and serialization exceptions reach the caller and writes
        // straight to the final path.
        File.WriteAllText(StorePath, json);
    }
}
