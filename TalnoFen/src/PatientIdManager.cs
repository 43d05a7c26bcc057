/*
 * Reads the currently open patient from the window of the external program selected as PVS, using
 * UI Automation, and returns it as a PvsPatientHint. TryGetPatientHint picks one reader from the
 * PVS setting: either a shared pairing context or one of four Fill methods. Each Fill method finds
 * the program's process, takes its main window as an AutomationElement and fills the hint in
 * place. The sources differ by reader: edit fields of a dialog, the window title, a geometric scan
 * of text labels, or the titles and edit fields of several candidate processes. Errors are
 * swallowed, so callers get a hint whose unfound fields are simply left unset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows; // WPF
using System.Windows.Automation;
using System.Windows.Interop;

namespace TalnoFen
{
    public class PatientIdManager
    {
        private readonly MainWindow _mainWindow;

        public PatientIdManager(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        /// <summary>
        /// External patient id only (backward compatible).
        /// </summary>
        public string TryGetPatientId()
        {
            // Goes through the full hint read, including any tab selection and focus changes it
            // causes, and keeps only ExtId.
            return TryGetPatientHint().ExtId;
        }

        /// <summary>
        /// Patient id plus optional name fields read from the PVS patient window.
        /// </summary>
        public PvsPatientHint TryGetPatientHint()
        {
            var hint = new PvsPatientHint();
            // A null setting falls through to the default branch, FillDampsoftHint.
            var pvs = Properties.Settings.Default.PVS ?? "dampsoft_dswin";
            try
            {
                switch (pvs)
                {
                    case "dens":
                        // This branch returns ReadContext's result as is and discards the local
                        // hint. An exception thrown here ends in the catch below, which returns
                        // the empty local hint instead.
                        return SharedAgentPairing.ReadContext();

                    case "t2med":
                        // The Fill methods write into the shared hint step by step. If one throws
                        // partway, the fields it already set are kept and returned.
                        FillT2medHint(hint);
                        break;

                    case "cgm_albis":
                        FillAlbisHint(hint);
                        break;

                    case "cgm_z1":
                        FillZ1Hint(hint);
                        break;

                    default:
                        FillDampsoftHint(hint);
                        break;
                }
            }
            catch (Exception)
            {
                // silently handle PVS reading errors
            }

            return hint;
        }

        /// <summary>
        /// Takes the first process with the selected exe name that has a main window. Processes
        /// without one, such as background instances, are skipped. Returns IntPtr.Zero when none
        /// qualifies.
        /// </summary>
        private nint GetPVSMainWindowHandle()
        {
            // Hole alle Prozesse mit dem (ggf. normalisierten) Namen der aktuell gewählten PVS-EXE
            foreach (var process in Process.GetProcessesByName(MainWindow.GetSelectedExeName()))
            {
                // Stelle sicher, dass das Fenster ein Hauptfenster ist
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    return process.MainWindowHandle;
                }
            }
            return IntPtr.Zero;
        }

        private AutomationElement? GetPVSMainWindowElement()
        {
            var handle = GetPVSMainWindowHandle();
            if (handle == IntPtr.Zero) return null;
            var el = AutomationElement.FromHandle(handle);
            if (el == null) return null;
            // Every caller of this method also moves keyboard focus to the program's window. The
            // Fill paths call it several times per read.
            el.SetFocus();
            return el;
        }

        /// <summary>
        /// Prefers ValuePattern over TextPattern, where GetText(-1) asks for the whole text with no
        /// length limit. The result is trimmed. Null, or any exception while reading, yields null.
        /// </summary>
        private static string? ReadEditValue(AutomationElement? target)
        {
            if (target == null) return null;
            try
            {
                // 1) Versuche ValuePattern
                if (target.GetCurrentPattern(ValuePattern.Pattern) is ValuePattern vp)
                {
                    var v = vp.Current.Value;
                    return v == null ? null : v.Trim();
                }
                // 2) Fallback TextPattern
                if (target.GetCurrentPattern(TextPattern.Pattern) is TextPattern tp)
                {
                    var txt = tp.DocumentRange.GetText(-1);
                    return txt == null ? null : txt.Trim();
                }
            }
            catch
            {
                // ignore
            }
            return null;
        }

        /// <summary>
        /// Polls FindFirst until a matching Edit turns up or the timeout runs out. The default
        /// timeout is 2 s. If the element tree goes away (ElementNotAvailableException), it gives
        /// up at once and returns null. Other exceptions reach the caller.
        /// </summary>
        private static AutomationElement? FindEditByName(AutomationElement root, string name, TimeSpan? timeout = null)
        {
            var cond = new AndCondition(
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
                new PropertyCondition(AutomationElement.NameProperty, name)
            );
            var effectiveTimeout = timeout ?? TimeSpan.FromSeconds(2);
            var start = DateTime.Now;
            while (DateTime.Now - start < effectiveTimeout)
            {
                try
                {
                    var found = root.FindFirst(TreeScope.Descendants, cond);
                    if (found != null) return found;
                }
                catch (ElementNotAvailableException)
                {
                    break;
                }
                // Pumps the current dispatcher at Background priority between attempts. Queued
                // work of higher priority can run while this thread waits for the field to appear.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            }
            return null;
        }

        /// <summary>
        /// Single lookup with no retry. Any exception is turned into null.
        /// </summary>
        private static AutomationElement? FindEditByAutomationId(AutomationElement root, string automationId)
        {
            var cond = new AndCondition(
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
                new PropertyCondition(AutomationElement.AutomationIdProperty, automationId)
            );
            try
            {
                return root.FindFirst(TreeScope.Descendants, cond);
            }
            catch
            {
                return null;
            }
        }

        private void FillDampsoftHint(PvsPatientHint hint)
        {
            // Only read the patient id when the patient details dialog really is open with the "Auswahl" tab selected.
            if (!IsDampsoftPatientDialogOpen()) return;
            // This call can switch the dialog to the "Auswahl" tab, so reading the hint changes
            // what the user sees in the program.
            if (!EnsureDampsoftPatientDetailsTabOpen()) return;

            var pvsElement = GetPVSMainWindowElement();
            if (pvsElement == null) return;

            // The fields live inside the patient dialog (#32770 window); target it directly when it is found.
            AutomationElement dialogRoot = pvsElement;
            try
            {
                var dialogCond = new AndCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window),
                    new PropertyCondition(AutomationElement.ClassNameProperty, "#32770"));
                // Only direct children are searched for a #32770 window. If none is found, the
                // field searches below run over the whole main window.
                var dialog = pvsElement.FindFirst(TreeScope.Children, dialogCond);
                if (dialog != null) dialogRoot = dialog;
            }
            catch { }

            // The id lookup waits up to 5 s for the "Pat.Nr." field. The AutomationId "200" lookup
            // runs only when that wait found nothing. The two name fields add up to 2 s each, so a
            // dialog missing all of them can block for about 9 s.
            hint.ExtId = ReadEditValue(FindEditByName(dialogRoot, "Pat.Nr.", TimeSpan.FromSeconds(5)) ?? FindEditByAutomationId(dialogRoot, "200"));
            hint.LastName = ReadEditValue(FindEditByName(dialogRoot, "Name"));
            hint.FirstName = ReadEditValue(FindEditByName(dialogRoot, "Vorname"));
        }
        public bool IsDampsoftPatientDialogOpen()
        {
            var pvsElement = GetPVSMainWindowElement();
            if (pvsElement == null) return false;
            var dialogCond = new AndCondition(
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window),
                new PropertyCondition(AutomationElement.ClassNameProperty, "#32770"));
            try
            {
                var dialog = pvsElement.FindFirst(TreeScope.Children, dialogCond);
                // The dialog counts only when its localized control type equals "Dialogfeld". A
                // program running with a UI language that reports a different string therefore
                // never passes this check.
                if (dialog != null && dialog.Current.LocalizedControlType == "Dialogfeld")
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        private bool EnsureDampsoftPatientDetailsTabOpen()
        {
            var pvsElement = GetPVSMainWindowElement();
            if (pvsElement == null) return false;

            var dialogCond = new AndCondition(
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window),
                new PropertyCondition(AutomationElement.ClassNameProperty, "#32770"));
            // Unlike IsDampsoftPatientDialogOpen, these lookups are not wrapped in a try. Their
            // exceptions end the whole read in TryGetPatientHint's catch.
            var dialog = pvsElement.FindFirst(TreeScope.Children, dialogCond);
            if (dialog == null) return false;

            var tabCond = new AndCondition(
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem),
                new PropertyCondition(AutomationElement.NameProperty, "Auswahl"));
            // Subtree scope also covers the dialog element itself and tabs nested at any depth.
            var tab = dialog.FindFirst(TreeScope.Subtree, tabCond);
            if (tab == null) return false;

            // Already selected: nothing to do. A non-bool value (not supported) counts as not selected.
            var selected = tab.GetCurrentPropertyValue(SelectionItemPattern.IsSelectedProperty);
            if (selected is true)
            {
                return true;
            }

            if (tab.GetCurrentPattern(SelectionItemPattern.Pattern) is SelectionItemPattern selectPattern)
            {
                try
                {
                    selectPattern.Select();
                    // Returns true right after Select without checking that the tab became
                    // selected. The polling field lookups that follow give the tab time to appear.
                    return true;
                }
                catch (Exception)
                {
                    // selecting the tab failed
                }
            }

            return false;
        }



        private void FillAlbisHint(PvsPatientHint hint)
        {
            // Only the id depends on the patient-tab check. The names below are parsed from the
            // title even when that check fails.
            hint.ExtId = TryGetAlbisPatientIdViaUIA();

            // The ALBIS window title carries a "LastName, FirstName" pair after the patient id.
            try
            {
                var pvsElement = GetPVSMainWindowElement();
                if (pvsElement == null) return;
                var titleBarCondition = new PropertyCondition(AutomationElement.AutomationIdProperty, "TitleBar");
                // Only direct children are searched here, whereas TryGetAlbisPatientIdViaUIA
                // searches all descendants. If no TitleBar child is found, the window's own name
                // is used instead.
                var titleBarElement = pvsElement.FindFirst(TreeScope.Children, titleBarCondition);
                var windowName = titleBarElement?.Current.Name ?? pvsElement.Current.Name ?? string.Empty;
                ParseLastFirstFromAlbisTitle(windowName, hint);
            }
            catch { }
        }

        /// <summary>
        /// Takes the second '/' segment and splits it at its first comma. For example, "1234 / Doe,
        /// Jane / X" gives the segment "Doe, Jane", so LastName is "Doe" and FirstName is "Jane". A
        /// later comma stays in the first name. Values already set are not overwritten.
        /// </summary>
        private static void ParseLastFirstFromAlbisTitle(string windowName, PvsPatientHint hint)
        {
            if (string.IsNullOrWhiteSpace(windowName)) return;
            var parts = windowName.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) return;
            var namePart = parts[1].Trim();
            var commaIndex = namePart.IndexOf(',');
            if (commaIndex < 0) return;
            var last = namePart.Substring(0, commaIndex).Trim();
            var first = namePart.Substring(commaIndex + 1).Trim();
            if (hint.LastName == null) hint.LastName = last;
            if (hint.FirstName == null) hint.FirstName = first;
        }

        private string? TryGetAlbisPatientIdViaUIA()
        {
            // Only a window with the patient tab open shows a selected patient in its title.
            if (!IsAlbisPatientTabOpen()) return null;

            var pvsElement = GetPVSMainWindowElement();
            if (pvsElement == null) return null;

            var titleBarCondition = new PropertyCondition(AutomationElement.AutomationIdProperty, "TitleBar");
            var titleBarElement = pvsElement.FindFirst(TreeScope.Descendants, titleBarCondition);
            if (titleBarElement != null)
            {
                try
                {
                    string windowTitle = titleBarElement.Current.Name;
                    // The id must stand before the first '/' and not at position 0. For "1234 /
                    // Doe, Jane" the prefix "1234" is returned as the original text.
                    int slashIndex = windowTitle.IndexOf('/');
                    if (slashIndex > 0)
                    {
                        string potentialPatientId = windowTitle.Substring(0, slashIndex).Trim();
                        // int.TryParse rejects text that is not numeric and ids above 2147483647,
                        // so those titles give null.
                        if (int.TryParse(potentialPatientId, out _)) return potentialPatientId;
                    }
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Prueft, ob in der ALBIS-Instanz das Patienten-Kartenregister offen ist. Nur wenn dieser Toolbar vorhanden ist,
        /// ist der im Fenstertitel stehende Patientenname eine ausgewaehlte Person und keine Personensuche.
        /// </summary>
        public bool IsAlbisPatientTabOpen()
        {
            var pvsElement = GetPVSMainWindowElement();
            if (pvsElement == null) return false;
            var toolbarCondition = new AndCondition(
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ToolBar),
                new PropertyCondition(AutomationElement.NameProperty, "PatientfensterToolbar"));
            try
            {
                // The read is decided by whether a toolbar named "PatientfensterToolbar" exists
                // anywhere under the main window. Lookup errors count as "not open".
                return pvsElement.FindFirst(TreeScope.Descendants, toolbarCondition) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void FillT2medHint(PvsPatientHint hint)
        {
            // The patient block (last name, first name, birth date) is located by label geometry: text labels
            // between 450 and 750 px and 40 and 220 px from the window's origin. Wide elements at x <= 470 are
            // descended into as well, since they may contain the block.
            var rootElement = FindT2medRoot();
            // This reader sets only LastName, FirstName and BirthDate. ExtId is never filled on
            // this path.
            if (rootElement == null) return;

            var windowRect = rootElement.Current.BoundingRectangle;
            // Java window proxies occasionally report infinite bounds; fall back to 0 then.
            double originX = double.IsInfinity(windowRect.Left) ? 0 : windowRect.Left;
            double originY = double.IsInfinity(windowRect.Top) ? 0 : windowRect.Top;

            var labels = new List<(int Y, int X, string Text)>();
            var walker = TreeWalker.ControlViewWalker;
            // Depth-first walk with an explicit stack. At most 400 popped nodes are expanded, but
            // all children of each expanded node are still inspected.
            var stack = new Stack<(AutomationElement El, int Depth)>();
            stack.Push((rootElement, 0));
            var nodesVisited = 0;

            while (stack.Count > 0 && nodesVisited < 400)
            {
                var (current, depth) = stack.Pop();
                nodesVisited++;

                AutomationElement? firstChild;
                try { firstChild = walker.GetFirstChild(current); } catch { continue; }

                var siblingsInOrder = new List<AutomationElement>();
                AutomationElement? child = firstChild;
                while (child != null)
                {
                    AutomationElement? next = null;
                    try { next = walker.GetNextSibling(child); } catch { next = null; }
                    AutomationElement.AutomationElementInformation info;
                    try { info = child.Current; }
                    catch { child = next; continue; }

                    var r = info.BoundingRectangle;
                    bool shouldDescendFurther = false;
                    if (!double.IsInfinity(r.Left) && !double.IsInfinity(r.Top) && r.Width > 0 && r.Height > 0)
                    {
                        // Coordinates are truncated to int and taken relative to the window's
                        // top-left corner.
                        int relX = (int)r.Left - (int)originX;
                        int relY = (int)r.Top - (int)originY;
                        // True when the element's rectangle overlaps the region x 450–750, y
                        // 40–220. For example, relX 460, relY 50, width 120, height 20 overlaps,
                        // since 460<750, 580>450, 50<220 and 70>40.
                        bool inPatientBlock = relX < 750 && relX + r.Width > 450 && relY < 220 && relY + r.Height > 40;
                        // Wide containers starting at relX <= 470 are descended into even outside
                        // the region. For example, relX 0, width 350, relY 300 is expanded.
                        shouldDescendFurther = inPatientBlock || (relX <= 470 && r.Width > 300);

                        bool isLabel = inPatientBlock
                                       && !info.IsOffscreen
                                       && Equals(info.ControlType, ControlType.Text)
                                       && !string.IsNullOrWhiteSpace(info.Name)
                                       && relY >= 40 && relY <= 220 && relX >= 450 && relX <= 750;
                        if (isLabel)
                        {
                            labels.Add((relY, relX, info.Name.Trim()));
                        }
                    }
                    else if (depth < 8)
                    {
                        // Elements without usable bounds are still expanded, but only above depth
                        // 8, because their children may have real bounds.
                        shouldDescendFurther = true;
                    }

                    // No element is expanded at depth 16 or below, whatever its position.
                    if (shouldDescendFurther && depth < 16)
                    {
                        siblingsInOrder.Add(child);
                    }
                    child = next;
                }

                // Pushing in reverse means siblings are popped, and expanded, in their original
                // left-to-right order.
                for (var i = siblingsInOrder.Count - 1; i >= 0; i--)
                {
                    stack.Push((siblingsInOrder[i], depth + 1));
                }
            }

            // Sorting by Y and then X puts the labels into reading order. The classification below
            // depends on this, because the first plain name found becomes the last name.
            labels.Sort((a, b) =>
            {
                var cmp = a.Y.CompareTo(b.Y);
                return cmp != 0 ? cmp : a.X.CompareTo(b.X);
            });

            foreach (var (_, _, text) in labels)
            {
                // Header labels are dropped before classification. See T2medSkipHeader for which
                // texts count.
                if (T2medSkipHeader.IsMatch(text)) continue;

                var pair = T2medNamePair.Match(text);
                if (string.IsNullOrWhiteSpace(hint.LastName) && pair.Success)
                {
                    hint.LastName = pair.Groups[1].Value.Trim();
                    // "Doe, Jane." gives LastName "Doe" and FirstName "Jane". A pair only counts
                    // while LastName is still empty.
                    hint.FirstName = pair.Groups[2].Value.Trim().TrimEnd('.');
                    continue;
                }
                if (string.IsNullOrWhiteSpace(hint.LastName) && T2medPlainName.IsMatch(text) && !text.Any(char.IsDigit))
                {
                    hint.LastName = text.TrimEnd(',',' ');
                    continue;
                }
                // A second plain-name label becomes the first name, but only if it differs from
                // the last name, ignoring case. A repeated label therefore cannot fill both
                // fields.
                if (!string.IsNullOrWhiteSpace(hint.LastName) && string.IsNullOrWhiteSpace(hint.FirstName)
                    && T2medPlainName.IsMatch(text) && !text.Any(char.IsDigit) && !string.Equals(text, hint.LastName, StringComparison.OrdinalIgnoreCase))
                {
                    hint.FirstName = text.TrimEnd(',',' ');
                    continue;
                }
                var birth = T2medBirth.Match(text);
                if (string.IsNullOrWhiteSpace(hint.BirthDate) && birth.Success)
                {
                    // The day.month.year label is rewritten as year-month-day. For example,
                    // "05.03.1980" becomes "1980-03-05". The first match wins, and a label already
                    // used as a name never reaches this step.
                    hint.BirthDate = $"{birth.Groups[3].Value}-{birth.Groups[2].Value}-{birth.Groups[1].Value}";
                }
            }
        }

        private static AutomationElement? FindT2medRoot()
        {
            // Candidates can be added twice, once by process name and once by title. Deduplicating
            // by process id makes each one be checked only once.
            var seen = new HashSet<int>();
            var candidates = new List<Process>();

            // T2med runs as a Java process, so the Java process names are tried first.
            foreach (var name in new[] { "java", "javaw", "T2medClient", "T2med" })
            {
                // Processes found here under a Java name qualify only through the title or
                // module-path check below.
                try { candidates.AddRange(Process.GetProcessesByName(name)); } catch { }
            }

            try
            {
                foreach (var process in Process.GetProcesses())
                {
                    try
                    {
                        if (process.MainWindowHandle == IntPtr.Zero) continue;
                        var title = process.MainWindowTitle ?? string.Empty;
                        if (title.Equals("T2med", StringComparison.OrdinalIgnoreCase)
                            || title.StartsWith("T2med ", StringComparison.OrdinalIgnoreCase)
                            || title.StartsWith("T2med-", StringComparison.OrdinalIgnoreCase)
                            || title.StartsWith("T2med \u00b7", StringComparison.OrdinalIgnoreCase))
                        {
                            candidates.Add(process);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            foreach (var candidate in candidates)
            {
                if (!seen.Add(candidate.Id)) continue;
                if (candidate.MainWindowHandle == IntPtr.Zero) continue;
                var title = candidate.MainWindowTitle ?? string.Empty;
                var isT2medWindow = title.Equals("T2med", StringComparison.OrdinalIgnoreCase)
                                    || title.StartsWith("T2med ", StringComparison.OrdinalIgnoreCase)
                                    || title.StartsWith("T2med-", StringComparison.OrdinalIgnoreCase)
                                    || title.StartsWith("T2med \u00b7", StringComparison.OrdinalIgnoreCase);

                if (!isT2medWindow)
                {
                    string? path = null;
                    try { path = candidate.MainModule?.FileName; } catch { }
                    // Reading MainModule can throw, for example for processes this one may not
                    // inspect. In that case path stays null and the candidate is skipped.
                    isT2medWindow = path != null && (path.Contains(@"\T2med\", StringComparison.OrdinalIgnoreCase)
                                                      || path.Contains(@"\T2med Client\", StringComparison.OrdinalIgnoreCase));
                }

                if (isT2medWindow)
                {
                    // The first matching candidate wins. If FromHandle fails, the search moves on
                    // to the next one.
                    try { return AutomationElement.FromHandle(candidate.MainWindowHandle); }
                    catch { }
                }
            }

            return null;
        }

        private void FillZ1Hint(PvsPatientHint hint)
        {
            hint.ExtId = TryGetZ1PatientIdViaUIA();
        }

        private string? TryGetZ1PatientIdViaUIA()
        {
            try
            {
                // 1) Direkt den Haupt-Prozess prüfen
                var primaryId = TryExtractZ1IdFromProcess("z1");
                // An exception inside a lookup ends the whole search in the catch below. Any
                // remaining process names are then not tried.
                if (!string.IsNullOrWhiteSpace(primaryId)) return primaryId;

                // 2) Fallback: mögliche Alternativ-/Unterprozesse (einige Installationen nutzen Container-Prozesse)
                var candidateNames = new[] { "Z1", "z1", "CGMZ1", "cgm.z1" };
                foreach (var cand in candidateNames)
                {
                    var id = TryExtractZ1IdFromProcess(cand);
                    if (!string.IsNullOrWhiteSpace(id)) return id;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// For each process with a main window, the title is tried first. Only then are Edit fields
        /// scanned whose Name or AutomationId contains "pat", "id" or "nr" in any case. Their
        /// trimmed values must also pass Utilities.IsLikelyValidId.
        /// </summary>
        private string? TryExtractZ1IdFromProcess(string processName)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    // FromHandle and FindAll are outside the inner try, so their exceptions leave
                    // this method and are caught in TryGetZ1PatientIdViaUIA.
                    var element = AutomationElement.FromHandle(process.MainWindowHandle);
                    if (element == null) continue;
                    // 1) Titel prüfen
                    var title = element.Current.Name ?? string.Empty;
                    var id = ExtractTrailingId(title);
                    if (!string.IsNullOrWhiteSpace(id)) return id;

                    // 2) Edit-Felder nach patid / id durchsuchen (ValuePattern)
                    foreach (AutomationElement edit in element.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit)))
                    {
                        try
                        {
                            var name = edit.Current.Name + " " + edit.Current.AutomationId;
                            if (name.IndexOf("pat", StringComparison.OrdinalIgnoreCase) < 0
                                && name.IndexOf("id", StringComparison.OrdinalIgnoreCase) < 0
                                && name.IndexOf("nr", StringComparison.OrdinalIgnoreCase) < 0)
                                continue;
                            if (edit.TryGetCurrentPattern(ValuePattern.Pattern, out var vpObj) && vpObj is ValuePattern vp)
                            {
                                var val = vp.Current.Value?.Trim();
                                if (!string.IsNullOrWhiteSpace(val) && Utilities.IsLikelyValidId(val)) return val;
                            }
                        }
                        catch { }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Checks the first token after splitting at '/', '|' and '-'. Any run of 1–12 digits in it
        /// wins. For example, "5875 / X" gives "5875".
        /// </summary>
        private static string? ExtractTrailingId(string? windowName)
        {
            if (string.IsNullOrWhiteSpace(windowName)) return null;
            // Suffixe erkennen: "5875 / ..." oder "- 5875" oder "/ 5875"
            // 1. Zerlege nach gängigen Trennzeichen und suche Zahl im ersten Token
            var parts = windowName.Split(new[] { '/', '|', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0)
            {
                var first = parts[0].Trim();
                var firstMatch = Regex.Match(first, @"\d{1,12}");
                if (firstMatch.Success) return firstMatch.Value;
            }
            // Fallback: Suche erste Zahl
            var match = Regex.Match(windowName, @"\b(\d{2,12})\b");
            return match.Success ? match.Groups[1].Value : null;
        }

        // Patterns for the T2med patient block labels: "LastName, FirstName", a plain name, a birth date,
        // and header texts that are skipped.
        private static readonly Regex T2medNamePair  = new Regex(@"^([A-Za-zÄÖÜäöüß\- ]{2,80}),\s*([A-Za-zÄÖÜäöüß\- ]{1,80})", RegexOptions.CultureInvariant);
        /// <summary>
        /// Must match the whole label: 2–80 letters, umlauts, ß, hyphens or spaces. Any digit,
        /// comma or dot in the label makes it fail.
        /// </summary>
        private static readonly Regex T2medPlainName = new Regex(@"^[A-Za-zÄÖÜäöüß\- ]{2,80}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Anchored only at the start, so "05.03.1980 (44)" matches too. Day and month ranges are
        /// not checked.
        /// </summary>
        private static readonly Regex T2medBirth     = new Regex(@"^(\d{2})\.(\d{2})\.(\d{4})", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches these words anywhere in a label, with case. For example, "Patientendetails" is
        /// skipped, and so is any name label that contains one of the words.
        /// </summary>
        private static readonly Regex T2medSkipHeader = new Regex(@"Behandlung|Schein|Hauptbehandler|Fall|Gruppe|tt/bt|Laborblatt|Details|eAkte|Patienten|Suche", RegexOptions.CultureInvariant);
    }
}
