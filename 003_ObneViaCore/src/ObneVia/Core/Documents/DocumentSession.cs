using System.IO;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;

namespace ObneVia.Core.Documents;

/// <summary>
/// One open document: the <see cref="PdfiumDocument"/> with its file, undo and redo, dirty state,
/// permissions and the protection it is saved with. Undo keeps the document's bytes from before
/// each change.
/// </summary>
public sealed class DocumentSession : IDisposable
{
    /// <summary>
    /// Bytes is the whole document before the step, or after it once the step is on the redo stack.
    /// </summary>
    private sealed record Step(string Description, byte[] Bytes);

    private readonly Stack<Step> _undo = new();
    private readonly Stack<Step> _redo = new();
    private string? _password;
    private byte[]? _bytes;
    private int _bytesRevision;
    private int _revision;
    private bool _dirty;
    private SecurityOptions? _security;

    private DocumentSession(PdfiumDocument document, byte[] bytes, string? path, string? password)
    {
        Document = document;
        FilePath = path;
        _password = password;
        // A document without a file counts as unsaved from the start.
        _dirty = path is null;
        // Needs Document set first, because it reads the document's encryption state.
        KeepBytes(bytes);
        // A restricted file opened with full rights was opened with its permissions password: its open
        // password is not known, so it keeps its own protection. Any other file that needed a password
        // and opened with full rights is saved with that password again.
        if (password is not null && !KeepsOriginalEncryption)
        {
            // Restrictions that remain with full rights mean the password given was the
            // permissions password.
            if (document.UserPermissions != PdfPermissions.All)
                KeepsOwnProtection = true;
            else
                _security = SecurityOptions.KeepPassword(password) with
                {
                    Level = SecurityService.Describe(document.SecurityRevision, document.UserPermissions).Level
                };
        }
    }

    /// <summary>
    /// Opens a file. <paramref name="askPassword"/> is called with false for a protected file and
    /// with true after a wrong password; returning null cancels with <see cref="OperationCanceledException"/>.
    /// </summary>
    public static DocumentSession Open(string path, Func<bool, string?> askPassword)
    {
        // Read once. Every password attempt loads these same bytes, and later changes to the file
        // on disk do not reach the session.
        var bytes = File.ReadAllBytes(path);
        string? password = null;
        while (true)
        {
            try
            {
                // A full path keeps later saves independent of the current directory.
                return new DocumentSession(PdfiumDocument.Load(bytes, password), bytes, Path.GetFullPath(path), password);
            }
            catch (PdfPasswordException exception)
            {
                // Only the first attempt runs without a password. So PasswordWasSupplied is false
                // once, then true after each wrong password.
                password = askPassword(exception.PasswordWasSupplied) ?? throw new OperationCanceledException();
            }
        }
    }

    /// <summary>A document made from new content, not saved to a file yet.</summary>
    public static DocumentSession FromNewContent(byte[] pdf) => new(PdfiumDocument.Load(pdf), pdf, null, null);

    /// <summary>A new document of blank pages, not saved to a file yet.</summary>
    public static DocumentSession CreateBlank(double width, double height, int pageCount) =>
        FromNewContent(CreateService.Blank(pageCount, width, height));

    /// <summary>The open document. Undo, redo and <see cref="Transform"/> replace it.</summary>
    public PdfiumDocument Document { get; private set; }

    /// <summary>The file the document is saved to, or null before it is first saved.</summary>
    public string? FilePath { get; private set; }

    public string DisplayName => FilePath is null ? "Untitled" : Path.GetFileName(FilePath);

    /// <summary>
    /// The document's current bytes. The same array comes back until the document changes, so
    /// comparing it by reference tells whether the document changed in between.
    /// </summary>
    public byte[] Snapshot
    {
        get
        {
            if (_bytes is null || Document.Revision != _bytesRevision)
            {
                // Passes false only while KeepsOriginalEncryption, so such a file's snapshot keeps
                // the file's own encryption.
                _bytes = Document.Save(!KeepsOriginalEncryption);
                _bytesRevision = Document.Revision;
            }
            return _bytes;
        }
    }

    /// <summary>
    /// Any change that moved Document.Revision since the last commit, such as form typing, counts
    /// as unsaved.
    /// </summary>
    public bool IsDirty => _dirty || Document.Revision != _revision;

    /// <summary>
    /// True when the file was opened without full rights (with its open password only, or with
    /// none): it stays encrypted as it was and is saved back under its own protection.
    /// </summary>
    public bool KeepsOriginalEncryption => Document.IsEncrypted && !Document.HasFullAccess;

    /// <summary>What the document's author allows; everything unless <see cref="KeepsOriginalEncryption"/>.</summary>
    public PdfPermissions Permissions => KeepsOriginalEncryption ? Document.UserPermissions : PdfPermissions.All;

    public bool IsRestricted => Permissions != PdfPermissions.All;

    /// <summary>
    /// True when the file was opened with its permissions password: it is worked on with full rights and
    /// saved back under its own protection (both passwords and its restrictions), until <see cref="Security"/> is set.
    /// </summary>
    public bool KeepsOwnProtection { get; private set; }

    /// <summary>
    /// The protection the document is saved with, or null to save it unencrypted. Changing it leaves
    /// the document to be saved.
    /// </summary>
    public SecurityOptions? Security
    {
        get => _security;
        set
        {
            _security = value;
            // An explicit setting replaces the file's own protection. Transform is allowed again
            // and KeptBytes becomes Snapshot.
            KeepsOwnProtection = false;
            _dirty = true;
        }
    }

    /// <summary>While set, <see cref="Edit"/> and <see cref="Transform"/> refuse with this reason.</summary>
    public string? EditingDisabledReason { get; set; }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoDescription => _undo.TryPeek(out var step) ? step.Description : null;
    public string? RedoDescription => _redo.TryPeek(out var step) ? step.Description : null;

    /// <summary>Raised after each change, save, undo and redo.</summary>
    public event EventHandler<DocumentChangedEventArgs>? Changed;

    /// <summary>
    /// Raised when <see cref="Document"/> is replaced, and after an edit of the pages themselves
    /// (<see cref="DocumentChange.Page"/>), so views lay their pages out again.
    /// </summary>
    public event EventHandler? DocumentReplaced;

    /// <summary>True when the document's permissions allow every part of <paramref name="permission"/>.</summary>
    public bool Allows(PdfPermissions permission) => (Permissions & permission) == permission;

    /// <summary>Ends the form field being edited and reports form values changed since the last change.</summary>
    public void CommitPendingFormChanges()
    {
        Document.EndFormEditing();
        // No event when no form value changed.
        if (Document.Revision == _revision) return;
        _revision = Document.Revision;
        _dirty = true;
        Changed?.Invoke(this, new DocumentChangedEventArgs(DocumentChange.PageContent, null));
    }

    /// <summary>Changes the document in place as one undoable step and returns what the edit returns.</summary>
    public T Edit<T>(string description, DocumentChange change, Func<PdfiumDocument, T> edit, IReadOnlyList<int>? pages = null)
    {
        ThrowIfEditingDisabled();
        // Annotations need Annotate and Page needs Assemble. Every other kind, None included,
        // needs Modify.
        var permission = change switch
        {
            DocumentChange.Annotations => PdfPermissions.Annotate,
            DocumentChange.Page => PdfPermissions.Assemble,
            _ => PdfPermissions.Modify
        };
        if (!Allows(permission))
        {
            var action = permission switch
            {
                PdfPermissions.Annotate => "adding comments",
                PdfPermissions.Assemble => "changing its pages",
                _ => "changing its content"
            };
            throw new PermissionDeniedException(permission, $"The author of this document does not allow {action}.");
        }

        // Taken before the edit runs. If edit throws, no step is pushed, redo is kept and no event
        // is raised.
        var before = KeptBytes;
        var result = edit(Document);
        _undo.Push(new Step(description, before));
        _redo.Clear();
        // Forces Snapshot to save again even if the edit left Document.Revision unchanged.
        _bytes = null;
        // Syncs the revision so CommitPendingFormChanges does not report this edit a second time.
        // _dirty carries the unsaved state instead.
        _revision = Document.Revision;
        _dirty = true;
        // Views lay their pages out again before listeners of Changed refresh them.
        if (change == DocumentChange.Page) DocumentReplaced?.Invoke(this, EventArgs.Empty);
        Changed?.Invoke(this, new DocumentChangedEventArgs(change, pages));
        return result;
    }

    /// <summary>Changes the document in place as one undoable step.</summary>
    public void Edit(string description, DocumentChange change, Action<PdfiumDocument> edit, IReadOnlyList<int>? pages = null) =>
        Edit(description, change, document => { edit(document); return true; }, pages);

    /// <summary>
    /// Replaces the document with <paramref name="transform"/>'s output for the current
    /// <see cref="Snapshot"/>, as one undoable step.
    /// </summary>
    public void Transform(string description, Func<byte[], byte[]> transform)
    {
        ThrowIfEditingDisabled();
        if (KeepsOwnProtection)
            throw new InvalidOperationException($"\"{description}\" rewrites the whole file, which would not keep the protection it was opened with. Set its password again or remove it first.");
        // Commits typed form values first, so they are in the snapshot being transformed and get
        // their own Changed event.
        CommitPendingFormChanges();
        var before = Snapshot;
        var after = transform(before);
        // The same bytes handed back mean the document stays as it is: no undo step, nothing to save.
        if (ReferenceEquals(after, before)) return;
        // Loaded before the step is pushed. If the new bytes fail to load, undo, redo and the
        // dirty state stay as they were.
        Replace(after);
        _undo.Push(new Step(description, before));
        _redo.Clear();
        _dirty = true;
        Changed?.Invoke(this, new DocumentChangedEventArgs(DocumentChange.None, null));
    }

    /// <summary>
    /// Undo and Redo share Restore with the stacks swapped. Both return false when there is nothing
    /// to apply.
    /// </summary>
    public bool Undo() => Restore(_undo, _redo);

    public bool Redo() => Restore(_redo, _undo);

    /// <summary>Writes the document, with <see cref="Security"/> applied, and makes the file its own.</summary>
    public void SaveAs(string path)
    {
        CommitPendingFormChanges();
        // While KeepsOwnProtection is true, Security is null and these bytes are still encrypted
        // as the file was, so they are written as they are.
        var bytes = KeptBytes;
        FileHelpers.WriteAllBytesSafely(path, Security is { } security ? SecurityService.Encrypt(bytes, security) : bytes);
        FilePath = Path.GetFullPath(path);
        // IsDirty also compares revisions, and CommitPendingFormChanges above has already made
        // them equal.
        _dirty = false;
        Changed?.Invoke(this, new DocumentChangedEventArgs(DocumentChange.Save, null));
    }

    /// <summary>
    /// Makes a file written outside the session (a signed copy) the document's file and content.
    /// Earlier versions are dropped from undo, so undo cannot take the file back to before signing.
    /// </summary>
    public void AdoptFile(string path, byte[] bytes)
    {
        // Replaced first, so a failed load leaves the path and undo as they were.
        Replace(bytes);
        FilePath = Path.GetFullPath(path);
        _undo.Clear();
        _redo.Clear();
        _dirty = false;
        Changed?.Invoke(this, new DocumentChangedEventArgs(DocumentChange.Signing, null));
    }

    /// <summary>
    /// Gives a document that <see cref="KeepsOriginalEncryption"/> full rights with its permissions
    /// password. It is saved with the same passwords and permissions afterwards, through <see cref="Security"/>.
    /// </summary>
    /// <returns>False when the password is not the document's permissions password.</returns>
    public bool Unlock(string password)
    {
        CommitPendingFormChanges();
        var bytes = Snapshot;
        try
        {
            using var unlocked = PdfiumDocument.Load(bytes, password);
            // The open password also loads the file; only full access shows this was the
            // permissions password.
            if (!unlocked.HasFullAccess) return false;
            // Setting Security also clears KeepsOwnProtection and marks the document dirty. A file
            // opened without a password gets an empty open password.
            Security = SecurityService.Describe(unlocked.SecurityRevision, unlocked.UserPermissions) with
            {
                UserPassword = _password ?? string.Empty,
                OwnerPassword = password
            };
        }
        catch (PdfPasswordException)
        {
            return false;
        }

        // Earlier versions in undo are encrypted like the file; this password opens them with full rights too.
        _password = password;
        // Reloads the same bytes, now with full rights. KeepsOriginalEncryption turns false, so
        // later snapshots are no longer kept encrypted. Security, set above, puts the protection
        // back when the file is written.
        Replace(bytes);
        Changed?.Invoke(this, new DocumentChangedEventArgs(DocumentChange.None, null));
        return true;
    }

    public void Dispose() => Document.Dispose();

    private bool Restore(Stack<Step> from, Stack<Step> to)
    {
        if (!from.TryPeek(out var step)) return false;
        // Ends form editing without CommitPendingFormChanges. Pending typing goes into the bytes
        // kept for the other stack and raises no PageContent event of its own.
        Document.EndFormEditing();
        // Taken before Replace, so the step moved to the other stack holds the document as it was.
        // That includes form typing that EndFormEditing has just ended.
        var current = KeptBytes;
        Replace(step.Bytes);
        // Popped only after Replace succeeded. A load that throws leaves both stacks as they were.
        from.Pop();
        // Keeps the description, so an undone step is offered as redo under the same name.
        to.Push(step with { Bytes = current });
        // Always dirty, even when the restored version matches the saved file, because nothing
        // compares them.
        _dirty = true;
        Changed?.Invoke(this, new DocumentChangedEventArgs(DocumentChange.History, null));
        return true;
    }

    /// <summary>The bytes undo keeps and a save writes: <see cref="Snapshot"/>, encrypted as the file was while <see cref="KeepsOwnProtection"/>.</summary>
    private byte[] KeptBytes => KeepsOwnProtection ? Document.Save(false) : Snapshot;

    /// <summary>Loads the bytes as the new <see cref="Document"/> and closes the old one.</summary>
    private void Replace(byte[] bytes)
    {
        var old = Document;
        // The original password still opens bytes that keep the file's own encryption.
        Document = PdfiumDocument.Load(bytes, _password);
        Document.HighlightFields = old.HighlightFields;
        KeepBytes(bytes);
        // Raised before the old document is disposed, so handlers run while both documents are
        // still open.
        DocumentReplaced?.Invoke(this, EventArgs.Empty);
        old.Dispose();
    }

    /// <summary>Takes the bytes <see cref="Document"/> was loaded from as its snapshot.</summary>
    private void KeepBytes(byte[] bytes)
    {
        // A document with full rights is worked on decrypted; Security puts its protection back on save.
        _bytes = Document.IsEncrypted && !KeepsOriginalEncryption ? null : bytes;
        // A freshly loaded document matches its bytes, so nothing is pending for IsDirty or
        // CommitPendingFormChanges.
        _bytesRevision = _revision = Document.Revision;
    }

    private void ThrowIfEditingDisabled()
    {
        if (EditingDisabledReason is { } reason) throw new EditingDisabledException(reason);
    }
}
