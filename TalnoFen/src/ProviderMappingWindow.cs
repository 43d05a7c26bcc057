/*
 * A modal WPF dialog asks the user to assign each code from a server-supplied list to an existing
 * provider or to a new one. EnsureAsync fetches the mapping data through
 * SharedAgentPairing.ProviderMappingAsync and opens the dialog only when it is needed. The
 * constructor builds one row per code, each with a combo box of providers plus a create-new entry
 * that reveals a name box. Save_Click checks every row, sends the assignments back through the
 * same call, confirms nothing is still missing, logs each stored mapping and closes with true. The
 * saving flag blocks cancel and window closing while that request is running.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalnoFen;

internal sealed class ProviderMappingWindow : Window
{
    private sealed record Option(string Id, string Name);
    /// <summary>
    /// One entry per code, in the order of the "codes" array; Save_Click walks this list both to
    /// build the request and to log the result.
    /// </summary>
    private readonly List<(string Code, ComboBox Choice, TextBox NewName)> rows = [];
    private readonly TextBlock error = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brushes.DarkRed,
        Margin = new Thickness(0, 8, 0, 8),
    };
    private readonly Button save = new()
    {
        Content = "Zuordnung speichern",
        Padding = new Thickness(14, 6, 14, 6),
    };
    /// <summary>
    /// True while the save request is running; the cancel handler and the Closing handler both
    /// check it.
    /// </summary>
    private bool saving;

    /// <summary>
    /// Returns true without showing anything when no codes are missing (unless always is set) or
    /// when there are no codes at all. Otherwise it returns true only if Save_Click set
    /// DialogResult to true; cancel or a plain close yields false or null, and both become false.
    /// </summary>
    public static async Task<bool> EnsureAsync(Window owner, bool always = false)
    {
        var data = await SharedAgentPairing.ProviderMappingAsync();
        if (!always && data.GetProperty("missing").GetArrayLength() == 0)
            return true;
        if (data.GetProperty("codes").GetArrayLength() == 0)
            return true;
        return new ProviderMappingWindow(owner, data).ShowDialog() == true;
    }

    private ProviderMappingWindow(Window owner, JsonElement data)
    {
        Owner = owner;
        Title = "DENS-Stammbehandler zuordnen";
        Width = 720;
        SizeToContent = SizeToContent.Height;
        MaxHeight = SystemParameters.WorkArea.Height - 60;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var root = new StackPanel { Margin = new Thickness(20) };
        Content = root;
        root.Children.Add(new TextBlock
        {
            Text = "Stammbehandler aus DENS",
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
        });
        root.Children.Add(new TextBlock
        {
            Text = "Jedes DENS-Kürzel einem Mivenia-Behandler zuordnen oder einen Behandler neu anlegen.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 16),
        });
        var rowPanel = new StackPanel();
        root.Children.Add(new ScrollViewer
        {
            Content = rowPanel,
            MaxHeight = 380,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        // Each provider's "id" and "name" are read as strings and passed on without null checks.
        var options = data.GetProperty("providers").EnumerateArray()
            .Select(p => new Option(p.GetProperty("id").GetString()!, p.GetProperty("name").GetString()!))
            .ToList();
        // This entry with an empty Id marks the create-new option; the SelectionChanged handler
        // and Save_Click both detect it by Id == "".
        options.Add(new Option(string.Empty, "Neu anlegen…"));
        var current = data.GetProperty("mappings");
        foreach (var codeElement in data.GetProperty("codes").EnumerateArray())
        {
            var code = codeElement.GetString()!;
            var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            row.Children.Add(new TextBlock
            {
                Text = code,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var choice = new ComboBox
            {
                ItemsSource = options,
                DisplayMemberPath = nameof(Option.Name),
                SelectedValuePath = nameof(Option.Id),
                Margin = new Thickness(0, 0, 10, 0),
                MinHeight = 30,
            };
            Grid.SetColumn(choice, 1);
            row.Children.Add(choice);
            var name = new TextBox
            {
                Text = code,
                MinHeight = 30,
                Visibility = Visibility.Collapsed,
                ToolTip = "Name des neuen Behandlers",
            };
            Grid.SetColumn(name, 2);
            row.Children.Add(name);
            // The handler is attached before the initial selection is applied, so a preselected
            // value already updates the name box's visibility.
            choice.SelectionChanged += (_, _) =>
                name.Visibility = choice.SelectedItem is Option option && option.Id == ""
                    ? Visibility.Visible : Visibility.Collapsed;
            // A code with no entry in "mappings" leaves its combo box unselected, and Save_Click
            // then rejects the form until the user picks a provider.
            if (current.TryGetProperty(code, out var value))
                choice.SelectedValue = value.GetString();
            rows.Add((code, choice, name));
            rowPanel.Children.Add(row);
        }
        root.Children.Add(error);

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        var cancel = new Button
        {
            Content = "Abbrechen",
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 0),
        };
        cancel.Click += (_, _) => { if (!saving) DialogResult = false; };
        save.Click += Save_Click;
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        root.Children.Add(buttons);
        // Cancelling Closing while saving also blocks the title-bar close button, not just the
        // Abbrechen button.
        Closing += (_, e) => { if (saving) e.Cancel = true; };
    }

    /// <summary>
    /// This is an async void event handler, so every failure after validation is caught here and
    /// shown in the error text.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var assignments = new List<object>();
        foreach (var row in rows)
        {
            // A single unselected row, or a create-new row with a blank name, stops the save
            // before any request is sent.
            if (row.Choice.SelectedItem is not Option selected ||
                selected.Id == "" && string.IsNullOrWhiteSpace(row.NewName.Text))
            {
                error.Text = "Bitte jedes Kürzel zuordnen oder einen Namen für die Neuanlage eingeben.";
                return;
            }
            // Each assignment carries either providerId for an existing provider or newProvider
            // with the trimmed name, never both.
            assignments.Add(selected.Id != ""
                ? new { code = row.Code, providerId = selected.Id }
                : new { code = row.Code, newProvider = row.NewName.Text.Trim() });
        }
        saving = true;
        save.IsEnabled = false;
        error.Text = "Zuordnung wird gespeichert…";
        try
        {
            var result = await SharedAgentPairing.ProviderMappingAsync(assignments);
            // If the response still lists missing codes, the save counts as failed; the throw
            // sends it to the catch below, which shows the message.
            if (result.GetProperty("missing").GetArrayLength() > 0)
                throw new InvalidOperationException("Es fehlen noch Behandlerzuordnungen.");
            foreach (var row in rows)
            {
                // Each code's provider id is read from the returned mappings. First throws if that
                // id is not in the returned provider list, and the catch below then handles it.
                var providerId = result.GetProperty("mappings").GetProperty(row.Code).GetString();
                var provider = result.GetProperty("providers").EnumerateArray()
                    .First(p => p.GetProperty("id").GetString() == providerId);
                var providerName = provider.GetProperty("name").GetString();
                var mode = row.Choice.SelectedItem is Option option && option.Id == ""
                    ? "Neuanlage gewählt" : "vorhandener Behandler";
                MiveniaLog.Info(
                    $"DENS-Stammbehandlerzuordnung gespeichert: " +
                    $"Kürzel={row.Code} → Mivenia={providerName} (ID={providerId}, {mode}).");
            }
            // saving must be cleared before DialogResult is set, because setting DialogResult
            // closes the window and the Closing handler would cancel the close while saving is
            // still true.
            saving = false;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MiveniaLog.Error("DENS-Stammbehandlerzuordnung konnte nicht gespeichert werden", ex);
            error.Text = ex.Message;
        }
        finally
        {
            // After a failure this re-enables the form so the user can try again; after a success
            // the window is already closing.
            saving = false;
            save.IsEnabled = true;
        }
    }
}
