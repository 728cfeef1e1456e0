/*
 * PageView is a layered grid for one page, sized as its point size times a scale. It holds a
 * full-page render and a separately placed detail render, and it records the key each was made
 * for. PagesPanel stacks PageViews in single-page, two-page or one-per-row layouts.
 * MeasureOverride computes row-relative rectangles, ArrangeOverride centres each row horizontally,
 * and OnRender draws shadows behind the pages.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneVia.Views;

public sealed class PageView : Grid
{
    private readonly Image _image;
    private readonly Canvas _detailLayer;
    private readonly Image _detail;
    public int Index { get; set; }
    public Size PointSize { get; set; }
    public double Scale { get; private set; }
    public Canvas Overlay { get; }
    public Canvas EditorLayer { get; }
    public Core.Pdfium.PageGeometry? Geometry { get; set; }
    public string? RenderKey { get; private set; }
    public string? DetailKey { get; private set; }
    public bool HasImage => _image.Source is not null;

    /// <summary>A page of <paramref name="pointSize"/> points: the rendered image, a canvas for the sharper
    /// detail render of the visible part, the overlay for selections and marks, and the layer for editors.</summary>
    public PageView(int index, Size pointSize)
    {
        Index = index;
        PointSize = pointSize;
        Background = Brushes.White;

        _image = new Image { Stretch = Stretch.Fill };
        _detail = new Image { Stretch = Stretch.Fill };
        _detailLayer = new Canvas { IsHitTestVisible = false };
        _detailLayer.Children.Add(_detail);
        Overlay = new Canvas { IsHitTestVisible = false };
        EditorLayer = new Canvas();

        Children.Add(_image);
        Children.Add(_detailLayer);
        Children.Add(Overlay);
        Children.Add(EditorLayer);
    }

    public void ApplyScale(double scale)
    {
        Scale = scale;
        // The size is points times scale, floored at 1; for example, 612 points at scale 1.5 gives
        // 918. The detail image is cleared because its rectangle was placed for the old scale.
        Width = Math.Max(1, PointSize.Width * scale);
        Height = Math.Max(1, PointSize.Height * scale);
        ClearDetail();
    }

    public void SetImage(BitmapSource bitmap, string key)
    {
        _image.Source = bitmap;
        RenderKey = key;
    }

    public void SetDetail(BitmapSource bitmap, Rect dipRect, string key)
    {
        _detail.Source = bitmap;
        Canvas.SetLeft(_detail, dipRect.X);
        Canvas.SetTop(_detail, dipRect.Y);
        _detail.Width = dipRect.Width;
        _detail.Height = dipRect.Height;
        DetailKey = key;
    }

    public void ClearDetail()
    {
        _detail.Source = null;
        DetailKey = null;
    }

    public void Release()
    {
        _image.Source = null;
        RenderKey = null;
        ClearDetail();
    }

    /// <summary>
    /// Only the keys are nulled, so the current bitmaps stay visible until new ones are set.
    /// </summary>
    public void Invalidate()
    {
        RenderKey = null;
        DetailKey = null;
    }

    /// <summary>
    /// ToDisplay divides by Scale and ToDip multiplies by it, so at scale 2 the point (100, 50)
    /// maps to display (50, 25).
    /// </summary>
    public Point ToDisplay(Point dip) => new(dip.X / Scale, dip.Y / Scale);
    public Point ToDip(Point display) => new(display.X * Scale, display.Y * Scale);
    public Rect ToDip(Rect display) => new(display.X * Scale, display.Y * Scale, display.Width * Scale, display.Height * Scale);
}

public sealed class PagesPanel : Panel
{
    public const double Gap = 14;
    public const double Edge = 22;
    /// <summary>
    /// These lists hold one entry per page: the row-relative rectangle and the width of that page's
    /// row. MeasureOverride fills them, and ArrangeOverride reads them by child index.
    /// </summary>
    private readonly List<Rect> _layout = [];
    private readonly List<double> _rowWidths = [];
    private readonly List<Rect> _arranged = [];

    public PageLayout Layout { get; set; }
    public int SinglePageIndex { get; set; }
    public Rect GetArrangedRect(int index) => index >= 0 && index < _arranged.Count ? _arranged[index] : Rect.Empty;
    public int Count => _arranged.Count;

    protected override Size MeasureOverride(Size availableSize)
    {
        _layout.Clear(); _rowWidths.Clear();
        var pages = InternalChildren.OfType<PageView>().ToList();
        double top = Edge, maxWidth = 0;
        for (var i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            // Each page is measured at its own Width and Height, set by ApplyScale, so the
            // available size never changes a page's size.
            page.Measure(new Size(page.Width, page.Height));
            switch (Layout)
            {
                case PageLayout.SinglePage:
                    // Only SinglePageIndex gets a slot. Every other page gets Rect.Empty, which
                    // ArrangeOverride parks far off to the left.
                    if (i == SinglePageIndex)
                    {
                        _layout.Add(new Rect(0, top, page.Width, page.Height)); _rowWidths.Add(page.Width);
                        maxWidth = Math.Max(maxWidth, page.Width); top += page.Height + Gap;
                    }
                    else { _layout.Add(Rect.Empty); _rowWidths.Add(0); }
                    break;
                case PageLayout.TwoPage:
                    // Odd indexes are consumed as the right half of the preceding even page,
                    // giving pairs (0,1), (2,3); with an odd count the last page sits alone. Both
                    // halves store the same row width for centring.
                    if (i % 2 != 0) break;
                    var right = i + 1 < pages.Count ? pages[i + 1] : null;
                    right?.Measure(new Size(right.Width, right.Height));
                    var rowWidth = page.Width + (right == null ? 0 : Gap + right.Width);
                    var rowHeight = Math.Max(page.Height, right?.Height ?? 0);
                    _layout.Add(new Rect(0, top, page.Width, page.Height)); _rowWidths.Add(rowWidth);
                    if (right is not null) { _layout.Add(new Rect(page.Width + Gap, top, right.Width, right.Height)); _rowWidths.Add(rowWidth); i++; }
                    maxWidth = Math.Max(maxWidth, rowWidth); top += rowHeight + Gap;
                    break;
                default:
                    _layout.Add(new Rect(0, top, page.Width, page.Height)); _rowWidths.Add(page.Width);
                    maxWidth = Math.Max(maxWidth, page.Width); top += page.Height + Gap;
                    break;
            }
        }
        // The trailing Gap is removed and Edge is added at both ends: one 792-high page gives
        // 22+792+22 = 836. With no pages the height is 2×Edge.
        return new Size(maxWidth + Edge * 2, Math.Max(top - Gap + Edge, Edge * 2));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _arranged.Clear();
        var pages = InternalChildren.OfType<PageView>().ToList();
        for (var i = 0; i < pages.Count; i++)
        {
            var rect = i < _layout.Count ? _layout[i] : Rect.Empty;
            if (rect.IsEmpty) { pages[i].Arrange(new Rect(-10000, 0, 0, 0)); _arranged.Add(Rect.Empty); continue; }
            // Rows are centred but never start left of Edge. For example, a final width of 1000
            // and a 918-wide row give x = max(22, 41) = 41.
            var x = Math.Max(Edge, (finalSize.Width - _rowWidths[i]) / 2) + rect.X;
            var final = new Rect(x, rect.Y, rect.Width, rect.Height);
            pages[i].Arrange(final); _arranged.Add(final);
        }
        // Shadows follow the new rectangles, so a redraw is requested after every arrange.
        InvalidateVisual();
        return finalSize;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var shadow = new SolidColorBrush(Color.FromArgb(22, 0, 0, 0));
        var outer = new SolidColorBrush(Color.FromArgb(12, 0, 0, 0));
        foreach (var r in _arranged.Where(r => !r.IsEmpty))
        {
            // Two translucent rectangles are drawn under each visible page, a wider faint one and
            // a darker one offset downward, forming a drop shadow.
            dc.DrawRectangle(outer, null, new Rect(r.X - 1, r.Y, r.Width + 2, r.Height + 4));
            dc.DrawRectangle(shadow, null, new Rect(r.X, r.Y + 1, r.Width, r.Height + 1.5));
        }
    }
}
