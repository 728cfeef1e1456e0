/*
 * Tests DocumentSession, which holds one open PDF along with its file path, its undo and redo
 * history, a cached Snapshot of its bytes and the security to apply on save. Edits change the
 * loaded document in place, while transforms swap in whole new bytes. Both feed the same history
 * and raise Changed and DocumentReplaced. The tests also cover how opening asks for passwords, how
 * saving applies or keeps encryption, and how permission limits and a disabled-editing reason
 * refuse changes.
 */
using ObneVia.Core.Documents;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;

namespace ObneVia.Core.Tests;

public sealed class DocumentSessionTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so each test gets its
    /// own temp folder, which is then deleted with everything in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("obnevia-session-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string WriteFile(string name, byte[] bytes)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// One blank 200 by 300 page, encrypted with the given options.
    /// </summary>
    private static byte[] Protected(SecurityOptions options) => SecurityService.Encrypt(CreateService.Blank(1, 200, 300), options);

    /// <summary>
    /// Answers the password prompt from answers in order. A prompt past the last answer makes
    /// Queue.Dequeue throw, so passing no answers also checks that no password is asked for.
    /// </summary>
    private static DocumentSession OpenWith(string path, params string?[] answers)
    {
        var queue = new Queue<string?>(answers);
        return DocumentSession.Open(path, _ => queue.Dequeue());
    }

    [Fact]
    public void Open_AsksForThePasswordUntilRightOrCancelled()
    {
        var path = WriteFile("secret.pdf", Protected(new SecurityOptions { UserPassword = "secret" }));

        var asked = new List<bool>();
        // The callback's argument is false on the first prompt and true after a wrong answer.
        // Answering null cancels the open.
        Assert.Throws<OperationCanceledException>(() => DocumentSession.Open(path, retry => { asked.Add(retry); return null; }));
        Assert.Equal([false], asked);

        asked.Clear();
        var answers = new Queue<string>(["wrong", "secret"]);
        using var session = DocumentSession.Open(path, retry => { asked.Add(retry); return answers.Dequeue(); });
        Assert.Equal([false, true], asked);
        Assert.Equal(1, session.Document.PageCount);
        Assert.Equal("secret.pdf", session.DisplayName);
        Assert.False(session.IsDirty);

        // Opened with full rights, the file is worked on decrypted and keeps its password through Security.
        Assert.False(session.KeepsOriginalEncryption);
        Assert.True(session.Security?.RequiresPasswordToOpen);
        // The snapshot is of the decrypted working copy, so it opens with no password.
        Assert.False(PdfiumDocument.RequiresPassword(session.Snapshot));
    }

    [Fact]
    public void Edit_UndoRedo_RestoreTheBytesAndReportEachChange()
    {
        using var session = DocumentSession.FromNewContent(CreateService.Blank(1, 200, 300));
        var changes = new List<DocumentChange>();
        var replaced = 0;
        session.Changed += (_, e) => changes.Add(e.Change);
        session.DocumentReplaced += (_, _) => replaced++;
        var original = session.Snapshot;
        // Snapshot is cached, so reading it twice without a change gives the same array.
        Assert.Same(original, session.Snapshot);

        // Edit returns whatever the callback returns, here the new page count of 2.
        var count = session.Edit("Insert page", DocumentChange.Page, d => { d.InsertBlankPage(1, 100, 100); return d.PageCount; });
        Assert.Equal(2, count);
        Assert.NotSame(original, session.Snapshot);
        Assert.Equal("Insert page", session.UndoDescription);

        Assert.True(session.Undo());
        Assert.Equal(1, session.Document.PageCount);
        // Undo restores the very array taken before the edit, not a fresh save of it.
        Assert.Same(original, session.Snapshot);
        Assert.Equal("Insert page", session.RedoDescription);
        Assert.False(session.CanUndo);

        Assert.True(session.Redo());
        Assert.Equal(2, session.Document.PageCount);
        Assert.False(session.Redo());

        // The edit reports its own change kind, Page, while undo and redo report History.
        // DocumentReplaced fires for all three.
        Assert.Equal([DocumentChange.Page, DocumentChange.History, DocumentChange.History], changes);
        Assert.Equal(3, replaced);
    }

    [Fact]
    public void Transform_ReplacesTheDocumentAndUndoes()
    {
        using var session = DocumentSession.CreateBlank(200, 300, 1);
        var first = session.Document;
        var before = session.Snapshot;
        byte[]? seen = null;

        // The transform receives the current snapshot and returns the bytes of the replacement, a
        // three-page blank document.
        session.Transform("Replace", bytes => { seen = bytes; return CreateService.Blank(3, 200, 300); });

        Assert.Same(before, seen);
        Assert.NotSame(first, session.Document);
        Assert.Equal(3, session.Document.PageCount);
        Assert.True(session.Undo());
        Assert.Equal(1, session.Document.PageCount);
        Assert.Same(before, session.Snapshot);

        // A transform that hands the same bytes back changes nothing and leaves no step.
        session.Transform("Keep", bytes => bytes);
        // The redo step left by the undo above survives, because no new step was recorded.
        Assert.Equal("Replace", session.RedoDescription);
        Assert.False(session.CanUndo);
    }

    [Fact]
    public void SaveAs_WritesTheFileAppliesSecurityAndReopens()
    {
        using var session = DocumentSession.CreateBlank(200, 300, 2);
        // A blank document has never been saved, so it starts dirty.
        Assert.True(session.IsDirty);
        var path = Path.Combine(_folder, "saved.pdf");

        // Security set on the session is applied when writing the file.
        session.Security = new SecurityOptions { UserPassword = "open", OwnerPassword = "owner", AllowChanges = false };
        session.SaveAs(path);

        Assert.Equal(path, session.FilePath);
        Assert.False(session.IsDirty);
        Assert.True(PdfiumDocument.RequiresPassword(File.ReadAllBytes(path)));
        // Cancelling the prompt with null shows that the saved file now needs a password.
        Assert.Throws<OperationCanceledException>(() => OpenWith(path, (string?)null));

        // Opened with its permissions password, the file is saved with both its passwords and its restrictions.
        using (var owner = OpenWith(path, "owner"))
        {
            owner.Edit("Insert page", DocumentChange.Page, d => d.InsertBlankPage(2, 100, 100));
            // After undo the document is still encrypted, redo still succeeds, and a transform is
            // refused for this session.
            Assert.True(owner.Undo() && owner.Document.IsEncrypted && owner.Redo());
            Assert.Throws<InvalidOperationException>(() => owner.Transform("Replace", bytes => bytes));
            owner.SaveAs(path);
        }
        using var reopened = OpenWith(path, "open");
        Assert.Equal(3, reopened.Document.PageCount);
        // The open password grants everything except Modify, as set before the first save.
        Assert.False(reopened.Allows(PdfPermissions.Modify));
        using var withOwner = OpenWith(path, "owner");
        Assert.True(withOwner.Document.HasFullAccess);
    }

    [Fact]
    public void RestrictedFile_RefusesWhatItsAuthorForbidsAndKeepsItsProtection()
    {
        var path = WriteFile("restricted.pdf", Protected(new SecurityOptions { OwnerPassword = "owner", AllowComments = false }));
        // With only an owner password set, the file opens without a prompt, and the empty answer
        // list ensures none is made.
        using var session = OpenWith(path);

        Assert.True(session.KeepsOriginalEncryption);
        Assert.True(session.IsRestricted);
        Assert.False(session.Allows(PdfPermissions.Annotate));
        // Allows needs every bit in the mask, so Annotate together with Assemble is refused as
        // well.
        Assert.False(session.Allows(PdfPermissions.Annotate | PdfPermissions.Assemble));
        var denied = Assert.Throws<PermissionDeniedException>(() =>
            session.Edit("Add note", DocumentChange.Annotations, _ => { }));
        // The refusal names the permission that is missing.
        Assert.Equal(PdfPermissions.Annotate, denied.Permission);

        // An allowed edit is saved back under the file's own protection.
        session.Edit("Insert page", DocumentChange.Page, d => d.InsertBlankPage(1, 100, 100));
        session.SaveAs(path);
        using (var reopened = OpenWith(path))
        {
            Assert.Equal(2, reopened.Document.PageCount);
            Assert.True(reopened.Document.IsEncrypted);
            Assert.False(reopened.Allows(PdfPermissions.Annotate));
        }

        // The permissions password lifts the restrictions; the file keeps them when saved.
        Assert.False(session.Unlock("wrong"));
        // Only the owner password unlocks, and afterwards the session no longer keeps the file's
        // encryption as it was.
        Assert.True(session.Unlock("owner"));
        Assert.False(session.KeepsOriginalEncryption);
        session.Edit("Add note", DocumentChange.Annotations, _ => { });
        Assert.True(session.Undo());
        Assert.Equal(2, session.Document.PageCount);
        session.SaveAs(path);
        using var saved = OpenWith(path);
        // Even after unlocking, the saved file still carries the restrictions it was opened with.
        Assert.True(saved.IsRestricted);
        Assert.False(saved.Allows(PdfPermissions.Annotate));
    }

    [Fact]
    public void EditingDisabled_RefusesEditsAndTransforms()
    {
        using var session = DocumentSession.CreateBlank(200, 300, 1);
        // Once a reason is set, both Edit and Transform throw with that reason as the message.
        session.EditingDisabledReason = "Editing is part of Pro.";

        var refused = Assert.Throws<EditingDisabledException>(() =>
            session.Edit("Insert page", DocumentChange.Page, d => d.InsertBlankPage(0, 100, 100)));
        Assert.Equal("Editing is part of Pro.", refused.Message);
        Assert.Throws<EditingDisabledException>(() => session.Transform("Replace", bytes => bytes));
        // Neither refused call changed the document or left an undo step.
        Assert.Equal(1, session.Document.PageCount);
        Assert.False(session.CanUndo);
    }
}
