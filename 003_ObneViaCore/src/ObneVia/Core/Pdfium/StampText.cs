/*
 * Styled text to stamp, anchored at a display-space point.
 */
using System.Windows;

namespace ObneVia.Core.Pdfium;


public sealed record StampText(string Text, TextStyle Style, Point DisplayAnchor,
     TextAnchor Anchor = TextAnchor.Center, double Opacity = 1, double AngleDegrees = 0);
