/*
 * Bitmap to stamp, placed by display-space center, size, opacity and angle.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace ObneVia.Core.Pdfium;


public sealed record StampImage(BitmapSource Image, Point DisplayCenter, Size DisplaySize,
     double Opacity = 1, double AngleDegrees = 0);
