/*
 * Exercises the widget's WPF-free logic for print hand-off, stored templates, settings and ID
 * checks. A module initializer points XDG_DATA_HOME, which .NET on Linux uses for
 * LocalApplicationData, at a temp folder before any test runs. Every file these classes write
 * therefore lands there, and the tests share that folder and the static Settings.Default.
 */
using System.Runtime.CompilerServices;
using TalnoFen.Properties;

namespace TalnoFen.Tests;

/// <summary>
/// The widget's WPF-free classes, with LocalApplicationData (XDG_DATA_HOME here) in a temp folder.
/// </summary>
public sealed class WidgetTests
{
    private static readonly string LocalAppData = Directory.CreateTempSubdirectory("talnofen-localappdata").FullName;

    /// <summary>
    /// Module initializers run when the test assembly loads, ahead of every test and every static
    /// member it touches.
    /// </summary>
    [ModuleInitializer]
    internal static void PointLocalAppDataAtTemp() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);

    [Fact]
    public void PrintHandOffPassesAPdfOnceAndRemembersIt()
    {
        // The flag matches regardless of case, and the argument after it is the path. A flag with
        // nothing after it gives null.
        Assert.Equal("C:\\Scan\\a.pdf", PendingPrintSignal.ParseFromPrintArg(new[] { "--minimized", "--FROM-PRINT", "C:\\Scan\\a.pdf" }));
        Assert.Null(PendingPrintSignal.ParseFromPrintArg(new[] { "--from-print" }));

        var pdf = Path.Combine(LocalAppData, "print.pdf");
        PendingPrintSignal.WritePending(pdf);
        // A pending path is handed out once, and the second consume finds nothing.
        Assert.Equal(pdf, PendingPrintSignal.ConsumePending());
        Assert.Null(PendingPrintSignal.ConsumePending());

        PendingPrintSignal.MarkHandled(pdf);
        Assert.True(PendingPrintSignal.WasRecentlyHandled(pdf));
        Assert.False(PendingPrintSignal.WasRecentlyHandled(Path.Combine(LocalAppData, "other.pdf")));
    }

    [Fact]
    public void SignatureTemplatesLoadBackAndABrokenFileLoadsEmpty()
    {
        var template = new SignatureTemplate { name = "Aufklärung", fields = { new SignatureTemplateField { page = 1, x = 40, y = 700, inputUser = "doctor" }, new SignatureTemplateField() } };
        SignatureTemplateStore.Save(new[] { template });

        var loaded = Assert.Single(SignatureTemplateStore.Load());
        Assert.Equal((template.id, "Aufklärung", 2), (loaded.id, loaded.name, loaded.fields.Count));
        // The second field comes back with defaults, and the first has height 52 although the test
        // never set it.
        Assert.Equal(("doctor", 1, 700.0, 52.0), (loaded.fields[0].inputUser, loaded.fields[0].page, loaded.fields[0].y, loaded.fields[0].height));

        // Cutting the store's file off mid-JSON makes Load return an empty list rather than throw.
        File.WriteAllText(Path.Combine(LocalAppData, "Mivenia", "signature-templates.json"), "[{\"name\":");
        Assert.Empty(SignatureTemplateStore.Load());
    }

    [Fact]
    public void SettingsComeBackAfterReload()
    {
        Settings.Default.PVS = "t2med";
        Settings.Default.WindowLeft = 12.5;
        Settings.Default.Save();
        Settings.Default.PVS = "cgm_albis";
        // Reload discards the unsaved change and restores the saved value. WindowTop was never
        // set, so it reads NaN.
        Settings.Default.Reload();

        Assert.Equal("t2med", Settings.Default.PVS);
        Assert.Equal(12.5, Settings.Default.WindowLeft);
        Assert.True(double.IsNaN(Settings.Default.WindowTop));
    }

    [Fact]
    public void LegacySettingsWithPairingAreImported()
    {
        // Removing the current settings file is what makes Reload import the legacy user.config.
        if (File.Exists(StableSettingsProvider.SettingsPath)) File.Delete(StableSettingsProvider.SettingsPath);
        var legacy = Path.Combine(LocalAppData, "Mivenia_GmbH", "TalnoFen_Url_x1y2", "1.4.0.0");
        Directory.CreateDirectory(legacy);
        File.WriteAllText(Path.Combine(legacy, "user.config"), """
            <?xml version="1.0" encoding="utf-8"?>
            <configuration><userSettings><TalnoFen.Properties.Settings>
              <setting name="PairedClientId" serializeAs="String"><value>client-7</value></setting>
              <setting name="PVS" serializeAs="String"><value>dens</value></setting>
            </TalnoFen.Properties.Settings></userSettings></configuration>
            """);

        Settings.Default.Reload();

        Assert.Equal(("client-7", "dens"), (Settings.Default.PairedClientId, Settings.Default.PVS));
        Assert.True(File.Exists(StableSettingsProvider.SettingsPath));
    }

    [Fact]
    public void PatientNumbersNeedADigitAndOnlyIdCharacters()
    {
        Assert.True(Utilities.IsLikelyValidId("P-1024_a"));
        Assert.False(Utilities.IsLikelyValidId("Mustermann"));
        Assert.False(Utilities.IsLikelyValidId("12 34"));
        // Letters, digits, hyphen and underscore pass when a digit is present. A space fails, and
        // 65 characters are already too many.
        Assert.False(Utilities.IsLikelyValidId(new string('1', 65)));
    }
}
