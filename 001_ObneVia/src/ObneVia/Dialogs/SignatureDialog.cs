/*
 * A modal ink pad for drawing a signature or initials. The accept button stays disabled until at
 * least one stroke exists. Accepting renders the strokes, cropped to their bounds, into a frozen
 * bitmap published through Signature, then closes the window. The caller reads Signature and
 * SaveForLater after the dialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneVia.Dialogs;

/// <summary>Draws a signature or initials with the mouse, a pen or a finger.</summary>
public sealed class SignatureDialog : Window
{
    /// <summary>The picture is made at twice screen resolution so it stays sharp when printed.</summary>
    private const double Resolution = 192;

    private readonly InkCanvas _ink = new()
    {
        Background = Brushes.White,
        DefaultDrawingAttributes = new DrawingAttributes
        {
            Color = Color.FromRgb(17, 24, 84),
            Width = 2.5,
            Height = 2.5,
            FitToCurve = true,
        },
    };
    private readonly CheckBox _saveForLater = new() { Content = "Save for later", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };

    /// <param name="initials">Asks for initials, on a smaller pad, instead of a full signature.</param>
    public SignatureDialog(bool initials)
    {
        var title = initials ? "Draw your initials" : "Draw your signature";
        DialogParts.Dress(this, title, initials ? 420 : 620);

        var use = new Button { Content = initials ? "Use initials" : "Use signature", IsDefault = true, IsEnabled = false };
        use.Click += (_, _) => Accept();
        var clear = new Button { Content = "Clear" };
        clear.Click += (_, _) => _ink.Strokes.Clear();
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        // Runs on every change to the stroke collection, including Clear, so clearing the pad
        // disables the accept button again.
        _ink.Strokes.StrokesChanged += (_, _) => use.IsEnabled = _ink.Strokes.Count > 0;
        _ink.Height = initials ? 160 : 220;

        var drawing = new Border
        {
            Margin = new Thickness(20, 16, 20, 16),
            BorderBrush = (Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(1),
            Child = _ink,
        };
        Content = DialogParts.Frame(DialogParts.Header(this, title, "Draw with the mouse, a pen or your finger."), drawing,
            DialogParts.Footer(this, _saveForLater, clear, use, cancel));
    }

    /// <summary>The drawing, cropped to its strokes on a transparent background; null until accepted.</summary>
    public BitmapSource? Signature { get; private set; }

    public bool SaveForLater => _saveForLater.IsChecked == true;

    private void Accept()
    {
        // Leaves the dialog open, with Signature still null, when nothing has been drawn.
        if (_ink.Strokes.Count == 0)
        {
            return;
        }
        var bounds = _ink.Strokes.GetBounds();
        // Adds 4 units on every side so the edges of the strokes are not clipped; a 100×40 stroke
        // area becomes 108×48.
        bounds.Inflate(4, 4);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // Moves the strokes so the top-left corner of the enlarged bounds lands at the
            // bitmap's origin, which drops the empty pad around the drawing.
            context.PushTransform(new TranslateTransform(-bounds.X, -bounds.Y));
            _ink.Strokes.Draw(context);
        }
        // 192 / 96 gives 2, so the 108×48 area becomes a 216×96 pixel bitmap; Ceiling rounds
        // fractional sizes up so no edge pixel is lost.
        var scale = Resolution / 96;
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(bounds.Width * scale), (int)Math.Ceiling(bounds.Height * scale), Resolution, Resolution, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // A frozen bitmap is read-only and can be used from other threads.
        bitmap.Freeze();
        Signature = bitmap;
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
