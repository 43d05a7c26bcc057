/*
 * A modal dialog that returns a trimmed, non-empty name through TemplateName with DialogResult
 * true, while Cancel returns false and leaves the name empty.
 */
using System.Windows;
using System.Windows.Input;

namespace TalnoFen;

/// Fragt den Namen einer neuen Signaturvorlage ab.
public partial class TemplateNameWindow : Window
{
    public string TemplateName { get; private set; } = "";

    public TemplateNameWindow(string suggested = "")
    {
        InitializeComponent();
        NameBox.Text = suggested;
        // Focusing and selecting after load lets typing replace the suggested name at once.
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void NameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marks Enter as handled so no other handler reacts to it, then saves as the button
            // does.
            e.Handled = true;
            Save_Click(sender, e);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = (NameBox.Text ?? "").Trim();
        // A blank name keeps the dialog open.
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Bitte einen Namen eingeben.", "Mivenia",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        TemplateName = name;
        // Setting DialogResult closes a window that was opened with ShowDialog.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
