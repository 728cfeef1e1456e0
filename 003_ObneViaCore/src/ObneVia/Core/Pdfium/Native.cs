/*
 * Declares the managed entry points into the native pdfium library, one static extern method per
 * native function, plus the integer flag and enum values those functions take or return.
 * Documents, pages, bitmaps, page objects, annotations, text pages, searches, forms and fonts are
 * all opaque nint handles, so lifetimes are managed by hand: FPDF_InitLibrary runs once first, and
 * handles from load or create calls are paired with the matching close or destroy call.
 * Variable-length results come back through a (buffer, length) pair that is usually called twice,
 * first with null and 0 to learn the size, then with an array of that size. Strings going in are
 * marshaled as null-terminated UTF-8 or UTF-16 according to each parameter's MarshalAs attribute.
 */
using System.Runtime.InteropServices;

namespace ObneVia.Core.Pdfium;

/// <summary>
/// P/Invoke declarations for PDFium native library.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Bare library name: the .NET runtime adds the platform's prefix and extension when probing,
    /// so this one name can resolve to pdfium.dll, libpdfium.so or libpdfium.dylib.
    /// </summary>
    private const string Lib = "pdfium";

    // ===== Constants =============================================================

    public const int FPDF_ERR_SUCCESS = 0;
    /// <summary>
    /// Codes from FPDF_GetLastError after a load returns a zero handle; a code outside 0 and 2 to 5
    /// matches none of these names.
    /// </summary>
    public const int FPDF_ERR_FILE = 2;
    public const int FPDF_ERR_FORMAT = 3;
    public const int FPDF_ERR_PASSWORD = 4;
    public const int FPDF_ERR_SECURITY = 5;

    /// <summary>
    /// Render flags for FPDF_RenderPageBitmap and FPDF_FFLDraw; each is a single bit, so FPDF_ANNOT
    /// | FPDF_LCD_TEXT gives 3, and adding FPDF_PRINTING gives 2051.
    /// </summary>
    public const int FPDF_ANNOT = 1;
    public const int FPDF_LCD_TEXT = 2;
    public const int FPDF_GRAYSCALE = 8;
    public const int FPDF_PRINTING = 2048;

    /// <summary>
    /// Pixel formats with 1, 3, 4 and 4 bytes per pixel respectively; a 100-pixel-wide BGRA row
    /// therefore needs a stride of at least 400 bytes.
    /// </summary>
    public const int FPDFBitmap_Gray = 1;
    public const int FPDFBitmap_BGR = 2;
    public const int FPDFBitmap_BGRx = 3;
    public const int FPDFBitmap_BGRA = 4;

    /// <summary>
    /// Save flags for FPDF_SaveAsCopy. NO_INCREMENTAL and REMOVE_SECURITY share a bit, so 2 | 3 is
    /// still 3 and OR-ing both yields REMOVE_SECURITY alone, while SUBSET_NEW_FONTS (8) has its own
    /// bit and combines with either.
    /// </summary>
    public const uint FPDF_NO_INCREMENTAL = 2u;
    public const uint FPDF_REMOVE_SECURITY = 3u;
    public const uint FPDF_SUBSET_NEW_FONTS = 8u;

    /// <summary>
    /// Values from FPDFPageObj_GetType; FORM objects hold nested objects reached through
    /// FPDFFormObj_CountObjects and FPDFFormObj_GetObject.
    /// </summary>
    public const int FPDF_PAGEOBJ_TEXT = 1;
    public const int FPDF_PAGEOBJ_PATH = 2;
    public const int FPDF_PAGEOBJ_IMAGE = 3;
    public const int FPDF_PAGEOBJ_SHADING = 4;
    public const int FPDF_PAGEOBJ_FORM = 5;

    /// <summary>
    /// Fill rules for FPDFPath_SetDrawMode; NONE with stroke true draws only the outline.
    /// </summary>
    public const int FPDF_FILLMODE_NONE = 0;
    public const int FPDF_FILLMODE_ALTERNATE = 1;
    public const int FPDF_FILLMODE_WINDING = 2;

    /// <summary>
    /// FONT_TRUETYPE is a fontType for FPDFText_LoadFont, the round values go to
    /// FPDFPageObj_SetLineCap and SetLineJoin, and INVISIBLE is a render mode that keeps text
    /// extractable without painting it.
    /// </summary>
    public const int FPDF_FONT_TRUETYPE = 2;
    public const int FPDF_LINECAP_ROUND = 1;
    public const int FPDF_LINEJOIN_ROUND = 1;
    public const int FPDF_TEXTRENDERMODE_INVISIBLE = 3;

    public const int FPDFANNOT_COLORTYPE_Color = 0;
    public const int FPDFANNOT_COLORTYPE_InteriorColor = 1;
    public const int FPDF_ANNOT_APPEARANCEMODE_NORMAL = 0;
    public const int FPDF_ANNOT_WIDGET = 20;
    /// <summary>
    /// Bits tested against FPDFAnnot_GetFormFieldFlags, so flags 3 means both read-only and
    /// required.
    /// </summary>
    public const int FPDF_FORMFLAG_READONLY = 1;
    public const int FPDF_FORMFLAG_REQUIRED = 2;
    /// <summary>
    /// Bits read and written with FPDFAnnot_GetFlags and SetFlags; flags 6 means hidden and
    /// printable, and flags &amp; ~2 clears HIDDEN.
    /// </summary>
    public const int FPDF_ANNOT_FLAG_HIDDEN = 2;
    public const int FPDF_ANNOT_FLAG_PRINT = 4;
    public const int FPDF_ANNOT_FLAG_NOVIEW = 32;

    /// <summary>
    /// Search flags for FPDFText_FindStart; both together give 3.
    /// </summary>
    public const uint FPDF_MATCHCASE = 1u;
    public const uint FPDF_MATCHWHOLEWORD = 2u;

    public const int FLAT_NORMALDISPLAY = 0;
    public const int FLAT_PRINT = 1;

    /// <summary>
    /// Values from FPDFAction_GetType: GOTO actions resolve with FPDFAction_GetDest and URI actions
    /// with FPDFAction_GetURIPath.
    /// </summary>
    public const uint PDFACTION_GOTO = 1u;
    public const uint PDFACTION_REMOTEGOTO = 2u;
    public const uint PDFACTION_URI = 3u;

    public const int FORMTYPE_NONE = 0;

    // ===== Library lifecycle ===================================================

    [DllImport(Lib)]
    public static extern void FPDF_InitLibrary();

    /// <summary>
    /// Opens a document from size bytes at data; a null password marshals as a null pointer. A zero
    /// return means failure, with the reason in FPDF_GetLastError. The buffer is read while the
    /// document stays open, so it must stay pinned and alive until FPDF_CloseDocument, and
    /// FPDF_InitLibrary must have run once before this.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDF_LoadMemDocument64(nint data, nuint size,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);

    [DllImport(Lib)]
    public static extern nint FPDF_CreateNewDocument();

    [DllImport(Lib)]
    public static extern uint FPDF_GetLastError();

    /// <summary>
    /// Reports the header version times ten, so a PDF 1.7 file yields 17.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDF_GetFileVersion(nint document, out int fileVersion);

    // ===== Protection / permissions ============================================

    [DllImport(Lib)]
    public static extern uint FPDF_GetDocPermissions(nint document);

    /// <summary>
    /// Permission getters return a uint bit field; FPDF_GetSecurityHandlerRevision returns -1 for
    /// an unencrypted document.
    /// </summary>
    [DllImport(Lib)]
    public static extern uint FPDF_GetDocUserPermissions(nint document);

    [DllImport(Lib)]
    public static extern int FPDF_GetSecurityHandlerRevision(nint document);

    /// <summary>
    /// Valid page indices run from 0 to this count minus 1.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDF_GetPageCount(nint document);

    /// <summary>
    /// Returns zero on a bad index; each page loaded must be closed with FPDF_ClosePage before its
    /// document is closed.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDF_LoadPage(nint document, int pageIndex);

    /// <summary>
    /// While a form fill environment is active, FORM_OnBeforeClosePage must run before this.
    /// </summary>
    [DllImport(Lib)]
    public static extern void FPDF_ClosePage(nint page);

    /// <summary>
    /// Pages, text pages and the form fill environment must be closed first, and memory given to
    /// FPDF_LoadMemDocument64 can be released only after this.
    /// </summary>
    [DllImport(Lib)]
    public static extern void FPDF_CloseDocument(nint document);

    /// <summary>
    /// Size in points of 1/72 inch; a US Letter page gives 612 by 792, and at 150 dpi the width
    /// becomes 612 * 150 / 72 = 1275 pixels.
    /// </summary>
    [DllImport(Lib)]
    public static extern float FPDF_GetPageWidthF(nint page);

    [DllImport(Lib)]
    public static extern float FPDF_GetPageHeightF(nint page);

    [DllImport(Lib)]
    public static extern bool FPDF_GetPageBoundingBox(nint page, out FS_RECTF rect);

    /// <summary>
    /// Reads the page size without loading the page.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDF_GetPageSizeByIndexF(nint document, int pageIndex, out FS_SIZEF size);

    // ===== Rendering ============================================================

    [DllImport(Lib)]
    public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page,
        int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    /// <summary>
    /// Maps a page-space point to device pixels using the same start, size and rotate arguments
    /// given to FPDF_RenderPageBitmap, so overlays line up with the image; rotate counts quarter
    /// turns clockwise, 0 to 3.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDF_PageToDevice(nint page, int startX, int startY, int sizeX, int sizeY,
        int rotate, double pageX, double pageY, out int deviceX, out int deviceY);

    // ===== Bitmap ================================================================

    [DllImport(Lib)]
    public static extern nint FPDFBitmap_Create(int width, int height, int alpha);

    /// <summary>
    /// With firstScan zero the native side allocates the pixels; otherwise it draws into the
    /// caller's buffer, which must hold height * stride bytes and outlive the bitmap.
    /// FPDFBitmap_Create uses BGRA when alpha is nonzero and BGRx otherwise.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);

    /// <summary>
    /// color is 0xAARRGGBB, so 0xFFFFFFFF paints opaque white; pages are usually filled this way
    /// before rendering.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);

    /// <summary>
    /// Row y starts at buffer + y * stride, and stride can exceed width times bytes per pixel; the
    /// pointer is valid only until FPDFBitmap_Destroy.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFBitmap_GetBuffer(nint bitmap);

    [DllImport(Lib)]
    public static extern int FPDFBitmap_GetWidth(nint bitmap);

    [DllImport(Lib)]
    public static extern int FPDFBitmap_GetHeight(nint bitmap);

    [DllImport(Lib)]
    public static extern int FPDFBitmap_GetStride(nint bitmap);

    [DllImport(Lib)]
    public static extern int FPDFBitmap_GetFormat(nint bitmap);

    [DllImport(Lib)]
    public static extern void FPDFBitmap_Destroy(nint bitmap);

    // ===== Page manipulation =====================================================

    [DllImport(Lib)]
    public static extern nint FPDFPage_New(nint document, int pageIndex, double width, double height);

    /// <summary>
    /// FPDFPage_New inserts a blank page at pageIndex and returns a handle that still needs
    /// FPDF_ClosePage. Deleting by index shifts every later page down by one.
    /// </summary>
    [DllImport(Lib)]
    public static extern void FPDFPage_Delete(nint document, int pageIndex);

    /// <summary>
    /// The array marshals as a pointer to its first element, and length is its element count.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDF_MovePages(nint document, int[] pageIndices, uint length, int destPageIndex);

    /// <summary>
    /// Quarter turns clockwise, 0 to 3; 2 means 180 degrees.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFPage_GetRotation(nint page);

    [DllImport(Lib)]
    public static extern void FPDFPage_SetRotation(nint page, int rotate);

    /// <summary>
    /// Once inserted, the object belongs to the page and must not be destroyed by the caller; the
    /// change reaches the saved file only after FPDFPage_GenerateContent.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFPage_InsertObject(nint page, nint pageObject);

    [DllImport(Lib)]
    public static extern bool FPDFPage_InsertObjectAtIndex(nint page, nint pageObject, nuint index);

    /// <summary>
    /// A removed object is the caller's again and must be freed with FPDFPageObj_Destroy or
    /// reinserted.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFPage_RemoveObject(nint page, nint pageObject);

    [DllImport(Lib)]
    public static extern int FPDFPage_CountObjects(nint page);

    /// <summary>
    /// Returned handles belong to the page and stay valid only while it is loaded.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFPage_GetObject(nint page, int index);

    /// <summary>
    /// Rewrites the page content stream from its object list; without it, inserted, removed or
    /// edited objects are lost on save.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFPage_GenerateContent(nint page);

    // ===== Page object ===========================================================

    [DllImport(Lib)]
    public static extern void FPDFPageObj_Destroy(nint pageObject);

    [DllImport(Lib)]
    public static extern int FPDFPageObj_GetType(nint pageObject);

    /// <summary>
    /// Multiplies the object's matrix by [a b c d e f], mapping x to a*x + c*y + e and y to b*x +
    /// d*y + f; a = d = 2 with e = 10 doubles the size, then moves it 10 points right.
    /// </summary>
    [DllImport(Lib)]
    public static extern void FPDFPageObj_Transform(nint pageObject, double a, double b, double c, double d, double e, double f);

    [DllImport(Lib)]
    public static extern bool FPDFPageObj_GetMatrix(nint pageObject, out FS_MATRIX matrix);

    /// <summary>
    /// Passed by reference because the native function takes a pointer; the matrix is only read.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFPageObj_SetMatrix(nint pageObject, ref FS_MATRIX matrix);

    // ===== Image =================================================================

    [DllImport(Lib)]
    public static extern nint FPDFPageObj_NewImageObj(nint document);

    /// <summary>
    /// Reads JPEG data through the FPDF_FILEACCESS structure, passed by pointer; any callback it
    /// holds must stay reachable for the whole call. pages and count may be zero and 0.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFImageObj_LoadJpegFileInline(nint pages, int count, nint imageObject, ref FPDF_FILEACCESS fileAccess);

    [DllImport(Lib)]
    public static extern bool FPDFImageObj_SetMatrix(nint imageObject, double a, double b, double c, double d, double e, double f);

    [DllImport(Lib)]
    public static extern bool FPDFImageObj_SetBitmap(nint pages, int count, nint imageObject, nint bitmap);

    /// <summary>
    /// Pixel dimensions of the image data, independent of its drawn size.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFImageObj_GetImagePixelSize(nint imageObject, out uint width, out uint height);

    /// <summary>
    /// The returned bitmap, like the one from FPDFImageObj_GetBitmap, is freed by the caller with
    /// FPDFBitmap_Destroy.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFImageObj_GetRenderedBitmap(nint document, nint page, nint imageObject);

    [DllImport(Lib)]
    public static extern nint FPDFImageObj_GetBitmap(nint imageObject);

    // ===== Path ==================================================================

    [DllImport(Lib)]
    public static extern nint FPDFPageObj_CreateNewPath(float x, float y);

    [DllImport(Lib)]
    public static extern nint FPDFPageObj_CreateNewRect(float x, float y, float w, float h);

    /// <summary>
    /// Bounds are in page space after the object's matrix, in left, bottom, right, top order.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFPageObj_GetBounds(nint pageObject, out float left, out float bottom, out float right, out float top);

    /// <summary>
    /// Channels and alpha are each 0 to 255, so 255, 0, 0, 255 is opaque red.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFPageObj_SetStrokeColor(nint pageObject, uint r, uint g, uint b, uint a);

    [DllImport(Lib)]
    public static extern bool FPDFPageObj_SetStrokeWidth(nint pageObject, float width);

    [DllImport(Lib)]
    public static extern bool FPDFPageObj_SetLineJoin(nint pageObject, int lineJoin);

    [DllImport(Lib)]
    public static extern bool FPDFPageObj_SetLineCap(nint pageObject, int lineCap);

    [DllImport(Lib)]
    public static extern bool FPDFPageObj_SetFillColor(nint pageObject, uint r, uint g, uint b, uint a);

    [DllImport(Lib)]
    public static extern bool FPDFPageObj_GetFillColor(nint pageObject, out uint r, out uint g, out uint b, out uint a);

    /// <summary>
    /// Segments extend from the current point, starting at the point given to
    /// FPDFPageObj_CreateNewPath; nothing fills or strokes until FPDFPath_SetDrawMode is set.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFPath_MoveTo(nint path, float x, float y);

    [DllImport(Lib)]
    public static extern bool FPDFPath_LineTo(nint path, float x, float y);

    /// <summary>
    /// Cubic Bezier with control points (x1, y1) and (x2, y2), ending at (x3, y3).
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFPath_BezierTo(nint path, float x1, float y1, float x2, float y2, float x3, float y3);

    [DllImport(Lib)]
    public static extern bool FPDFPath_Close(nint path);

    /// <summary>
    /// The bool marshals as a 4-byte integer, matching the native boolean type, as do the bool
    /// returns throughout.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFPath_SetDrawMode(nint path, int fillMode, bool stroke);

    // ===== Text ==================================================================

    [DllImport(Lib)]
    public static extern nint FPDFPageObj_NewTextObj(nint document,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string font, float fontSize);

    /// <summary>
    /// Text marshals as null-terminated UTF-16, while FPDFPageObj_NewTextObj takes a standard font
    /// name as UTF-8.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFText_SetText(nint textObject,
        [MarshalAs(UnmanagedType.LPWStr)] string text);

    /// <summary>
    /// data must point at pinned font bytes, for example from a fixed statement, for the duration
    /// of the call; the font handle is released with FPDFFont_Close.
    /// </summary>
    [DllImport(Lib)]
    public static extern unsafe nint FPDFText_LoadFont(nint document, byte* data, uint size, int fontType, bool cid);

    [DllImport(Lib)]
    public static extern nint FPDFText_LoadStandardFont(nint document,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string font);

    [DllImport(Lib)]
    public static extern bool FPDFTextObj_GetFontSize(nint text, out float size);

    [DllImport(Lib)]
    public static extern void FPDFFont_Close(nint font);

    [DllImport(Lib)]
    public static extern nint FPDFPageObj_CreateTextObj(nint document, nint font, float fontSize);

    [DllImport(Lib)]
    public static extern int FPDFTextObj_GetTextRenderMode(nint text);

    [DllImport(Lib)]
    public static extern bool FPDFTextObj_SetTextRenderMode(nint text, int renderMode);

    /// <summary>
    /// With null and 0 this returns the byte count of the UTF-16 text including its terminator;
    /// textPage comes from FPDFText_LoadPage for the same page.
    /// </summary>
    [DllImport(Lib)]
    public static extern uint FPDFTextObj_GetText(nint textObject, nint textPage, byte[]? buffer, uint length);

    [DllImport(Lib)]
    public static extern nint FPDFTextObj_GetFont(nint text);

    /// <summary>
    /// The bitmap is freed by the caller with FPDFBitmap_Destroy.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFTextObj_GetRenderedBitmap(nint document, nint page, nint textObject, float scale);

    /// <summary>
    /// Font name getters use nuint sizes instead of uint but follow the same null-then-fill
    /// pattern.
    /// </summary>
    [DllImport(Lib)]
    public static extern nuint FPDFFont_GetBaseFontName(nint font, byte[]? buffer, nuint length);

    [DllImport(Lib)]
    public static extern nuint FPDFFont_GetFamilyName(nint font, byte[]? buffer, nuint length);

    [DllImport(Lib)]
    public static extern int FPDFFont_GetWeight(nint font);

    [DllImport(Lib)]
    public static extern bool FPDFFont_GetItalicAngle(nint font, out int angle);

    [DllImport(Lib)]
    public static extern int FPDFFont_GetFlags(nint font);

    /// <summary>
    /// Returns 1 for embedded, 0 for not, and -1 on error.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFFont_GetIsEmbedded(nint font);

    // ===== Form object ==========================================================

    [DllImport(Lib)]
    public static extern int FPDFFormObj_CountObjects(nint formObject);

    /// <summary>
    /// index is uint here while FPDFFormObj_CountObjects returns int, so loops cast between them.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFFormObj_GetObject(nint formObject, uint index);

    // ===== Annotation ============================================================

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_IsSupportedSubtype(int subtype);

    /// <summary>
    /// The handle, like those from FPDFPage_GetAnnot, must be closed with FPDFPage_CloseAnnot.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFPage_CreateAnnot(nint page, int subtype);

    [DllImport(Lib)]
    public static extern int FPDFPage_GetAnnotCount(nint page);

    [DllImport(Lib)]
    public static extern nint FPDFPage_GetAnnot(nint page, int index);

    /// <summary>
    /// Maps a handle back to the index that FPDFPage_RemoveAnnot needs.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFPage_GetAnnotIndex(nint page, nint annot);

    /// <summary>
    /// Closing releases only the handle; the annotation stays on the page.
    /// </summary>
    [DllImport(Lib)]
    public static extern void FPDFPage_CloseAnnot(nint annot);

    /// <summary>
    /// Later annotations shift down one index.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFPage_RemoveAnnot(nint page, int index);

    [DllImport(Lib)]
    public static extern int FPDFAnnot_GetSubtype(nint annot);

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_IsObjectSupportedSubtype(int subtype);

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_UpdateObject(nint annot, nint obj);

    /// <summary>
    /// Points are in page space; returns the new stroke's index, or -1 on failure.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFAnnot_AddInkStroke(nint annot, FS_POINTF[] points, nuint pointCount);

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_RemoveInkList(nint annot);

    /// <summary>
    /// The annotation takes ownership of obj when this succeeds.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFAnnot_AppendObject(nint annot, nint obj);

    [DllImport(Lib)]
    public static extern int FPDFAnnot_GetObjectCount(nint annot);

    [DllImport(Lib)]
    public static extern nint FPDFAnnot_GetObject(nint annot, int index);

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_SetColor(nint annot, int type, uint r, uint g, uint b, uint a);

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_GetColor(nint annot, int type, out uint r, out uint g, out uint b, out uint a);

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_HasAttachmentPoints(nint annot);

    /// <summary>
    /// quadIndex is zero-based and below FPDFAnnot_CountAttachmentPoints.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFAnnot_SetAttachmentPoints(nint annot, nuint quadIndex, ref FS_QUADPOINTSF quadPoints);

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_AppendAttachmentPoints(nint annot, ref FS_QUADPOINTSF quadPoints);

    [DllImport(Lib)]
    public static extern nuint FPDFAnnot_CountAttachmentPoints(nint annot);

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_GetAttachmentPoints(nint annot, nuint quadIndex, out FS_QUADPOINTSF quadPoints);

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_SetRect(nint annot, ref FS_RECTF rect);

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_GetRect(nint annot, out FS_RECTF rect);

    [DllImport(Lib)]
    public static extern uint FPDFAnnot_GetInkListCount(nint annot);

    /// <summary>
    /// With a null buffer and 0 this returns the point count of stroke pathIndex; [Out] copies the
    /// native writes back into the managed array on the second call.
    /// </summary>
    [DllImport(Lib)]
    public static extern uint FPDFAnnot_GetInkListPath(nint annot, uint pathIndex, [Out] FS_POINTF[]? buffer, uint length);

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_SetBorder(nint annot, float horizontalRadius, float verticalRadius, float borderWidth);

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_GetBorder(nint annot, out float horizontalRadius, out float verticalRadius, out float borderWidth);

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_HasKey(nint annot,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key);

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_SetStringValue(nint annot,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key,
        [MarshalAs(UnmanagedType.LPWStr)] string? value);

    /// <summary>
    /// Values are UTF-16, so the byte count is twice the characters plus 2 for the terminator; the
    /// value Hi needs 6 bytes.
    /// </summary>
    [DllImport(Lib)]
    public static extern uint FPDFAnnot_GetStringValue(nint annot,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key, byte[]? buffer, uint length);

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_SetAP(nint annot, int appearanceMode,
        [MarshalAs(UnmanagedType.LPWStr)] string? value);

    [DllImport(Lib)]
    public static extern uint FPDFAnnot_GetAP(nint annot, int appearanceMode, byte[]? buffer, uint length);

    /// <summary>
    /// Returns a new handle to close with FPDFPage_CloseAnnot.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFAnnot_GetLinkedAnnot(nint annot,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key);

    [DllImport(Lib)]
    public static extern int FPDFAnnot_GetFlags(nint annot);

    [DllImport(Lib)]
    public static extern bool FPDFAnnot_SetFlags(nint annot, int flags);

    /// <summary>
    /// form comes from FPDFDOC_InitFormFillEnvironment; the type is negative on failure.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFAnnot_GetFormFieldType(nint form, nint annot);

    [DllImport(Lib)]
    public static extern uint FPDFAnnot_GetFormFieldName(nint form, nint annot, byte[]? buffer, uint length);

    [DllImport(Lib)]
    public static extern uint FPDFAnnot_GetFormFieldValue(nint form, nint annot, byte[]? buffer, uint length);

    [DllImport(Lib)]
    public static extern int FPDFAnnot_GetFormFieldFlags(nint form, nint annot);

    /// <summary>
    /// Meaningful only for checkbox and radio button fields.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFAnnot_IsChecked(nint form, nint annot);

    // ===== Text page =============================================================

    [DllImport(Lib)]
    public static extern nint FPDFText_LoadPage(nint page);

    /// <summary>
    /// A text page from FPDFText_LoadPage must be closed here before its page is closed.
    /// </summary>
    [DllImport(Lib)]
    public static extern void FPDFText_ClosePage(nint textPage);

    /// <summary>
    /// The count can include characters added by extraction, which FPDFText_IsGenerated reports as
    /// 1.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFText_CountChars(nint textPage);

    [DllImport(Lib)]
    public static extern uint FPDFText_GetUnicode(nint textPage, int index);

    [DllImport(Lib)]
    public static extern nint FPDFText_GetTextObject(nint textPage, int index);

    [DllImport(Lib)]
    public static extern int FPDFText_IsGenerated(nint textPage, int index);

    [DllImport(Lib)]
    public static extern double FPDFText_GetFontSize(nint textPage, int index);

    /// <summary>
    /// The loose box spans the font's full ascent and descent, so it is taller than the box from
    /// FPDFText_GetCharBox.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFText_GetLooseCharBox(nint textPage, int index, out FS_RECTF rect);

    /// <summary>
    /// Out parameters bind by position, so this order stays left, right, bottom, top, while
    /// FPDFText_GetRect uses left, top, right, bottom.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFText_GetCharBox(nint textPage, int index,
        out double left, out double right, out double bottom, out double top);

    [DllImport(Lib)]
    public static extern bool FPDFText_GetCharOrigin(nint textPage, int index, out double x, out double y);

    /// <summary>
    /// Returns the index of the character within the tolerances of (x, y) in page space, or -1 when
    /// none is near.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFText_GetCharIndexAtPos(nint textPage, double x, double y,
        double xTolerance, double yTolerance);

    /// <summary>
    /// Writes count UTF-16 units plus a terminator, so result needs count + 1 elements; 5
    /// characters need 6 elements and return 6.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFText_GetText(nint textPage, int startIndex, int count, ushort[] result);

    /// <summary>
    /// FPDFText_GetRect reads the rectangles this computes, so it must follow this call on the same
    /// text page.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFText_CountRects(nint textPage, int startIndex, int count);

    [DllImport(Lib)]
    public static extern bool FPDFText_GetRect(nint textPage, int rectIndex,
        out double left, out double top, out double right, out double bottom);

    /// <summary>
    /// A search runs FindStart, FindNext until false, reading GetSchResultIndex and GetSchCount
    /// after each hit, then FindClose; startIndex 0 starts at the first character.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFText_FindStart(nint textPage,
        [MarshalAs(UnmanagedType.LPWStr)] string findWhat, uint flags, int startIndex);

    [DllImport(Lib)]
    public static extern bool FPDFText_FindNext(nint handle);

    [DllImport(Lib)]
    public static extern int FPDFText_GetSchResultIndex(nint handle);

    [DllImport(Lib)]
    public static extern int FPDFText_GetSchCount(nint handle);

    [DllImport(Lib)]
    public static extern void FPDFText_FindClose(nint handle);

    // ===== Bookmark ==============================================================

    [DllImport(Lib)]
    public static extern nint FPDFBookmark_GetFirstChild(nint document, nint bookmark);

    /// <summary>
    /// FPDFBookmark_GetFirstChild with a zero bookmark gives the first top-level entry; this steps
    /// across siblings until it returns zero.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFBookmark_GetNextSibling(nint document, nint bookmark);

    [DllImport(Lib)]
    public static extern uint FPDFBookmark_GetTitle(nint bookmark, byte[]? buffer, uint length);

    /// <summary>
    /// A negative value marks a collapsed entry; its absolute value is still the child count.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFBookmark_GetCount(nint bookmark);

    [DllImport(Lib)]
    public static extern nint FPDFBookmark_GetDest(nint document, nint bookmark);

    [DllImport(Lib)]
    public static extern nint FPDFBookmark_GetAction(nint bookmark);

    // ===== Action ================================================================

    [DllImport(Lib)]
    public static extern uint FPDFAction_GetType(nint action);

    [DllImport(Lib)]
    public static extern nint FPDFAction_GetDest(nint document, nint action);

    /// <summary>
    /// The URI comes back as ASCII bytes with a terminator, not UTF-16.
    /// </summary>
    [DllImport(Lib)]
    public static extern uint FPDFAction_GetURIPath(nint document, nint action, byte[]? buffer, uint length);

    // ===== Destination ===========================================================

    [DllImport(Lib)]
    public static extern int FPDFDest_GetDestPageIndex(nint document, nint dest);

    /// <summary>
    /// FPDFDest_GetDestPageIndex gives the zero-based page or -1; a coordinate or zoom whose
    /// has-flag is false carries no value.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFDest_GetLocationInPage(nint dest, out bool hasX, out bool hasY, out bool hasZoom,
        out float x, out float y, out float zoom);

    // ===== Link ==================================================================

    [DllImport(Lib)]
    public static extern nint FPDFLink_GetLinkAtPoint(nint page, double x, double y);

    [DllImport(Lib)]
    public static extern nint FPDFLink_GetDest(nint document, nint link);

    [DllImport(Lib)]
    public static extern nint FPDFLink_GetAction(nint link);

    /// <summary>
    /// Start with startPos 0; each true return gives one link and advances startPos, and false ends
    /// the walk.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFLink_Enumerate(nint page, ref int startPos, out nint link);

    [DllImport(Lib)]
    public static extern bool FPDFLink_GetAnnotRect(nint link, out FS_RECTF rect);

    // ===== Metadata ==============================================================

    [DllImport(Lib)]
    public static extern uint FPDF_GetMetaText(nint document,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string tag, byte[]? buffer, uint length);

    /// <summary>
    /// Like FPDF_GetMetaText, returns UTF-16 through the null-then-fill pattern.
    /// </summary>
    [DllImport(Lib)]
    public static extern uint FPDF_GetPageLabel(nint document, int pageIndex, byte[]? buffer, uint length);

    // ===== Import/Export ==========================================================

    [DllImport(Lib)]
    public static extern bool FPDF_ImportPagesByIndex(nint destDoc, nint srcDoc,
        int[]? pageIndices, uint length, int index);

    /// <summary>
    /// Returns a new document to close with FPDF_CloseDocument, with pagesOnX * pagesOnY source
    /// pages per sheet, so 2 by 2 puts four on each.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDF_ImportNPagesToOne(nint srcDoc, float outputWidth, float outputHeight,
        nuint pagesOnX, nuint pagesOnY);

    [DllImport(Lib)]
    public static extern bool FPDF_CopyViewerPreferences(nint destDoc, nint srcDoc);

    /// <summary>
    /// fileWrite points at an unmanaged write-callback structure; it and its callback must stay
    /// alive until the call returns.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDF_SaveAsCopy(nint document, nint fileWrite, uint flags);

    [DllImport(Lib)]
    public static extern int FPDFPage_Flatten(nint page, int flag);

    /// <summary>
    /// Boxes are in points with the origin at the lower left.
    /// </summary>
    [DllImport(Lib)]
    public static extern void FPDFPage_SetCropBox(nint page, float left, float bottom, float right, float top);

    [DllImport(Lib)]
    public static extern void FPDFPage_SetTrimBox(nint page, float left, float bottom, float right, float top);

    [DllImport(Lib)]
    public static extern void FPDFPage_SetBleedBox(nint page, float left, float bottom, float right, float top);

    [DllImport(Lib)]
    public static extern void FPDFPage_SetArtBox(nint page, float left, float bottom, float right, float top);

    /// <summary>
    /// Both structures are passed by pointer.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFPage_TransFormWithClip(nint page, ref FS_MATRIX matrix, ref FS_RECTF clipRect);

    [DllImport(Lib)]
    public static extern void FPDFPage_TransformAnnots(nint page, double a, double b, double c, double d,
        double e, double f);

    [DllImport(Lib)]
    public static extern void FPDFPage_SetMediaBox(nint page, float left, float bottom, float right, float top);

    /// <summary>
    /// Return false when the page has no such box.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFPage_GetCropBox(nint page, out float left, out float bottom, out float right, out float top);

    [DllImport(Lib)]
    public static extern bool FPDFPage_GetMediaBox(nint page, out float left, out float bottom, out float right, out float top);

    // ===== Attachments ===========================================================

    [DllImport(Lib)]
    public static extern int FPDFDoc_GetAttachmentCount(nint document);

    /// <summary>
    /// Returns the new attachment's handle; contents are supplied afterwards with
    /// FPDFAttachment_SetFile.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFDoc_AddAttachment(nint document,
        [MarshalAs(UnmanagedType.LPWStr)] string name);

    [DllImport(Lib)]
    public static extern nint FPDFDoc_GetAttachment(nint document, int index);

    [DllImport(Lib)]
    public static extern bool FPDFDoc_DeleteAttachment(nint document, int index);

    [DllImport(Lib)]
    public static extern uint FPDFAttachment_GetName(nint attachment, byte[]? buffer, uint length);

    [DllImport(Lib)]
    public static extern bool FPDFAttachment_SetFile(nint attachment, nint document, byte[] contents, uint length);

    /// <summary>
    /// Called first with a null buffer to read the size from outLength, then with an array of that
    /// size.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FPDFAttachment_GetFile(nint attachment, byte[]? buffer, uint length, out uint outLength);

    // ===== Signature =============================================================

    [DllImport(Lib)]
    public static extern int FPDF_GetSignatureCount(nint document);

    [DllImport(Lib)]
    public static extern nint FPDF_GetSignatureObject(nint document, int index);

    /// <summary>
    /// Reason is UTF-16, time and subfilter are ASCII bytes, contents are raw signature bytes.
    /// </summary>
    [DllImport(Lib)]
    public static extern uint FPDFSignatureObj_GetReason(nint signature, byte[]? buffer, uint length);

    [DllImport(Lib)]
    public static extern uint FPDFSignatureObj_GetTime(nint signature, byte[]? buffer, uint length);

    [DllImport(Lib)]
    public static extern uint FPDFSignatureObj_GetSubFilter(nint signature, byte[]? buffer, uint length);

    [DllImport(Lib)]
    public static extern uint FPDFSignatureObj_GetContents(nint signature, byte[]? buffer, uint length);

    /// <summary>
    /// length counts ints, holding offset and length pairs, so two pairs need four.
    /// </summary>
    [DllImport(Lib)]
    public static extern uint FPDFSignatureObj_GetByteRange(nint signature, int[]? buffer, uint length);

    // ===== Form Fill Environment =================================================

    [DllImport(Lib)]
    public static extern nint FPDFDOC_InitFormFillEnvironment(nint document, nint formInfo);

    /// <summary>
    /// The structure passed to FPDFDOC_InitFormFillEnvironment must stay valid until this exit,
    /// which runs before FPDF_CloseDocument.
    /// </summary>
    [DllImport(Lib)]
    public static extern void FPDFDOC_ExitFormFillEnvironment(nint form);

    /// <summary>
    /// Runs after each FPDF_LoadPage while a form is active, paired with FORM_OnBeforeClosePage
    /// before each FPDF_ClosePage.
    /// </summary>
    [DllImport(Lib)]
    public static extern void FORM_OnAfterLoadPage(nint page, nint form);

    [DllImport(Lib)]
    public static extern void FORM_OnBeforeClosePage(nint page, nint form);

    /// <summary>
    /// Mouse events take page-space coordinates, not device pixels.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FORM_OnMouseMove(nint form, nint page, int modifier, double pageX, double pageY);

    [DllImport(Lib)]
    public static extern bool FORM_OnLButtonDown(nint form, nint page, int modifier, double pageX, double pageY);

    [DllImport(Lib)]
    public static extern bool FORM_OnLButtonUp(nint form, nint page, int modifier, double pageX, double pageY);

    [DllImport(Lib)]
    public static extern bool FORM_OnLButtonDoubleClick(nint form, nint page, int modifier, double pageX, double pageY);

    [DllImport(Lib)]
    public static extern bool FORM_OnKeyDown(nint form, nint page, int keyCode, int modifier);

    [DllImport(Lib)]
    public static extern bool FORM_OnKeyUp(nint form, nint page, int keyCode, int modifier);

    [DllImport(Lib)]
    public static extern bool FORM_OnChar(nint form, nint page, int charCode, int modifier);

    [DllImport(Lib)]
    public static extern bool FORM_ForceToKillFocus(nint form);

    /// <summary>
    /// annot is zero when nothing has focus; a nonzero handle is closed with FPDFPage_CloseAnnot.
    /// </summary>
    [DllImport(Lib)]
    public static extern bool FORM_GetFocusedAnnot(nint form, out int pageIndex, out nint annot);

    [DllImport(Lib)]
    public static extern bool FORM_SetFocusedAnnot(nint form, nint annot);

    [DllImport(Lib)]
    public static extern bool FORM_SelectAllText(nint form, nint page);

    [DllImport(Lib)]
    public static extern uint FORM_GetSelectedText(nint form, nint page, byte[]? buffer, uint length);

    [DllImport(Lib)]
    public static extern void FORM_ReplaceSelection(nint form, nint page,
        [MarshalAs(UnmanagedType.LPWStr)] string text);

    [DllImport(Lib)]
    public static extern bool FORM_Undo(nint form, nint page);

    [DllImport(Lib)]
    public static extern bool FORM_CanUndo(nint form, nint page);

    /// <summary>
    /// Returns the field type at the point, or -1 when there is none.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFPage_HasFormFieldAtPoint(nint form, nint page, double pageX, double pageY);

    [DllImport(Lib)]
    public static extern void FPDF_SetFormFieldHighlightColor(nint form, int fieldType, uint color);

    [DllImport(Lib)]
    public static extern void FPDF_SetFormFieldHighlightAlpha(nint form, byte alpha);

    [DllImport(Lib)]
    public static extern void FPDF_RemoveFormFieldHighlight(nint form);

    /// <summary>
    /// Draws form widgets over a bitmap already rendered with FPDF_RenderPageBitmap, using the same
    /// start, size, rotate and flags.
    /// </summary>
    [DllImport(Lib)]
    public static extern void FPDF_FFLDraw(nint form, nint bitmap, nint page,
        int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    [DllImport(Lib)]
    public static extern int FPDF_GetFormType(nint document);
}
