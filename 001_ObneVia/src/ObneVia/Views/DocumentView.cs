/*
 * Hosts the page viewer, a scroll viewer over a panel of page views, and turns its render,
 * overlay, pointer and keyboard work into document edits. Session change events bump per-page
 * versions and drop caches. A 30 ms background timer then calls UpdateRenders, which queues
 * renders for pages near the viewport and accepts a result only while the document generation and
 * page version are unchanged. Pointer input runs PointerDown, PointerMove, PointerUp: the press
 * picks a DragMode from the active tool, moves update previews, and the release turns the drag
 * into an edit through Run. Positions pass from page-view DIPs to display units through the page
 * view, then to PDF page space through each page's geometry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ObneVia.Core.Documents;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using ObneVia.Dialogs;
using ObneVia.Infrastructure;
using ObneVia.Licensing;

namespace ObneVia.Views;

/// <summary>
/// The page viewer and editing surface. Renders the document at the current zoom, maintains
/// selections, and turns mouse input into document edits for the active tool.
/// </summary>
public sealed partial class DocumentView : Grid, IDisposable
{
    /// <summary>
    /// Lays out the page views. The view asks it for each page's arranged rectangle in scroll
    /// content coordinates and tells it which page to show in single-page layout.
    /// </summary>
    private readonly PagesPanel _panel = new();
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// One page view per document page, in page order, so a page index is also an index into this
    /// list; only BuildPages rebuilds it.
    /// </summary>
    private readonly List<PageView> _pages = [];
    /// <summary>
    /// Edit counter per page index. A render remembers the value it was queued with, and its result
    /// is dropped if the counter has moved on. Missing entries count as zero.
    /// </summary>
    private readonly Dictionary<int, int> _pageVersions = [];
    /// <summary>
    /// Annotation lists per page, filled lazily by AnnotationsOf and removed whenever the page is
    /// invalidated or the document replaced.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<PdfAnnotationInfo>> _annotationCache = [];
    /// <summary>
    /// Page object lists per page, filled lazily by ObjectsOf and dropped on the same occasions as
    /// the annotation cache.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<PageObjectInfo>> _objectCache = [];
    private readonly RenderQueue _renderer;
    /// <summary>
    /// Coalesces render requests: every ScheduleRender restarts it, and its tick stops it and runs
    /// UpdateRenders once, 30 ms after the last request.
    /// </summary>
    private readonly DispatcherTimer _renderTimer;
    private readonly DocumentSession _session;
    /// <summary>
    /// The session's current document. HookDocument reassigns it after a replacement, and render
    /// closures capture the value current when they were queued.
    /// </summary>
    private PdfiumDocument _document;
    /// <summary>
    /// Bumped on each document replacement. It is part of every render key and every render
    /// callback check, so bitmaps of the previous document are not shown.
    /// </summary>
    private int _generation;
    private PageLayout _layout;

    /// <summary>
    /// Zoom factor where 1 shows 72 PDF points as 96 DIPs, so a 612 pt wide page is 816 DIPs wide
    /// at zoom 1; SetZoomCore keeps it between 0.05 and 16.
    /// </summary>
    private double _zoom = 1;
    private ZoomMode _zoomMode = ZoomMode.FitWidth;
    private int _currentPage;
    /// <summary>
    /// Increasing sequence number handed to each render request, one per enqueue.
    /// </summary>
    private long _order;
    private bool _disposed;
    /// <summary>
    /// Search hits to highlight and the one drawn in the stronger colour; the active one is matched
    /// by reference.
    /// </summary>
    private IReadOnlyList<TextMatch> _matches = [];
    private TextMatch _activeMatch;

    // Interaction.
    private ViewerTool _tool;
    /// <summary>
    /// Which drag is in progress between PointerDown and PointerUp; None means pointer moves only
    /// update the hover outline.
    /// </summary>
    private DragMode _drag;
    /// <summary>
    /// Page the drag started on; moves and releases reported for any other page are ignored.
    /// </summary>
    private PageView _dragPage;
    private Point _dragStart;     // DIP coordinates
    private Point _dragCurrent;   // DIP coordinates
    /// <summary>
    /// Pointer position in scroll viewer coordinates and the scroll offsets at the start of a Hand
    /// pan.
    /// </summary>
    private Point _panStart;
    private Point _panOffset;
    /// <summary>
    /// The single preview shape on a page's editor layer during rubber, move, resize, ink and
    /// segment drags.
    /// </summary>
    private Shape _preview;
    private TextSelection _selection;
    private PdfAnnotationInfo _selectedAnnotation;
    private PageObjectInfo _selectedObject;
    private PageObjectInfo _hoverObject;
    /// <summary>
    /// Display-unit points of the stroke being drawn with the Ink tool, starting with the press
    /// point.
    /// </summary>
    private readonly List<Point> _ink = [];
    /// <summary>
    /// Pending redaction marks. Here they are only drawn on overlays and exposed through
    /// PendingRedactions; nothing in this view writes them to the document.
    /// </summary>
    private readonly List<RedactionMark> _redactions = [];
    /// <summary>
    /// Current measurement line, kept only in the view and cleared when another tool is chosen.
    /// </summary>
    private Measurement _measure;
    /// <summary>
    /// Page whose form field received the last press, or -1 when no form editing is active.
    /// </summary>
    private int _formPage = -1;
    /// <summary>
    /// Link under the pointer at press time; it is followed on release only if the pointer moved 4
    /// DIPs or less.
    /// </summary>
    private PdfLinkTarget _pressedLink;
    /// <summary>
    /// The inline text box currently open, if any; _editorCommit turns its text into an edit.
    /// </summary>
    private TextBox _editor;
    private Action<string> _editorCommit;
    /// <summary>
    /// Time of the last hover hit test, used to throttle UpdateHover to one test per 40 ms.
    /// </summary>
    private DateTime _lastHover;

    /// <summary>Status hint shown for the Select tool while the viewer is read-only.</summary>
    private const string ReadOnlyHint =
        "Select and copy text, click links, and double-click comments to read them.";

    /// <summary>
    /// When set, only the free reading tools work and every editing entry point refuses or raises
    /// EditBlocked.
    /// </summary>
    private bool _readOnly;

    /// <summary>
    /// Raised when an action needs the paid edition. The argument is the feature being used, or
    /// null when a tool or edit is not available.
    /// </summary>
    public event System.EventHandler<string?> EditBlocked;

    /// <summary>
    /// Builds the visual tree and wires events. Zoom fitting waits for Loaded, because
    /// ApplyZoomMode does nothing while the scroll viewer has no width.
    /// </summary>
    public DocumentView(DocumentSession session, ToolSettings settings)
    {
        _session = session;
        _document = session.Document;
        Settings = settings;

        // The background comes from an application resource; FindResource throws if the key is
        // missing.
        Background = (Brush)Application.Current.FindResource("CanvasBrush");
        ClipToBounds = true;

        // The scroll viewer is focusable and has no focus visual, so the preview key and text
        // handlers below receive input while it has focus.
        _scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = true,
            FocusVisualStyle = null,
            Content = _panel,
            Background = Brushes.Transparent,
        };
        Children.Add(_scroll);

        // Scrolling updates the current page and schedules renders; resizing refits the zoom
        // unless the mode is Custom.
        _scroll.ScrollChanged += (_, _) => OnScrolled();
        _scroll.SizeChanged += (_, _) => OnViewportResized();
        _scroll.PreviewMouseWheel += OnPreviewMouseWheel;
        _scroll.PreviewKeyDown += OnPreviewKeyDown;
        _scroll.PreviewKeyUp += OnPreviewKeyUp;
        _scroll.PreviewTextInput += OnPreviewTextInput;

        _renderer = new RenderQueue(Dispatcher);
        _renderTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(30) };
        // The tick stops the timer first, so it acts as a one-shot 30 ms after the last
        // ScheduleRender.
        _renderTimer.Tick += (_, _) => { _renderTimer.Stop(); UpdateRenders(); };

        // The view subscribes to session edits and replacements here and unsubscribes in Dispose.
        _session.Changed += OnSessionChanged;
        _session.DocumentReplaced += OnDocumentReplaced;
        // HookDocument subscribes to form invalidations of the current document; BuildPages then
        // creates one page view per page.
        HookDocument();
        BuildPages();

        // ApplyZoomMode runs on Loaded because before the first layout ActualWidth is zero and it
        // returns early.
        Loaded += (_, _) => { ApplyZoomMode(); ScheduleRender(); };
    }

    public DocumentSession Session => _session;
    public ToolSettings Settings { get; }

    public double Zoom => _zoom;
    public ZoomMode ZoomMode => _zoomMode;
    public int CurrentPage => _currentPage;
    public int PageCount => _pages.Count;

    public PageLayout Layout
    {
        get => _layout;
        set
        {
            // Setting the same layout again does nothing.
            if (_layout == value) return;
            // Changing the layout keeps the page that was current. The index is captured first and
            // given to the panel for single-page mode. After the next layout pass at Loaded
            // priority, when arranged rectangles exist, GoToPage scrolls to it again.
            var page = _currentPage;
            _layout = value;
            _panel.Layout = value;
            _panel.SinglePageIndex = page;
            _panel.InvalidateMeasure();
            ApplyZoomMode();
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => GoToPage(page));
        }
    }

    public event System.EventHandler CurrentPageChanged;
    public event System.EventHandler ZoomChanged;
    public event System.EventHandler SelectionChanged;
    public event System.EventHandler ToolChanged;
    public event System.EventHandler RedactionsChanged;
    public event System.EventHandler<string> StatusMessage;
    public event System.EventHandler<PageRectEventArgs> CropRequested;
    public event System.EventHandler<PageRectEventArgs> LinkRequested;
    public event System.EventHandler<PageRectEventArgs> FormFieldRequested;
    public event System.EventHandler<PageRectEventArgs> SignatureBoxRequested;
    public event System.EventHandler<PermissionDeniedException> PermissionDenied;

    /// <summary>
    /// Headless mode for the automated tests: interactive pointer capture and focus steals are
    /// skipped because there is nobody at the keyboard.
    /// </summary>
    internal static bool Headless { get; set; }

    /// <summary>
    /// Takes keyboard focus for the scroll viewer so key and text input reach the preview handlers;
    /// skipped in headless mode.
    /// </summary>
    public void FocusViewer()
    {
        if (!Headless) _scroll.Focus();
    }

    /// <summary>
    /// Pointer capture keeps moves and releases coming to the drag page when the pointer leaves it;
    /// skipped in headless mode.
    /// </summary>
    private static void Capture(UIElement element)
    {
        if (!Headless) element.CaptureMouse();
    }

    // ---------------------------------------------------------------- wiring

    private void HookDocument()
    {
        // Rereads the document from the session, so after a replacement the new document is the
        // one hooked.
        _document = _session.Document;
        _document.FormInvalidated += OnFormInvalidated;
    }

    private void UnhookDocument()
    {
        // Must run against the same instance that was hooked, which is why OnDocumentReplaced
        // unhooks before HookDocument reassigns _document.
        _document.FormInvalidated -= OnFormInvalidated;
    }

    /// <summary>
    /// Drops every page view, queued render and cache, then creates one page view per page at the
    /// current Scale; version counters restart at zero.
    /// </summary>
    private void BuildPages()
    {
        _panel.Children.Clear();
        _pages.Clear();
        _renderer.Clear();
        _annotationCache.Clear();
        _objectCache.Clear();
        _pageVersions.Clear();

        var count = _document.PageCount;
        for (var i = 0; i < count; i++)
        {
            var page = new PageView(i, _document.GetPageSize(i));
            // Each page view routes its mouse events to the shared pointer handlers, and the
            // sender identifies the page.
            page.MouseLeftButtonDown += OnPageMouseDown;
            page.MouseMove += OnPageMouseMove;
            page.MouseLeftButtonUp += OnPageMouseUp;
            page.MouseRightButtonUp += OnPageRightClick;
            // Leaving a page removes the hover outline unless a drag is active.
            page.MouseLeave += (_, _) => ClearHover();
            page.ApplyScale(Scale);
            _pages.Add(page);
            _panel.Children.Add(page);
        }

        // Keeps the current page in range for the new count, and 0 when there are no pages.
        // Example: current page 9 with 5 pages becomes 4.
        _currentPage = Math.Clamp(_currentPage, 0, Math.Max(count - 1, 0));
        _panel.SinglePageIndex = _currentPage;
        _panel.InvalidateMeasure();
    }

    private void OnDocumentReplaced(object sender, System.EventArgs e)
    {
        // Unhooking first takes the handler off the old document before HookDocument replaces
        // _document.
        UnhookDocument();
        HookDocument();
        // Bumping the generation makes every pending render callback of the old document discard
        // its bitmap.
        _generation++;
        CancelInteraction();
        ClearSelectionState();
        _annotationCache.Clear();
        _objectCache.Clear();

        // The scroll offset is saved so the view stays where it was when the page layout is kept.
        var offset = new Point(_scroll.HorizontalOffset, _scroll.VerticalOffset);
        var count = _document.PageCount;
        // With the same page count the existing views are reused: each gets its new size, drops
        // its geometry, rescales and is invalidated. A different count rebuilds all views.
        if (count == _pages.Count)
        {
            for (var i = 0; i < count; i++)
            {
                _pages[i].PointSize = _document.GetPageSize(i);
                _pages[i].Geometry = null;
                _pages[i].ApplyScale(Scale);
                _pages[i].Invalidate();
            }
            _panel.InvalidateMeasure();
        }
        else
        {
            BuildPages();
        }

        // Forces measure and arrange now, so the restored offsets refer to the new arrangement.
        _panel.UpdateLayout();
        _scroll.ScrollToHorizontalOffset(offset.X);
        _scroll.ScrollToVerticalOffset(offset.Y);
        RedrawOverlays();
        ScheduleRender();
    }

    private void OnSessionChanged(object sender, DocumentChangedEventArgs e)
    {
        switch (e.Change)
        {
            // These change kinds cause no invalidation, overlay redraw or render here.
            case DocumentChange.Save or DocumentChange.Signing or DocumentChange.History:
                return;
        }

        // A null page list means every page is affected.
        var affected = e.Pages ?? Enumerable.Range(0, _pages.Count);
        foreach (var index in affected) InvalidatePage(index);
        RedrawOverlays();
        ScheduleRender();
    }

    private void InvalidatePage(int index)
    {
        // Out-of-range indexes are ignored. Otherwise the version is bumped so renders already in
        // flight are discarded, cached annotations, objects and geometry are dropped, and the view
        // is invalidated.
        if (index < 0 || index >= _pages.Count) return;
        _pageVersions[index] = _pageVersions.GetValueOrDefault(index) + 1;
        _annotationCache.Remove(index);
        _objectCache.Remove(index);
        _pages[index].Geometry = null;
        _pages[index].Invalidate();
    }

    public void RefreshAll()
    {
        // Invalidates every page the same way an edit would, then redraws overlays and schedules
        // one render pass.
        for (var i = 0; i < _pages.Count; i++) InvalidatePage(i);
        RedrawOverlays();
        ScheduleRender();
    }

    private void OnFormInvalidated(object sender, FormInvalidatedEventArgs e)
    {
        var page = e.PageIndex;
        // Handled later on the dispatcher at input priority, where the index is checked again
        // because the view may have been disposed or rebuilt by then. It calls UpdateRenders
        // directly rather than ScheduleRender, so form changes render without the 30 ms delay.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (_disposed || page >= _pages.Count) return;
            _pageVersions[page] = _pageVersions.GetValueOrDefault(page) + 1;
            _pages[page].Invalidate();
            UpdateRenders();
        });
    }

    /// <summary>
    /// Fetched from the document on first use and cached on the page view until InvalidatePage or a
    /// document replacement sets it to null.
    /// </summary>
    private PageGeometry GeometryOf(PageView page) => page.Geometry ??= _document.GetPageGeometry(page.Index);

    private IReadOnlyList<PdfAnnotationInfo> AnnotationsOf(int pageIndex)
    {
        // Returns the cached list when present, otherwise fetches and caches it, so the same list
        // instance comes back until the page is invalidated.
        if (_annotationCache.TryGetValue(pageIndex, out var cached)) return cached;
        var list = _document.GetAnnotations(pageIndex);
        _annotationCache[pageIndex] = list;
        return list;
    }

    private IReadOnlyList<PageObjectInfo> ObjectsOf(int pageIndex)
    {
        // Same caching rule as AnnotationsOf, for page objects.
        if (_objectCache.TryGetValue(pageIndex, out var cached)) return cached;
        var list = _document.GetPageObjects(pageIndex);
        _objectCache[pageIndex] = list;
        return list;
    }

    // ----------------------------------------------------------- navigation

    public void GoToPage(int index, double? pageSpaceTop = null)
    {
        // With no pages there is nothing to show. The index is clamped, so NextPage and
        // PreviousPage may pass indexes beyond either end.
        if (_pages.Count == 0) return;
        index = Math.Clamp(index, 0, _pages.Count - 1);
        // In single-page layout the panel must be showing the target page before its rectangle can
        // be read.
        if (_layout == PageLayout.SinglePage && _panel.SinglePageIndex != index)
        {
            _panel.SinglePageIndex = index;
            _panel.InvalidateMeasure();
        }
        // Forces layout now so GetArrangedRect reflects the current zoom and layout; an empty
        // rectangle means the page is not arranged, and nothing scrolls.
        _panel.UpdateLayout();

        var rect = _panel.GetArrangedRect(index);
        if (rect.IsEmpty) return;

        // Without a target position the page top lands just below the gap, so the gap above it
        // stays visible.
        var top = rect.Top - PagesPanel.Gap;
        // With a page-space y position, the point is brought 12 DIPs below the viewport top, never
        // above the page top. Example: a point whose display y is 300 at zoom 1 gives 300 × 1.333
        // − 12 = 388 DIPs below the page top.
        if (pageSpaceTop is { } offset)
        {
            var pageTop = GeometryOf(_pages[index]).ToDisplay(0, offset);
            top = rect.Top + Math.Max(0, pageTop.Y * Scale - 12);
        }

        _scroll.ScrollToVerticalOffset(Math.Max(0, top));
        // Runs after scrolling, which may already have raised CurrentPageChanged through
        // OnScrolled.
        SetCurrentPage(index);
    }

    /// <summary>
    /// Two-page layout steps by a spread of two pages; GoToPage clamps the result.
    /// </summary>
    public void NextPage() => GoToPage(_currentPage + (_layout == PageLayout.TwoPage ? 2 : 1));

    public void PreviousPage() => GoToPage(_currentPage - (_layout == PageLayout.TwoPage ? 2 : 1));

    private void SetCurrentPage(int index)
    {
        // CurrentPageChanged is raised only on a real change.
        if (index == _currentPage) return;
        _currentPage = index;
        CurrentPageChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private void OnScrolled()
    {
        if (_pages.Count == 0) return;

        // In single-page layout the current page is set explicitly, so scrolling does not change
        // it.
        if (_layout != PageLayout.SinglePage)
        {
            // The first page that reaches below a line near the top of the viewport is considered current.
            var probeY = _scroll.VerticalOffset + Math.Min(_scroll.ViewportHeight * 0.3, 240);
            // If no page reaches the probe line, the last page is current. The probe sits 30% of
            // the viewport height down, at most 240 DIPs: a 900 DIP viewport gives min(270, 240) =
            // 240.
            var index = _pages.Count - 1;
            for (var i = 0; i < _pages.Count; i++)
            {
                var rect = _panel.GetArrangedRect(i);
                if (!rect.IsEmpty && rect.Bottom + PagesPanel.Gap >= probeY) { index = i; break; }
            }
            SetCurrentPage(index);
        }

        ScheduleRender();
    }

    // ------------------------------------------------------------------ zoom

    /// <summary>Display units per PDF point at the current zoom.</summary>
    private double Scale => _zoom * 96.0 / 72.0;

    /// <summary>
    /// Any explicit zoom switches the mode to Custom, so later resizes no longer refit.
    /// </summary>
    public void SetZoom(double zoom, Point? viewportAnchor = null) =>
        SetZoomCore(zoom, viewportAnchor, ZoomMode.Custom);

    /// <summary>
    /// Steps through the preset list. Example: from 1.0, ZoomIn gives 1.25 and ZoomOut gives 0.85.
    /// </summary>
    public void ZoomIn() => SetZoom(NextZoomStep(_zoom, 1));

    public void ZoomOut() => SetZoom(NextZoomStep(_zoom, -1));

    /// <summary>
    /// Fit modes stay in force: OnViewportResized reapplies them until a custom zoom is set.
    /// </summary>
    public void FitWidth()
    {
        _zoomMode = ZoomMode.FitWidth;
        ApplyZoomMode();
    }

    public void FitPage()
    {
        _zoomMode = ZoomMode.FitPage;
        ApplyZoomMode();
    }

    /// <summary>
    /// Preset zoom factors for ZoomIn and ZoomOut, in ascending order, which NextZoomStep relies
    /// on.
    /// </summary>
    private static readonly double[] ZoomSteps = [0.10, 0.25, 0.33, 0.50, 0.67, 0.75, 0.85, 1.0,
        1.25, 1.5, 1.75, 2.0, 2.5, 3.0, 4.0, 6.0, 8.0, 12.0, 16.0];

    /// <summary>
    /// Picks the first preset above the zoom, or the last one below it, with a 0.001 tolerance, so
    /// a zoom already on a step moves to the next one. Above the last step, 16 is returned again.
    /// </summary>
    private static double NextZoomStep(double zoom, int direction)
    {
        if (direction > 0)
            return ZoomSteps.FirstOrDefault(s => s > zoom + 0.001, ZoomSteps[^1]);
        return ZoomSteps.LastOrDefault(s => s < zoom - 0.001, ZoomSteps[0]);
    }

    private void ApplyZoomMode()
    {
        // Computes a zoom for FitWidth or FitPage from the scroll viewer size; Custom leaves the
        // zoom alone. It returns early with no pages or before the first layout.
        if (_pages.Count == 0 || _scroll.ActualWidth <= 0) return;

        // The usable width subtracts the vertical scroll bar and a fixed 46 DIPs of margin; the
        // height loses 32. Example: 1000 DIPs wide with a 17 DIP scroll bar leaves 937.
        var viewportWidth = _scroll.ActualWidth - SystemParameters.VerticalScrollBarWidth - 44 - 2;
        var viewportHeight = _scroll.ActualHeight - 28 - 4;
        // FitPage and the two-page spread are fitted to the current page's size.
        var pageSize = _pages[Math.Clamp(_currentPage, 0, _pages.Count - 1)].PointSize;

        var spreadWidth = _layout == PageLayout.TwoPage ? pageSize.Width * 2 + 10.5 / Math.Max(_zoom, 0.1) : pageSize.Width;

        switch (_zoomMode)
        {
            case ZoomMode.FitWidth:
                // FitWidth in the other layouts fits the widest page in the document. Example: 937
                // DIPs over a 612 pt page, which is 816 DIPs at zoom 1, gives zoom 1.148.
                var widestPage = _layout == PageLayout.TwoPage ? spreadWidth : _pages.Max(p => p.PointSize.Width);
                SetZoomCore(viewportWidth / (widestPage * 96.0 / 72.0), null, ZoomMode.FitWidth);
                break;

            case ZoomMode.FitPage:
                // FitPage takes the smaller of the width fit and the height fit, so the whole page
                // or spread is visible.
                var zoom = Math.Min(viewportWidth / (spreadWidth * 96.0 / 72.0), viewportHeight / (pageSize.Height * 96.0 / 72.0));
                SetZoomCore(zoom, null, ZoomMode.FitPage);
                // After the next layout pass, the current page is scrolled to its top.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => GoToPage(_currentPage));
                break;
        }
    }

    /// <summary>
    /// Keeps the content under the anchor fixed while zooming. It records which page and display
    /// position lie under the anchor, rescales every page, lays out, and scrolls so that position
    /// is under the anchor again.
    /// </summary>
    private void SetZoomCore(double zoom, Point? viewportAnchor, ZoomMode mode)
    {
        // Clamped to 0.05–16. The mode is stored before the no-change check, so switching mode at
        // the same zoom still raises ZoomChanged.
        zoom = Math.Clamp(zoom, 0.05, 16);
        _zoomMode = mode;
        if (Math.Abs(zoom - _zoom) < 0.0005)
        {
            ZoomChanged?.Invoke(this, System.EventArgs.Empty);
            return;
        }

        // Without an anchor, the point is centred horizontally and 30% down the viewport, at most
        // 200 DIPs.
        var anchor = viewportAnchor ?? new Point(_scroll.ViewportWidth / 2, Math.Min(_scroll.ViewportHeight * 0.3, 200));
        var content = new Point(_scroll.HorizontalOffset + anchor.X, _scroll.VerticalOffset + anchor.Y);
        // The page position must be captured before _zoom changes, since LocateContentPoint
        // divides by the current Scale.
        var (index, displayPoint) = LocateContentPoint(content);

        _zoom = zoom;
        foreach (var page in _pages) page.ApplyScale(Scale);
        _panel.InvalidateMeasure();
        _panel.UpdateLayout();

        if (index >= 0)
        {
            var rect = _panel.GetArrangedRect(index);
            if (!rect.IsEmpty)
            {
                // Example: page rectangle x 20, display x 400, new Scale 2 and anchor x 300 scroll
                // to 20 + 800 − 300 = 520.
                _scroll.ScrollToHorizontalOffset(rect.X + displayPoint.X * Scale - anchor.X);
                _scroll.ScrollToVerticalOffset(rect.Y + displayPoint.Y * Scale - anchor.Y);
            }
        }

        RedrawOverlays();
        ZoomChanged?.Invoke(this, System.EventArgs.Empty);
        ScheduleRender();
    }

    /// <summary>The page (and display position within it) under a document-space content point.</summary>
    private (int Index, Point Display) LocateContentPoint(Point content)
    {
        // Returns the page containing the point, else the page nearest to it vertically, with the
        // position relative to that page's top-left even when outside it. Returns (-1, default)
        // when no page is arranged.
        var nearest = -1;
        var nearestDistance = double.MaxValue;
        for (var i = 0; i < _pages.Count; i++)
        {
            var rect = _panel.GetArrangedRect(i);
            if (rect.IsEmpty) continue;
            if (rect.Contains(content))
                return (i, new Point((content.X - rect.X) / Scale, (content.Y - rect.Y) / Scale));

            // For a point level with a page but beside it the value is negative, so such a page
            // wins over any page above or below.
            var vertical = content.Y < rect.Top ? rect.Top - content.Y : content.Y - rect.Bottom;
            if (vertical < nearestDistance)
            {
                nearestDistance = vertical;
                nearest = i;
            }
        }

        if (nearest < 0) return (-1, default);
        var target = _panel.GetArrangedRect(nearest);
        return (nearest, new Point((content.X - target.X) / Scale, (content.Y - target.Y) / Scale));
    }

    private void OnViewportResized()
    {
        // Fit modes are recomputed for the new size; a custom zoom is kept.
        if (_zoomMode != ZoomMode.Custom) ApplyZoomMode();
        ScheduleRender();
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Each Ctrl+wheel notch multiplies or divides the zoom by 1.12, anchored at the
            // pointer. Example: 1.0 becomes 1.12, then 1.2544.
            var factor = e.Delta > 0 ? 1.12 : 1 / 1.12;
            SetZoom(_zoom * factor, e.GetPosition(_scroll));
            e.Handled = true;
            return;
        }

        // Without Ctrl, normal scrolling proceeds except in single-page layout at an edge.
        if (_layout == PageLayout.SinglePage)
        {
            // At the top or bottom edge, rolling past it turns the page.
            var atBottom = _scroll.VerticalOffset >= _scroll.ScrollableHeight - 1;
            // Both edges allow 1 DIP of slack.
            var atTop = _scroll.VerticalOffset <= 1;
            if (e.Delta < 0 && atBottom && _currentPage < _pages.Count - 1)
            {
                // SetCurrentPage runs first so that GoToPage reads the new page from _currentPage.
                SetCurrentPage(_currentPage + 1);
                GoToPage(_currentPage);
                e.Handled = true;
            }
            else if (e.Delta > 0 && atTop && _currentPage > 0)
            {
                SetCurrentPage(_currentPage - 1);
                GoToPage(_currentPage);
                // Going back lands at the end of the previous page, so reading continues upward
                // from its bottom.
                _scroll.ScrollToEnd();
                e.Handled = true;
            }
        }
    }

    // ---------------------------------------------------------- rendering

    private void ScheduleRender()
    {
        // Ignored after Dispose. Stop then Start restarts the 30 ms interval, so a burst of scroll
        // events yields one UpdateRenders.
        if (_disposed) return;
        _renderTimer.Stop();
        _renderTimer.Start();
    }

    private void UpdateRenders()
    {
        // Nothing renders until the view is loaded, and not after Dispose.
        if (_disposed || _pages.Count == 0 || !IsLoaded) return;

        // Bitmap sizes are in device pixels: page size in DIPs times the horizontal DPI scale.
        // Example: 816 DIPs at 150% gives 1224 pixels.
        var dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var viewport = new Rect(_scroll.HorizontalOffset, _scroll.VerticalOffset,
            _scroll.ViewportWidth, _scroll.ViewportHeight);
        // Pre-render a little above and below the viewport so scrolling feels continuous.
        var preload = new Rect(viewport.X, viewport.Y - viewport.Height * 0.5,
            viewport.Width, viewport.Height * 2);

        // The document and generation are captured so the closures render from the document
        // current now, and the callbacks can tell whether it was replaced since.
        var document = _document;
        var generation = _generation;
        var candidates = new List<int>();
        // Candidates are pages whose arranged rectangles meet the preload band, which spans half a
        // viewport above and below; they are collected in page order.
        for (var i = 0; i < _pages.Count; i++)
        {
            var rect = _panel.GetArrangedRect(i);
            if (!rect.IsEmpty && rect.IntersectsWith(preload)) candidates.Add(i);
        }

        var viewportCenter = viewport.Y + viewport.Height / 2;
        foreach (var index in candidates)
        {
            var page = _pages[index];
            var area = _panel.GetArrangedRect(index);
            // Full-resolution size, at least 1 pixel each way.
            var fullW = Math.Max(1, (int)Math.Round(page.Width * dpiScale));
            var fullH = Math.Max(1, (int)Math.Round(page.Height * dpiScale));
            var version = _pageVersions.GetValueOrDefault(index);
            // The product is taken in long so huge pages cannot overflow int.
            var tooLarge = (long)fullW * fullH > MaxFullRenderPixels;

            var width = fullW;
            var height = fullH;
            if (tooLarge)
            {
                // Cap the whole-page render of huge pages; the visible part is rendered sharply below.
                var factor = Math.Sqrt(MaxFullRenderPixels / (double)((long)fullW * fullH));
                width = Math.Max(1, (int)(fullW * factor));
                height = Math.Max(1, (int)(fullH * factor));
            }

            var onScreen = area.IntersectsWith(viewport);
            // Lower numbers mean nearer the viewport centre, one step per 50 DIPs, and off-screen
            // pages add 1000. Example: a visible page centred 500 DIPs away gets 10; off screen it
            // would get 1010.
            var priority = (int)(Math.Abs(area.Top + area.Height / 2 - viewportCenter) / 50) + (onScreen ? 0 : 1000);
            // The key combines generation, page, version and pixel size; a page already showing an
            // image with this key is not rendered again.
            var baseKey = $"{generation}:{index}:{version}:{width}x{height}";
            if (page.RenderKey != baseKey)
            {
                // Loop values are copied into locals so each closure keeps its own page, size and
                // version.
                int w = width, h = height, pageIndex = index, pageVersion = version;
                _renderer.Enqueue(
                    new RenderRequest($"page:{index}", priority, ++_order,
                        () => document.Render(pageIndex, w, h, RenderFlags.Annotations | RenderFlags.Forms),
                        bitmap =>
                        {
                            // The callback drops the bitmap if rendering gave none, the document
                            // was replaced, the page no longer exists, or the page was edited
                            // after the request.
                            if (bitmap is null || generation != _generation || pageIndex >= _pages.Count) return;
                            if (_pageVersions.GetValueOrDefault(pageIndex) != pageVersion) return;
                            _pages[pageIndex].SetImage(bitmap, baseKey);
                        }));
            }

            // The reduced image is only a preview. For huge pages, render the visible region at full resolution.
            if (tooLarge && onScreen)
            {
                // The detail region is the visible part of the page in page-local DIPs, grown by
                // 150 DIPs each way to cover small scrolls, then clipped to the page.
                var visible = Rect.Intersect(area, viewport);
                visible.Offset(-area.X, -area.Y);
                visible.Inflate(150, 150);
                visible.Intersect(new Rect(0, 0, page.Width, page.Height));
                // Converted to device pixels with the origin floored and the size rounded up so no
                // edge pixel is lost, then trimmed to stay inside the full-resolution page.
                var x = (int)Math.Floor(visible.X * dpiScale);
                var y = (int)Math.Floor(visible.Y * dpiScale);
                var region = new Int32Rect(x, y,
                    Math.Max(1, (int)Math.Ceiling(visible.Width * dpiScale)),
                    Math.Max(1, (int)Math.Ceiling(visible.Height * dpiScale)));
                region.Width = Math.Min(region.Width, fullW - region.X);
                region.Height = Math.Min(region.Height, fullH - region.Y);
                // Detail keys include the region, so scrolling within a huge page requests a new
                // region render.
                var detailKey = $"{generation}:{index}:{version}:{fullW}:{region}";
                if (page.DetailKey != detailKey && region.Width > 0 && region.Height > 0)
                {
                    int w = fullW, h = fullH, pageIndex = index, pageVersion = version;
                    // The region is converted back to DIPs and handed to SetDetail with the
                    // bitmap.
                    var dipRect = new Rect(region.X / dpiScale, region.Y / dpiScale,
                        region.Width / dpiScale, region.Height / dpiScale);
                    _renderer.Enqueue(
                        new RenderRequest($"detail:{index}", priority - 1, ++_order,
                            () => document.Render(pageIndex, w, h, RenderFlags.Annotations | RenderFlags.Forms, region),
                            bitmap =>
                            {
                                if (bitmap is null || generation != _generation || pageIndex >= _pages.Count) return;
                                if (_pageVersions.GetValueOrDefault(pageIndex) != pageVersion) return;
                                _pages[pageIndex].SetDetail(bitmap, dipRect, detailKey);
                            }));
                }
            }
            else if (page.DetailKey is not null && (long)fullW * fullH <= MaxFullRenderPixels)
                page.ClearDetail();
        }

        // With no candidate pages, nothing is released.
        if (candidates.Count == 0) return;

        // Release pages well away from the viewport so long documents don't accumulate memory.
        var keepFirst = candidates[0] - KeepRenderedAround;
        // Pages more than six positions outside the first and last candidate lose their images.
        // Example: candidates 10 to 12 keep 4 to 18.
        var keepLast = candidates[^1] + KeepRenderedAround;
        for (var i = 0; i < _pages.Count; i++)
        {
            if (i < keepFirst || i > keepLast)
            {
                if (_pages[i].HasImage) _pages[i].Release();
            }
        }
        // The document is told which page indexes stay in its page cache; with candidates 10 to 12
        // the set is 4 through 18.
        document.TrimPageCache(Enumerable.Range(Math.Max(0, keepFirst), Math.Max(0, keepLast - keepFirst + 1)).ToHashSet());
    }

    /// <summary>Whole-page renders are never larger than this many pixels.</summary>
    private const long MaxFullRenderPixels = 14_000_000;
    /// <summary>
    /// Pages on each side of the candidate range whose images and document cache entries are kept.
    /// </summary>
    private const int KeepRenderedAround = 6;

    // ----------------------------------------------------------- search

    /// <summary>Highlights search hits and scrolls the active one into view.</summary>
    public void ShowSearchResults(IReadOnlyList<TextMatch> matches, TextMatch? active = null)
    {
        // Stores the hits and redraws overlays before any navigation; an active match on a page
        // beyond the count is only stored.
        _matches = matches;
        _activeMatch = active;
        RedrawOverlays();
        if (active is null || active.PageIndex >= _pages.Count) return;

        var page = _pages[active.PageIndex];
        // A match without rectangles just shows its page.
        if (active.Rects.Count == 0) { GoToPage(active.PageIndex); return; }

        // The first rectangle of the match stands for its position.
        var display = GeometryOf(page).ToDisplay(active.Rects[0]);
        _panel.UpdateLayout();
        var pageRect = _panel.GetArrangedRect(active.PageIndex);
        // An empty rectangle means the page is not arranged, as in single-page layout showing
        // another page, so that page is shown first and layout is run again.
        if (pageRect.IsEmpty)
        {
            GoToPage(active.PageIndex);
            _panel.UpdateLayout();
            pageRect = _panel.GetArrangedRect(active.PageIndex);
        }

        var point = new Point(pageRect.X + display.X * Scale, pageRect.Y + display.Y * Scale);
        var viewport = new Rect(_scroll.HorizontalOffset, _scroll.VerticalOffset,
            _scroll.ViewportWidth, _scroll.ViewportHeight);
        // Scrolls only when the hit is off screen, placing it a third of the way down, and
        // horizontally a third in only when it lies off to a side.
        if (!viewport.Contains(point))
        {
            _scroll.ScrollToVerticalOffset(point.Y - _scroll.ViewportHeight / 3);
            if (point.X < viewport.Left || point.X > viewport.Right)
                _scroll.ScrollToHorizontalOffset(point.X - _scroll.ViewportWidth / 3);
        }

        SetCurrentPage(active.PageIndex);
    }

    // ------------------------------------------------------- overlay drawing

    private void RedrawOverlays()
    {
        // Pages with nothing drawn and nothing to draw are skipped; HasOverlayContent is checked
        // here and again inside RedrawOverlay.
        foreach (var page in _pages)
        {
            // Still clear pages that used to have content, then stop: otherwise every pointer move
            // rebuilt an empty overlay on every page in the document.
            if (page.Overlay.Children.Count > 0 || HasOverlayContent(page.Index))
                RedrawOverlay(page);
        }
    }

    private bool HasOverlayContent(int pageIndex)
    {
        // True when any search hit, text selection, selected or hovered item, pending redaction or
        // measurement belongs to the page.
        return _matches.Any(m => m.PageIndex == pageIndex)
               || _selection?.Page == pageIndex
               || _selectedAnnotation?.PageIndex == pageIndex
               || _selectedObject?.PageIndex == pageIndex
               || _hoverObject?.PageIndex == pageIndex
               || _redactions.Any(r => r.PageIndex == pageIndex)
               || _measure?.Page == pageIndex;
    }

    private void RedrawOverlay(PageView page)
    {
        var canvas = page.Overlay;
        // The overlay is rebuilt from scratch on each call; nothing is updated in place.
        canvas.Children.Clear();
        if (!HasOverlayContent(page.Index)) return;

        // Shapes are added in order (search hits, selection, redactions, object outlines, selected
        // annotation, measurement), so later ones sit on top.
        var geometry = GeometryOf(page);

        // Search hits.
        foreach (var match in _matches.Where(m => m.PageIndex == page.Index))
        {
            // The active hit is found by reference, so it must be the same instance as one in the
            // match list.
            var fill = ReferenceEquals(match, _activeMatch) ? ActiveSearchFill : SearchFill;
            foreach (var rect in match.Rects)
                AddRect(canvas, page.ToDip(geometry.ToDisplay(rect)), fill, null, 0);
        }

        // Text selection.
        if (_selection is { } sel && sel.Page == page.Index)
        {
            // Selection rectangles are fetched from the document on every redraw, one shape per
            // rectangle returned.
            foreach (var rect in _document.GetTextRects(page.Index, sel.Start, sel.Count))
                AddRect(canvas, page.ToDip(geometry.ToDisplay(rect)), SelectionFill, null, 0);
        }

        // Pending redactions.
        foreach (var red in _redactions.Where(r => r.PageIndex == page.Index))
            AddRect(canvas, page.ToDip(geometry.ToDisplay(red.Area)), RedactFill, RedactStroke, 1.5, dashed: true);

        // Hovered and selected page objects for the Edit tool.
        if (_hoverObject is { } hoveredObject && hoveredObject.PageIndex == page.Index && !Equals(hoveredObject, _selectedObject))
            AddRect(canvas, Inflate(page.ToDip(geometry.ToDisplay(hoveredObject.Bounds)), 2), null, AccentStroke, 1, dashed: true);
        // The hovered object gets a dashed outline unless it is also the selected one; the
        // selected object gets a solid outline with a light fill. Both are grown by 2 DIPs.
        if (_selectedObject is { } selected && selected.PageIndex == page.Index)
        {
            AddRect(canvas, Inflate(page.ToDip(geometry.ToDisplay(selected.Bounds)), 2),
                Frozen(Color.FromArgb(25, 37, 99, 235)), AccentStroke, 1.5);
        }

        // Selected annotation and its move / resize handle.
        if (_selectedAnnotation is { } annotation && annotation.PageIndex == page.Index)
        {
            // The annotation frame is grown by 3 DIPs. When the annotation can be resized, a 10
            // DIP square handle sits on its bottom-right corner, inside the 16 DIP hit area of
            // OnResizeHandle.
            var rect = Inflate(page.ToDip(geometry.ToDisplay(annotation.Rect)), 3);
            AddRect(canvas, rect, null, AccentStroke, 1.5, dashed: true);
            if (annotation.CanResize)
                AddRect(canvas, new Rect(rect.Right - 5, rect.Bottom - 5, 10, 10), Brushes.White, AccentStroke, 1.5);
        }

        // Measurement line.
        if (_measure is { } measure && measure.Page == page.Index)
            DrawMeasurement(canvas, page, measure.A, measure.B);
    }

    private static Rect Inflate(Rect rect, double amount)
    {
        // Rect is a struct, so the caller's value is untouched and the grown copy is returned.
        rect.Inflate(amount, amount);
        return rect;
    }

    private static Rectangle AddRect(Canvas canvas, Rect rect, Brush fill, Brush stroke, double thickness, bool dashed = false)
    {
        // Shapes get at least 1 DIP of width and height so zero-height text rectangles still show.
        // They are not hit-testable, so clicks reach the page.
        var shape = new Rectangle
        {
            Width = Math.Max(rect.Width, 1),
            Height = Math.Max(rect.Height, 1),
            Fill = fill,
            Stroke = stroke,
            StrokeThickness = thickness,
            IsHitTestVisible = false,
        };
        if (dashed) shape.StrokeDashArray = [4, 3];
        Canvas.SetLeft(shape, rect.X);
        Canvas.SetTop(shape, rect.Y);
        canvas.Children.Add(shape);
        return shape;
    }

    private void DrawMeasurement(Canvas overlay, PageView page, Point a, Point b)
    {
        // Draws the line between two display-unit points, 7 DIP dots at the ends, and a label
        // offset 8 DIPs from the midpoint.
        var da = page.ToDip(a);
        var db = page.ToDip(b);
        var line = new Line { X1 = da.X, Y1 = da.Y, X2 = db.X, Y2 = db.Y, Stroke = AccentStroke, StrokeThickness = 1.5, IsHitTestVisible = false };
        overlay.Children.Add(line);
        foreach (var end in new[] { da, db })
        {
            var handle = new Ellipse { Width = 7, Height = 7, Fill = AccentStroke, IsHitTestVisible = false };
            Canvas.SetLeft(handle, end.X - 3.5);
            Canvas.SetTop(handle, end.Y - 3.5);
            overlay.Children.Add(handle);
        }

        // The distance is in display units and read as points, at 72 per inch and 25.4 mm per
        // inch. Example: 144 gives 2.00 in, 50.8 mm and 144 pt.
        var distance = (b - a).Length;
        var label = new Border
        {
            Background = AccentStroke,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Child = new TextBlock { Foreground = Brushes.White, FontSize = 11.5, Text = $"{distance / 72:0.00} in  ·  {distance / 72 * 25.4:0.0} mm  ·  {distance:0} pt" },
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(label, (da.X + db.X) / 2 + 8);
        Canvas.SetTop(label, (da.Y + db.Y) / 2 + 8);
        overlay.Children.Add(label);
    }

    /// <summary>
    /// Shared overlay brushes are frozen, which lets every overlay shape use the same instance.
    /// </summary>
    private static readonly Brush SearchFill = Frozen(Color.FromArgb(90, 255, 208, 0));
    private static readonly Brush ActiveSearchFill = Frozen(Color.FromArgb(130, 255, 140, 0));
    private static readonly Brush SelectionFill = Frozen(Color.FromArgb(70, 37, 99, 235));
    private static readonly Brush AccentStroke = Frozen(Color.FromRgb(37, 99, 235));
    private static readonly Brush RedactFill = Frozen(Color.FromArgb(70, 0, 0, 0));
    private static readonly Brush RedactStroke = Frozen(Color.FromRgb(220, 38, 38));

    private static Brush Frozen(Color color)
    {
        // Freezing makes the brush read-only and shareable across elements.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    // ------------------------------------------------------------ interactions

    public bool ReadOnly
    {
        get => _readOnly;
        set
        {
            // Only a switch to read-only does work; switching back just clears the flag.
            if (_readOnly == value) return;
            _readOnly = value;

            // Drop everything that could still reach the document, not just hide the buttons:
            // keyboard shortcuts, menu items and queued input events all share one code path for
            // editing, so the only reliable way to stop an edit is to have nothing in progress.
            if (!value) return;
            // Pending editor text is committed first; CancelInteraction would otherwise close the
            // editor and discard it.
            CommitEditor();
            CancelInteraction();
            // Ending form editing also commits the form's pending changes.
            if (_formPage >= 0) EndFormEditing();
            _selectedObject = null;
            // Content Editor is one of the paid tools; leaving it in place would let every click
            // go to it. Only the free reading tools stay available.
            if (!Features.IsFree(_tool)) Tool = ViewerTool.Select;
            RedrawOverlays();
        }
    }

    public ViewerTool Tool
    {
        get => _tool;
        set
        {
            if (_tool == value) return;
            // In read-only mode a paid tool is refused: EditBlocked is raised with a null feature
            // and the tool is left unchanged.
            if (_readOnly && !Features.IsFree(value))
            {
                EditBlocked?.Invoke(this, null);
                return;
            }
            // Any editor is committed, any drag cancelled and form editing ended before the
            // switch, so no interaction of the old tool outlives it.
            CommitEditor();
            CancelInteraction();
            if (_formPage >= 0) EndFormEditing();
            _tool = value;
            _hoverObject = null;
            if (value != ViewerTool.EditContent) _selectedObject = null;
            // A measurement stays visible only while the Measure tool is active.
            if (value != ViewerTool.Measure) _measure = null;
            // Clears cursors left by the Edit tool's hover.
            foreach (var page in _pages) page.Cursor = null;
            RedrawOverlays();
            ToolChanged?.Invoke(this, System.EventArgs.Empty);
            // The read-only hint replaces the normal one only for Select in read-only mode.
            StatusMessage?.Invoke(this, _readOnly && value == ViewerTool.Select ? ReadOnlyHint : HintFor(value));
        }
    }

    public bool HasTextSelection => _selection is not null;
    /// <summary>
    /// True only while this view has a form page and the document reports a focused field.
    /// </summary>
    public bool IsEditingForm => _formPage >= 0 && _document.FocusedFormPage >= 0;
    public PdfAnnotationInfo SelectedAnnotation => _selectedAnnotation;
    public PageObjectInfo SelectedObject => _selectedObject;
    public IReadOnlyList<RedactionMark> PendingRedactions => _redactions;

    public string SelectedText
    {
        get
        {
            if (_selection is not { } sel) return string.Empty;
            // CRLF is reduced to LF first so it is not doubled, then every LF becomes the platform
            // newline.
            return _document.GetText(sel.Page, sel.Start, sel.Count)
                .Replace("\r\n", "\n").Replace("\n", System.Environment.NewLine);
        }
    }

    public void CopySelection()
    {
        // The document's copy permission is checked first; when denied, PermissionDenied is raised
        // and nothing is copied. An empty selection copies nothing either.
        if (!_session.Allows(PdfPermissions.Copy))
        {
            PermissionDenied?.Invoke(this, new PermissionDeniedException(
                PdfPermissions.Copy, "The author of this document does not allow copying its text."));
            return;
        }
        var text = SelectedText;
        if (text.Length == 0) return;
        Clipboard.SetText(text);
        StatusMessage?.Invoke(this, "Copied to the clipboard.");
    }

    public void SelectAllText()
    {
        if (_pages.Count == 0) return;
        var page = _currentPage;
        var layer = _document.GetTextLayer(page);
        if (layer.Text.Length == 0)
        {
            StatusMessage?.Invoke(this, "This page has no text. Run OCR to make scanned pages selectable.");
            return;
        }
        var old = _selection?.Page;
        // Caret is inclusive, so Length − 1 covers every character: a 500-character layer gives
        // Start 0 and Count 500.
        _selection = new TextSelection(page, 0, layer.Text.Length - 1);
        // Redraws the page that held the old selection and the current page.
        RedrawPages(old, page);
        SelectionChanged?.Invoke(this, System.EventArgs.Empty);
    }

    public void ClearSelection()
    {
        ClearSelectionState();
        RedrawOverlays();
        SelectionChanged?.Invoke(this, System.EventArgs.Empty);
    }

    public void DeleteSelection()
    {
        // In read-only mode nothing is deleted, and EditBlocked is raised only when something was
        // selected.
        if (_readOnly)
        {
            if (_selectedAnnotation is not null || _selectedObject is not null)
                EditBlocked?.Invoke(this, "Deleting comments");
            return;
        }
        // A selected annotation is deleted in preference to a selected object; the selection is
        // cleared before the edit so it does not outlive the deleted item.
        if (_selectedAnnotation is { } annotation)
        {
            _selectedAnnotation = null;
            Run("Delete comment", DocumentChange.Annotations,
                d => d.RemoveAnnotation(annotation.PageIndex, annotation.Index), annotation.PageIndex);
        }
        else if (_selectedObject is { } obj)
        {
            _selectedObject = null;
            Run("Delete object", DocumentChange.Content,
                d => d.RemovePageObject(obj.PageIndex, obj.Index), obj.PageIndex);
        }
        SelectionChanged?.Invoke(this, System.EventArgs.Empty);
    }

    public void EditSelected()
    {
        // Read-only mode only shows the selected comment. Otherwise an annotation opens its
        // editor, or a selected text object opens inline retyping; other objects do nothing.
        if (_readOnly)
        {
            if (_selectedAnnotation is { } comment) ShowAnnotation(comment);
            return;
        }
        if (_selectedAnnotation is { } selectedAnnotation && selectedAnnotation.PageIndex < _pages.Count)
            EditAnnotation(_pages[selectedAnnotation.PageIndex], selectedAnnotation);
        else if (_selectedObject is { Kind: PageObjectKind.Text } selectedObject && selectedObject.PageIndex < _pages.Count)
            BeginTextObjectEdit(_pages[selectedObject.PageIndex], selectedObject);
    }

    public void SelectAnnotation(PdfAnnotationInfo annotation)
    {
        // Accepts null to deselect; both the old page and the new page are redrawn.
        var old = _selectedAnnotation?.PageIndex;
        _selectedAnnotation = annotation;
        RedrawPages(old, annotation?.PageIndex);
        SelectionChanged?.Invoke(this, System.EventArgs.Empty);
    }

    public void RevealAnnotation(PdfAnnotationInfo annotation)
    {
        // Switches to Select so the selection is usable, scrolls to a page-space position 24 units
        // past the annotation's top, then selects it.
        if (_tool != ViewerTool.Select) Tool = ViewerTool.Select;
        GoToPage(annotation.PageIndex, annotation.Rect.Top + 24);
        SelectAnnotation(annotation);
    }

    /// <summary>Marks up the current text selection with a highlight or mark-up annotation.</summary>
    public void MarkupSelection(PdfAnnotationKind kind)
    {
        if (_readOnly)
        {
            EditBlocked?.Invoke(this, "Highlighting and marking up text");
            return;
        }
        // Needs a selection. The rectangles are fetched before the selection is cleared and its
        // page redrawn, and an empty result adds nothing.
        if (_selection is not { } sel) return;
        var rects = _document.GetTextRects(sel.Page, sel.Start, sel.Count);
        _selection = null;
        RedrawOverlay(_pages[sel.Page]);
        if (rects.Count > 0) AddMarkup(_pages[sel.Page], kind, rects);
    }

    /// <summary>Marks the selected text for redaction.</summary>
    public void RedactSelection()
    {
        if (_readOnly) { EditBlocked?.Invoke(this, "Redaction"); return; }
        if (_selection is not { } sel) return;
        // Each text rectangle, inflated by 0.5, becomes one redaction mark on the selection's
        // page.
        AddRedactions(_document.GetTextRects(sel.Page, sel.Start, sel.Count)
            .Select(r => new RedactionMark(sel.Page, r.Inflate(0.5))));
        _selection = null;
        RedrawOverlay(_pages[sel.Page]);
    }

    public void AddRedactions(IEnumerable<RedactionMark> marks)
    {
        if (_readOnly) { EditBlocked?.Invoke(this, "Redaction"); return; }
        // Marks are only stored and drawn; nothing is written to the document here, and duplicates
        // are kept.
        _redactions.AddRange(marks);
        RedrawOverlays();
        RedactionsChanged?.Invoke(this, System.EventArgs.Empty);
    }

    public void ClearRedactions()
    {
        // Not blocked in read-only mode, since the marks are not in the document.
        _redactions.Clear();
        RedrawOverlays();
        RedactionsChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private void ClearSelectionState()
    {
        // Resets every selection-like field without redrawing or raising events; callers do that.
        // Setting _formPage to -1 here bypasses EndFormEditing, so this call commits no pending
        // form changes.
        _selection = null;
        _selectedAnnotation = null;
        _selectedObject = null;
        _hoverObject = null;
        _measure = null;
        _formPage = -1;
    }

    private void CancelInteraction()
    {
        // Ends any drag without applying it, releases capture on the drag page, removes the
        // preview and discards open editor text.
        _drag = DragMode.None;
        _dragPage?.ReleaseMouseCapture();
        RemovePreview();
        CancelEditor();
    }

    // ---- pointer dispatch ---------------------------------------------------

    private void OnPageMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not PageView page) return;
        // Marked handled so the press does not also go to the scroll viewer.
        e.Handled = true;
        PointerDown(page, e.GetPosition(page), e.ClickCount);
    }

    private void OnPageMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is PageView page) PointerMove(page, e.GetPosition(page));
    }

    private void OnPageMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Marked handled only when a drag was finished on this page.
        if (sender is PageView page && PointerUp(page, e.ClickCount))
            e.Handled = true;
    }

    /// <summary>
    /// Converts the DIP position to display units and PDF page space, records the drag start and
    /// starts the tool's action. Note, eraser, mark and Add Text tools act at once; the others set
    /// a DragMode that PointerUp finishes.
    /// </summary>
    internal void PointerDown(PageView page, Point dip, int clickCount = 1)
    {
        // A click while an inline editor is open first commits it. With AddText or TextBox that
        // click only closes the editor, so one click does not both commit a box and open another.
        var wasEditing = _editor is not null;
        CommitEditor();
        if (wasEditing && _tool is ViewerTool.AddText or ViewerTool.TextBox)
            return;

        FocusViewer();

        var geometry = GeometryOf(page);
        var display = page.ToDisplay(dip);
        var point = geometry.ToPage(display);

        _dragPage = page;
        _dragStart = _dragCurrent = dip;

        switch (_tool)
        {
            case ViewerTool.Hand:
                _drag = DragMode.Pan;
                // Pan positions are taken in scroll viewer coordinates, which do not move with the
                // content while it scrolls.
                _panStart = page.TranslatePoint(dip, _scroll);
                _panOffset = new Point(_scroll.HorizontalOffset, _scroll.VerticalOffset);
                Capture(page);
                break;

            case ViewerTool.Select:
                SelectToolDown(page, point, clickCount);
                break;

            case ViewerTool.Highlight or ViewerTool.Underline or ViewerTool.StrikeOut or ViewerTool.Squiggly or ViewerTool.Redact:
                BeginTextOrArea(page, point);
                break;

            case ViewerTool.Ink:
                // A stroke starts with the press point in display units.
                _ink.Clear();
                _ink.Add(display);
                _drag = DragMode.Ink;
                Capture(page);
                break;

            case ViewerTool.Line or ViewerTool.Arrow or ViewerTool.Measure:
                _drag = DragMode.Segment;
                // Starting a new measurement clears the previous one.
                if (_tool == ViewerTool.Measure) _measure = null;
                Capture(page);
                break;

            case ViewerTool.TextBox or ViewerTool.Rectangle or ViewerTool.Ellipse
                or ViewerTool.Stamp or ViewerTool.PlaceImage or ViewerTool.PlaceSignature
                or ViewerTool.AddImage or ViewerTool.Whiteout or ViewerTool.Link
                or ViewerTool.Crop or ViewerTool.FormField or ViewerTool.SignatureBox:
                _drag = DragMode.Rubber;
                Capture(page);
                break;

            case ViewerTool.Note:
                PlaceNote(page, point);
                break;

            case ViewerTool.Eraser:
                Erase(page, point);
                break;

            case ViewerTool.CheckMark or ViewerTool.CrossMark or ViewerTool.DotMark or ViewerTool.DateText:
                PlaceMark(page, display);
                break;

            case ViewerTool.EditContent:
                EditToolDown(page, point, clickCount);
                break;

            case ViewerTool.AddText:
                // The editor is 240 DIPs wide and 1.5 lines tall at the current scale. Example: 12
                // pt text at scale 1.333 gives 24 DIPs.
                var height = Settings.FontSize * page.Scale * 1.5;
                ShowEditor(page, new Rect(dip.X, dip.Y, 240, height), string.Empty, Settings.TextStyle,
                    text => Run("Add text", DocumentChange.Content,
                        d => d.AddTextContent(page.Index, display, text, Settings.TextStyle), page.Index));
                break;
        }
    }

    /// <summary>
    /// Decides what a Select press means, checked in order: form field, resize handle of the
    /// selected annotation, a comment, a link, else text selection.
    /// </summary>
    private void SelectToolDown(PageView page, Point point, int clickCount)
    {
        var pageIndex = page.Index;
        var onFormField = _document.GetFormFieldTypeAt(pageIndex, point.X, point.Y) != FormFieldType.None;

        // In read-only mode a press on a field only shows a status message and falls through to
        // the checks below.
        if (onFormField && _readOnly)
        {
            StatusMessage?.Invoke(this, "Filling in forms is part of ObneVia Pro.");
        }
        else if (onFormField)
        {
            _selection = null;
            _selectedAnnotation = null;
            // A field on another page first ends editing on the old one.
            if (_formPage >= 0 && _formPage != pageIndex) EndFormEditing();
            _formPage = pageIndex;
            // The field sees a move to the press point before the press.
            _document.FormMouseMove(pageIndex, point.X, point.Y, Modifiers());
            // A double click is sent in place of the press, not after one.
            if (clickCount >= 2)
                _document.FormDoubleClick(pageIndex, point.X, point.Y, Modifiers());
            else
                _document.FormMouseDown(pageIndex, point.X, point.Y, Modifiers());
            _drag = DragMode.Form;
            Capture(page);
            return;
        }

        if (_formPage >= 0) EndFormEditing();

        // Resizing needs write access, an annotation already selected on this page that can
        // resize, and the press on its handle.
        if (!_readOnly && _selectedAnnotation is { } selected && selected.PageIndex == pageIndex
            && selected.CanResize && OnResizeHandle(page, selected, _dragStart))
        {
            _drag = DragMode.ResizeAnnotation;
            Capture(page);
            return;
        }

        // A hit comment clears any text selection and becomes selected. A double click reads it in
        // read-only mode and edits it otherwise; a single press starts a move when allowed.
        if (HitAnnotation(pageIndex, point) is { } annotation)
        {
            var oldPage = _selection?.Page;
            _selection = null;
            RedrawPages(oldPage, null);
            SelectAnnotation(annotation);
            if (clickCount >= 2)
            {
                if (_readOnly) ShowAnnotation(annotation);
                else EditAnnotation(page, annotation);
            }
            else if (annotation.CanMove && !_readOnly)
            {
                _drag = DragMode.MoveAnnotation;
                Capture(page);
            }
            return;
        }

        // A press anywhere else deselects the comment.
        if (_selectedAnnotation is not null) SelectAnnotation(null);

        // Links are followed on release, not press, so a press that turns into a drag does not
        // open them.
        if (_document.GetLinkAt(pageIndex, point.X, point.Y) is { } link)
        {
            _pressedLink = link;
            _drag = DragMode.Link;
            Capture(page);
            return;
        }

        BeginTextSelection(page, point, clickCount);
    }

    private void BeginTextSelection(PageView page, Point point, int clicks)
    {
        // Finds the glyph within tolerance 4 of the point; -1 means none.
        var index = _document.GetCharIndexAt(page.Index, point.X, point.Y, 4);
        var oldPage = _selection?.Page;
        _selection = null;

        if (index >= 0 && clicks >= 2)
        {
            // Double-click selects a word; triple-click selects the whole line.
            var text = _document.GetTextLayer(page.Index).Text;
            // Double click grows both ends while neighbours are word characters. Example: clicking
            // inside "can't-do" selects all of it, since apostrophe and hyphen count.
            var start = index;
            var end = index;
            if (clicks == 2)
            {
                while (start > 0 && IsWordChar(text[start - 1])) start--;
                while (end < text.Length - 1 && IsWordChar(text[end + 1])) end++;
            }
            else
            {
                while (start > 0 && text[start - 1] is not ('\n' or '\r')) start--;
                while (end < text.Length - 1 && text[end + 1] is not ('\n' or '\r')) end++;
            }
            // Triple click and beyond expand to the characters between line breaks, excluding the
            // breaks; in both cases the ends are inclusive indexes.
            _selection = new TextSelection(page.Index, start, end);
            RedrawPages(oldPage, page.Index);
            SelectionChanged?.Invoke(this, System.EventArgs.Empty);
            return;
        }

        // The drag starts even on an empty spot; the selection then anchors at the first glyph reached.
        if (index >= 0)
            _selection = new TextSelection(page.Index, index, index);

        // A drag starts even without an anchor; PointerMove then creates the selection at the
        // first glyph it finds.
        _drag = DragMode.SelectText;
        Capture(page);
        RedrawPages(oldPage, page.Index);
    }

    private void BeginTextOrArea(PageView page, Point point)
    {
        // Snap to a glyph close to the pointer; without one the drag marks an area instead.
        var index = _document.GetCharIndexAt(page.Index, point.X, point.Y, 4);
        // Falls back to the nearest glyph scoring below 10. Example: a point 5 units beside and 2
        // below a glyph scores 5 + 2 × 4 = 13, too far, so the drag marks an area.
        if (index < 0) index = NearestChar(page.Index, point, 10);

        var oldPage = _selection?.Page;
        _selection = index >= 0 ? new TextSelection(page.Index, index, index) : null;
        // Only the old selection's page is redrawn here; the new anchor shows once the pointer
        // moves.
        RedrawPages(oldPage, null);
        _drag = index >= 0 ? DragMode.SelectText : DragMode.Rubber;
        Capture(page);
    }

    private void EditToolDown(PageView page, Point point, int clickCount)
    {
        // Selects the object under the pointer, or clears the selection when there is none, also
        // dropping any annotation and text selection. A double click on text starts retyping;
        // otherwise a hit starts a move drag.
        var hit = HitObject(page.Index, point);
        var old = _selectedObject?.PageIndex;
        _selectedAnnotation = null;
        _selection = null;
        _selectedObject = hit;
        RedrawPages(old, page.Index);
        SelectionChanged?.Invoke(this, System.EventArgs.Empty);

        if (hit is null) return;
        if (clickCount >= 2 && hit.Kind == PageObjectKind.Text)
        {
            BeginTextObjectEdit(page, hit);
            return;
        }
        _drag = DragMode.MoveObject;
        Capture(page);
    }

    internal void PointerMove(PageView page, Point dip)
    {
        // Without a drag, moves only feed the Edit tool's hover outline.
        if (_drag == DragMode.None)
        {
            UpdateHover(page, dip);
            return;
        }
        // Moves over other pages are ignored; with capture held, the drag page keeps receiving
        // them.
        if (page != _dragPage) return;

        _dragCurrent = dip;
        switch (_drag)
        {
            case DragMode.Pan:
                var current = page.TranslatePoint(dip, _scroll);
                // Content scrolls against the pointer: dragging 50 DIPs down scrolls 50 DIPs up.
                _scroll.ScrollToHorizontalOffset(_panOffset.X - (current.X - _panStart.X));
                _scroll.ScrollToVerticalOffset(_panOffset.Y - (current.Y - _panStart.Y));
                break;

            case DragMode.Form:
                var fp = GeometryOf(page).ToPage(page.ToDisplay(dip));
                // Form drags forward each move with the left-button flag set.
                _document.FormMouseMove(page.Index, fp.X, fp.Y, Modifiers() | InputModifiers.LeftButton);
                break;

            case DragMode.SelectText:
                var tp = GeometryOf(page).ToPage(page.ToDisplay(dip));
                // Uses a looser tolerance of 6 than the press, then the nearest glyph within the
                // default score of 80, so the selection keeps following the pointer across gaps.
                var index = _document.GetCharIndexAt(page.Index, tp.X, tp.Y, 6);
                if (index < 0) index = NearestChar(page.Index, tp);
                if (index >= 0)
                {
                    // The anchor stays fixed while the caret follows; Start and Count stay correct
                    // when dragging backwards.
                    _selection = _selection is { } sel
                        ? sel with { Caret = index } : new TextSelection(page.Index, index, index);
                    RedrawOverlay(page);
                }
                break;

            case DragMode.Rubber or DragMode.MoveAnnotation or DragMode.ResizeAnnotation or DragMode.MoveObject:
                UpdateRubberPreview(page);
                break;

            case DragMode.Ink:
                _ink.Add(page.ToDisplay(dip));
                UpdateInkPreview(page);
                break;

            case DragMode.Segment:
                if (_tool == ViewerTool.Measure)
                {
                    // The measurement is kept in display units and converted to DIPs at each
                    // redraw, so it stays in place across zoom changes.
                    _measure = new Measurement(page.Index, page.ToDisplay(_dragStart), page.ToDisplay(dip));
                    RedrawOverlay(page);
                }
                else UpdateSegmentPreview(page);
                break;
        }
    }

    internal bool PointerUp(PageView page, int clickCount = 1)
    {
        // The drag is reset, capture released and preview removed before anything else, so the
        // view is out of the drag before any edit runs.
        var drag = _drag;
        _drag = DragMode.None;
        page.ReleaseMouseCapture();
        RemovePreview();
        // Returns false when no drag was active or the release is on another page, leaving the
        // event unhandled.
        if (drag == DragMode.None || page != _dragPage) return false;

        var geometry = GeometryOf(page);
        var startDisplay = page.ToDisplay(_dragStart);
        var endDisplay = page.ToDisplay(_dragCurrent);
        var displayRect = new Rect(startDisplay, endDisplay);
        // A release within 4 DIPs of the press counts as a click rather than a drag.
        var moved = (_dragCurrent - _dragStart).Length > 4;

        switch (drag)
        {
            case DragMode.Form:
                var fp = geometry.ToPage(endDisplay);
                // The field gets a final move to the release point, then the release.
                _document.FormMouseMove(page.Index, fp.X, fp.Y, Modifiers() | InputModifiers.LeftButton);
                _document.FormMouseUp(page.Index, fp.X, fp.Y, Modifiers());
                break;

            case DragMode.Link:
                // A link is followed only on a click; a drag away from it does nothing.
                if (!moved && _pressedLink is { } target) FollowLink(target);
                _pressedLink = null;
                break;

            case DragMode.SelectText:
                FinishTextDrag(page, moved, clickCount);
                break;

            case DragMode.Rubber:
                FinishRubber(page, displayRect, moved, startDisplay);
                break;

            case DragMode.Ink:
                FinishInk(page);
                break;

            case DragMode.Segment:
                FinishSegment(page, startDisplay, endDisplay, moved);
                break;

            case DragMode.MoveAnnotation:
                if (moved && _selectedAnnotation is { } moving)
                {
                    // The display-space drag vector is turned into a page-space shift through the
                    // geometry's display-to-page transform.
                    var shift = geometry.DisplayToPage.Transform(endDisplay - startDisplay);
                    var movedIndex = moving.Index;
                    Run("Move comment", DocumentChange.Annotations,
                        d => d.MoveAnnotation(page.Index, movedIndex, shift.X, shift.Y), page.Index);
                    // The annotation is looked up again by its index after the move; a failed or
                    // empty lookup clears the selection.
                    _selectedAnnotation = SafeAnnotation(page.Index, movedIndex);
                    RedrawOverlay(page);
                }
                break;

            case DragMode.ResizeAnnotation:
                if (_selectedAnnotation is { } resizing)
                {
                    // Resizing keeps the top-left corner and moves the bottom-right to the
                    // pointer, at least 8 display units from the top-left each way; no move
                    // threshold applies.
                    var oldDisplayRect = geometry.ToDisplay(resizing.Rect);
                    var newRect = new Rect(oldDisplayRect.TopLeft,
                        new Point(Math.Max(endDisplay.X, oldDisplayRect.Left + 8), Math.Max(endDisplay.Y, oldDisplayRect.Top + 8)));
                    var resizedIndex = resizing.Index;
                    Run("Resize comment", DocumentChange.Annotations,
                        d => d.ResizeAnnotation(page.Index, resizedIndex, geometry.ToPage(newRect)), page.Index);
                    _selectedAnnotation = SafeAnnotation(page.Index, resizedIndex);
                    RedrawOverlay(page);
                }
                break;

            case DragMode.MoveObject:
                if (moved && _selectedObject is { } dragged)
                {
                    var offset = geometry.DisplayToPage.Transform(endDisplay - startDisplay);
                    var objectIndex = dragged.Index;
                    Run("Move object", DocumentChange.Content,
                        d => d.TranslatePageObject(page.Index, objectIndex, offset.X, offset.Y), page.Index);
                    // The moved object is found again by its index in the object list, or null if
                    // it is gone.
                    _selectedObject = ObjectsOf(page.Index).FirstOrDefault(o => o.Index == objectIndex);
                    RedrawOverlay(page);
                }
                break;
        }
        return true;
    }

    /// <summary>
    /// Throws for out-of-range indexes, as list indexing does.
    /// </summary>
    internal PageView PageAt(int index) => _pages[index];

    private void FinishTextDrag(PageView page, bool moved, int clicks)
    {
        switch (_tool)
        {
            case ViewerTool.Select:
                // With Select, a single click without a drag clears the selection; a drag or a
                // multi-click keeps it.
                if (!moved && clicks <= 1) _selection = null;
                RedrawOverlay(page);
                SelectionChanged?.Invoke(this, System.EventArgs.Empty);
                break;

            case ViewerTool.Redact:
                // Redact turns only a dragged selection into marks; a click marks nothing.
                if (_selection is { } redactSelection && moved)
                {
                    AddRedactions(_document.GetTextRects(page.Index, redactSelection.Start, redactSelection.Count)
                        .Select(r => new RedactionMark(page.Index, r.Inflate(0.5))));
                }
                _selection = null;
                RedrawOverlay(page);
                break;

            default:
                // The markup tools turn a dragged selection into a markup annotation of the tool's
                // kind; a click only clears it.
                if (_selection is { } textSelection && moved)
                {
                    var rects = _document.GetTextRects(page.Index, textSelection.Start, textSelection.Count);
                    _selection = null;
                    RedrawOverlay(page);
                    if (rects.Count > 0) AddMarkup(page, MarkupKind(_tool), rects);
                }
                else
                {
                    _selection = null;
                    RedrawOverlay(page);
                }
                break;
        }
    }

    private void FinishRubber(PageView page, Rect displayRect, bool moved, Point click)
    {
        var geometry = GeometryOf(page);
        var pageIndex = page.Index;
        // Most area tools need a drag of more than 3 display units in each direction; the click
        // fallbacks below use fixed sizes instead.
        var big = moved && displayRect.Width > 3 && displayRect.Height > 3;

        switch (_tool)
        {
            case ViewerTool.Highlight or ViewerTool.Underline or ViewerTool.StrikeOut or ViewerTool.Squiggly:
                // Dragging over an area with a markup tool marks that rectangle even without text
                // under it.
                if (big) AddMarkup(page, MarkupKind(_tool), [geometry.ToPage(displayRect)]);
                break;

            case ViewerTool.Redact:
                if (big) AddRedactions([new RedactionMark(pageIndex, geometry.ToPage(displayRect))]);
                break;

            case ViewerTool.Rectangle or ViewerTool.Ellipse:
                if (!big) break;
                var kind = _tool == ViewerTool.Rectangle ? PdfAnnotationKind.Square : PdfAnnotationKind.Circle;
                var pageRect = geometry.ToPage(displayRect);
                Run(_tool == ViewerTool.Rectangle ? "Add rectangle" : "Add ellipse", DocumentChange.Annotations,
                    d => d.AddShape(pageIndex, kind, pageRect, Settings.StrokeColor, Settings.FillColor,
                        Settings.StrokeWidth, Settings.Opacity), pageIndex);
                break;

            case ViewerTool.Whiteout:
                if (!big) break;
                // Whiteout writes a white rectangle into the page content rather than adding an
                // annotation.
                Run("Whiteout", DocumentChange.Content,
                    d => d.AddRectangleContent(pageIndex, displayRect, Colors.White, null, 1), pageIndex);
                break;

            case ViewerTool.TextBox:
                // A drag wider than 24 sets the text box; otherwise it is 200 wide and 2.6 font
                // sizes tall at the click point. Example: 12 pt gives a 200 × 31.2 box.
                var boxRect = moved && displayRect.Width > 24
                    ? displayRect : new Rect(click.X, click.Y, 200, Settings.FontSize * 2.6);
                // Style and fill are read now, so settings changed while typing do not affect this
                // box.
                var style = Settings.TextStyle;
                var fill = Settings.FillColor;
                ShowEditor(page, page.ToDip(boxRect), string.Empty, style, text =>
                    Run("Add text box", DocumentChange.Annotations,
                        d => d.AddTextBox(pageIndex, boxRect, text, style, fill), pageIndex));
                break;

            case ViewerTool.Stamp:
                // A click places a 180 × 56 stamp centred on the point; the stamp also gets the
                // annotation author and the current time.
                var stampRect = moved && displayRect.Width > 24
                    ? displayRect : CenteredRect(click, 180, 56);
                var label = Settings.StampText;
                var color = Settings.StampColor;
                Run("Add stamp", DocumentChange.Annotations,
                    d => d.AddTextStamp(pageIndex, stampRect, label, color, $"{d.AnnotationAuthor}, {DateTime.Now:g}"), pageIndex);
                break;

            case ViewerTool.PlaceImage or ViewerTool.PlaceSignature or ViewerTool.AddImage:
                PlaceImage(page, displayRect, moved, click);
                break;

            case ViewerTool.Link:
                if (big) LinkRequested?.Invoke(this, new PageRectEventArgs(pageIndex, geometry.ToPage(displayRect)));
                break;

            case ViewerTool.Crop:
                if (big) CropRequested?.Invoke(this, new PageRectEventArgs(pageIndex, geometry.ToPage(displayRect)));
                break;

            case ViewerTool.FormField:
                // Any drag wider than 6 sets the field rectangle; a click uses the default size
                // for the chosen field kind.
                var fieldRect = moved && displayRect.Width > 6
                    ? displayRect : DefaultFieldRect(click);
                FormFieldRequested?.Invoke(this, new PageRectEventArgs(pageIndex, geometry.ToPage(fieldRect)));
                break;

            case ViewerTool.SignatureBox:
                var signatureRect = moved && displayRect.Width > 24 ? displayRect : CenteredRect(click, 200, 60);
                // The tool goes back to Select before the request is raised.
                Tool = ViewerTool.Select;
                SignatureBoxRequested?.Invoke(this, new PageRectEventArgs(pageIndex, geometry.ToPage(signatureRect)));
                break;
        }
    }

    private void FinishInk(PageView page)
    {
        // Converts the stroke to page space and adds it as one ink annotation with a single path;
        // a stroke of only the press point is still added.
        if (_ink.Count == 0) return;
        var geometry = GeometryOf(page);
        var points = _ink.Select(geometry.ToPage).ToList();
        var pageIndex = page.Index;
        _ink.Clear();
        Run("Draw", DocumentChange.Annotations,
            d => d.AddInk(pageIndex, [points], Settings.StrokeColor, Settings.StrokeWidth, Settings.Opacity), pageIndex);
    }

    private void FinishSegment(PageView page, Point start, Point end, bool moved)
    {
        var geometry = GeometryOf(page);
        var pageIndex = page.Index;

        if (_tool == ViewerTool.Measure)
        {
            // Measurements live only as long as the viewer: nothing is written to the document.
            _measure = moved ? new Measurement(pageIndex, start, end) : null;
            RedrawOverlay(page);
            if (moved)
            {
                var length = (end - start).Length;
                StatusMessage?.Invoke(this, $"Distance: {length / 72:0.000} in  ({length / 72 * 25.4:0.0} mm, {length:0.#} pt)");
            }
            return;
        }

        // Lines and arrows need a drag of more than 4 DIPs.
        if (!moved) return;
        var pageStart = geometry.ToPage(start);
        var pageEnd = geometry.ToPage(end);
        var arrow = _tool == ViewerTool.Arrow;
        Run(arrow ? "Add arrow" : "Add line", DocumentChange.Annotations,
            d => d.AddLine(pageIndex, pageStart, pageEnd, Settings.StrokeColor, Settings.StrokeWidth, arrow, Settings.Opacity), pageIndex);
    }

    private void PlaceImage(PageView page, Rect displayRect, bool moved, Point click)
    {
        var source = Settings.PendingImage;
        // Without a pending image, the tool falls back to Select after a hint.
        if (source is null)
        {
            StatusMessage?.Invoke(this, "Choose an image or signature first.");
            Tool = ViewerTool.Select;
            return;
        }

        // Aspect is height over width, with the width taken as at least 1.
        var aspect = source.PixelHeight / (double)Math.Max(source.PixelWidth, 1);
        Rect rect;
        // A drag fits the image inside the dragged box, keeping aspect. Example: a 400 × 200 image
        // (aspect 0.5) in a 300 × 100 drag first gets 300 × 150, too tall, so it becomes 200 ×
        // 100.
        if (moved && displayRect.Width > 10 && displayRect.Height > 10)
        {
            var width = displayRect.Width;
            var height = width * aspect;
            if (height > displayRect.Height) { height = displayRect.Height; width = height / aspect; }
            rect = new Rect(displayRect.X, displayRect.Y, width, height);
        }
        else
        {
            // A click centres a signature 150 wide, or an image at 0.75 of its pixel width capped
            // at 260. Example: a 400-pixel image gives 260.
            var typical = _tool == ViewerTool.PlaceSignature ? 150 : Math.Min(260, source.PixelWidth * 0.75);
            rect = CenteredRect(click, typical, typical * aspect);
        }

        var pageIndex = page.Index;
        var jpeg = Settings.PendingJpeg;
        // PlaceImage and PlaceSignature add stamp annotations, and AddImage writes into page
        // content; the signature is passed without JPEG data.
        switch (_tool)
        {
            case ViewerTool.PlaceImage:
                Run("Add image comment", DocumentChange.Annotations,
                    d => d.AddImageStamp(pageIndex, rect, source, jpeg, null, "Image"), pageIndex);
                break;
            case ViewerTool.PlaceSignature:
                Run("Add signature", DocumentChange.Annotations,
                    d => d.AddImageStamp(pageIndex, rect, source, null, null, "Signature"), pageIndex);
                break;
            default:
                Run("Add image", DocumentChange.Content,
                    d => d.AddImageContent(pageIndex, rect, source, jpeg), pageIndex);
                break;
        }
        // Placing is one-shot: the tool returns to Select.
        Tool = ViewerTool.Select;
    }

    private void PlaceNote(PageView page, Point point)
    {
        // Asks for the note text in a dialog; cancelling adds nothing, while empty text still adds
        // a note at the press point.
        var dialog = new OptionsDialog("Add sticky note", $"Page {page.Index + 1}", "Add note")
            .Text("text", "Note", string.Empty, multiline: true);
        if (!dialog.ShowFor(Window.GetWindow(this))) return;

        var text = dialog.GetString("text");
        var pageIndex = page.Index;
        Run("Add note", DocumentChange.Annotations,
            d => d.AddNote(pageIndex, point, text, Settings.HighlightColor), pageIndex);
    }

    private void Erase(PageView page, Point point)
    {
        // Only drawings and shapes are erased by clicking them.
        var target = AnnotationsOf(page.Index).LastOrDefault(a =>
            a.Kind is PdfAnnotationKind.Line or PdfAnnotationKind.Square or PdfAnnotationKind.Circle
                or PdfAnnotationKind.Polygon or PdfAnnotationKind.Polyline or PdfAnnotationKind.Ink
            && a.Rect.Inflate(3).Contains(point.X, point.Y));
        if (target is null) return;
        Run("Erase", DocumentChange.Annotations, d => d.RemoveAnnotation(page.Index, target.Index), page.Index);
    }

    private void PlaceMark(PageView page, Point display)
    {
        var text = _tool switch
        {
            ViewerTool.CheckMark => "✓",
            ViewerTool.CrossMark => "✗",
            ViewerTool.DotMark => "●",
            _ => DateTime.Now.ToString("d"),
        };
        // Marks use 1.5 times the font size; the date uses it as is.
        var style = Settings.TextStyle with { Size = _tool == ViewerTool.DateText ? Settings.FontSize : Settings.FontSize * 1.5 };
        var size = PdfiumDocument.MeasureText(text, style);
        // The text is centred horizontally on the click, with its top half a font size above it.
        // Example: a mark 20 wide at 18 pt clicked at (100, 50) starts at (90, 41).
        var topLeft = new Point(display.X - size.Width / 2, display.Y - style.Size * 0.5);
        var pageIndex = page.Index;
        Run(_tool == ViewerTool.DateText ? "Add date" : "Add mark", DocumentChange.Content,
            d => d.AddTextContent(pageIndex, topLeft, text, style), pageIndex);
    }

    private void BeginTextObjectEdit(PageView page, PageObjectInfo obj)
    {
        var geometry = GeometryOf(page);
        var dipRect = page.ToDip(geometry.ToDisplay(obj.Bounds));
        // The object's font size is used only between 3 and 300; otherwise 80% of the bounds
        // height, at least 6, is used. Example: bounds 10 high give 8.
        var size = obj.FontSize is >= 3 and <= 300 ? obj.FontSize : Math.Max(obj.Bounds.Height * 0.8, 6);
        var name = obj.FontName;
        var family = FontSupport.GuessFamily(name);
        // Bold and italic are inferred from words in the font name; the colour falls back to black
        // when the object has no fill colour.
        var style = new TextStyle(family, size,
            name.Contains("Bold", StringComparison.OrdinalIgnoreCase),
            name.Contains("Italic", StringComparison.OrdinalIgnoreCase) || name.Contains("Oblique", StringComparison.OrdinalIgnoreCase),
            obj.FillColor is { } c ? Color.FromRgb(c.R, c.G, c.B) : Colors.Black);

        // Give a little room for edits that grow the text.
        dipRect.Inflate(3, 3);
        // Width grows by 60 DIPs, to at least 90, after the 3 DIP inflate.
        dipRect.Width = Math.Max(dipRect.Width + 60, 90);

        var pageIndex = page.Index;
        var objectIndex = obj.Index;
        var original = obj.Text;
        ShowEditor(page, dipRect, original, style, text =>
        {
            // Unchanged text produces no edit.
            if (text == original) return;
            var outcome = Run("Edit text", DocumentChange.Content,
                d => d.ReplaceObjectText(pageIndex, objectIndex, text), pageIndex);
            _selectedObject = null;
            // Run returns the edit's outcome, or the default value when it failed.
            if (outcome == TextEditOutcome.SubstitutedFont)
                StatusMessage?.Invoke(this, "The document's embedded font doesn't contain every new character, so a matching standard font was used for this text.");
        }, singleLine: true);
    }

    private void ShowAnnotation(PdfAnnotationInfo annotation)
    {
        // Shows a comment's contents in a message box titled with its kind, page number and
        // author; empty or whitespace contents show nothing.
        if (string.IsNullOrWhiteSpace(annotation.Contents)) return;
        var author = string.IsNullOrEmpty(annotation.Author) ? string.Empty : " by " + annotation.Author;
        Prompts.Show(Window.GetWindow(this), annotation.Contents,
            $"{annotation.DisplayKind} on page {annotation.PageIndex + 1}{author}", MessageBoxButton.OK, MessageBoxImage.None);
    }

    private void EditAnnotation(PageView page, PdfAnnotationInfo annotation)
    {
        var pageIndex = page.Index;

        // Text boxes and stamps with a style are edited inline. Saving removes the annotation and
        // adds a new text box at the same display rectangle, within one edit, using the current
        // fill setting.
        if (annotation.Style is not null && annotation.Kind is PdfAnnotationKind.FreeText or PdfAnnotationKind.Stamp)
        {
            var displayRect = GeometryOf(page).ToDisplay(annotation.Rect);
            var style = annotation.Style;
            var fill = Settings.FillColor;
            ShowEditor(page, page.ToDip(displayRect), annotation.Contents, style, text =>
                Run("Edit text box", DocumentChange.Annotations, d =>
                {
                    d.RemoveAnnotation(pageIndex, annotation.Index);
                    d.AddTextBox(pageIndex, displayRect, text, style, fill);
                }, pageIndex));
            return;
        }

        // Other comments get a dialog; cancelling leaves them unchanged.
        var author = string.IsNullOrEmpty(annotation.Author) ? string.Empty : " by " + annotation.Author;
        var dialog = new OptionsDialog(annotation.DisplayKind, $"Page {pageIndex + 1}{author}", "Save")
            .Text("text", "Comment", annotation.Contents, multiline: true);
        if (!dialog.ShowFor(Window.GetWindow(this))) return;

        var contents = dialog.GetString("text");
        Run("Edit comment", DocumentChange.Annotations,
            d => d.SetAnnotationContents(pageIndex, annotation.Index, contents), pageIndex);
    }

    private void FollowLink(PdfLinkTarget link)
    {
        // Internal links jump to their page and top position. External ones open only for absolute
        // http, https and mailto URIs, after a yes/no prompt, through the shell; any other URI is
        // only shown in the status line.
        if (link.PageIndex >= 0)
        {
            GoToPage(link.PageIndex, link.Top);
            return;
        }
        if (link.Uri is { } uri && Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            && parsed.Scheme is "http" or "https" or "mailto")
        {
            if (Prompts.Show(Window.GetWindow(this), $"Open this link?\n\n{parsed.AbsoluteUri}",
                    "ObneVia", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Process.Start(new ProcessStartInfo(parsed.AbsoluteUri) { UseShellExecute = true });
            }
        }
        else if (link.Uri is not null)
        {
            StatusMessage?.Invoke(this, "Link: " + link.Uri);
        }
    }

    private void OnPageRightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not PageView page) return;
        e.Handled = true;
        // Builds a context menu from the state at the click: comment actions when one is hit with
        // Select, copy and markup for a text selection on this page, object actions for the Edit
        // tool, then select-all.
        var point = GeometryOf(page).ToPage(page.ToDisplay(e.GetPosition(page)));
        var menu = new ContextMenu();

        if (_tool == ViewerTool.Select && HitAnnotation(page.Index, point) is { } comment)
        {
            // Right-clicking a comment selects it first, so Delete acts on that comment.
            SelectAnnotation(comment);
            if (_readOnly)
            {
                menu.Items.Add(MenuItem("Read comment", () => ShowAnnotation(comment)));
            }
            else
            {
                menu.Items.Add(MenuItem("Edit…", () => EditAnnotation(page, comment)));
                menu.Items.Add(MenuItem("Delete", DeleteSelection));
            }
            menu.Items.Add(new Separator());
        }

        var hasSelection = _selection is { } sel && sel.Page == page.Index;
        if (hasSelection) menu.Items.Add(MenuItem("Copy", CopySelection));
        if (hasSelection && _readOnly)
        {
            // Read-only: copying is the only action on a selection.
            menu.Items.Add(new Separator());
        }
        else if (hasSelection)
        {
            menu.Items.Add(MenuItem("Highlight", () => MarkupSelection(PdfAnnotationKind.Highlight)));
            menu.Items.Add(MenuItem("Underline", () => MarkupSelection(PdfAnnotationKind.Underline)));
            menu.Items.Add(MenuItem("Strikethrough", () => MarkupSelection(PdfAnnotationKind.StrikeOut)));
            menu.Items.Add(MenuItem("Mark for redaction", RedactSelection));
            menu.Items.Add(new Separator());
        }

        if (_tool == ViewerTool.EditContent && _selectedObject is { } obj && obj.PageIndex == page.Index)
        {
            if (obj.Kind == PageObjectKind.Text)
                menu.Items.Add(MenuItem("Edit text", () => BeginTextObjectEdit(page, obj)));
            menu.Items.Add(MenuItem("Delete object", DeleteSelection));
            menu.Items.Add(new Separator());
        }

        menu.Items.Add(MenuItem("Select all text on this page", SelectAllText));
        // Sticky notes are placed at the right-click point.
        if (!_readOnly)
            menu.Items.Add(MenuItem("Add sticky note here", () => PlaceNote(page, point)));

        menu.PlacementTarget = page;
        menu.IsOpen = true;
    }

    private static MenuItem MenuItem(string header, System.Action action)
    {
        // Wraps an action in a menu item that runs it on Click.
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    // ---- hover / live object preview --------------------------------------

    /// <summary>With the Edit tool, outlines the text or image under the pointer and shows the move cursor over it.</summary>
    private void UpdateHover(PageView page, Point dip)
    {
        // Only the Edit tool tracks hover.
        if (_tool != ViewerTool.EditContent) return;
        // Pointer moves come far faster than anyone can see the outline change.
        var now = DateTime.UtcNow;
        // At most one hit test every 40 ms, about 25 a second.
        if (now - _lastHover < TimeSpan.FromMilliseconds(40)) return;
        _lastHover = now;

        var hit = HitObject(page.Index, GeometryOf(page).ToPage(page.ToDisplay(dip)));
        // The cursor is set on each hit test, but the overlay is redrawn only when the hovered
        // object changes, on both the old and the new page.
        page.Cursor = hit is null ? null : Cursors.SizeAll;
        if (Equals(hit, _hoverObject)) return;
        var old = _hoverObject?.PageIndex;
        _hoverObject = hit;
        RedrawPages(old, page.Index);
    }

    private void ClearHover()
    {
        // Kept during a drag so the outline does not vanish mid-move.
        if (_hoverObject is null || _drag != DragMode.None) return;
        var old = _hoverObject;
        _hoverObject = null;
        if (old.PageIndex < _pages.Count) RedrawOverlay(_pages[old.PageIndex]);
    }

    // -------------------------------------------------------------- keyboard

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into the inline editor are left to it.
        if (e.OriginalSource is TextBox) return;

        // While a form field has focus, keys go to it. If the page is set but no field has focus,
        // form mode ends and the key is handled as a viewer shortcut.
        if (_formPage >= 0)
        {
            if (_document.FocusedFormPage >= 0)
            {
                HandleFormKey(e);
                return;
            }
            EndFormEditing();
        }

        var control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        switch (e.Key)
        {
            case Key.Delete or Key.Back:
                // Delete and Backspace remove a selected comment or object unless read-only.
                if (!_readOnly && (_selectedAnnotation is not null || _selectedObject is not null)) { DeleteSelection(); e.Handled = true; }
                break;
            case Key.C when control && _selection is not null:
                CopySelection();
                e.Handled = true;
                break;
            case Key.A when control:
                SelectAllText();
                e.Handled = true;
                break;
            case Key.Escape:
                // Escape undoes one level at a time: an active drag, then any selection or
                // measurement, then the tool back to Select.
                if (_drag != DragMode.None) CancelInteraction();
                else if (_selection is not null || _selectedAnnotation is not null || _selectedObject is not null || _measure is not null) ClearSelection();
                else if (_tool != ViewerTool.Select) Tool = ViewerTool.Select;
                e.Handled = true;
                break;
            // Page keys turn pages only in single-page layout; in other layouts they go to the
            // scroll viewer.
            case Key.PageDown when _layout == PageLayout.SinglePage:
                NextPage();
                e.Handled = true;
                break;
            case Key.PageUp when _layout == PageLayout.SinglePage:
                PreviousPage();
                e.Handled = true;
                break;
            case Key.Home when control:
                GoToPage(0);
                e.Handled = true;
                break;
            case Key.End when control:
                GoToPage(_pages.Count - 1);
                e.Handled = true;
                break;
        }
    }

    private void HandleFormKey(KeyEventArgs e)
    {
        // With Alt held the real key arrives in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var page = _formPage;

        // Clipboard operations on text fields stay inside the viewer.
        switch (key)
        {
            case Key.Escape:
                EndFormEditing();
                e.Handled = true;
                return;
            case Key.V when control:
                // Paste replaces the field's selection with clipboard text. Copy and cut read the
                // field's selection, and cut then replaces it with an empty string.
                if (Clipboard.ContainsText()) _document.FormReplaceSelection(page, Clipboard.GetText());
                e.Handled = true;
                return;
            case Key.C or Key.X when control:
                var selected = _document.FormSelectedText(page);
                if (selected.Length > 0) Clipboard.SetText(selected);
                if (key == Key.X) _document.FormReplaceSelection(page, string.Empty);
                e.Handled = true;
                return;
            case Key.A when control:
                _document.FormSelectAll(page);
                e.Handled = true;
                return;
        }

        // With Ctrl held, only editing and caret keys go to the field; other shortcuts are left
        // to the application.
        if (control && key is not (Key.Back or Key.Delete or Key.Home or Key.End or Key.Left or Key.Right))
            return;

        // Backspace and Enter reach the field as characters; InputText skips control characters,
        // so nothing is inserted twice.
        switch (key)
        {
            case Key.Back:
                _document.FormChar(page, '\b', Modifiers());
                e.Handled = true;
                return;
            case Key.Enter:
                _document.FormChar(page, '\r', Modifiers());
                e.Handled = true;
                return;
        }

        // Other keys go to the field as virtual-key codes. Only Tab and navigation keys are marked
        // handled, so printable keys stay unhandled and their text reaches the field through
        // OnPreviewTextInput.
        _document.FormKeyDown(page, KeyInterop.VirtualKeyFromKey(key), Modifiers());
        if (key is Key.Tab or Key.Delete or Key.PageUp or Key.PageDown or Key.End or Key.Home
            or Key.Left or Key.Up or Key.Right or Key.Down)
            e.Handled = true;
    }

    private void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (e.OriginalSource is TextBox || _formPage < 0) return;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Key releases go to the form only while a form page is active, with the same Alt handling
        // as key presses.
        _document.FormKeyUp(_formPage, KeyInterop.VirtualKeyFromKey(key), Modifiers());
    }

    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (e.OriginalSource is TextBox) return;
        if (InputText(e.Text)) e.Handled = true;
    }

    /// <summary>
    /// Sends typed text to the focused form field. Printable input only: control characters
    /// are sent from the key handler, which is what lets Backspace and Enter work inside fields.
    /// </summary>
    internal bool InputText(string text)
    {
        // Returns true whenever a form page is active, even when no printable character was sent,
        // so the text input is marked handled.
        if (_formPage < 0) return false;
        foreach (var c in text.Where(c => c >= 32))
            _document.FormChar(_formPage, c, InputModifiers.None);
        return true;
    }

    private void EndFormEditing()
    {
        if (_formPage < 0) return;
        // The form page is cleared before committing, so a failed commit still ends form mode; the
        // failure is shown as a warning.
        _formPage = -1;
        try
        {
            _session.CommitPendingFormChanges();
        }
        catch (Exception exception) when (exception is PdfiumException or System.IO.IOException or System.InvalidOperationException)
        {
            ShowError(exception.Message);
        }
    }

    // ---- inline text box editor ---------------------------------------------

    private void ShowEditor(PageView page, Rect dipRect, string text, TextStyle style, System.Action<string> commit, bool singleLine = false)
    {
        // Any open editor is committed first, so only one exists at a time.
        CommitEditor();

        // Font size follows the style at the current page scale, at least 6 DIPs; width is at
        // least 80 DIPs and height at least 1.4 lines.
        var box = new TextBox
        {
            Text = text,
            AcceptsReturn = !singleLine,
            TextWrapping = singleLine ? TextWrapping.NoWrap : TextWrapping.Wrap,
            FontFamily = new FontFamily(FontSupport.ScreenFamily(style.Family)),
            FontSize = Math.Max(style.Size * page.Scale, 6),
            FontWeight = style.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = style.Italic ? FontStyles.Italic : FontStyles.Normal,
            Foreground = new SolidColorBrush(style.TextColor),
            Background = new SolidColorBrush(Color.FromArgb(245, 255, 255, 255)),
            BorderBrush = AccentStroke,
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(1, 0, 1, 0),
            Width = Math.Max(dipRect.Width, 80),
            MinHeight = Math.Max(dipRect.Height, style.Size * page.Scale * 1.4),
            VerticalContentAlignment = VerticalAlignment.Top,
        };
        Canvas.SetLeft(box, dipRect.X);
        Canvas.SetTop(box, dipRect.Y);
        page.EditorLayer.Children.Add(box);

        _editor = box;
        _editorCommit = commit;
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { CancelEditor(); e.Handled = true; }
            else if (e.Key == Key.Enter)
            {
                // Single-line fields commit on Enter; multi-line ones need Ctrl+Enter so that
                // Enter still makes a new line.
                if (singleLine || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    CommitEditor();
                    e.Handled = true;
                }
            }
        };
        // Losing focus commits on the dispatcher, and only if this box is still the current
        // editor, so a box already committed or cancelled is not committed twice.
        box.LostKeyboardFocus += (_, _) =>
        {
            if (ReferenceEquals(_editor, box)) Dispatcher.BeginInvoke(DispatcherPriority.Input, CommitEditor);
        };

        // Focus and caret placement wait for the dispatcher so the box is in the visual tree
        // first. Single-line edits select all text; multi-line edits put the caret at the end.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (!Headless) box.Focus();
            if (singleLine) box.SelectAll();
            else box.CaretIndex = box.Text.Length;
        });
        StatusMessage?.Invoke(this, singleLine
            ? "Type, then press Enter to apply or Esc to cancel."
            : "Type your text. Click outside the box or press Ctrl+Enter to finish; Esc cancels.");
    }

    private void CommitEditor()
    {
        if (_editor is not { } box) return;
        // The fields are cleared before the commit action runs, so a nested CommitEditor sees no
        // editor. Whitespace-only text is dropped without an edit.
        var commit = _editorCommit;
        _editor = null;
        _editorCommit = null;
        (box.Parent as Panel)?.Children.Remove(box);

        var text = box.Text;
        if (!string.IsNullOrWhiteSpace(text)) commit?.Invoke(text);
    }

    private void CancelEditor()
    {
        // Removes the box without committing and returns focus to the viewer.
        if (_editor is not { } box) return;
        _editor = null;
        _editorCommit = null;
        (box.Parent as Panel)?.Children.Remove(box);
        FocusViewer();
    }

    // ---- rubber-band preview ------------------------------------------------

    private void ShowPreview(PageView page, Shape shape)
    {
        // Only one preview exists at a time; the old shape is removed before the new one joins the
        // page's editor layer.
        RemovePreview();
        shape.IsHitTestVisible = false;
        page.EditorLayer.Children.Add(shape);
        _preview = shape;
    }

    private void RemovePreview()
    {
        if ((_preview?.Parent as Panel) is { } panel) panel.Children.Remove(_preview);
        _preview = null;
    }

    private void UpdateRubberPreview(PageView page)
    {
        // The preview rectangle is in DIPs. Moves offset the item's current rectangle by the
        // pointer travel, resizing moves the bottom-right corner with at least 10 DIPs each way,
        // and other drags span from press to pointer.
        var geometry = GeometryOf(page);
        Rect rect;
        switch (_drag)
        {
            case DragMode.MoveAnnotation when _selectedAnnotation is { } moving:
                rect = page.ToDip(geometry.ToDisplay(moving.Rect));
                rect.Offset(_dragCurrent - _dragStart);
                break;
            case DragMode.MoveObject when _selectedObject is { } objDrag:
                rect = page.ToDip(geometry.ToDisplay(objDrag.Bounds));
                rect.Offset(_dragCurrent - _dragStart);
                break;
            case DragMode.ResizeAnnotation when _selectedAnnotation is { } resizing:
                var old = page.ToDip(geometry.ToDisplay(resizing.Rect));
                rect = new Rect(old.TopLeft, new Point(Math.Max(_dragCurrent.X, old.Left + 10), Math.Max(_dragCurrent.Y, old.Top + 10)));
                break;
            default:
                rect = new Rect(_dragStart, _dragCurrent);
                break;
        }

        var ellipse = _drag == DragMode.Rubber && _tool == ViewerTool.Ellipse;
        // The preview shape is recreated when the kind needed, ellipse or rectangle, changes.
        if (_preview is null || ellipse != (_preview is Ellipse))
            ShowPreview(page, ellipse ? new Ellipse() : new System.Windows.Shapes.Rectangle());

        var shape = _preview;
        shape.Width = Math.Max(rect.Width, 1);
        shape.Height = Math.Max(rect.Height, 1);
        Canvas.SetLeft(shape, rect.X);
        Canvas.SetTop(shape, rect.Y);
        switch (_tool)
        {
            case ViewerTool.Whiteout:
                shape.Stroke = AccentStroke;
                shape.Fill = Brushes.White;
                break;
            case ViewerTool.Redact:
                shape.Stroke = RedactStroke;
                shape.Fill = RedactFill;
                break;
            // Rectangle and ellipse drags preview with the real stroke, fill, width and opacity,
            // and return before the dashed style is applied.
            case ViewerTool.Rectangle or ViewerTool.Ellipse when _drag == DragMode.Rubber:
                shape.Stroke = new SolidColorBrush(Settings.StrokeColor);
                shape.Fill = Settings.FillColor is { } c ? new SolidColorBrush(c) : null;
                shape.StrokeThickness = Settings.StrokeWidth * page.Scale;
                shape.Opacity = Settings.Opacity;
                return;
            default:
                shape.Stroke = AccentStroke;
                // Other drags get a dashed outline with a faint fill.
                shape.Fill = Frozen(Color.FromArgb(22, 37, 99, 235));
                break;
        }
        shape.StrokeThickness = 1.2;
        shape.StrokeDashArray = [4, 3];
    }

    private void UpdateInkPreview(PageView page)
    {
        // Reuses the polyline preview when present and rebuilds its whole point list from the
        // stroke on each move; stroke width follows the page scale, at least 1 DIP.
        if (_preview is not Polyline poly)
        {
            poly = new Polyline { StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            ShowPreview(page, poly);
        }
        poly.Stroke = new SolidColorBrush(Settings.StrokeColor);
        poly.StrokeThickness = Math.Max(Settings.StrokeWidth * page.Scale, 1);
        poly.Opacity = Settings.Opacity;

        var points = new PointCollection(_ink.Count);
        foreach (var p in _ink) points.Add(page.ToDip(p));
        poly.Points = points;
    }

    private void UpdateSegmentPreview(PageView page)
    {
        // Draws from the press to the pointer in DIPs with the current stroke settings.
        if (_preview is not Line line)
        {
            line = new Line { StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            ShowPreview(page, line);
        }
        line.Stroke = new SolidColorBrush(Settings.StrokeColor);
        line.StrokeThickness = Math.Max(Settings.StrokeWidth * page.Scale, 1);
        line.X1 = _dragStart.X;
        line.Y1 = _dragStart.Y;
        line.X2 = _dragCurrent.X;
        line.Y2 = _dragCurrent.Y;
    }

    // ---- hit testing ---------------------------------------------------------

    private PdfAnnotationInfo HitAnnotation(int pageIndex, Point point)
    {
        // Scans from the end of the list so the last matching comment wins. Non-comments, hidden
        // annotations and popups are skipped, and rectangles are inflated by 2 for tolerance.
        var annotations = AnnotationsOf(pageIndex);
        for (var i = annotations.Count - 1; i >= 0; i--)
        {
            var a = annotations[i];
            if (!a.IsComment || a.IsHidden || a.Kind == PdfAnnotationKind.Popup) continue;
            if (a.Rect.Inflate(2).Contains(point.X, point.Y)) return a;
        }
        return null;
    }

    private PdfAnnotationInfo SafeAnnotation(int pageIndex, int index)
    {
        // Returns null instead of throwing when the document lookup fails, and also when no
        // annotation has that index.
        try { return AnnotationsOf(pageIndex).FirstOrDefault(a => a.Index == index); }
        catch (PdfiumException) { return null; }
    }

    private PageObjectInfo HitObject(int pageIndex, Point point)
    {
        // Considers visible text, image and path objects whose bounds, inflated by 1.5, contain
        // the point, and prefers text, then images, then paths, then the smallest area.
        var pageSize = _pages[pageIndex].PointSize;
        // Paths covering 80% or more of the page area are excluded. Example: a 612 × 792 page has
        // area 484,704, so paths with area of at least 387,763.2 are skipped.
        var pageArea = pageSize.Width * pageSize.Height;
        return ObjectsOf(pageIndex)
            .Where(o => !o.IsInvisible
                && o.Kind is PageObjectKind.Text or PageObjectKind.Image or PageObjectKind.Path
                && o.Bounds.Inflate(1.5).Contains(point.X, point.Y)
                // A full-page background path is never what the user means to select.
                && !(o.Kind == PageObjectKind.Path && o.Bounds.Width * o.Bounds.Height >= pageArea * 0.8))
            .OrderBy(o => o.Kind switch { PageObjectKind.Text => 0, PageObjectKind.Image => 1, _ => 2 })
            .ThenBy(o => o.Bounds.Width * o.Bounds.Height)
            .FirstOrDefault();
    }

    private bool OnResizeHandle(PageView page, PdfAnnotationInfo annotation, Point dip)
    {
        // The hit area is a 16 DIP square centred on the bottom-right corner of the frame inflated
        // by 3, larger than the drawn 10 DIP handle.
        var rect = page.ToDip(GeometryOf(page).ToDisplay(annotation.Rect));
        rect.Inflate(3, 3);
        return new Rect(rect.Right - 8, rect.Bottom - 8, 16, 16).Contains(dip);
    }

    private int NearestChar(int pageIndex, Point point, double maximumScore = 80)
    {
        // Scans every non-empty glyph box and returns the one with the lowest score if that score
        // is below the maximum, else -1. Boxes are compared with Bottom as the lower y value and
        // Top as the higher.
        var layer = _document.GetTextLayer(pageIndex);
        var best = -1;
        double bestScore = double.MaxValue;
        for (var i = 0; i < layer.Boxes.Count; i++)
        {
            var box = layer.Boxes[i];
            if (box.IsEmpty) continue;
            // Vertical distance weighs four times as much as horizontal distance, so a glyph on the
            // pointer's own line wins over a nearer one on the line above or below.
            var dx = point.X < box.Left ? box.Left - point.X : point.X > box.Right ? point.X - box.Right : 0;
            var dy = point.Y < box.Bottom ? box.Bottom - point.Y : point.Y > box.Top ? point.Y - box.Top : 0;
            // Example: a glyph 12 units to the left on the same line scores 12, and one 1 unit
            // left and 3 below scores 13, so the one on the same line wins.
            var score = dx + dy * 4;
            if (score >= bestScore) continue;
            bestScore = score;
            best = i;
        }
        return bestScore < maximumScore ? best : -1;
    }

    // ----------------------------------------------------------- helpers

    private void RedrawPages(int? first, int? second)
    {
        // Null or out-of-range indexes are skipped, and a page passed twice is redrawn once.
        if (first is { } a && a >= 0 && a < _pages.Count) RedrawOverlay(_pages[a]);
        if (second is { } b && b != first && b >= 0 && b < _pages.Count) RedrawOverlay(_pages[b]);
    }

    private void AddMarkup(PageView page, PdfAnnotationKind kind, IReadOnlyList<PdfRect> rects)
    {
        // Highlights use the highlight colour and other markups the stroke colour; the edit
        // description names the markup kind.
        var color = kind == PdfAnnotationKind.Highlight ? Settings.HighlightColor : Settings.StrokeColor;
        var index = page.Index;
        var label = kind switch
        {
            PdfAnnotationKind.Underline => "Underline",
            PdfAnnotationKind.StrikeOut => "Strikethrough",
            PdfAnnotationKind.Squiggly => "Squiggly underline",
            _ => "Highlight",
        };
        Run(label, DocumentChange.Annotations, d => d.AddTextMarkup(index, kind, rects, color), index);
    }

    /// <summary>
    /// Any tool other than the three listed maps to Highlight.
    /// </summary>
    private static PdfAnnotationKind MarkupKind(ViewerTool tool) => tool switch
    {
        ViewerTool.Underline => PdfAnnotationKind.Underline,
        ViewerTool.StrikeOut => PdfAnnotationKind.StrikeOut,
        ViewerTool.Squiggly => PdfAnnotationKind.Squiggly,
        _ => PdfAnnotationKind.Highlight,
    };

    /// <summary>
    /// Default field sizes in display units, with the top-left at the click; text fields and
    /// unlisted kinds get 180 × 22.
    /// </summary>
    private Rect DefaultFieldRect(Point topLeft) => Settings.FieldKind switch
    {
        FieldKind.CheckBox => new Rect(topLeft.X, topLeft.Y, 14, 14),
        FieldKind.MultilineText => new Rect(topLeft.X, topLeft.Y, 220, 64),
        FieldKind.Dropdown => new Rect(topLeft.X, topLeft.Y, 160, 70),
        FieldKind.ListBox => new Rect(topLeft.X, topLeft.Y, 180, 50),
        _ => new Rect(topLeft.X, topLeft.Y, 180, 22),
    };

    /// <summary>
    /// Rectangle of the given size centred on a point, used for click placements.
    /// </summary>
    private static Rect CenteredRect(Point center, double width, double height) =>
        new(center.X - width / 2, center.Y - height / 2, width, height);

    /// <summary>
    /// Letters, digits, apostrophe, hyphen and underscore count as word characters for double-click
    /// selection.
    /// </summary>
    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '\'' or '-' or '_';

    /// <summary>
    /// Maps Shift, Control and Alt to the document's input flags; other modifier keys are not
    /// passed on.
    /// </summary>
    private static InputModifiers Modifiers()
    {
        var result = InputModifiers.None;
        var keys = Keyboard.Modifiers;
        if (keys.HasFlag(ModifierKeys.Shift)) result |= InputModifiers.Shift;
        if (keys.HasFlag(ModifierKeys.Control)) result |= InputModifiers.Control;
        if (keys.HasFlag(ModifierKeys.Alt)) result |= InputModifiers.Alt;
        return result;
    }

    /// <summary>
    /// Runs a document edit and reports any problem instead of letting the exception escape the
    /// dispatcher.
    /// </summary>
    private T Run<T>(string description, DocumentChange change, System.Func<PdfiumDocument, T> edit, int page)
    {
        try
        {
            // The edit goes through the session with one affected page. Disabled editing raises
            // EditBlocked, denied permissions raise PermissionDenied, and the listed document,
            // argument, state and I/O errors show a warning; any other exception propagates. Each
            // caught failure returns default.
            return _session.Edit(description, change, edit, [page]);
        }
        catch (EditingDisabledException)
        {
            EditBlocked?.Invoke(this, null);
            return default;
        }
        catch (PermissionDeniedException exception)
        {
            PermissionDenied?.Invoke(this, exception);
            return default;
        }
        catch (Exception exception) when (exception is PdfiumException or System.ArgumentException or System.InvalidOperationException or System.IO.IOException)
        {
            ShowError(exception.Message);
            return default;
        }
    }

    private void Run(string description, DocumentChange change, System.Action<PdfiumDocument> edit, int page)
    {
        // Adapts an action to the generic Run by returning true.
        Run(description, change, d => { edit(d); return true; }, page);
    }

    private void ShowError(string message)
    {
        // Warnings are shown as a modal message box over this view's window.
        Prompts.Show(Window.GetWindow(this), message, "ObneVia", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Status text per tool; tools not listed get an empty hint.
    /// </summary>
    private static string HintFor(ViewerTool tool) => tool switch
    {
        ViewerTool.Select => "Select text, click comments to move or edit them, and fill in form fields.",
        ViewerTool.Hand => "Drag to scroll.",
        ViewerTool.Highlight => "Drag across text to highlight it, or drag over any area.",
        ViewerTool.Underline => "Drag across text to underline it.",
        ViewerTool.StrikeOut => "Drag across text to strike it through.",
        ViewerTool.Squiggly => "Drag across text to add a squiggly underline.",
        ViewerTool.Note => "Click where the sticky note should go.",
        ViewerTool.TextBox => "Click or drag to place a text box, then type.",
        ViewerTool.Ink => "Draw freehand. Each stroke becomes a drawing comment.",
        ViewerTool.Eraser => "Click a drawing or shape to erase it.",
        ViewerTool.Rectangle => "Drag to draw a rectangle.",
        ViewerTool.Ellipse => "Drag to draw an ellipse.",
        ViewerTool.Line => "Drag to draw a line.",
        ViewerTool.Arrow => "Drag to draw an arrow.",
        ViewerTool.Stamp => "Click or drag to place the stamp.",
        ViewerTool.PlaceImage => "Click or drag to place the image.",
        ViewerTool.PlaceSignature => "Click or drag where you want to sign.",
        ViewerTool.CheckMark or ViewerTool.CrossMark or ViewerTool.DotMark => "Click to place the mark.",
        ViewerTool.DateText => "Click to insert today's date.",
        ViewerTool.EditContent => "Click text or images to select them. Drag to move, double-click text to retype, Delete to remove.",
        ViewerTool.AddText => "Click where the new text should start.",
        ViewerTool.AddImage => "Click or drag to place the image on the page.",
        ViewerTool.Whiteout => "Drag over content to cover it with white.",
        ViewerTool.Link => "Drag a rectangle where the link should be.",
        ViewerTool.Redact => "Drag across text or over an area to mark it. Apply redactions when you're done.",
        ViewerTool.Crop => "Drag the area of the page to keep.",
        ViewerTool.Measure => "Drag to measure a distance.",
        ViewerTool.FormField => "Click or drag to place the form field.",
        ViewerTool.SignatureBox => "Drag where the visible digital signature should appear.",
        _ => string.Empty,
    };

    public void Dispose()
    {
        // Repeated calls do nothing. It stops rendering and removes every subscription to the
        // session and document; the page views stay in place.
        if (_disposed) return;
        _disposed = true;
        _renderTimer.Stop();
        _renderer.Dispose();
        UnhookDocument();
        _session.Changed -= OnSessionChanged;
        _session.DocumentReplaced -= OnDocumentReplaced;
    }

    /// <summary>
    /// Inclusive character range on one page: Anchor is where the selection began and Caret where
    /// it ends now. Example: Anchor 10 and Caret 4 give Start 4 and Count 7.
    /// </summary>
    private sealed record TextSelection(int Page, int Anchor, int Caret)
    {
        public int Start => Math.Min(Anchor, Caret);
        public int Count => Math.Abs(Caret - Anchor) + 1;
    }

    /// <summary>
    /// Two display-unit end points on one page; it lives only in the view.
    /// </summary>
    private sealed record Measurement(int Page, Point A, Point B);

    /// <summary>
    /// Set by PointerDown, read by PointerMove and PointerUp, and reset to None on release or
    /// cancel.
    /// </summary>
    private enum DragMode
    {
        None = 0,
        Pan = 1,
        SelectText = 2,
        Rubber = 3,
        Ink = 4,
        Segment = 5,
        MoveAnnotation = 6,
        ResizeAnnotation = 7,
        MoveObject = 8,
        Form = 9,
        Link = 10,
    }
}
