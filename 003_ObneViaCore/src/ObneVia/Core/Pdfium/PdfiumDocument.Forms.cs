/*
 * Connects the document to PDFium's form-fill environment so widgets paint and take input.
 * PDFium's invalidate, cursor and change callbacks are relayed back to the owning document.
 * InitializeForms runs from the constructor: it builds the unmanaged info block, registers it in
 * the static FormOwners map so the static callbacks can find their document, then opens the
 * environment. ShutdownForms undoes these steps in reverse. Input goes through FormCall, which
 * returns false when the document is disposed or has no environment, and the value setters drive
 * the same focus, select, replace and kill-focus path as a user.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ObneVia.Core;

namespace ObneVia.Core.Pdfium;

public sealed partial class PdfiumDocument
{
    /// <summary>
    /// Alpha of the field tint while highlighting is on; an alpha of 0 hides the tint.
    /// </summary>
    internal const byte FieldHighlightAlpha = 90;

    /// <summary>
    /// Keyed by the info block's address, which PDFium passes back as the first callback argument.
    /// Weak references keep this static map from holding documents alive.
    /// </summary>
    private static readonly ConcurrentDictionary<IntPtr, WeakReference<PdfiumDocument>> FormOwners = new();

    private IntPtr _form;
    private IntPtr _formInfo;
    private bool _fieldHighlight = true;

    public event EventHandler<FormInvalidatedEventArgs>? FormInvalidated;
    public event EventHandler? FormValueChanged;
    /// <summary>
    /// The last cursor code PDFium asked for through OnSetCursor, stored as given.
    /// </summary>
    public int RequestedCursor { get; private set; }

    public bool HasForm
    {
        // Any form type other than none counts as having a form.
        get { lock (Sync) { ThrowIfDisposed(); return Native.FPDF_GetFormType(_doc) is not Native.FORMTYPE_NONE; } }
    }

    /// <summary>
    /// Whether form fields are drawn with a highlight tint. Print renders leave the tint out.
    /// </summary>
    public bool HighlightFields
    {
        get => _fieldHighlight;
        set
        {
            lock (Sync)
            {
                _fieldHighlight = value;
                // Without an environment the value is only stored; InitializeForms applies the
                // stored value when it sets the alpha.
                if (_form != IntPtr.Zero)
                    Native.FPDF_SetFormFieldHighlightAlpha(_form, value ? FieldHighlightAlpha : (byte)0);
            }
        }
    }

    /// <summary>
    /// Sets up PDFium's form filling for this document, so widgets draw and take input.
    /// </summary>
    private unsafe void InitializeForms()
    {
        // FPDF_FORMFILLINFO version 1: the version, fifteen callback slots and the JavaScript
        // platform, one pointer each. Unused slots must be null, so the block starts zeroed.
        const int slots = 17;
        // The block stays allocated while the environment exists and is freed in ShutdownForms
        // after the environment exits.
        _formInfo = Marshal.AllocHGlobal(slots * IntPtr.Size);
        new Span<byte>((void*)_formInfo, slots * IntPtr.Size).Clear();
        var info = (IntPtr*)_formInfo;
        *(int*)info = 1;
        // Function pointers to the static UnmanagedCallersOnly methods go straight into the slots,
        // so no delegates need to be kept alive; all other slots stay null.
        info[2] = (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, double, double, double, double, void>)&OnInvalidate;
        info[4] = (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, int, void>)&OnSetCursor;
        info[8] = (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, void>)&OnChange;

        // The callbacks find their document through this entry, and PDFium may call them during setup.
        FormOwners[_formInfo] = new WeakReference<PdfiumDocument>(this);
        _form = Native.FPDFDOC_InitFormFillEnvironment(_doc, _formInfo);
        // A null environment leaves the map entry and the block in place; ShutdownForms still
        // removes and frees them.
        if (_form == IntPtr.Zero) return;

        // Field type 0 tints every kind of field; the colour is BGR (a light blue).
        Native.FPDF_SetFormFieldHighlightColor(_form, 0, 0xFFE4DD);
        Native.FPDF_SetFormFieldHighlightAlpha(_form, _fieldHighlight ? FieldHighlightAlpha : (byte)0);
    }

    private void ShutdownForms()
    {
        if (_form != IntPtr.Zero)
        {
            // The environment exits before the info block is freed, because the environment was
            // opened with a pointer to that block.
            Native.FPDFDOC_ExitFormFillEnvironment(_form);
            _form = IntPtr.Zero;
        }
        if (_formInfo != IntPtr.Zero)
        {
            FormOwners.TryRemove(_formInfo, out _);
            Marshal.FreeHGlobal(_formInfo);
            _formInfo = IntPtr.Zero;
        }
    }

    /// <summary>Commit any form field being edited before the document changes underneath it.</summary>
    internal void CommitFormFocus()
    {
        // Forcing focus off makes PDFium end editing in the focused field and keep its value.
        if (_form != IntPtr.Zero) Native.FORM_ForceToKillFocus(_form);
    }

    /// <summary>Commit a combo box or text field still being edited before reading values.</summary>
    public void EndFormEditing()
    {
        lock (Sync)
        {
            if (_disposed) return;
            CommitFormFocus();
        }
    }

    // ---- interaction ----

    public FormFieldType GetFormFieldTypeAt(int pageIndex, double x, double y)
    {
        lock (Sync)
        {
            if (_form == IntPtr.Zero) return FormFieldType.None;
            // x and y are page coordinates; PDFium's result is cast straight to FormFieldType.
            return (FormFieldType)Native.FPDFPage_HasFormFieldAtPoint(_form, GetPageHandle(pageIndex), x, y);
        }
    }

    /// <summary>
    /// Returns PDFium's report of whether it handled the event, or false when forms are
    /// unavailable.
    /// </summary>
    public bool FormMouseMove(int pageIndex, double x, double y, InputModifiers modifiers) =>
        FormCall(pageIndex, page => Native.FORM_OnMouseMove(_form, page, (int)modifiers, x, y));

    public bool FormMouseDown(int pageIndex, double x, double y, InputModifiers modifiers) =>
        FormCall(pageIndex, page => Native.FORM_OnLButtonDown(_form, page, (int)modifiers, x, y));

    public bool FormMouseUp(int pageIndex, double x, double y, InputModifiers modifiers) =>
        FormCall(pageIndex, page => Native.FORM_OnLButtonUp(_form, page, (int)modifiers, x, y));

    public bool FormDoubleClick(int pageIndex, double x, double y, InputModifiers modifiers) =>
        FormCall(pageIndex, page => Native.FORM_OnLButtonDoubleClick(_form, page, (int)modifiers, x, y));

    public bool FormKeyDown(int pageIndex, int virtualKey, InputModifiers modifiers) =>
        FormCall(pageIndex, page => Native.FORM_OnKeyDown(_form, page, virtualKey, (int)modifiers));

    public bool FormKeyUp(int pageIndex, int virtualKey, InputModifiers modifiers) =>
        FormCall(pageIndex, page => Native.FORM_OnKeyUp(_form, page, virtualKey, (int)modifiers));

    public bool FormChar(int pageIndex, char character, InputModifiers modifiers) =>
        FormCall(pageIndex, page => Native.FORM_OnChar(_form, page, character, (int)modifiers));

    /// <summary>
    /// Always reports true to FormCall; the method itself returns nothing.
    /// </summary>
    public void FormReplaceSelection(int pageIndex, string text) =>
        FormCall(pageIndex, page => { Native.FORM_ReplaceSelection(_form, page, text); return true; });

    public string FormSelectedText(int pageIndex)
    {
        lock (Sync)
        {
            if (_disposed || _form == IntPtr.Zero) return string.Empty;
            var page = GetPageHandle(pageIndex);
            return PdfiumLibrary.ReadUtf16((buf, len) => Native.FORM_GetSelectedText(_form, page, buf, len));
        }
    }

    public bool FormSelectAll(int pageIndex) => FormCall(pageIndex, page => Native.FORM_SelectAllText(_form, page));

    private bool FormCall(int pageIndex, Func<IntPtr, bool> call)
    {
        lock (Sync)
        {
            if (_disposed || _form == IntPtr.Zero) return false;
            // Fetching the page inside the lock also loads it and announces it to the form module
            // if it was not cached.
            return call(GetPageHandle(pageIndex));
        }
    }

    /// <summary>Page whose form widget the fill engine believes holds focus, or -1.</summary>
    public int FocusedFormPage
    {
        get
        {
            lock (Sync)
            {
                if (_disposed || _form == IntPtr.Zero) return -1;
                // The annotation handle that comes with the focus is closed at once; only the page
                // index is kept.
                if (!Native.FORM_GetFocusedAnnot(_form, out var pageIndex, out var annot) || annot == IntPtr.Zero)
                    return -1;
                Native.FPDFPage_CloseAnnot(annot);
                return pageIndex;
            }
        }
    }

    // ---- reading and writing field values ----

    public IReadOnlyList<FormFieldInfo> GetFormFields(int pageIndex)
    {
        lock (Sync)
        {
            if (_form == IntPtr.Zero) return Array.Empty<FormFieldInfo>();

            var page = GetPageHandle(pageIndex);
            var count = Native.FPDFPage_GetAnnotCount(page);
            var fields = new List<FormFieldInfo>();
            for (var i = 0; i < count; i++)
            {
                var annot = Native.FPDFPage_GetAnnot(page, i);
                if (annot == IntPtr.Zero) continue;
                try
                {
                    // Non-widget annotations are skipped; the finally block still closes their
                    // handles.
                    if (Native.FPDFAnnot_GetSubtype(annot) != Native.FPDF_ANNOT_WIDGET) continue;
                    var flags = Native.FPDFAnnot_GetFormFieldFlags(_form, annot);
                    // AnnotationIndex is the page-wide annotation index, the same one SetFieldText
                    // and ToggleField take.
                    fields.Add(new FormFieldInfo(
                        PageIndex: pageIndex,
                        AnnotationIndex: i,
                        Name: PdfiumLibrary.ReadUtf16((buf, len) => Native.FPDFAnnot_GetFormFieldName(_form, annot, buf, len)),
                        Type: (FormFieldType)Native.FPDFAnnot_GetFormFieldType(_form, annot),
                        Rect: Native.FPDFAnnot_GetRect(annot, out var r) ? PdfRect.FromNative(r) : default,
                        Value: PdfiumLibrary.ReadUtf16((buf, len) => Native.FPDFAnnot_GetFormFieldValue(_form, annot, buf, len)),
                        IsChecked: Native.FPDFAnnot_IsChecked(_form, annot),
                        IsReadOnly: (flags & Native.FPDF_FORMFLAG_READONLY) != 0,
                        IsRequired: (flags & Native.FPDF_FORMFLAG_REQUIRED) != 0));
                }
                finally
                {
                    Native.FPDFPage_CloseAnnot(annot);
                }
            }
            return fields;
        }
    }

    /// <summary>Replace whatever is in a text or combo field, as a typed user would leave it.</summary>
    public bool SetFieldText(int pageIndex, int annotationIndex, string value)
    {
        lock (Sync)
        {
            if (_form == IntPtr.Zero) return false;
            var page = GetPageHandle(pageIndex);
            var annot = Native.FPDFPage_GetAnnot(page, annotationIndex);
            if (annot == IntPtr.Zero) return false;
            try
            {
                // Focusing the widget, selecting all and replacing the selection lets PDFium treat
                // the value as typed input. Killing focus afterwards commits it.
                if (!Native.FORM_SetFocusedAnnot(_form, annot)) return false;
                Native.FORM_SelectAllText(_form, page);
                Native.FORM_ReplaceSelection(_form, page, value);
                Native.FORM_ForceToKillFocus(_form);
                Revision++;
                return true;
            }
            finally
            {
                Native.FPDFPage_CloseAnnot(annot);
            }
        }
    }

    /// <summary>Click a checkbox or radio button; group fields then behave exactly as on screen.</summary>
    public bool ToggleField(int pageIndex, int annotationIndex)
    {
        lock (Sync)
        {
            if (_form == IntPtr.Zero) return false;
            // GetFormFields runs under the same re-entrant lock.
            var field = GetFormFields(pageIndex).FirstOrDefault(f => f.AnnotationIndex == annotationIndex);
            if (field is null) return false;
            // Clicks the centre of the widget rectangle with no modifiers; for example, a rect of
            // 100..120 by 500..520 is clicked at (110, 510). Focus is then killed so the result is
            // committed.
            var x = (field.Rect.Left + field.Rect.Right) / 2;
            var y = (field.Rect.Bottom + field.Rect.Top) / 2;
            var page = GetPageHandle(pageIndex);
            Native.FORM_OnLButtonDown(_form, page, 0, x, y);
            Native.FORM_OnLButtonUp(_form, page, 0, x, y);
            Native.FORM_ForceToKillFocus(_form);
            Revision++;
            // Returns true whenever the field was found, whether or not the click changed
            // anything.
            return true;
        }
    }

    // ---- PDFium callbacks ----

    private static PdfiumDocument? Owner(IntPtr info) =>
        FormOwners.TryGetValue(info, out var reference) && reference.TryGetTarget(out var owner) ? owner : null;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnInvalidate(IntPtr info, IntPtr page, double left, double top, double right, double bottom)
    {
        // Pages not in the page cache map to -1 and are ignored. PDFium's left, top, right, bottom
        // are reordered into PdfRect's left, bottom, right, top. Handlers run synchronously inside
        // this callback.
        try
        {
            var owner = Owner(info);
            if (owner is null) return;
            var pageIndex = owner.IndexOfPage(page);
            if (pageIndex < 0) return;
            owner.FormInvalidated?.Invoke(owner, new FormInvalidatedEventArgs(pageIndex, new PdfRect(left, bottom, right, top).Normalize()));
        }
        catch
        {
            // Exceptions must not cross back into PDFium's native frames.
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnSetCursor(IntPtr info, int cursor)
    {
        try
        {
            // Once the document has shut down, the owner lookup fails and the call does nothing.
            if (Owner(info) is { } owner) owner.RequestedCursor = cursor;
        }
        catch
        {
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnChange(IntPtr info)
    {
        try
        {
            if (Owner(info) is not { } owner) return;
            // Revision is bumped before the event, so handlers already see the new value.
            owner.Revision++;
            owner.FormValueChanged?.Invoke(owner, EventArgs.Empty);
        }
        catch
        {
        }
    }
}
