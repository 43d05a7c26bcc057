/*
 * Backs the widget's settings dialog. It fills its controls once from Settings.Default and other
 * stores, then each handler writes one change back, saves it at once and refreshes the pairing
 * text or the owner window. Sign-in, pairing, connecting and sync run through RunAsync, which
 * disables the clicked button for the duration and shows any exception as status text. _loading is
 * true only while the constructor sets the controls, so change events raised by that setup do not
 * write settings back.
 */
using System.Windows;
using System.Windows.Controls;
using TalnoFen.Properties;

namespace TalnoFen;

/// Konto-Kopplung, Praxissoftware und Optionen des Widgets.
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Change handlers return early while this is true; readonly still allows the constructor to
    /// reset it at its end.
    /// </summary>
    private readonly bool _loading;

    public SettingsWindow()
    {
        _loading = true;
        InitializeComponent();
        EmailBox.Text = Settings.Default.FirebaseEmail;
        LocationBox.Text = Settings.Default.PairedLocationId;
        DeviceNameBox.Text = Environment.MachineName;
        // A stored tag that no item carries leaves the combo without a selection, because
        // FirstOrDefault gives null; every item has to be a ComboBoxItem or the cast throws.
        PvsCombo.SelectedItem = PvsCombo.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == Settings.Default.PVS);
        DsWinPathBox.Text = DsWinProgram.Load();
        ShowInTaskbarCheck.IsChecked = Settings.Default.ShowInTaskbar;
        NewTabCheck.IsChecked = Settings.Default.AlwaysOpenNewBrowserTab;
        _loading = false;
        // The sections follow the stored setting, not whatever the combo ended up selecting.
        UpdatePvsSections();
        RefreshPairing();
    }

    /// <summary>
    /// Falls back to the same value as the setting's default if null was stored.
    /// </summary>
    private string Pvs => Settings.Default.PVS ?? "dampsoft_dswin";

    private void Status(string? message) => StatusText.Text = message ?? "";

    private void RefreshPairing()
    {
        // Also asks a MainWindow owner to update its button; with no owner, or an owner of another
        // type, only the text changes.
        PairingStatusText.Text = FirebaseAuthService.IsPaired
            ? "Gekoppelt: " + Settings.Default.FirebaseEmail
            : "Nicht gekoppelt";
        (Owner as MainWindow)?.UpdatePdfSignButtonVisibility();
    }

    private void UpdatePvsSections()
    {
        // For each of the three known tags exactly one group is visible, and any other tag hides
        // all three.
        DsWinGroup.Visibility = Pvs == "dampsoft_dswin" ? Visibility.Visible : Visibility.Collapsed;
        T2medGroup.Visibility = Pvs == "t2med" ? Visibility.Visible : Visibility.Collapsed;
        DensGroup.Visibility = Pvs == "dens" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Runs a button's action with the button disabled; an error ends as the status text.
    /// </summary>
    private async Task RunAsync(object sender, Func<Task> action)
    {
        // The sender has to be a Button; anything else throws before the try block, so the
        // exception is not shown as status.
        var button = (Button)sender;
        button.IsEnabled = false;
        try { await action(); }
        catch (Exception ex) { Status(ex.Message); }
        finally
        {
            // The button is enabled again and the pairing refreshed even when the action failed.
            button.IsEnabled = true;
            RefreshPairing();
        }
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // Input is checked before RunAsync, so a missing field never disables the button.
        if (string.IsNullOrWhiteSpace(EmailBox.Text) || PasswordBox.Password.Length == 0)
        {
            Status("Bitte E-Mail und Passwort eingeben.");
            return;
        }
        await RunAsync(sender, async () =>
        {
            Status("Anmeldung läuft…");
            var (ok, error) = await FirebaseAuthService.SignInAsync(EmailBox.Text.Trim(), PasswordBox.Password);
            // The password is cleared once sign-in returns, whether it succeeded or not; if the
            // call throws, the clear is skipped.
            PasswordBox.Clear();
            Status(ok ? "Angemeldet. Jetzt den Standort koppeln." : error);
        });
    }

    private async void Pair_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(LocationBox.Text) || string.IsNullOrWhiteSpace(DeviceNameBox.Text))
        {
            Status("Bitte Standort-ID und Gerätenamen eingeben.");
            return;
        }
        await RunAsync(sender, async () =>
        {
            Status("Gerät wird gekoppelt…");
            // The third value of the result is not used.
            var (ok, error, _) = await MiveniaCloudClient.PairDeviceAsync(LocationBox.Text.Trim(), DeviceNameBox.Text.Trim());
            if (!ok)
            {
                Status(error);
                return;
            }
            Status("Gerät gekoppelt.");
            // For one of the software tags, the provider-mapping dialog follows right after
            // pairing.
            if (Pvs == "dens")
                await ProviderMappingWindow.EnsureAsync(this);
        });
    }

    private void Unpair_Click(object sender, RoutedEventArgs e)
    {
        // Runs outside RunAsync, so the button stays enabled and an exception from ClearPairing is
        // not turned into status text.
        FirebaseAuthService.ClearPairing();
        Status("Kopplung aufgehoben.");
        RefreshPairing();
    }

    private async void PvsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events raised during construction and items without a string Tag.
        if (_loading || PvsCombo.SelectedItem is not ComboBoxItem { Tag: string pvs }) return;
        Settings.Default.PVS = pvs;
        // The choice is saved, published and applied to the owner before the cloud call, so a
        // failing ConfigurePvsLocationAsync keeps the local choice and only shows the error.
        Settings.Default.Save();
        SharedAgentPairing.Publish();
        (Owner as MainWindow)?.UpdatePvsActionVisibility();
        UpdatePvsSections();
        var (ok, error) = await MiveniaCloudClient.ConfigurePvsLocationAsync();
        Status(ok ? "Praxissoftware gespeichert." : error);
    }

    private void DsWinDetect_Click(object sender, RoutedEventArgs e)
    {
        // An empty result means nothing was found; a found path is only shown in the box and is
        // stored only by DsWinSave_Click.
        var path = DsWinProgram.Detect();
        if (path.Length == 0)
        {
            Status("dsWin wurde nicht gefunden. Bitte den Pfad zu dsprg.exe eingeben.");
            return;
        }
        DsWinPathBox.Text = path;
        Status("dsWin gefunden. Zum Übernehmen speichern.");
    }

    private void DsWinSave_Click(object sender, RoutedEventArgs e)
    {
        // The path is checked before saving, and an exception from Save is shown as status text.
        if (!DsWinProgram.IsValid(DsWinPathBox.Text))
        {
            Status("Der Pfad führt nicht zu einer vorhandenen dsprg.exe.");
            return;
        }
        try
        {
            DsWinProgram.Save(DsWinPathBox.Text);
            Status("dsWin-Pfad gespeichert.");
        }
        catch (Exception ex) { Status(ex.Message); }
    }

    private async void T2medConnect_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(sender, async () =>
        {
            Status("T2med-Konnektor wird verbunden…");
            // The connector host is started first; if either call fails, RunAsync shows the
            // message instead of the success text.
            await T2medConnectorHost.EnsureRunningAsync();
            await T2medConnectorClient.ConnectDirectAsync(T2medSecretBox.Text, T2medUserBox.Text, T2medPasswordBox.Password, apiKey: T2medApiKeyBox.Text);
            Status("Mit T2med verbunden.");
        });
    }

    /// <summary>
    /// Unlike the call after pairing, this one passes always: true.
    /// </summary>
    private async void ProviderMapping_Click(object sender, RoutedEventArgs e)
        => await RunAsync(sender, () => ProviderMappingWindow.EnsureAsync(this, always: true));

    private async void InitialSync_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(sender, async () =>
        {
            await SharedAgentPairing.StartInitialSyncAsync();
            Status("Patienten-Sync gestartet.");
        });
    }

    private void ShowInTaskbar_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // A null IsChecked counts as false.
        Settings.Default.ShowInTaskbar = ShowInTaskbarCheck.IsChecked == true;
        Settings.Default.Save();
        // The owner's taskbar entry changes at once, without a restart.
        if (Owner != null) Owner.ShowInTaskbar = Settings.Default.ShowInTaskbar;
    }

    private void NewTab_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Settings.Default.AlwaysOpenNewBrowserTab = NewTabCheck.IsChecked == true;
        Settings.Default.Save();
    }
}
