/*
 * Mirrors a settings checkbox into the current user's Windows Run registry key. IsAutoStartEnabled
 * reads the entry, and the change handler writes or removes it. When writing fails, the handler
 * resets the checkbox from the registry.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using TalnoFen.Properties;

namespace TalnoFen
{
    public class AutostartManager
    {
        private readonly MainWindow _mainWindow;
        private const string AutostartRegPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AutostartValue = "TalnoFen";

        public AutostartManager(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        public void Status(string msg) { }

        public bool IsAutoStartEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(AutostartRegPath, false);
                // Only a non-empty string value counts as enabled; a missing key, a value that is
                // not a string, or a read error all give false.
                return !string.IsNullOrEmpty(key?.GetValue(AutostartValue) as string);
            }
            catch { return false; }
        }

        public void AutoStartCheck_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(AutostartRegPath, true)
                    ?? Registry.CurrentUser.CreateSubKey(AutostartRegPath);
                // IsChecked is nullable, so an indeterminate state is treated like unchecked and
                // removes the entry.
                if (_mainWindow.AutoStartCheck.IsChecked == true)
                {
                    var exe = Process.GetCurrentProcess().MainModule?.FileName
                        ?? Assembly.GetExecutingAssembly().Location;
                    // The executable path is quoted so that a path containing spaces is read as
                    // one command.
                    key.SetValue(AutostartValue, $"\"{exe}\"");
                }
                else
                {
                    key.DeleteValue(AutostartValue, false);
                }
            }
            catch (Exception ex)
            {
                // The checkbox goes back to the real Run entry and the user learns why.
                _mainWindow.Status("Autostart konnte nicht geändert werden: " + ex.Message);
                _mainWindow.AutoStartCheck.IsChecked = IsAutoStartEnabled();
            }
        }
    }
}
