namespace ObneVia.Core.Pdfium;

/// <summary>Annotation subtypes, numbered as PDFium's <c>FPDF_ANNOT_*</c> constants.</summary>
public enum PdfAnnotationKind
{
    /// <summary>
    /// A subtype number beyond 28 still casts to this enum but matches no member.
    /// </summary>
    Unknown = 0,
    Text = 1,
    Link = 2,
    FreeText = 3,
    Line = 4,
    Square = 5,
    Circle = 6,
    Polygon = 7,
    Polyline = 8,
    Highlight = 9,
    Underline = 10,
    Squiggly = 11,
    StrikeOut = 12,
    Stamp = 13,
    Caret = 14,
    Ink = 15,
    Popup = 16,
    FileAttachment = 17,
    Sound = 18,
    Movie = 19,
    Widget = 20,
    Screen = 21,
    PrinterMark = 22,
    TrapNet = 23,
    Watermark = 24,
    ThreeD = 25,
    RichMedia = 26,
    XfaWidget = 27,
    Redact = 28
}

/// <summary>What a document allows, as the permission bits of the PDF /P entry.</summary>
[Flags]
public enum PdfPermissions : uint
{
    None = 0,
    /// <summary>
    /// The PDF spec numbers /P bits from 1, so bit 3 (Print) is 1 &lt;&lt; 2 = 4; bits 7 and 8 are
    /// reserved and have no member.
    /// </summary>
    Print = 1 << 2,
    Modify = 1 << 3,
    /// <summary>Copying or otherwise extracting text and graphics.</summary>
    Copy = 1 << 4,
    Annotate = 1 << 5,
    FillForms = 1 << 8,
    Accessibility = 1 << 9,
    Assemble = 1 << 10,
    PrintHighQuality = 1 << 11,
    /// <summary>
    /// A raw /P value can have reserved bits set too, so test members with a mask or HasFlag rather
    /// than comparing with All.
    /// </summary>
    All = Print | Modify | Copy | Annotate | FillForms | Accessibility | Assemble | PrintHighQuality
}

/// <summary>
/// What a render includes. These are not PDFium's flags; <see cref="PdfiumDocument.Render"/> translates them.
/// </summary>
[Flags]
public enum RenderFlags
{
    /// <summary>Page content only.</summary>
    Default = 0,
    Annotations = 1 << 0,
    Forms = 1 << 1,
    Printing = 1 << 2,
    Grayscale = 1 << 3,
    /// <summary>What a page thumbnail shows: the page with its annotations and form widgets.</summary>
    Thumbnail = Annotations | Forms
}

/// <summary>Keys and mouse buttons held during an input event, as PDFium's <c>FWL_EVENTFLAG_*</c> bits.</summary>
[Flags]
public enum InputModifiers
{
    None = 0,
    Shift = 1 << 0,
    Control = 1 << 1,
    Alt = 1 << 2,
    Meta = 1 << 3,
    KeyPad = 1 << 4,
    AutoRepeat = 1 << 5,
    LeftButton = 1 << 6,
    MiddleButton = 1 << 7,
    RightButton = 1 << 8
}

/// <summary>The three standard font families text can be set in.</summary>
public enum FontFamilyKind
{
    Sans = 0,
    Serif = 1,
    Mono = 2
}

/// <summary>Form field types, numbered as PDFium's <c>FPDF_FORMFIELD_*</c> constants.</summary>
public enum FormFieldType
{
    /// <summary>No field at that point, or no form in the document.</summary>
    None = -1,
    Unknown = 0,
    PushButton = 1,
    CheckBox = 2,
    RadioButton = 3,
    ComboBox = 4,
    ListBox = 5,
    TextField = 6,
    Signature = 7,
    Xfa = 8,
    XfaCheckBox = 9,
    XfaComboBox = 10,
    XfaImageField = 11,
    XfaListBox = 12,
    XfaPushButton = 13,
    XfaSignature = 14,
    XfaTextField = 15
}

/// <summary>Page object types, numbered as PDFium's <c>FPDF_PAGEOBJ_*</c> constants.</summary>
public enum PageObjectKind
{
    Unknown = 0,
    Text = 1,
    Path = 2,
    Image = 3,
    Shading = 4,
    Form = 5
}

/// <summary>Which point of a text block sits at the given position.</summary>
public enum TextAnchor
{
    /// <summary>
    /// Members run row by row, so value / 3 is the row and value % 3 the column: MiddleRight = 5
    /// gives row 1, column 2.
    /// </summary>
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    Center,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}

/// <summary>How replaced text was set: in the object's own font, or in a stand-in font.</summary>
public enum TextEditOutcome
{
    KeptOriginalFont,
    SubstitutedFont
}
