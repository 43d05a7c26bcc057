/*
 * Lets the user place signature fields on the pages of a PDF and then send the document with those
 * fields. The constructor reads the file once; when the window loads, the pages are rendered to
 * bitmaps, a page-fit zoom is scheduled and the doctor list is fetched. Each field is a
 * LayoutFieldModel held in PDF points with the origin at the page's bottom-left, and each field on
 * the current page gets a Border host on a top-left canvas scaled by _scale. Press, move and
 * release handlers share the drag state fields, and PositionFieldHost maps model to screen after
 * every move, resize, page switch or zoom. Templates store and reapply whole field sets, and
 * Save_Click hands the PDF bytes and the field list to the upload call.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
       
namespace TalnoFen
{
    public partial class PdfLayoutWindow : Window
    {
        /// <summary>
        /// One entry per rendered page, in document order, so a field's Page value indexes it
        /// directly; W and H are in PDF points and Image is the frozen bitmap shown on screen.
        /// </summary>
        private readonly List<(double W, double H, BitmapSource Image)> _pages = new();
        private readonly string _pdfPath;
        private readonly ResolvedPatient _patient;
        private readonly string _title;
        /// <summary>
        /// Read once in the constructor and used both for rendering and for the upload, so a later
        /// change to the file on disk does not reach either.
        /// </summary>
        private readonly byte[] _pdfBytes;
        private readonly ObservableCollection<LayoutFieldModel> _fields = new();
        /// <summary>
        /// Keyed by field Id and holding hosts only for fields on the page currently shown;
        /// RebuildFieldHosts empties and refills it whenever the page or the field set changes.
        /// </summary>
        private readonly Dictionary<string, Border> _fieldHosts = new();
        private readonly ObservableCollection<ResolvedDoctor> _doctors = new();
        private readonly ObservableCollection<SignatureTemplate> _templates = new();
        private bool _doctorsLoaded;
        /// <summary>
        /// Zero-based index into _pages of the page on screen; new fields are created on this page
        /// and only its fields get hosts.
        /// </summary>
        private int _pageIndex;
        /// <summary>
        /// Screen pixels per PDF point, equal to _zoomPercent / 100; every conversion between mouse
        /// movement and field geometry divides or multiplies by it.
        /// </summary>
        private double _scale = 1;
        private double _zoomPercent = 100;
        /// <summary>
        /// Stays true until one of the fit-zoom methods succeeds, so size changes of the scroll
        /// viewer keep refitting the page until a first fit has worked.
        /// </summary>
        private bool _fitPagePending = true;
        private LayoutFieldModel? _selected;
        /// <summary>
        /// _dragging and _resizing are never both true; the mouse-down handler sets exactly one of
        /// them and EndDrag clears both.
        /// </summary>
        private bool _dragging;
        private bool _resizing;
        private bool _dragMoved;
        /// <summary>
        /// Mouse position on PageCanvas at the moment of the press; deltas are always measured from
        /// here, not from the previous move event.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// Geometry of the selected field at the press, in points; moves and resizes are computed
        /// from these values plus the total delta, so rounding does not build up across move
        /// events.
        /// </summary>
        private double _origX;
        private double _origY;
        private double _origW;
        private double _origH;
        /// <summary>
        /// One of n, s, e, w, ne, nw, se, sw from HitResizeEdge, or empty while moving instead of
        /// resizing.
        /// </summary>
        private string _resizeKind = "";
        /// <summary>
        /// The host that holds mouse capture during a drag, kept so EndDrag can release capture and
        /// reset its cursor.
        /// </summary>
        private UIElement? _dragCaptureElement;
        /// <summary>
        /// Smallest field size in points that a resize or ClampFieldToPage allows.
        /// </summary>
        private const double MinFieldW = 80;
        private const double MinFieldH = 28;
        /// <summary>
        /// Set while code writes ZoomBox.Text so CommitZoomBox ignores that write instead of
        /// treating it as user input.
        /// </summary>
        private bool _suppressZoomBox;
        /// <summary>
        /// Width in host-local pixels of the band along each border edge that starts a resize
        /// instead of a move.
        /// </summary>
        private const double EdgeHitPx = 8;

        public PdfLayoutWindow(string pdfPath, ResolvedPatient patient, string title)
        {
            InitializeComponent();
            _pdfPath = pdfPath;
            _patient = patient;
            _title = title;
            // The whole PDF is loaded into memory here; a missing or unreadable file throws from
            // the constructor before the window is shown.
            _pdfBytes = File.ReadAllBytes(pdfPath);

            // The list starts bound to every field; RefreshFieldsList later swaps in a list of the
            // current page's fields only.
            FieldsList.ItemsSource = _fields;
            DoctorCombo.ItemsSource = _doctors;
            TemplatesList.ItemsSource = _templates;
            ReloadTemplates();
            // Placement is restored at SourceInitialized, before the window first appears, and
            // saved on Closing, while its size and state are still readable.
            SourceInitialized += (_, _) => RestoreWindowPlacement();
            Closing += (_, _) => RememberWindowPlacement();
            Loaded += async (_, _) =>
            {
                // Rendering runs on the UI thread here, so it finishes before the fit is scheduled
                // and before the doctor request starts.
                LoadPdf();
                ScheduleZoomFitPage();
                await LoadDoctorsAsync();
            };
        }

        private async void ScheduleZoomFitPage()
        {
            // The 200 ms wait lets the scroll viewer finish its first layout, so ViewportWidth and
            // ViewportHeight are real before the fit; if the window closed meanwhile, nothing is
            // done.
            try
            {
                await System.Threading.Tasks.Task.Delay(200);
                if (!IsLoaded) return;
                PdfScroll.UpdateLayout();
                ZoomFitPage();
            }
            catch
            {
                // ignore
            }
        }

        private void RestoreWindowPlacement()
        {
            try
            {
                // NaN in the saved width, height, left or top is treated as "never saved", and
                // each of those falls back to a default.
                var width = Properties.Settings.Default.LayoutWindowWidth;
                var height = Properties.Settings.Default.LayoutWindowHeight;
                var left = Properties.Settings.Default.LayoutWindowLeft;
                var top = Properties.Settings.Default.LayoutWindowTop;
                var maximized = Properties.Settings.Default.LayoutWindowMaximized;

                // A saved size smaller than the window's minimum is replaced by the current Width
                // or Height, so a corrupted setting cannot shrink the window below its limits.
                if (double.IsNaN(width) || width < MinWidth)
                    width = Width;
                if (double.IsNaN(height) || height < MinHeight)
                    height = Height;

                // The window is set to Normal before sizing so Width, Height, Left and Top define
                // the restore bounds; Maximized is applied afterwards.
                WindowState = WindowState.Normal;
                Width = width;
                Height = height;

                var virt = GetVirtualScreenRect();
                if (!double.IsNaN(left) && !double.IsNaN(top))
                {
                    // Clamps the saved position into the virtual desktop spanning all monitors, so
                    // the window cannot reopen off-screen. Example: virtual screen 0..1920 wide,
                    // saved left 2500, width 1200, gives min(2500, 720) = 720, then max(0, 720) =
                    // 720.
                    left = Math.Max(virt.Left, Math.Min(left, virt.Right - Math.Max(1, width)));
                    top = Math.Max(virt.Top, Math.Min(top, virt.Bottom - Math.Max(1, height)));
                    Left = left;
                    Top = top;
                }
                else
                {
                    CenterOnOwnerOrScreen(width, height);
                }

                if (maximized)
                    WindowState = WindowState.Maximized;
            }
            catch
            {
                // ignore
            }
        }

        private void RememberWindowPlacement()
        {
            try
            {
                // When maximized, RestoreBounds supplies the normal size and position, so the next
                // restore reopens maximized but returns to that normal rectangle when
                // un-maximized. A minimized window writes no values, and the earlier settings are
                // saved unchanged.
                if (WindowState == WindowState.Maximized)
                {
                    Properties.Settings.Default.LayoutWindowMaximized = true;
                    Properties.Settings.Default.LayoutWindowWidth = RestoreBounds.Width;
                    Properties.Settings.Default.LayoutWindowHeight = RestoreBounds.Height;
                    Properties.Settings.Default.LayoutWindowLeft = RestoreBounds.Left;
                    Properties.Settings.Default.LayoutWindowTop = RestoreBounds.Top;
                }
                else if (WindowState == WindowState.Normal)
                {
                    Properties.Settings.Default.LayoutWindowMaximized = false;
                    Properties.Settings.Default.LayoutWindowWidth = Width;
                    Properties.Settings.Default.LayoutWindowHeight = Height;
                    Properties.Settings.Default.LayoutWindowLeft = Left;
                    Properties.Settings.Default.LayoutWindowTop = Top;
                }

                Properties.Settings.Default.Save();
            }
            catch
            {
                // ignore
            }
        }

        private void CenterOnOwnerOrScreen(double w, double h)
        {
            Rect area;
            if (Owner != null)
            {
                // ActualWidth and ActualHeight are 0 before the owner has been laid out, so the
                // requested Width and Height are used then.
                area = new Rect(
                    Owner.Left,
                    Owner.Top,
                    Owner.ActualWidth > 0 ? Owner.ActualWidth : Owner.Width,
                    Owner.ActualHeight > 0 ? Owner.ActualHeight : Owner.Height);
            }
            else
            {
                area = SystemParameters.WorkArea;
            }

            // Centres inside the area; when the window is larger than the area the Math.Max keeps
            // it at the area's left or top edge instead of a negative offset.
            Left = area.Left + Math.Max(0, (area.Width - w) / 2);
            Top = area.Top + Math.Max(0, (area.Height - h) / 2);
        }

        private static Rect GetVirtualScreenRect() =>
            new(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);

        private void ReloadTemplates()
        {
            // Replaces the bound collection's contents instead of the collection itself, so
            // TemplatesList stays bound to the same instance.
            _templates.Clear();
            foreach (var t in SignatureTemplateStore.Load())
                _templates.Add(t);
        }

        /// <summary>
        /// Writes the full current template list back, so adding and deleting both persist by
        /// overwriting.
        /// </summary>
        private void PersistTemplates() => SignatureTemplateStore.Save(_templates);

        private void SaveTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (_fields.Count == 0)
            {
                MessageBox.Show("Bitte zuerst Unterschriftenfelder platzieren, bevor du eine Vorlage speicherst.",
                    "Mivenia", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new TemplateNameWindow(_title ?? "Vorlage") { Owner = this };
            if (dialog.ShowDialog() != true)
                return;

            // Copies each field's values into a new template field, so later edits to the layout
            // do not change the saved template; field Ids are not copied.
            var template = new SignatureTemplate
            {
                name = dialog.TemplateName,
                fields = _fields.Select(f => new SignatureTemplateField
                {
                    inputUser = f.InputUser,
                    label = f.Label,
                    page = f.Page,
                    x = f.X,
                    y = f.Y,
                    width = f.Width,
                    height = f.Height
                }).ToList()
            };

            _templates.Add(template);
            PersistTemplates();
            StatusText.Text = $"Vorlage „{template.name}“ gespeichert.";
        }

        private void ApplyTemplate_Click(object sender, RoutedEventArgs e)
        {
            // The template arrives through the button's Tag, set per list item in the list's item
            // template.
            if (sender is not Button btn || btn.Tag is not SignatureTemplate template)
                return;

            if (template.fields == null || template.fields.Count == 0)
            {
                MessageBox.Show("Diese Vorlage enthält keine Felder.", "Mivenia",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // With no rendered pages there is no page size to clamp against, so nothing is
            // applied.
            if (_pages.Count == 0)
                return;

            if (_fields.Count > 0)
            {
                var confirm = MessageBox.Show(
                    $"Vorlage „{template.name}“ anwenden und vorhandene Felder ersetzen?",
                    "Mivenia",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirm != MessageBoxResult.Yes)
                    return;
            }

            // Ends any running drag first so mouse capture is released before the host holding it
            // is removed.
            EndDrag();
            ClearAllFields();

            var maxPageIndex = Math.Max(0, _pages.Count - 1);
            LayoutFieldModel? first = null;
            foreach (var tf in template.fields)
            {
                // Template page numbers beyond this document are clamped. Example: a template
                // field on page 5 applied to a two-page PDF lands on page index 1.
                var page = Math.Clamp(tf.page, 0, maxPageIndex);
                var (pageW, pageH, _) = _pages[page];
                // Fits each field into its target page, so a template made on a larger page cannot
                // leave fields outside a smaller one.
                var (x, y, w, h) = ClampFieldToPage(tf.x, tf.y, tf.width, tf.height, pageW, pageH);

                var field = new LayoutFieldModel
                {
                    Page = page,
                    Label = string.IsNullOrWhiteSpace(tf.label)
                        ? (tf.inputUser == "doctor" ? "Unterschrift Arzt" : "Unterschrift Patient")
                        : tf.label,
                    InputUser = tf.inputUser == "doctor" ? "doctor" : "patient",
                    X = x,
                    Y = y,
                    Width = w,
                    Height = h
                };

                _fields.Add(field);
                first ??= field;
            }

            // The first field of the template becomes selected and its page is shown; hosts are
            // rebuilt for that page at the current zoom.
            _selected = first;
            if (first != null)
                _pageIndex = first.Page;

            ApplyZoom(_zoomPercent, recreateHosts: true);
            UpdateDoctorPanelVisibility();

            // The doctor list is refreshed without awaiting, so the status text below appears at
            // once.
            if (_fields.Any(f => f.InputUser == "doctor"))
                _ = LoadDoctorsAsync();

            StatusText.Text = $"Vorlage „{template.name}“: {_fields.Count} Feld{(_fields.Count == 1 ? "" : "er")} platziert.";
        }

        private void DeleteTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled so the click does not also trigger handlers on parent elements of the
            // button or menu item.
            e.Handled = true;
            SignatureTemplate? template = null;
            // The template comes from a button's Tag or DataContext, or from a context-menu item
            // whose own Tag is empty, in which case the element the menu was opened on supplies
            // it.
            if (sender is Button btn)
                template = btn.Tag as SignatureTemplate ?? btn.DataContext as SignatureTemplate;
            else if (sender is MenuItem mi)
            {
                template = mi.Tag as SignatureTemplate;
                if (template == null && mi.Parent is ContextMenu cm)
                {
                    if (cm.PlacementTarget is FrameworkElement fe)
                        template = fe.Tag as SignatureTemplate ?? fe.DataContext as SignatureTemplate;
                }
            }

            if (template == null)
                return;

            var confirm = MessageBox.Show(
                $"Vorlage „{template.name}“ löschen?",
                "Mivenia",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
                return;

            _templates.Remove(template);
            PersistTemplates();
            StatusText.Text = $"Vorlage „{template.name}“ gelöscht.";
        }

        private void ClearAllFields()
        {
            // Hosts are removed from the canvas before the maps are cleared, because _fieldHosts
            // is the only list of which canvas children are field hosts.
            foreach (var host in _fieldHosts.Values.ToList())
                PageCanvas.Children.Remove(host);

            _fieldHosts.Clear();
            _fields.Clear();
            _selected = null;
        }

        private void LoadPdf()
        {
            try
            {
                StatusText.Text = "PDF wird geladen…";

                _pages.Clear();
                using var stream = new MemoryStream(_pdfBytes);
                // Pages are rendered at 144 DPI, twice the 72 points per inch of PDF, giving
                // sharper images when zoomed in.
                var options = new PDFtoImage.RenderOptions(Dpi: 144);
                foreach (var img in PDFtoImage.Conversion.ToImages(stream, options: options))
                {
                    // Each Skia bitmap is disposed after conversion, since SkiaToBitmapSource
                    // encodes it into a separate BitmapImage.
                    using var bmp = img;
                    // Converts rendered pixels back to PDF points. Example: an A4 page rendered
                    // 1190 px wide gives 1190 × 72 / 144 = 595 points.
                    var wPt = bmp.Width * 72.0 / 144.0;
                    var hPt = bmp.Height * 72.0 / 144.0;
                    _pages.Add((wPt, hPt, SkiaToBitmapSource(bmp)));
                }

                if (_pages.Count == 0)
                {
                    StatusText.Text = "Keine Seiten.";
                    return;
                }

                _pageIndex = 0;
                // Shows the first page and builds hosts for any fields already on it.
                ApplyZoom(_zoomPercent, recreateHosts: true);
                StatusText.Text = $"{_pages.Count} Seite(n) · Patient {_patient.LastName}, {_patient.FirstName}";
            }
            catch (Exception ex)
            {
                // Any render error is shown only in the status bar; _pages then holds whatever
                // pages were added before the error.
                StatusText.Text = "PDF-Fehler: " + ex.Message;
            }
        }

        private static BitmapSource SkiaToBitmapSource(SkiaSharp.SKBitmap skBitmap)
        {
            using var image = SkiaSharp.SKImage.FromBitmap(skBitmap);
            // Encodes as JPEG at quality 90 and decodes it into a WPF image, which is how the Skia
            // pixels reach WPF here.
            using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90);
            using var ms = new MemoryStream();
            data.SaveTo(ms);
            ms.Position = 0;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the memory stream can be disposed
            // when this method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = ms;
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread.
            bitmap.Freeze();
            return bitmap;
        }

        private void ApplyZoom(double percent, bool recreateHosts)
        {
            if (_pages.Count == 0) return;

            // Every zoom request, including fits and typed values, is clamped to 25–400 %.
            _zoomPercent = Math.Clamp(percent, 25, 400);
            _suppressZoomBox = true;
            // The box shows the whole-number percent; the suppress flag keeps this write from
            // being handled as user input.
            ZoomBox.Text = ((int)Math.Round(_zoomPercent)).ToString(CultureInfo.InvariantCulture);
            _suppressZoomBox = false;

            var (wPt, hPt, img) = _pages[_pageIndex];
            _scale = _zoomPercent / 100.0;

            // Canvas size in screen pixels is the page size in points times the scale. Example:
            // 595 × 842 pt at 150 % gives 892.5 × 1263 px.
            var cw = wPt * _scale;
            var ch = hPt * _scale;

            PageImage.Source = img;
            PageImage.Width = cw;
            PageImage.Height = ch;
            Canvas.SetLeft(PageImage, 0);
            Canvas.SetTop(PageImage, 0);

            PageCanvas.Width = cw;
            PageCanvas.Height = ch;

            PageLabel.Text = $"{_pageIndex + 1} / {_pages.Count}";
            // Rebuilding is needed when the page or field set changed; a pure zoom only moves and
            // resizes the existing hosts.
            if (recreateHosts)
                RebuildFieldHosts();
            else
                UpdateFieldHostPositions();
        }

        private void RebuildFieldHosts()
        {
            foreach (var host in _fieldHosts.Values.ToList())
                PageCanvas.Children.Remove(host);
            _fieldHosts.Clear();

            // Only fields on the current page get hosts; fields on other pages stay in _fields
            // without any visual.
            foreach (var f in _fields.Where(x => x.Page == _pageIndex))
                CreateFieldHost(f);

            // The list is refreshed here because the shown page, and with it the filtered list,
            // may have changed.
            RefreshFieldsList();
        }

        private void CreateFieldHost(LayoutFieldModel f)
        {
            // Doctor fields are drawn in a dark colour and every other field in a magenta tone;
            // the background uses the same colour with low alpha.
            var color = f.InputUser == "doctor"
                ? Color.FromRgb(36, 55, 78)
                : Color.FromRgb(216, 98, 200);

            var host = new Border
            {
                Width = Math.Max(40, f.Width * _scale),
                Height = Math.Max(24, f.Height * _scale),
                BorderBrush = new SolidColorBrush(color),
                BorderThickness = new Thickness(ReferenceEquals(f, _selected) ? 2.5 : 2),
                Background = new SolidColorBrush(Color.FromArgb(50, color.R, color.G, color.B)),
                Cursor = Cursors.SizeAll,
                Tag = f.Id,
                CornerRadius = new CornerRadius(2)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var labelText = new TextBlock
            {
                Text = f.InputUser == "doctor" ? "Arzt" : "Patient",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(color),
                Margin = new Thickness(6, 4, 4, 4),
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false
            };
            Grid.SetColumn(labelText, 0);
            grid.Children.Add(labelText);

            var deleteBtn = new Button
            {
                Content = "✕",
                Width = 22,
                Height = 22,
                Margin = new Thickness(0, 2, 2, 0),
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Color.FromRgb(198, 40, 40)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Top,
                ToolTip = "Feld löschen",
                Tag = f.Id
            };
            deleteBtn.Click += DeleteFieldBtn_Click;
            Grid.SetColumn(deleteBtn, 1);
            grid.Children.Add(deleteBtn);

            host.Child = grid;

            host.MouseLeftButtonDown += FieldHost_MouseLeftButtonDown;
            host.MouseMove += FieldHost_MouseMove;
            host.MouseLeave += FieldHost_MouseLeave;

            PositionFieldHost(host, f);
            PageCanvas.Children.Add(host);
            _fieldHosts[f.Id] = host;
        }

        private static string HitResizeEdge(FrameworkElement host, Point local)
        {
            var w = host.ActualWidth;
            var h = host.ActualHeight;
            // A host not yet laid out has no size, so no edge can be hit and the press becomes a
            // move.
            if (w <= 0 || h <= 0) return "";

            var left = local.X <= EdgeHitPx;
            var right = local.X >= w - EdgeHitPx;
            var top = local.Y <= EdgeHitPx;
            var bottom = local.Y >= h - EdgeHitPx;

            // Corners are tested before single edges, so a point inside both an edge band and the
            // adjacent one resizes diagonally. Example: on a 200 × 52 px host, point (3, 50) is
            // left and bottom, giving "sw".
            if (top && left) return "nw";
            if (top && right) return "ne";
            if (bottom && left) return "sw";
            if (bottom && right) return "se";
            if (left) return "w";
            if (right) return "e";
            if (top) return "n";
            if (bottom) return "s";
            return "";
        }

        private static Cursor CursorForEdge(string kind)
        {
            return kind switch
            {
                "n" or "s" => Cursors.SizeNS,
                "e" or "w" => Cursors.SizeWE,
                "nw" or "se" => Cursors.SizeNWSE,
                "ne" or "sw" => Cursors.SizeNESW,
                _ => Cursors.SizeAll
            };
        }

        private void PositionFieldHost(Border host, LayoutFieldModel f)
        {
            // Without a loaded page, A4 in points is used, as in AddField.
            var (_, pageH, _) = _pages.Count > 0 ? _pages[_pageIndex] : (595, 842, null!);
            // Converts bottom-left PDF points to the canvas's top-left pixels by flipping Y.
            // Example: page height 842, scale 1.5, field Y 100 and height 52 give a top of 1263 −
            // 228 = 1035 px.
            var screenLeft = f.X * _scale;
            var screenTop = pageH * _scale - (f.Y + f.Height) * _scale;
            // Recomputes size as well as position so a zoom change or resize is reflected in one
            // call.
            host.Width = Math.Max(40, f.Width * _scale);
            host.Height = Math.Max(24, f.Height * _scale);
            Canvas.SetLeft(host, screenLeft);
            Canvas.SetTop(host, screenTop);
        }

        private void UpdateFieldHostPositions()
        {
            foreach (var f in _fields.Where(x => x.Page == _pageIndex))
            {
                if (_fieldHosts.TryGetValue(f.Id, out var host))
                {
                    PositionFieldHost(host, f);
                    // Border thickness marks the selected field, so this also redraws the
                    // selection after it changes.
                    host.BorderThickness = new Thickness(ReferenceEquals(f, _selected) ? 2.5 : 2);
                }
            }
        }

        private void FieldHost_MouseMove(object sender, MouseEventArgs e)
        {
            if (sender is not Border host)
                return;

            // During a drag or resize the cursor is left as it was at the press, so it does not
            // flicker while the mouse passes over other zones.
            if (_dragging || _resizing)
                return;

            // Over the delete button the hand cursor is shown instead of a resize or move cursor.
            if (e.OriginalSource is DependencyObject src && FindAncestor<Button>(src) != null)
            {
                host.Cursor = Cursors.Hand;
                return;
            }

            var p = e.GetPosition(host);
            var edge = HitResizeEdge(host, p);
            host.Cursor = CursorForEdge(edge);
        }

        /// <summary>
        /// The element itself or the nearest parent of type T; content elements such as a Run go
        /// through their logical parent.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null && current is not T)
                current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            return current as T;
        }

        private void FieldHost_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is not Border host)
                return;
            if (_dragging || _resizing)
                return;
            host.Cursor = Cursors.SizeAll;
        }

        private void FieldHost_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border host || host.Tag is not string id)
                return;

            // A press on the delete button is left to the button so its Click fires; without this
            // check the host would capture the mouse and start a drag.
            if (e.OriginalSource is DependencyObject src && FindAncestor<Button>(src) != null)
                return;

            // Selecting in the list too keeps list and canvas selection in step;
            // UpdateFieldHostPositions then redraws border thickness.
            _selected = _fields.FirstOrDefault(f => f.Id == id);
            FieldsList.SelectedItem = _selected;
            UpdateFieldHostPositions();

            if (_selected == null)
                return;

            // Starting values are stored so Canvas_MouseMove can work from the total movement
            // since the press.
            _dragStart = e.GetPosition(PageCanvas);
            _origX = _selected.X;
            _origY = _selected.Y;
            _origW = _selected.Width;
            _origH = _selected.Height;
            _dragMoved = false;

            var localPt = e.GetPosition(host);
            var edge = HitResizeEdge(host, localPt);
            // A press inside an edge band resizes from that edge; elsewhere it moves the whole
            // field.
            if (!string.IsNullOrEmpty(edge))
            {
                _resizing = true;
                _dragging = false;
                _resizeKind = edge;
            }
            else
            {
                _dragging = true;
                _resizing = false;
                _resizeKind = "";
            }
            _dragCaptureElement = host;
            // Capturing the mouse keeps move and release events coming while the pointer is
            // outside the host or the canvas.
            host.CaptureMouse();
            e.Handled = true;
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging && !_resizing)
                return;
            if (_selected == null)
                return;

            // If the button was released where no release event arrived, the first move without
            // the button pressed ends the drag.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndDrag();
                return;
            }

            var p = e.GetPosition(PageCanvas);
            // Mouse deltas are converted to points; the vertical delta stays in screen direction
            // (down is positive) and is subtracted from Y later, since PDF Y grows upwards.
            var dx = (p.X - _dragStart.X) / _scale;
            var dyScreen = (p.Y - _dragStart.Y) / _scale;

            var (pageW, pageH, _) = _pages.Count > 0 ? _pages[_pageIndex] : (595, 842, null!);

            if (_resizing)
            {
                ApplyResize(dx, dyScreen, pageW, pageH);
            }
            else
            {
                if (Math.Abs(dx) > 0.5 || Math.Abs(dyScreen) > 0.5)
                    _dragMoved = true;

                // Moving keeps the whole field on the page. Example: scale 2, mouse 40 px down
                // gives dyScreen 20, so Y drops by 20 points and the field moves down the page,
                // stopping at Y 0.
                _selected.X = Math.Clamp(_origX + dx, 0, Math.Max(0, pageW - _selected.Width));
                _selected.Y = Math.Clamp(_origY - dyScreen, 0, Math.Max(0, pageH - _selected.Height));
            }

            // Only the dragged host is repositioned on each move event, not the whole page.
            if (_fieldHosts.TryGetValue(_selected.Id, out var host))
                PositionFieldHost(host, _selected);
        }

        private void ApplyResize(double dx, double dyScreen, double pageW, double pageH)
        {
            if (_selected == null) return;

            // Edges are worked out in points, with bottom and top in PDF orientation, from the
            // geometry at the press.
            var left = _origX;
            var right = _origX + _origW;
            var bottom = _origY;
            var top = _origY + _origH;

            bool affectsW = _resizeKind is "w" or "nw" or "sw";
            bool trailingW = _resizeKind is "e" or "ne" or "se";
            bool affectsN = _resizeKind is "n" or "nw" or "ne";
            bool affectsS = _resizeKind is "s" or "sw" or "se";

            // An east edge moves the right side, a west edge the left side, and north or south the
            // top or bottom; corner kinds set one of each pair.
            if (trailingW)
                right = _origX + _origW + dx;
            if (affectsW)
                left = _origX + dx;

            if (affectsS)
                bottom = _origY - dyScreen;
            if (affectsN)
                top = _origY + _origH - dyScreen;

            // A side that would shrink below the minimum is pushed back from the fixed side.
            // Example: west resize with X 100, width 200 and dx 150 gives left 250 and right 300;
            // width 50 is below 80, so left becomes 220.
            if (right - left < MinFieldW)
            {
                if (affectsW && !trailingW)
                    left = right - MinFieldW;
                else
                    right = left + MinFieldW;
            }
            if (top - bottom < MinFieldH)
            {
                if (affectsS && !affectsN)
                    bottom = top - MinFieldH;
                else
                    top = bottom + MinFieldH;
            }

            // After clamping every edge to the page, a size still under the minimum means the
            // geometry from the previous move event is kept unchanged.
            left = Math.Clamp(left, 0, pageW);
            right = Math.Clamp(right, 0, pageW);
            bottom = Math.Clamp(bottom, 0, pageH);
            top = Math.Clamp(top, 0, pageH);

            if (right - left < MinFieldW) return;
            if (top - bottom < MinFieldH) return;

            _selected.X = left;
            _selected.Y = bottom;
            _selected.Width = right - left;
            _selected.Height = top - bottom;
        }

        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            EndDrag();
        }

        /// <summary>
        /// Handled in the window preview phase as well, so a release anywhere in the window ends a
        /// drag even if no canvas event arrives.
        /// </summary>
        private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            EndDrag();
        }

        private void EndDrag()
        {
            // Returns early when nothing is in progress, so the many callers can call this freely.
            if (!_dragging && !_resizing)
                return;

            bool moved = _dragging || _resizing;

            _dragging = false;
            _resizing = false;
            _resizeKind = "";
            try
            {
                // Release errors are ignored so the drag state below is always reset.
                _dragCaptureElement?.ReleaseMouseCapture();
            }
            catch
            {
                // ignore
            }
            if (_dragCaptureElement is Border b)
                b.Cursor = Cursors.SizeAll;
            _dragCaptureElement = null;

            // The final geometry becomes the remembered default for the next new field of the same
            // signer kind.
            if (moved && _selected != null)
                RememberFieldGeometry(_selected);

            // The list is refreshed so displayed coordinates match the moved or resized field.
            RefreshFieldsList();
        }

        private void AddPatientField_Click(object sender, RoutedEventArgs e)
        {
            AddField("patient", "Unterschrift Patient");
        }

        private void AddDoctorField_Click(object sender, RoutedEventArgs e)
        {
            AddField("doctor", "Unterschrift Arzt");
            UpdateDoctorPanelVisibility();
            // The doctor list is reloaded without awaiting when a doctor field is added, so the
            // picker that now appears has current entries.
            _ = LoadDoctorsAsync();
        }

        private void AddField(string inputUser, string label)
        {
            double pageW;
            double pageH;
            // Fields are sized against the current page; without pages the A4 size in points is
            // used, as in PositionFieldHost.
            if (_pages.Count > 0)
            {
                (pageW, pageH, _) = _pages[_pageIndex];
            }
            else
            {
                pageW = 595;
                pageH = 842;
            }

            // Uses the last geometry saved for this signer kind, or defaults, fitted to the page.
            var (x, y, w, h) = ResolveFieldGeometry(inputUser, pageW, pageH);
            var f = new LayoutFieldModel
            {
                Page = _pageIndex,
                Label = label,
                InputUser = inputUser,
                X = x,
                Y = y,
                Width = w,
                Height = h
            };

            _fields.Add(f);
            _selected = f;
            CreateFieldHost(f);
            RefreshFieldsList();
            FieldsList.SelectedItem = f;
            UpdateDoctorPanelVisibility();
            // Saved at once, so a second field of the same kind added right after opens at the
            // same spot.
            RememberFieldGeometry(f);
        }

        /// <summary>
        /// Letzte manuell angepasste Position/Größe; beim ersten Mal aus Standardwerten.
        /// </summary>
        private static (double X, double Y, double W, double H) ResolveFieldGeometry(string inputUser, double pageW, double pageH)
        {
            var defaultW = 200.0;
            var defaultH = 52.0;
            // Defaults are a 200 × 52 pt box centred horizontally and a fifth of the page up from
            // the bottom, at least 36 pt from the left and bottom edges. Example on A4: X =
            // max(36, 297.5 − 100) = 197.5, Y = max(36, 168.4) = 168.4.
            var defaultX = Math.Max(36, pageW / 2 - defaultW / 2);
            var defaultY = Math.Max(36, pageH / 5);

            double x;
            double y;
            double w;
            double h;

            if (inputUser == "doctor")
            {
                x = Properties.Settings.Default.LastDoctorFieldX;
                y = Properties.Settings.Default.LastDoctorFieldY;
                w = Properties.Settings.Default.LastDoctorFieldW;
                h = Properties.Settings.Default.LastDoctorFieldH;
            }
            else
            {
                x = Properties.Settings.Default.LastPatientFieldX;
                y = Properties.Settings.Default.LastPatientFieldY;
                w = Properties.Settings.Default.LastPatientFieldW;
                h = Properties.Settings.Default.LastPatientFieldH;
            }

            // NaN in settings means "never saved"; a non-positive size is treated the same way,
            // while saved X and Y of any value are kept and clamped below.
            if (double.IsNaN(w) || w <= 0)
                w = defaultW;
            if (double.IsNaN(h) || h <= 0)
                h = defaultH;
            if (double.IsNaN(x))
                x = defaultX;
            if (double.IsNaN(y))
                y = defaultY;

            // Clamping matters because the remembered geometry may come from a larger page in an
            // earlier document.
            return ClampFieldToPage(x, y, w, h, pageW, pageH);
        }

        private static (double X, double Y, double W, double H) ClampFieldToPage(
            double x,
            double y,
            double w,
            double h,
            double pageW,
            double pageH)
        {
            // Size is clamped first, between the minimum and the page size, and position then so
            // the whole box stays on the page; a page narrower than 80 points still gets an
            // 80-point field. Example: width 700 on a 595-point page becomes 595 and X becomes 0.
            w = Math.Clamp(w, MinFieldW, Math.Max(MinFieldW, pageW));
            h = Math.Clamp(h, MinFieldH, Math.Max(MinFieldH, pageH));
            x = Math.Clamp(x, 0, Math.Max(0, pageW - w));
            y = Math.Clamp(y, 0, Math.Max(0, pageH - h));
            return (x, y, w, h);
        }

        /// <summary>
        /// One geometry per signer kind is stored; saving a field overwrites whatever the last
        /// field of the same kind left there.
        /// </summary>
        private static void RememberFieldGeometry(LayoutFieldModel f)
        {
            if (f.InputUser == "doctor")
            {
                Properties.Settings.Default.LastDoctorFieldX = f.X;
                Properties.Settings.Default.LastDoctorFieldY = f.Y;
                Properties.Settings.Default.LastDoctorFieldW = f.Width;
                Properties.Settings.Default.LastDoctorFieldH = f.Height;
            }
            else
            {
                Properties.Settings.Default.LastPatientFieldX = f.X;
                Properties.Settings.Default.LastPatientFieldY = f.Y;
                Properties.Settings.Default.LastPatientFieldW = f.Width;
                Properties.Settings.Default.LastPatientFieldH = f.Height;
            }

            Properties.Settings.Default.Save();
        }

        private async System.Threading.Tasks.Task LoadDoctorsAsync()
        {
            // On failure only the status text changes, and the earlier doctor list and selection
            // stay in place.
            var (ok, err, doctors) = await MiveniaCloudClient.ListDoctorsAsync();
            if (!ok)
            {
                StatusText.Text = "Ärzte laden: " + err;
                return;
            }

            // Keeps the current selection across a reload, falling back to the doctor id saved in
            // settings.
            var previousId = (DoctorCombo.SelectedItem as ResolvedDoctor)?.Id
                             ?? Properties.Settings.Default.LastDoctorId
                             ?? "";

            _doctors.Clear();

            // The first entry, with an empty Id, stands for sending without a chosen doctor and is
            // the fallback selection.
            _doctors.Add(new ResolvedDoctor
            {
                Id = ""
            });

            foreach (var d in doctors)
                _doctors.Add(d);

            _doctorsLoaded = true;

            ResolvedDoctor? selection = null;
            if (!string.IsNullOrWhiteSpace(previousId))
                selection = _doctors.FirstOrDefault(d => d.Id == previousId);

            // If the previous doctor is no longer in the list, the empty first entry is selected.
            DoctorCombo.SelectedItem = selection ?? _doctors[0];
            UpdateDoctorHint();
        }

        private void DoctorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDoctorHint();
            if (DoctorCombo.SelectedItem is ResolvedDoctor d)
            {
                // Each selection change is saved, including the empty first entry as an empty id.
                Properties.Settings.Default.LastDoctorId = d.Id ?? "";
                Properties.Settings.Default.Save();
            }
        }

        private void UpdateDoctorHint()
        {
            // The hint appears only for a real doctor who has no stored signature; the empty first
            // entry never shows it.
            if (DoctorCombo.SelectedItem is ResolvedDoctor d &&
                !string.IsNullOrWhiteSpace(d.Id) &&
                !d.HasSignature)
            {
                DoctorHint.Visibility = Visibility.Visible;
            }
            else
            {
                DoctorHint.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateDoctorPanelVisibility()
        {
            // The doctor picker is shown only while at least one doctor field exists.
            var hasDoctorField = _fields.Any(f => f.InputUser == "doctor");
            DoctorSelectPanel.Visibility = hasDoctorField ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DeleteFieldBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string id)
                return;

            // Marked handled so no parent element acts on the same click; the drag is ended first
            // in case the host was captured.
            e.Handled = true;
            EndDrag();

            var f = _fields.FirstOrDefault(x => x.Id == id);
            if (f == null)
                return;

            // The model and, if the field is on the current page, its host are removed; fields on
            // other pages have no host.
            _fields.Remove(f);
            if (_fieldHosts.TryGetValue(id, out var host))
            {
                PageCanvas.Children.Remove(host);
                _fieldHosts.Remove(id);
            }

            if (_selected?.Id == id)
                _selected = null;

            RefreshFieldsList();
            UpdateDoctorPanelVisibility();
        }

        private void FieldsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selected = FieldsList.SelectedItem as LayoutFieldModel;
            // Choosing a field that lives on another page switches to that page and rebuilds its
            // hosts; otherwise only the selection border is redrawn.
            if (_selected != null && _selected.Page != _pageIndex)
            {
                _pageIndex = _selected.Page;
                ApplyZoom(_zoomPercent, recreateHosts: true);
            }
            else
            {
                UpdateFieldHostPositions();
            }
        }

        private void RefreshFieldsList()
        {
            var pageFields = _fields.Where(f => f.Page == _pageIndex).ToList();
            // ItemsSource is reset to null first so the ListBox rebuilds from the filtered list.
            // Reassigning only the same contents would not refresh it. Clearing it raises
            // SelectionChanged, which nulls _selected, so the selection is kept aside first.
            var selected = _selected;
            FieldsList.ItemsSource = null;
            FieldsList.ItemsSource = pageFields;
            if (selected != null && pageFields.Contains(selected))
                FieldsList.SelectedItem = selected;
        }

        private void PrevPage_Click(object sender, RoutedEventArgs e)
        {
            // Page switches are ignored at the first or last page; any drag is ended first so
            // capture and geometry are settled before the hosts are rebuilt.
            if (_pageIndex <= 0) return;
            EndDrag();
            _pageIndex--;
            ApplyZoom(_zoomPercent, recreateHosts: true);
        }

        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            if (_pageIndex >= _pages.Count - 1) return;
            EndDrag();
            _pageIndex++;
            ApplyZoom(_zoomPercent, recreateHosts: true);
        }

        private void ZoomFitWidth_Click(object sender, RoutedEventArgs e) => ZoomFitWidth();
        private void ZoomFitHeight_Click(object sender, RoutedEventArgs e) => ZoomFitHeight();
        private void Zoom100_Click(object sender, RoutedEventArgs e) => ApplyZoom(100, recreateHosts: false);
        /// <summary>
        /// Zoom in and out step by 10 percentage points from the current value, within ApplyZoom's
        /// 25–400 % range.
        /// </summary>
        private void ZoomIn_Click(object sender, RoutedEventArgs e) => ApplyZoom(_zoomPercent + 10, recreateHosts: false);
        private void ZoomOut_Click(object sender, RoutedEventArgs e) => ApplyZoom(_zoomPercent - 10, recreateHosts: false);

        private void ZoomFitWidth()
        {
            if (_pages.Count == 0)
                return;
            // Leaves 40 px margin inside the viewport. Example: viewport 1000 px wide and a
            // 595-point page give 960 / 595 × 100 ≈ 161.3 %.
            var vw = Math.Max(100, PdfScroll.ViewportWidth - 40);
            if (vw < 50)
                vw = Math.Max(100, PdfScroll.ActualWidth - 40);
            var (wPt, _, _) = _pages[_pageIndex];
            if (wPt <= 0)
                return;
            ApplyZoom(vw / wPt * 100.0, recreateHosts: false);
            _fitPagePending = false;
        }

        private void ZoomFitHeight()
        {
            if (_pages.Count == 0)
                return;
            var vh = Math.Max(100, PdfScroll.ViewportHeight - 40);
            if (vh < 50)
                vh = Math.Max(100, PdfScroll.ActualHeight - 40);
            var (_, hPt, _) = _pages[_pageIndex];
            if (hPt <= 0)
                return;
            ApplyZoom(vh / hPt * 100.0, recreateHosts: false);
            _fitPagePending = false;
        }

        private void ZoomFitPage()
        {
            if (_pages.Count == 0)
                return;
            // Falls back to the scroll viewer's own size when the viewport is not yet measured,
            // and gives up while both are still under 50 px so a later size change can retry.
            var vw = PdfScroll.ViewportWidth;
            var vh = PdfScroll.ViewportHeight;
            if (vw < 50)
                vw = PdfScroll.ActualWidth;
            if (vh < 50)
                vh = PdfScroll.ActualHeight;
            if (vw < 50 || vh < 50)
                return;

            var availW = Math.Max(40, vw - 40);
            var availH = Math.Max(40, vh - 40);
            var (wPt, hPt, _) = _pages[_pageIndex];
            if (wPt <= 0 || hPt <= 0)
                return;

            // The smaller of the width and height fits is used so the whole page is visible.
            // Example: viewport 1000 × 800 on A4 gives 960 / 595 ≈ 161 % and 760 / 842 ≈ 90.3 %,
            // so about 90 % is applied.
            var zoomW = availW / wPt * 100.0;
            var zoomH = availH / hPt * 100.0;
            ApplyZoom(Math.Min(zoomW, zoomH), recreateHosts: false);
            // A successful fit stops further automatic fitting on size changes.
            _fitPagePending = false;
        }

        private void ZoomBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitZoomBox();
                e.Handled = true;
            }
        }

        private void ZoomBox_LostFocus(object sender, RoutedEventArgs e) => CommitZoomBox();

        private void CommitZoomBox()
        {
            if (_suppressZoomBox)
                return;
            // Accepts a trailing percent sign and a comma as decimal mark, so "150%" and "150,5"
            // both parse; the value is then clamped by ApplyZoom.
            if (double.TryParse((ZoomBox.Text ?? "").Replace("%", "").Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
                ApplyZoom(v, recreateHosts: false);
            else
            {
                // Text that does not parse is replaced by the current zoom, so the box never keeps
                // a value that is not in effect.
                _suppressZoomBox = true;
                ZoomBox.Text = ((int)Math.Round(_zoomPercent)).ToString(CultureInfo.InvariantCulture);
                _suppressZoomBox = false;
            }
        }

        private void PdfScroll_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps fitting the page on viewer size changes until a fit has succeeded once.
            if (_fitPagePending) ZoomFitPage();
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            EndDrag();

            if (_fields.Count == 0)
            {
                MessageBox.Show("Bitte mindestens ein Unterschriftenfeld setzen.", "Mivenia",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string? signingDoctorId = null;
            // A doctor id is sent only when a doctor field exists and a real doctor, not the empty
            // first entry, is selected; in every other case the stored last doctor is cleared.
            if (_fields.Any(f => f.InputUser == "doctor") &&
                DoctorCombo.SelectedItem is ResolvedDoctor d && !string.IsNullOrWhiteSpace(d.Id))
            {
                // A doctor without a stored signature needs an explicit yes before sending; a no
                // cancels the whole send.
                if (!d.HasSignature)
                {
                    var confirm = MessageBox.Show(
                        "Für diesen Arzt ist keine Profil-Unterschrift hinterlegt. Trotzdem senden?",
                        "Mivenia",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    if (confirm != MessageBoxResult.Yes)
                        return;
                }

                signingDoctorId = d.Id;
                Properties.Settings.Default.LastDoctorId = signingDoctorId;
                Properties.Settings.Default.Save();
            }
            else
            {
                Properties.Settings.Default.LastDoctorId = "";
                Properties.Settings.Default.Save();
            }

            // Fields of every page are sent, each as a required signature field in PDF points with
            // its page index and signer kind.
            var overlayFields = _fields.Select(f => new OverlayFieldDto
            {
                id = f.Id,
                type = "signature",
                page = f.Page,
                x = f.X,
                y = f.Y,
                width = f.Width,
                height = f.Height,
                label = f.Label,
                required = true,
                inputUser = f.InputUser
            }).ToList();

            var progress = new UploadProgressWindow { Owner = this };
            progress.SetBusy("Dokument wird gesendet…");
            // The window is disabled while the request runs, so the user cannot edit or send
            // twice; the finally block enables it again on every path.
            IsEnabled = false;
            progress.Show();

            try
            {
                StatusText.Text = "Wird gesendet…";
                var (ok, err, overlayDocId) = await MiveniaCloudClient.CreatePdfOverlayDocumentAsync(
                    _patient.Id,
                    _title,
                    _pdfBytes,
                    overlayFields,
                    sendNow: true,
                    expiresAfter: BuildExpiresAfter(),
                    doctorId: signingDoctorId);

                // On failure the window stays open with the fields unchanged, so the user can
                // retry.
                if (!ok)
                {
                    StatusText.Text = err;
                    await progress.ShowErrorAsync(err);
                    return;
                }

                StatusText.Text = "Gesendet.";
                // After a successful send each field's geometry is remembered, so the last field
                // of each signer kind sets that kind's default for the next document.
                foreach (var f in _fields)
                    RememberFieldGeometry(f);
                await progress.ShowSuccessAsync("Dokument wurde dem Patienten zugeordnet und auf „gesendet“ gesetzt.", overlayDocId);
                // DialogResult true tells the caller that the document was sent.
                DialogResult = true;
                Close();
            }
            finally
            {
                IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            EndDrag();
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Liefert z. B. "6-m" aus Wert und Einheit.
        /// </summary>
        private string BuildExpiresAfter()
        {
            // Missing, non-numeric or negative input falls back to 6; the unit comes from the
            // selected item's Tag, or "m". Example: value 3 with a tag "w" gives "3-w".
            if (!int.TryParse((ExpiresValueBox.Text ?? "").Trim(), out var value) || value < 0)
                value = 6;

            var unit = "m";
            if (ExpiresUnitCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag)
                unit = tag;

            return $"{value}-{unit}";
        }
    }
}
