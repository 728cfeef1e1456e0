namespace ObneVia.Core.Services;

/// <summary>Where a stamp or header sits on the page, row by row in a 3×3 grid.</summary>
public enum StampPosition
{
    /// <summary>
    /// The value is row × 3 + column, both counted from 0, so MiddleRight is 1 × 3 + 2 = 5.
    /// </summary>
    TopLeft = 0,
    TopCenter = 1,
    TopRight = 2,
    MiddleLeft = 3,
    Center = 4,
    MiddleRight = 5,
    BottomLeft = 6,
    BottomCenter = 7,
    BottomRight = 8
}

/// <summary>How page numbers are written.</summary>
public enum NumberStyle
{
    /// <summary>1, 2, 3</summary>
    Decimal = 0,
    /// <summary>I, II, III</summary>
    RomanUpper = 1,
    /// <summary>i, ii, iii</summary>
    RomanLower = 2,
    /// <summary>A, B, C</summary>
    LettersUpper = 3,
    /// <summary>a, b, c</summary>
    LettersLower = 4
}

/// <summary>The kinds of form field that can be added to a page.</summary>
public enum FieldKind
{
    Text = 0,
    MultilineText,
    CheckBox,
    Dropdown,
    ListBox,
    Signature
}

/// <summary>Whether a compared line is in both versions, only the new one, or only the old one.</summary>
public enum DiffKind
{
    Unchanged,
    Added,
    Removed
}

/// <summary>The image file types pages can be exported to.</summary>
public enum ImageExportFormat
{
    Png = 0,
    Jpeg,
    Tiff,
    Bmp
}

/// <summary>The page size used when making a PDF from images.</summary>
public enum ImagePageSize
{
    MatchImage = 0,
    A4,
    Letter
}

/// <summary>The Office programs documents can be converted through.</summary>
public enum OfficeApp
{
    Word,
    Excel,
    PowerPoint
}

/// <summary>The encryption a protected document is saved with.</summary>
public enum EncryptionLevel
{
    /// <summary>
    /// Encrypting at Rc4128 gives security revision 3 and at Aes128 revision 4, and
    /// SecurityService.Describe maps a revision back to one of these levels.
    /// </summary>
    Rc4128,
    Aes128,
    Aes256
}
