/*
 * A dialog that finds a patient for one PDF and then opens the PDF layout step for that patient.
 * Searches start from the button, from Enter in the search box, or on first render when the hint
 * carries an external ID. A version counter lets only the newest search fill the grid. Optional
 * name hints from the constructor choose which hit is preselected. Enter or a double-click in the
 * grid opens PdfLayoutWindow modally, and this dialog returns true only when that window does.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace TalnoFen;

public partial class PatientSelectWindow : Window
{
    public ObservableCollection<ResolvedPatient> Patients { get; } = new();

    private readonly string _pdfPath;
    private readonly string? _hintLastName;
    private readonly string? _hintFirstName;
    /// <summary>Counts started searches, so only the latest one fills the grid.</summary>
    private int _searchVersion;

    public PatientSelectWindow(string pdfPath, PvsPatientHint? hint = null)
    {
        InitializeComponent();
        _pdfPath = pdfPath;
        // The trimmed names are never sent as search terms; they only steer PreferSelectedIndex.
        _hintLastName = hint?.LastName?.Trim();
        _hintFirstName = hint?.FirstName?.Trim();
        PatientsGrid.ItemsSource = Patients;

        TitleBox.Text = Path.GetFileNameWithoutExtension(pdfPath);
        SearchBox.Text = hint?.ExtId?.Trim() ?? "";

        // With an ExtId hint the search runs as soon as the window is shown; otherwise the box is
        // focused with its text selected, ready for typing.
        ContentRendered += async (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(SearchBox.Text))
                await SearchAsync();
            else
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
            }
        };
    }

    /// <summary>
    /// Passes only an ID and no names, so preselection always falls back to the first hit.
    /// </summary>
    public PatientSelectWindow(string pdfPath, string? preselectedExtPatId)
        : this(pdfPath, new PvsPatientHint { ExtId = preselectedExtPatId })
    {
    }

    private async void SearchBtn_Click(object sender, RoutedEventArgs e) => await SearchAsync();

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await SearchAsync();
    }

    private void PatientsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Marking the key handled keeps the grid's own Enter handling out, so the current row
        // stays the one opened.
        Layout_Click(sender, e);
    }

    private void PatientsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (PatientsGrid.SelectedItem is ResolvedPatient)
            Layout_Click(sender, e);
    }

    private async Task SearchAsync()
    {
        // The version is taken before the await, so a later call bumps _searchVersion and this
        // call's results are dropped.
        var version = ++_searchVersion;
        StatusText.Text = "Suche…";
        // Clearing first leaves the grid empty on every early return below.
        Patients.Clear();
        var search = SearchBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(search))
        {
            StatusText.Text = "Bitte Name oder PVS-ID eingeben.";
            return;
        }

        if (!FirebaseAuthService.IsPaired)
        {
            StatusText.Text = "Connector nicht gekoppelt (Einstellungen).";
            return;
        }

        var (ok, err, list) = await MiveniaCloudClient.SearchPatientsAsync(search);
        // A newer search started while this one waited; its results win.
        if (version != _searchVersion) return;
        if (!ok)
        {
            StatusText.Text = err;
            return;
        }

        if (list.Count == 0)
        {
            StatusText.Text = "Kein Patient gefunden.";
            return;
        }

        foreach (var p in list)
            Patients.Add(p);

        // With 0 hits the method has already returned, so the index is always valid here.
        PatientsGrid.SelectedIndex = PreferSelectedIndex(list);
        StatusText.Text = list.Count == 1 ? "1 Treffer" : $"{list.Count} Treffer";

        // Focus moves to the grid so Enter opens the preselected patient.
        PatientsGrid.Focus();
    }

    /// <summary>
    /// Precedence is full name, then last name, then first name, then the first row. Example: hints
    /// "Müller"/"Anna" over [Müller Hans, Müller Anna] give 1; with only "Müller" the result is 0.
    /// </summary>
    private int PreferSelectedIndex(List<ResolvedPatient> list)
    {
        if (list.Count <= 1) return 0;
        var ln = Norm(_hintLastName);
        var fn = Norm(_hintFirstName);
        if (ln.Length == 0 && fn.Length == 0) return 0;

        if (ln.Length > 0 && fn.Length > 0)
        {
            var i = list.FindIndex(p => Norm(p.LastName) == ln && Norm(p.FirstName) == fn);
            if (i >= 0) return i;
        }

        if (ln.Length > 0)
        {
            var i = list.FindIndex(p => Norm(p.LastName) == ln);
            if (i >= 0) return i;
        }

        if (fn.Length > 0)
        {
            var i = list.FindIndex(p => Norm(p.FirstName) == fn);
            if (i >= 0) return i;
        }

        return 0;
    }

    /// <summary>
    /// Lowercases and collapses inner spaces and tabs, e.g. "  Van\tder  Berg " becomes "van der
    /// berg"; null or blank gives "".
    /// </summary>
    private static string Norm(string? s) =>
        string.IsNullOrWhiteSpace(s)
            ? ""
            : string.Join(" ", s.Trim().ToLowerInvariant().Split(new[]
            {
                ' ',
                '\t'
            }, StringSplitOptions.RemoveEmptyEntries));

    private void Layout_Click(object sender, RoutedEventArgs e)
    {
        if (PatientsGrid.SelectedItem is not ResolvedPatient sel)
        {
            MessageBox.Show("Bitte einen Patienten auswählen.", "Mivenia", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!File.Exists(_pdfPath))
        {
            MessageBox.Show("PDF-Datei nicht gefunden:\n" + _pdfPath, "Mivenia", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A blank title box falls back to the PDF file name without extension.
        var title = string.IsNullOrWhiteSpace(TitleBox.Text)
            ? Path.GetFileNameWithoutExtension(_pdfPath)
            : TitleBox.Text.Trim();

        try
        {
            var layout = new PdfLayoutWindow(_pdfPath, sel, title)
            {
                Owner = this,
                ShowInTaskbar = true,
                Topmost = false
            };
            // The layout window is pushed to the foreground once it has rendered.
            layout.ContentRendered += (_, _) => WindowFocusHelper.ActivateAggressively(layout);
            // A false or cancelled layout keeps this dialog open, so another patient can be
            // chosen.
            if (layout.ShowDialog() == true)
                DialogResult = true;
        }
        catch (Exception ex)
        {
            // Errors from creating or showing the layout window are reported and leave this dialog
            // open.
            MessageBox.Show("Layout-Fehler: " + ex.Message, "Mivenia", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
