/*
 * A settings provider that keeps all user settings in one fixed XML file with the user.config
 * layout (configuration, userSettings, section, setting, value). Read returns the file's values,
 * and only when that file is missing does it import the newest matching per-version user.config
 * and save it under the fixed path. SetPropertyValues merges the changed values into what is on
 * disk and replaces the file through a temp file. The Gate lock serializes these file operations
 * within the process, and every value is stored as a string, leaving conversion to the settings
 * framework.
 */
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace TalnoFen;

/// Eigener User-Scope-Provider. Anders als der Standard-Provider speichert er nicht
/// nach Assemblyversion getrennt, sodass die Konfiguration Aktualisierungen übersteht.
public sealed class StableSettingsProvider : SettingsProvider
{
    /// <summary>
    /// Written as the section element; Parse ignores it and collects setting elements at any depth.
    /// </summary>
    private const string Section = "TalnoFen.Properties.Settings";
    private static readonly object Gate = new();
    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Mivenia", "Widget", "settings.config");

    /// <summary>
    /// A fixed name; assignments are ignored.
    /// </summary>
    public override string ApplicationName { get => "TalnoFen"; set { } }

    /// <summary>
    /// The base Initialize rejects a null or empty name, hence the fallback to the class name.
    /// </summary>
    public override void Initialize(string? name, System.Collections.Specialized.NameValueCollection? config)
        => base.Initialize(string.IsNullOrEmpty(name) ? nameof(StableSettingsProvider) : name, config);

    public override SettingsPropertyValueCollection GetPropertyValues(
        SettingsContext? context, SettingsPropertyCollection properties)
    {
        var stored = Read();
        var values = new SettingsPropertyValueCollection();
        foreach (SettingsProperty property in properties)
        {
            var value = new SettingsPropertyValue(property);
            // A stored string wins; otherwise the declared default is used, and with neither the
            // value is left unset.
            if (stored.TryGetValue(property.Name, out var serialized))
                value.SerializedValue = serialized;
            else if (property.DefaultValue != null)
                value.SerializedValue = property.DefaultValue;
            values.Add(value);
        }
        return values;
    }

    public override void SetPropertyValues(SettingsContext? context, SettingsPropertyValueCollection collection)
    {
        lock (Gate)
        {
            // Re-reads the file inside the lock so settings missing from this collection are kept;
            // parse errors here reach the caller.
            var values = File.Exists(SettingsPath) ? Parse(SettingsPath) : new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (SettingsPropertyValue value in collection)
            {
                object serialized = value.SerializedValue;
                // Non-string values are formatted with the invariant culture; null ends up as an
                // empty string.
                values[value.Name] = serialized as string
                    ?? Convert.ToString(serialized, CultureInfo.InvariantCulture)
                    ?? "";
            }
            Write(values);
        }
    }

    private static Dictionary<string, string> Read()
    {
        lock (Gate)
        {
            try
            {
                // An existing file always wins; the import runs only while it is missing.
                if (File.Exists(SettingsPath)) return Parse(SettingsPath);

                // Einmalige Übernahme der versionsbasierten Konfiguration.
                // Die alte Datei wird nicht verändert.
                var imported = ImportLegacy();
                // Nothing is written when the import finds nothing, so the next read tries again.
                if (imported.Count > 0)
                {
                    Write(imported);
                    MiveniaLog.Info("Widget-Einstellungen in die versionsunabhängige Datei übernommen.");
                }
                return imported;
            }
            catch (Exception ex)
            {
                MiveniaLog.Error("Widget-Einstellungen konnten nicht gelesen werden", ex);
                // A read failure yields an empty map, so every property falls back to its default.
                return new();
            }
        }
    }

    /// <summary>
    /// Walks every user.config below the matching per-version folders, newest write time first, and
    /// returns the first one with a non-blank PairedClientId or FirebaseEmail. Otherwise it returns
    /// the newest parseable one. Example: if the newest file has neither key and the second has
    /// FirebaseEmail, the second is returned. Unparseable files are skipped.
    /// </summary>
    private static Dictionary<string, string> ImportLegacy()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Mivenia_GmbH");
        if (!Directory.Exists(root)) return new Dictionary<string, string>();
        Dictionary<string, string>? first = null;
        foreach (var path in Directory.GetDirectories(root, "TalnoFen_Url_*")
            .SelectMany(dir => Directory.GetFiles(dir, "user.config", SearchOption.AllDirectories))
            .Select(path => new FileInfo(path))
            .OrderByDescending(info => info.LastWriteTimeUtc)
            .Select(info => info.FullName))
        {
            Dictionary<string, string> values;
            try { values = Parse(path); } catch { continue; }
            first ??= values;
            if (HasText(values, "PairedClientId") || HasText(values, "FirebaseEmail"))
                return values;
        }
        return first ?? new Dictionary<string, string>();
    }

    private static bool HasText(Dictionary<string, string> map, string key)
        => map.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value);

    private static Dictionary<string, string> Parse(string path)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var document = XDocument.Load(path);
        foreach (var setting in document.Descendants("setting"))
        {
            var name = setting.Attribute("name")?.Value;
            if (string.IsNullOrEmpty(name)) continue;
            // A missing value element stores an empty string; a repeated name keeps the last
            // value.
            result[name] = setting.Element("value")?.Value ?? "";
        }
        return result;
    }

    private static void Write(Dictionary<string, string> values)
    {
        // Ordinal sorting by key makes the written file independent of dictionary order.
        var user = new XElement("userSettings", new XElement(Section,
            values.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair =>
                new XElement("setting",
                    new XAttribute("name", pair.Key),
                    new XAttribute("serializeAs", "String"),
                    new XElement("value", pair.Value)))));
        var document = new XDocument(new XElement("configuration", user));
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var temporary = SettingsPath + ".tmp";
        document.Save(temporary);
        // Replacing through a move keeps readers from seeing a partly written file.
        File.Move(temporary, SettingsPath, true);
    }
}
