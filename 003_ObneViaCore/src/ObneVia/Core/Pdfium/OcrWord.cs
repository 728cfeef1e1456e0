using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ObneVia.Core.Pdfium;

/// <summary>A recognised word and where it lies, in whole-page display coordinates.</summary>
public sealed record OcrWord(string Text, System.Windows.Rect DisplayRect);
