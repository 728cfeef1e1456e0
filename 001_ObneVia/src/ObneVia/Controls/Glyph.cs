/*
 * Attaches a small "PRO" adorner to any FrameworkElement whose ProBadge is true. Setting the flag
 * hooks Loaded and Unloaded. Update runs on each of those events and on every flag change. It adds
 * the adorner once the element is loaded and has an adorner layer, and removes it when the flag
 * goes false or the element unloads. The private Badge property remembers the adorner in place so
 * Update can find it again to remove it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ObneVia.Controls;

/// <summary>Marks the controls that need ObneVia Pro with a small "PRO" badge in their corner.</summary>
public static class Glyph
{
    public static readonly DependencyProperty ProBadgeProperty = DependencyProperty.RegisterAttached(
        "ProBadge", typeof(bool), typeof(Glyph), new PropertyMetadata(false, OnProBadgeChanged));

    /// <summary>The badge currently shown on an element.</summary>
    private static readonly DependencyProperty BadgeProperty = DependencyProperty.RegisterAttached(
        "Badge", typeof(Adorner), typeof(Glyph));

    public static bool GetProBadge(FrameworkElement element) => (bool)element.GetValue(ProBadgeProperty);

    public static void SetProBadge(FrameworkElement element, bool value) => element.SetValue(ProBadgeProperty, value);

    private static void OnProBadgeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
        {
            return;
        }
        // Ribbon tabs not yet shown have no adorner layer: the badge goes on when the control appears.
        element.Loaded -= OnLoadedOrUnloaded;
        element.Unloaded -= OnLoadedOrUnloaded;
        // The handlers were just taken off, so setting true twice still leaves one of each, and
        // setting false leaves none.
        if ((bool)e.NewValue)
        {
            element.Loaded += OnLoadedOrUnloaded;
            element.Unloaded += OnLoadedOrUnloaded;
        }
        Update(element);
    }

    private static void OnLoadedOrUnloaded(object sender, RoutedEventArgs e) => Update((FrameworkElement)sender);

    private static void Update(FrameworkElement element)
    {
        var badge = (Adorner?)element.GetValue(BadgeProperty);
        if (!GetProBadge(element) || !element.IsLoaded)
        {
            // An adorner's visual parent is the layer it was added to, and that is how it is taken
            // off again.
            if (badge is not null)
            {
                (VisualTreeHelper.GetParent(badge) as AdornerLayer)?.Remove(badge);
            }
            element.ClearValue(BadgeProperty);
            return;
        }
        // Nothing to do when a badge is already shown. With no adorner layer yet, the element
        // stays bare until its next Loaded.
        if (badge is not null || AdornerLayer.GetAdornerLayer(element) is not { } layer)
        {
            return;
        }
        badge = new ProBadge(element);
        layer.Add(badge);
        element.SetValue(BadgeProperty, badge);
    }

    /// <summary>The badge itself, drawn over the top right corner.</summary>
    private sealed class ProBadge : Adorner
    {
        private static readonly Brush Fill = Frozen(Color.FromRgb(37, 99, 235));

        /// <summary>
        /// Not hit-testable, so clicks on the corner still reach the element underneath.
        /// </summary>
        public ProBadge(UIElement element) : base(element) => IsHitTestVisible = false;

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Laid out for the DPI this adorner is shown at, in 8-unit semibold text.
            var text = new FormattedText("PRO", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI Semibold"), 8, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            var width = AdornedElement.RenderSize.Width;
            // The box ends 1 unit from the right edge and starts 1 from the top; it is 5 wider and
            // 1 taller than the text. For an element 60 wide and text 16 wide, it spans 38 to 59.
            var box = new Rect(width - text.Width - 6, 1, text.Width + 5, text.Height + 1);
            drawingContext.DrawRoundedRectangle(Fill, null, box, 3, 3);
            drawingContext.DrawText(text, new Point(box.X + 2.5, box.Y + 0.5));
        }

        private static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            // Frozen so the one static brush can be shared across every badge, read from any
            // thread and left out of change tracking.
            brush.Freeze();
            return brush;
        }
    }
}
