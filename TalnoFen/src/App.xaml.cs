/*
 * Enforces a single running instance through a named mutex, passes an optional print-file argument
 * to PendingPrintSignal, and installs three global exception handlers before normal startup
 * continues. A second instance given a print file hands the path over and exits silently. Without
 * a print file it shows a notice and exits. OnExit releases and disposes the mutex taken here.
 */
using System;
using System.Windows;

namespace TalnoFen
{
    public partial class App : Application
    {
        private const string AppMutexName = "TalnoFen.SingleInstanceLock";
        private System.Threading.Mutex? mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            // createdNew is false when another process already holds this name. In that case this
            // instance does not own the mutex, so ReleaseMutex in OnExit throws and that exception
            // is swallowed there.
            mutex = new System.Threading.Mutex(true, AppMutexName, out bool createdNew);

            var printFilePath = PendingPrintSignal.ParseFromPrintArg(e.Args);

            if (!createdNew)
            {
                if (!string.IsNullOrWhiteSpace(printFilePath))
                {
                    PendingPrintSignal.WritePending(printFilePath);
                    Application.Current.Shutdown();
                    return;
                }
                MessageBox.Show("Das TalnoFen läuft bereits.", "Mivenia",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                Application.Current.Shutdown();
                return;
            }

            if (!string.IsNullOrWhiteSpace(printFilePath))
            {
                PendingPrintSignal.WritePending(printFilePath);
            }

            // Each handler wraps its own work in try/catch, so a failure while logging or showing
            // UI cannot throw out of the handler itself.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                try { MiveniaLog.Error("UnhandledException (AppDomain)", args.ExceptionObject as Exception); }
                catch { }
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                try { MiveniaLog.Error("UnobservedTaskException", args.Exception); args.SetObserved(); }
                catch { }
            };
            DispatcherUnhandledException += (_, args) =>
            {
                try
                {
                    MiveniaLog.Error("DispatcherUnhandledException", args.Exception);
                    if (Current.MainWindow is MainWindow main) main.Status("Fehler: " + args.Exception.Message);
                    MessageBox.Show("Unerwarteter Fehler:\n" + args.Exception.Message, "Mivenia",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    // Handled is set last. If logging, the status update or the message box throws
                    // first, it stays false and WPF's default unhandled-exception behaviour
                    // applies.
                    args.Handled = true;
                }
                catch { }
            };

            SharedAgentPairing.Publish();
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            MiveniaLog.Info("Widget exiting.");
            if (mutex != null)
            {
                try { mutex.ReleaseMutex(); } catch { }
                mutex.Dispose();
            }
            base.OnExit(e);
        }
    }
}
