/*
 * Declares the widget's user-scoped settings as typed properties over ApplicationSettingsBase,
 * each reading and writing the indexer under its own property name. The attribute routes loading
 * and saving to StableSettingsProvider. Default is the one synchronized instance all callers
 * share, so a value set anywhere is seen everywhere, and it persists only once Save is called.
 * Defaults are written as strings and converted to the property's type, so "False" becomes false
 * and "NaN" becomes double.NaN.
 */
using System.Configuration;

namespace TalnoFen.Properties;

/// <summary>
/// Benutzereinstellungen des Widgets; gespeichert vom StableSettingsProvider, NaN heißt bei
/// Positionen und Größen "nicht gemerkt".
/// </summary>
[SettingsProvider(typeof(StableSettingsProvider))]
internal sealed class Settings : ApplicationSettingsBase
{
    /// <summary>
    /// Synchronized returns a wrapper whose indexer access is locked, so every thread goes through
    /// this single instance.
    /// </summary>
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    /// <summary>
    /// SettingsWindow matches this value against the Tag of its combo items and shows the section
    /// for the matching practice software.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("dampsoft_dswin")]
    public string PVS { get => (string)this[nameof(PVS)]; set => this[nameof(PVS)] = value; }

    /// <summary>
    /// This and the identifiers and credentials below start out as empty strings.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("")]
    public string PairedClientId { get => (string)this[nameof(PairedClientId)]; set => this[nameof(PairedClientId)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string PairedLocationId { get => (string)this[nameof(PairedLocationId)]; set => this[nameof(PairedLocationId)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string DeviceId { get => (string)this[nameof(DeviceId)]; set => this[nameof(DeviceId)] = value; }

    /// <summary>
    /// SettingsWindow shows this address in its pairing status and prefills its e-mail box with it.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("")]
    public string FirebaseEmail { get => (string)this[nameof(FirebaseEmail)]; set => this[nameof(FirebaseEmail)] = value; }

    [UserScopedSetting, DefaultSettingValue("your-firebase-web-api-key")]
    public string FirebaseApiKey { get => (string)this[nameof(FirebaseApiKey)]; set => this[nameof(FirebaseApiKey)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string LastDoctorId { get => (string)this[nameof(LastDoctorId)]; set => this[nameof(LastDoctorId)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string ProtectedRefreshToken { get => (string)this[nameof(ProtectedRefreshToken)]; set => this[nameof(ProtectedRefreshToken)] = value; }

    /// <summary>
    /// The cast to bool relies on the default "False" having been converted to a bool.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("False")]
    public bool IsCompact { get => (bool)this[nameof(IsCompact)]; set => this[nameof(IsCompact)] = value; }

    /// <summary>
    /// Written by the new-tab check box in SettingsWindow and saved as soon as it changes.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("False")]
    public bool AlwaysOpenNewBrowserTab { get => (bool)this[nameof(AlwaysOpenNewBrowserTab)]; set => this[nameof(AlwaysOpenNewBrowserTab)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool LayoutWindowMaximized { get => (bool)this[nameof(LayoutWindowMaximized)]; set => this[nameof(LayoutWindowMaximized)] = value; }

    /// <summary>
    /// Defaults to true; SettingsWindow applies a change to its owner window at once.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("True")]
    public bool ShowInTaskbar { get => (bool)this[nameof(ShowInTaskbar)]; set => this[nameof(ShowInTaskbar)] = value; }

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool AutoStart { get => (bool)this[nameof(AutoStart)]; set => this[nameof(AutoStart)] = value; }

    /// <summary>
    /// Because NaN never equals itself, readers have to test for an unremembered position with
    /// double.IsNaN, not with equality.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double WindowLeft { get => (double)this[nameof(WindowLeft)]; set => this[nameof(WindowLeft)] = value; }

    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double WindowTop { get => (double)this[nameof(WindowTop)]; set => this[nameof(WindowTop)] = value; }

    /// <summary>
    /// Width and height default to NaN as well, so a remembered position can exist without a
    /// remembered size.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double LayoutWindowWidth { get => (double)this[nameof(LayoutWindowWidth)]; set => this[nameof(LayoutWindowWidth)] = value; }

    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double LayoutWindowHeight { get => (double)this[nameof(LayoutWindowHeight)]; set => this[nameof(LayoutWindowHeight)] = value; }

    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double LayoutWindowLeft { get => (double)this[nameof(LayoutWindowLeft)]; set => this[nameof(LayoutWindowLeft)] = value; }

    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double LayoutWindowTop { get => (double)this[nameof(LayoutWindowTop)]; set => this[nameof(LayoutWindowTop)] = value; }

    /// <summary>
    /// The four values for the doctor field form one rectangle as X, Y, width and height. Each one
    /// defaults to NaN on its own, and nothing here keeps the four in step.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double LastDoctorFieldX { get => (double)this[nameof(LastDoctorFieldX)]; set => this[nameof(LastDoctorFieldX)] = value; }

    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double LastDoctorFieldY { get => (double)this[nameof(LastDoctorFieldY)]; set => this[nameof(LastDoctorFieldY)] = value; }

    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double LastDoctorFieldW { get => (double)this[nameof(LastDoctorFieldW)]; set => this[nameof(LastDoctorFieldW)] = value; }

    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double LastDoctorFieldH { get => (double)this[nameof(LastDoctorFieldH)]; set => this[nameof(LastDoctorFieldH)] = value; }

    /// <summary>
    /// The patient field uses the same four-value rectangle, again with each value defaulting to
    /// NaN separately.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double LastPatientFieldX { get => (double)this[nameof(LastPatientFieldX)]; set => this[nameof(LastPatientFieldX)] = value; }

    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double LastPatientFieldY { get => (double)this[nameof(LastPatientFieldY)]; set => this[nameof(LastPatientFieldY)] = value; }

    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double LastPatientFieldW { get => (double)this[nameof(LastPatientFieldW)]; set => this[nameof(LastPatientFieldW)] = value; }

    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double LastPatientFieldH { get => (double)this[nameof(LastPatientFieldH)]; set => this[nameof(LastPatientFieldH)] = value; }
}
