/*
 * Dialog that lists the candidates with the first one preselected. Choosing one stores its Id and
 * closes the dialog with true, while cancel closes it with false.
 */
namespace TalnoFen;

public partial class T2medMatchWindow
{
    public string? SelectedId { get; private set; }

    public T2medMatchWindow(IReadOnlyList<OpenPatientCandidate> candidates)
    {
        InitializeComponent();
        Candidates.ItemsSource = candidates;
        if (candidates.Count > 0)
            Candidates.SelectedIndex = 0;
    }

    private void Choose_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // With no selection or a blank Id, the click does nothing and the dialog stays open.
        if (Candidates.SelectedItem is not OpenPatientCandidate c || string.IsNullOrWhiteSpace(c.Id))
            return;
        SelectedId = c.Id;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
