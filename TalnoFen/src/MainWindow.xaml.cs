/*
 * Hosts the borderless widget window that links the practice software to a web calendar and to PDF
 * signing. On load it restores layout settings and starts several loops: a 250 ms foreground
 * timer, a print-inbox watcher, a one-second pending-print poll, and a five-second connector check
 * that probes two local ports and shows sync progress. Every PDF, whether it comes from the
 * watcher, the poll or the file dialog, goes through OpenPdfForSignature, which uses one lock and
 * a queue so that only one patient-selection dialog is open at a time. The calendar buttons
 * resolve the current patient id, with a cloud name search as a fallback, before opening a browser
 * tab. OnClosing sets _closing so that async work still running stops touching the UI.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using TalnoFen.Properties;

namespace TalnoFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reentrancy guard so that a timer tick does not start a second connector check while the
        /// previous one is still awaiting. It is read and written only on the UI thread, because
        /// DispatcherTimer ticks and WPF await continuations both run there.
        /// </summary>
        private bool _checkingConnector;
        /// <summary>
        /// Set in OnClosing. The load and connector paths check it after their awaits, so they stop
        /// updating controls or publishing pairing once the window is closing.
        /// </summary>
        private bool _closing;

        // Manager-Instanzen
        private readonly CompactModeManager _compactModeManager;
        private readonly ForegroundManager _foregroundManager;
        private readonly PatientIdManager _patientIdManager;
        private readonly AutostartManager _autostartManager;
        private readonly WindowPositionManager _windowPositionManager;

        // Die Timer müssen beim Start initialisiert werden, damit sie auch beim Beenden zugänglich bleiben
        private readonly System.Windows.Threading.DispatcherTimer _fgTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
        /// <summary>
        /// Null until Window_Loaded calls RestartPrintWatcher, which is why OnClosing disposes it
        /// with a null-conditional call.
        /// </summary>
        private PrintInboxWatcher? _printWatcher;
        private readonly System.Windows.Threading.DispatcherTimer _pendingTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Protects _pdfDialogOpen and _pdfQueue together, so a path is never queued after the flag
        /// has already been cleared.
        /// </summary>
        private readonly object _pdfGate = new();
        /// <summary>
        /// Holds paths that arrive while a signature dialog is open. They are drained first in,
        /// first out, one per closed dialog.
        /// </summary>
        private readonly System.Collections.Generic.Queue<string> _pdfQueue = new();
        private bool _pdfDialogOpen;
        private readonly System.Windows.Threading.DispatcherTimer _connectorTimer = new() { Interval = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// TryOpenPendingPrint reads this to skip a poll while a dialog is open, so a pending print
        /// stays signalled for a later tick instead of being consumed.
        /// </summary>
        public bool IsPdfDialogOpen
        {
            get
            {
                lock (_pdfGate)
                    return _pdfDialogOpen;
            }
        }

        /// <summary>
        /// The managers receive this window and are created right after InitializeComponent, so
        /// they exist before any handler below can fire.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Manager initialisieren
            _compactModeManager = new CompactModeManager(this);
            _foregroundManager = new ForegroundManager(this);
            _patientIdManager = new PatientIdManager(this);
            _autostartManager = new AutostartManager(this);
            _windowPositionManager = new WindowPositionManager(this);

            // These must be set before the window handle is created, because WPF rejects changing
            // AllowsTransparency after that point. Without a system title bar, dragging is handled
            // in Header_MouseLeftButtonDown.
            AllowsTransparency = true;
            WindowStyle = WindowStyle.None;

            // Every move event saves the position, so one drag writes many times. OnClosing saves
            // once more at the end.
            LocationChanged += (_, __) => _windowPositionManager.SaveWindowPosition();
        }

        /// <summary>
        /// Runs after the handle exists but before Loaded. Settings are reloaded first so that the
        /// position, the taskbar flag and autostart use the persisted values. If the reload fails,
        /// the error is swallowed and the values already in memory are used.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            try
            {
                Settings.Default.Reload();
            }
            catch { /* ignore */ }

            // Fensterposition wiederherstellen
            _windowPositionManager.RestoreWindowPosition();

            // In Taskleiste anzeigen
            ShowInTaskbar = Settings.Default.ShowInTaskbar;

            // Autostart sicherstellen
            Utilities.EnsureAutoStart(Settings.Default.AutoStart);
        }

        /// <summary>
        /// Starts the background work in a fixed order: layout, foreground timer, cleanup, button
        /// visibility, print watcher, pending poll, then the connector check. The direct
        /// TryOpenPendingPrint call opens a job signalled before startup without waiting for the
        /// first tick.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Kompakten Modus wiederherstellen
            _compactModeManager.RestoreCompactMode();

            // Autostart-Status aktualisieren
            AutoStartCheck.IsChecked = _autostartManager.IsAutoStartEnabled();

            // Foreground-Monitoring starten
            _fgTimer.Tick += _foregroundManager.FgTimer_Tick;
            _fgTimer.Start();

            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
            MiveniaLog.Info($"Widget started version={version} pvs={(Settings.Default.PVS)}");

            // A failing cleanup must not stop the widget from starting.
            try { LocalDataRetention.RunCleanup(); } catch { }

            UpdatePdfSignButtonVisibility();
            UpdatePvsActionVisibility();
            RestartPrintWatcher();
            _pendingTimer.Tick += PendingTimer_Tick;
            _pendingTimer.Start();
            TryOpenPendingPrint();


            // Ticks that arrive while a check is still running return at once because of
            // _checkingConnector.
            _connectorTimer.Tick += async (_, _) => await CheckConnectorAsync();
            _connectorTimer.Start();
            // The first check is started immediately and not awaited, so the location
            // configuration below runs alongside it.
            _ = CheckConnectorAsync();

            // If configuration fails, the warning bar's tooltip carries the status text and
            // pairing is not published. Otherwise pairing is published only if the window was not
            // closed during the await.
            var (configured, statusText) = await MiveniaCloudClient.ConfigurePvsLocationAsync();
            if (!configured)
            {
                MiveniaLog.Warn($"PVS-Standortkonfiguration: {statusText}");
                ConnectorWarningBar.ToolTip = statusText;
                return;
            }
            if (!_closing)
                SharedAgentPairing.Publish();
        }

        /// <summary>
        /// For PVS values without the agent, both panels are hidden. Otherwise both ports are
        /// probed at the same time, and the warning bar is hidden only when both accept a
        /// connection. Sync progress is shown only while paired, and only when the reported source,
        /// clientId and locationId all equal the current settings. A mismatch, a missing JSON
        /// property (GetProperty throws) or any other exception hides the panel.
        /// </summary>
        private async Task CheckConnectorAsync()
        {
            if (_checkingConnector || _closing) return;
            if (!SharedAgentPairing.UsesPvsAgent(Settings.Default.PVS))
            {
                ConnectorWarningBar.Visibility = Visibility.Collapsed;
                SyncProgressPanel.Visibility = Visibility.Collapsed;
                return;
            }
            _checkingConnector = true;

            try
            {
                var results = await Task.WhenAll(
                    IsServiceReachableAsync(8772),
                    IsServiceReachableAsync(8770)
                );

                // Closing state and PVS are checked again because the probes may have taken up to
                // two seconds.
                if (!_closing && SharedAgentPairing.UsesPvsAgent(Settings.Default.PVS))
                {
                    ConnectorWarningBar.Visibility = (results[0] && results[1]) ? Visibility.Collapsed : Visibility.Visible;
                }

                if (!_closing && FirebaseAuthService.IsPaired)
                {
                    try
                    {
                        var state = await SharedAgentPairing.GetSyncStatusAsync();
                        if (!_closing &&
                            state.GetProperty("source").GetString() == Settings.Default.PVS &&
                            state.GetProperty("clientId").GetString() == Settings.Default.PairedClientId &&
                            state.GetProperty("locationId").GetString() == Settings.Default.PairedLocationId)
                        {
                            SyncProgressView.Update(
                                SyncProgressPanel,
                                SyncProgressBar,
                                SyncProgressLabel,
                                state);
                            return;
                        }

                        SyncProgressPanel.Visibility = Visibility.Collapsed;
                    }
                    catch { SyncProgressPanel.Visibility = Visibility.Collapsed; }
                }
                else SyncProgressPanel.Visibility = Visibility.Collapsed;
            }
            finally
            {
                // Cleared in finally so that the early return from the sync branch, and any
                // exception, still release the guard.
                _checkingConnector = false;
            }
        }

        /// <summary>
        /// Returns true only if a TCP connect to loopback on the given port completes within two
        /// seconds. A refused connection and a timeout both give false, while other exception types
        /// propagate.
        /// </summary>
        private static async Task<bool> IsServiceReachableAsync(int port)
        {
            using var socket = new System.Net.Sockets.TcpClient();
            try
            {
                using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.ConnectAsync("127.0.0.1", port, timeout.Token);
                return true;
            }
            catch (System.Net.Sockets.SocketException) { return false; }
            catch (OperationCanceledException) { return false; }
        }

        /// <summary>
        /// Both the full and the compact sign button follow the pairing state. This runs on load
        /// and whenever the settings window opens or closes.
        /// </summary>
        public void UpdatePdfSignButtonVisibility()
        {
            var vis = FirebaseAuthService.IsPaired ? Visibility.Visible : Visibility.Collapsed;
            PdfSignBtn.Visibility = vis;
            PdfSignCompactBtn.Visibility = vis;
        }

        /// <summary>
        /// A null PVS is treated as the default value, and only one PVS value hides the four
        /// patient-based calendar buttons.
        /// </summary>
        public void UpdatePvsActionVisibility()
        {
            var pvs = Settings.Default.PVS ?? "dampsoft_dswin";
            var visible = pvs != "cgm_z1" ? Visibility.Visible : Visibility.Collapsed;
            OpenBtn.Visibility = visible;
            HistoryBtn.Visibility = visible;
            CreateAppointmentCompactBtn.Visibility = visible;
            HistoryCompactBtn.Visibility = visible;
        }

        /// <summary>
        /// The old watcher is disposed before the new one is created, so only one watcher feeds
        /// OpenPdfForSignature at a time.
        /// </summary>
        public void RestartPrintWatcher()
        {
            _printWatcher?.Dispose();
            _printWatcher = new PrintInboxWatcher(OpenPdfForSignature, Dispatcher);
            _printWatcher.Start();
        }

        private void PendingTimer_Tick(object? sender, EventArgs e) => TryOpenPendingPrint();

        /// <summary>
        /// The pending signal is consumed only when no dialog is open. A consumed path that is
        /// blank or no longer on disk is dropped.
        /// </summary>
        private void TryOpenPendingPrint()
        {
            if (IsPdfDialogOpen) return;
            var pending = PendingPrintSignal.ConsumePending();
            if (string.IsNullOrWhiteSpace(pending) || !File.Exists(pending)) return;
            OpenPdfForSignature(pending);
        }

        private void PdfSignBtn_Click(object sender, RoutedEventArgs e)
        {
            // PDF direkt auswählen - auch ohne erkannten Patienten zur Unterschrift vorbereiten
            var dlg = new OpenFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf",
                Title = "PDF zur Unterschrift wählen"
            };

            if (dlg.ShowDialog(this) == true)
            {
                OpenPdfForSignature(dlg.FileName);
            }
        }


        /// <summary>
        /// Calls from other threads are re-posted to the UI thread. The first caller sets
        /// _pdfDialogOpen and runs the modal dialog. Any path arriving meanwhile is queued,
        /// including calls made from the message loop that ShowDialog pumps.
        /// </summary>
        public void OpenPdfForSignature(string pdfPath)
        {
            if (string.IsNullOrWhiteSpace(pdfPath)) return;

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OpenPdfForSignature(pdfPath)));
                return;
            }

            lock (_pdfGate)
            {
                if (_pdfDialogOpen)
                {
                    _pdfQueue.Enqueue(pdfPath);
                    Status("Weiterer Druckauftrag in Warteschlange…");
                    return;
                }
                _pdfDialogOpen = true;
            }

            try
            {
                OpenPdfForSignatureCore(pdfPath);
            }
            finally
            {
                // Only one queued path is taken, and it is posted rather than called, so its
                // dialog opens after this call unwinds. That call then posts the next one. Example
                // with jobs A, B and C: A opens while B and C are queued; closing A posts B, and
                // closing B posts C.
                string? next = null;
                lock (_pdfGate)
                {
                    _pdfDialogOpen = false;
                    if (_pdfQueue.Count > 0)
                        next = _pdfQueue.Dequeue();
                }
                if (!string.IsNullOrWhiteSpace(next))
                    Dispatcher.BeginInvoke(new Action(() => OpenPdfForSignature(next!)));
            }
        }

        /// <summary>
        /// Works on a copy and marks both the source and the copy as handled, so the pending-print
        /// signal will not reopen either. Auto-hide stays paused while the dialog is open and
        /// resumes in finally, even after errors. If the patient hint lookup fails, an empty hint
        /// is used. Any other exception is reported in the status line and in a message box.
        /// </summary>
        private void OpenPdfForSignatureCore(string pdfPath)
        {
            try
            {
                if (!File.Exists(pdfPath))
                {
                    Status("PDF nicht gefunden.");
                    return;
                }

                var work = CopyToWorkFolder(pdfPath);
                if (work == null)
                {
                    Status("PDF konnte nicht kopiert werden.");
                    return;
                }

                PendingPrintSignal.MarkHandled(pdfPath);
                PendingPrintSignal.MarkHandled(work);
                _foregroundManager.PauseAutoHide();

                PvsPatientHint hint = new();
                try { hint = _patientIdManager.TryGetPatientHint(); } catch { }

                var win = new PatientSelectWindow(work, hint)
                {
                    Owner = null,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ShowInTaskbar = true,
                    Topmost = false
                };
                // The dialog has no owner and is not topmost, so it is activated explicitly once
                // its content has rendered.
                win.ContentRendered += (_, __) => WindowFocusHelper.ActivateAggressively(win);
                win.ShowDialog();
                Status("");
            }
            catch (Exception ex)
            {
                Status("Fehler: " + ex.Message);
                try { System.Windows.MessageBox.Show("Fehler beim Öffnen: " + ex.Message, "Mivenia", MessageBoxButton.OK, MessageBoxImage.Error); } catch { }
            }
            finally
            {
                _foregroundManager.ResumeAutoHide();
            }
        }

        /// <summary>
        /// Returns null on any failure. The copy's name adds a local timestamp down to the
        /// millisecond before the extension, so "scan.pdf" becomes "scan-yyyyMMdd-HHmmss-fff.pdf"
        /// filled in with the current time.
        /// </summary>
        private static string? CopyToWorkFolder(string pdfPath)
        {
            try
            {
                var baseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mivenia", "PrintWork");
                Directory.CreateDirectory(baseFolder);
                var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
                var dest = Path.Combine(baseFolder, Path.GetFileNameWithoutExtension(pdfPath) + "-" + stamp + Path.GetExtension(pdfPath));
                File.Copy(pdfPath, dest, true);
                return dest;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The new mode is saved immediately, not only on close.
        /// </summary>
        private void ToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            _compactModeManager.SetCompactMode(!_compactModeManager.IsCompact);
            _compactModeManager.SaveCompactSetting();
        }

        /// <summary>
        /// Returns the patient id for calendar URLs, or null after setting the status text. With
        /// the PVS agent, the agent context is read on a worker thread. Otherwise the local hint is
        /// read, and its ExtId wins if present. Only for the PVS value compared below does it fall
        /// back to a cloud search by name, and that search needs a last name and pairing. Early
        /// failures log only for the appointment action, while the name-search failures log for
        /// both actions.
        /// </summary>
        private async Task<string?> ReadPatientForCalendarAsync(string action)
        {
            var pvs = Settings.Default.PVS ?? "";
            if (SharedAgentPairing.UsesPvsAgent(pvs))
            {
                var agentHint = await Task.Run(() => SharedAgentPairing.ReadContext());
                if (string.IsNullOrWhiteSpace(agentHint.ExtId))
                {
                    var error = SharedAgentPairing.LastContextError ?? "Kein Patient erkannt. Bitte zuerst einen Patienten in der Praxissoftware öffnen und erneut versuchen.";
                    if (action == "Termin vereinbaren") MiveniaLog.Warn($"{action} abgebrochen: {error}");
                    Status(error);
                    return null;
                }

                return AcceptPatientId(action, agentHint.ExtId);
            }

            var hint = await Task.Run(() => _patientIdManager.TryGetPatientHint());

            if (!string.IsNullOrWhiteSpace(hint.ExtId)) return AcceptPatientId(action, hint.ExtId);
            if (!string.Equals(pvs, "t2med", StringComparison.OrdinalIgnoreCase))
            {
                if (action == "Termin vereinbaren") MiveniaLog.Warn($"{action} abgebrochen: Kein Patient erkannt. Bitte zuerst einen Patienten in der Praxissoftware öffnen und erneut versuchen.");
                Status("Kein Patient erkannt. Bitte zuerst einen Patienten in der Praxissoftware öffnen und erneut versuchen.");
                return null;
            }
            if (string.IsNullOrWhiteSpace(hint.LastName))
            {
                MiveniaLog.Warn($"{action} abgebrochen: Keine offene T2med-Akte erkannt. Bitte zuerst den Patienten in T2med öffnen und erneut versuchen.");
                Status("Keine offene T2med-Akte erkannt. Bitte zuerst den Patienten in T2med öffnen und erneut versuchen.");
                return null;
            }
            if (!FirebaseAuthService.IsPaired)
            {
                MiveniaLog.Warn($"{action} abgebrochen: Praxis nicht gekoppelt. Bitte unter Konto koppeln, damit die Akte zugeordnet werden kann.");
                Status("Praxis nicht gekoppelt. Bitte unter Konto koppeln, damit die Akte zugeordnet werden kann.");
                return null;
            }

            // The query is the last name, followed by the first name when there is one. Example:
            // last name "Roth" and first name "Jan" give "Roth Jan".
            var (ok, message, candidates) = await MiveniaCloudClient.SearchPatientsAsync(
                string.IsNullOrWhiteSpace(hint.FirstName) ? hint.LastName : hint.LastName + " " + hint.FirstName);
            if (!ok)
            {
                MiveniaLog.Warn($"{action} abgebrochen: {message}");
                Status(message);
                return null;
            }

            // Candidates must match the last name and fit the first name. The birth date narrows
            // the list only if at least one match survives it. Candidates without an ExternalId
            // are removed last. Exactly one survivor is accepted; zero or several give separate
            // messages.
            var matches = candidates.Where(p => SamePersonName(p.LastName, hint.LastName) && FirstNameFits(p.FirstName, hint.FirstName)).ToList();
            if (!string.IsNullOrWhiteSpace(hint.BirthDate))
            {
                var birthMatches = matches.Where(p => BirthMatches(p.BirthDateMs, hint.BirthDate)).ToList();
                if (birthMatches.Count > 0) matches = birthMatches;
            }
            matches = matches.Where(p => !string.IsNullOrWhiteSpace(p.ExternalId)).ToList();
            if (matches.Count == 1) return AcceptPatientId(action, matches[0].ExternalId);

            var result = matches.Count == 0
                ? "Diese Akte ist in Mivenia noch nicht vorhanden. Der T2med-Server überträgt sie nach dem Öffnen."
                : "Mehrere Patienten passen zu dieser Akte. Bitte die Zuordnung in Mivenia prüfen.";
            MiveniaLog.Warn($"{action} abgebrochen: {result}");
            Status(result);
            return null;
        }

        /// <summary>
        /// Trims the id and validates it with Utilities.IsLikelyValidId. An invalid id sets the
        /// status text and returns null.
        /// </summary>
        private string? AcceptPatientId(string action, string patientId)
        {
            patientId = patientId.Trim();
            if (Utilities.IsLikelyValidId(patientId)) return patientId;

            if (action == "Termin vereinbaren") MiveniaLog.Warn($"{action} abgebrochen: ungültiges Patientennummernformat.");
            Status("Die erkannte Patientennummer ist ungültig. Bitte den Patienten in der Praxissoftware prüfen.");
            return null;
        }

        /// <summary>
        /// Trailing dots and commas are ignored, so "Roth." matches "roth". A name that is empty
        /// after trimming never matches, not even another empty one.
        /// </summary>
        private static bool SamePersonName(string? left, string? right)
        {
            left = (left ?? "").Trim().TrimEnd('.', ',');
            right = (right ?? "").Trim().TrimEnd('.', ',');
            return left.Length > 0 && string.Equals(left, right, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// A missing observed first name always fits. If either name is shorter than two
        /// characters, exact equality is required. Otherwise either name may be a prefix of the
        /// other, so "Jo" and "Johanna" fit in both directions.
        /// </summary>
        private static bool FirstNameFits(string? stored, string? seen)
        {
            if (string.IsNullOrWhiteSpace(seen)) return true;
            stored = (stored ?? "").Trim().TrimEnd('.', ',');
            seen = seen.Trim().TrimEnd('.', ',');
            if (stored.Length < 2 || seen.Length < 2) return SamePersonName(stored, seen);
            return string.Equals(stored, seen, StringComparison.CurrentCultureIgnoreCase)
                   || stored.StartsWith(seen, StringComparison.CurrentCultureIgnoreCase)
                   || seen.StartsWith(stored, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// The hint is parsed in the invariant culture and compared with the Unix-millisecond value
        /// read as both a UTC date and a local date. For example, a timestamp at 22:00 UTC falls on
        /// the next day at UTC+2 and still matches a hint for that next day.
        /// </summary>
        private static bool BirthMatches(long? milliseconds, string iso)
        {
            if (milliseconds == null || !DateOnly.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var birthDate)) return false;
            var utc = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds.Value);
            return DateOnly.FromDateTime(utc.UtcDateTime) == birthDate
                   || DateOnly.FromDateTime(utc.LocalDateTime) == birthDate;
        }

        /// <summary>
        /// Both appointment buttons are disabled and auto-hide is paused while the patient is read
        /// and the tab opened. The finally block restores both on every exit, including the early
        /// return when no id is found. The id is URL-escaped before it goes into the query.
        /// </summary>
        private async void CreateAppointmentBtn_Click(object sender, RoutedEventArgs e)
        {
            MiveniaLog.Info("Termin vereinbaren angeklickt.");
            OpenBtn.IsEnabled = CreateAppointmentCompactBtn.IsEnabled = false;
            _foregroundManager.PauseAutoHide();
            try
            {
                Status("Patient in der Praxissoftware wird gelesen…");
                var patientId = await ReadPatientForCalendarAsync("Termin vereinbaren");
                if (patientId == null) return;

                var url = $"{MiveniaUrlBase}/calendr?extPatId={Uri.EscapeDataString(patientId)}&action=createappointment";

                await BrowserTabManager.OpenOrFocusTab(MiveniaUrlBase, url);
                MiveniaLog.Info("Termin vereinbaren: Browseraufruf erfolgreich.");
                Status("");
            }
            catch (Exception ex)
            {
                MiveniaLog.Error("Terminvereinbarung konnte nicht geöffnet werden", ex);
                Status("Terminvereinbarung konnte nicht geöffnet werden: " + ex.Message);
            }
            finally
            {
                OpenBtn.IsEnabled = CreateAppointmentCompactBtn.IsEnabled = true;
                _foregroundManager.ResumeAutoHide();
            }
        }

        private void AutoStartCheck_Changed(object sender, RoutedEventArgs e)
        {
            _autostartManager.AutoStartCheck_Changed(sender, e);
        }

        /// <summary>
        /// Double clicks are ignored here. Exceptions from DragMove, such as when the button is no
        /// longer pressed, are swallowed.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2) return;
            try { DragMove(); } catch { }
        }

        /// <summary>
        /// _closing is set here so that connector checks and load continuations still in flight
        /// stop touching the UI.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            _printWatcher?.Dispose();
            _pendingTimer.Stop();
            _closing = true;
            _connectorTimer.Stop();

            // Position und Einstellungen sichern
            _windowPositionManager.SaveWindowPosition();
            _compactModeManager.SaveCompactSetting();

            base.OnClosing(e);
        }

        /// <summary>
        /// Empty or whitespace text hides the status line, and any other text shows it. Success
        /// paths pass an empty string to clear it.
        /// </summary>
        public void Status(string msg)
        {
            StatusText.Text = msg;
            StatusText.Visibility = string.IsNullOrWhiteSpace(msg) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Follows the same pattern as the appointment button with its own button pair. A missing
        /// patient id also plays a beep.
        /// </summary>
        private async void HistoryBtn_Click(object sender, RoutedEventArgs e)
        {
            HistoryBtn.IsEnabled = HistoryCompactBtn.IsEnabled = false;
            _foregroundManager.PauseAutoHide();
            try
            {
                Status("Patient in der Praxissoftware wird gelesen…");
                var patientId = await ReadPatientForCalendarAsync("Terminhistorie");
                if (patientId == null)
                {
                    System.Media.SystemSounds.Beep.Play();
                    return; // Status wurde bereits vom Einlesen gesetzt
                }

                var url = $"{MiveniaUrlBase}/calendr?extPatId={Uri.EscapeDataString(patientId)}&tab=history";
                await BrowserTabManager.OpenOrFocusTab(MiveniaUrlBase, url);
                Status("");
            }
            catch (Exception ex)
            {
                Status("Terminhistorie konnte nicht geöffnet werden: " + ex.Message);
            }
            finally
            {
                HistoryBtn.IsEnabled = HistoryCompactBtn.IsEnabled = true;
                _foregroundManager.ResumeAutoHide();
            }
        }
        /// <summary>
        /// Opens the day-list view without reading a patient.
        /// </summary>
        private void DaylistBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var url = MiveniaUrlBase + "/calendr?calendarView=listDay";
                BrowserTabManager.OpenOrFocusTab(MiveniaUrlBase, url);
                Status("");
            }
            catch (Exception ex)
            {
                Status("Fehler: " + ex.Message);
            }
        }

        /// <summary>
        /// At most one settings window is open: an existing one is activated instead. The sign
        /// buttons are refreshed on open and again after close, because pairing may change in that
        /// window.
        /// </summary>
        private void SettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            foreach (Window w in Application.Current.Windows)
                if (w is SettingsWindow sw) { sw.Activate(); return; }

            var win = new SettingsWindow { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            win.Show();
            UpdatePdfSignButtonVisibility();
            win.Closed += (_, __) => UpdatePdfSignButtonVisibility();
        }

        /// <summary>
        /// Maps the PVS setting to a process name. Null and unknown values fall back to the default
        /// entry.
        /// </summary>
        public static string GetSelectedExeName()
        {
            var pvs = Settings.Default.PVS ?? "dampsoft_dswin";

            return pvs switch
            {
                "dampsoft_dswin" => DampsoftExeName,
                "cgm_albis" => CgmAlbisExeName,
                "cgm_z1" => CgmZ1ExeName,
                "dens" => "DENSoffice",
                "t2med" => "T2medClient",
                _ => DampsoftExeName
            };
        }

        public const string DampsoftExeName = "dsprg";
        public const string CgmAlbisExeName = "albis";
        public const string CgmZ1ExeName = "z1";
        private const string MiveniaUrlBase = "https://cal.mivenia.de";
    }
}
