/*
 * Tests the whole-document services, each of which takes PDF bytes and returns new bytes. They
 * cover merging with page selection, outlines and field names, password encryption and the
 * permissions it grants, and metadata writing and sanitizing. Attachments, bookmark trees, links
 * and optimizing are covered as well. Results are checked by loading them into PdfiumDocument, by
 * reading page text through TestPdf, or, for the catalog, by opening them with PDFsharp.
 */
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace ObneVia.Core.Tests;

public class DocumentServiceTests
{
    [Fact]
    public void MergeTakesTheChosenPagesAndBookmarksEachFile()
    {
        // Pages are zero-based and taken in the order given. Index 7 lies past the three pages of
        // the first file and is left out, so the result is a3, a1, b1, b2.
        var merged = MergeService.Merge(
        [
            new MergeInput("First", TestPdf.Make("a1", "a2", "a3"), Pages: [2, 0, 7]),
            new MergeInput("Second", TestPdf.Make("b1", "b2")),
        ]);

        Assert.Equal(["a3", "a1", "b1", "b2"], TestPdf.Texts(merged));
        using var document = PdfiumDocument.Load(merged);
        // Each file's bookmark points at the first page it contributes: First at 0, and Second at
        // 2, after the two pages taken from First.
        Assert.Equal([("First", 0), ("Second", 2)], document.GetBookmarks().Select(b => (b.Title, b.PageIndex)));
    }

    [Fact]
    public void MergeKeepsOutlinesOfKeptPagesAndRenamesClashingFields()
    {
        // Dropped points at page 0, which the merge leaves out. Its child Kept points at page 1,
        // which becomes page 0 of the result.
        var withOutline = BookmarkService.Replace(TestPdf.Make("a1", "a2"),
            [new OutlineNode { Title = "Dropped", PageIndex = 0, Children = { new OutlineNode { Title = "Kept", PageIndex = 1 } } }]);
        var form = FormDesignService.AddFields(TestPdf.Make("f"), [new FieldDefinition(FieldKind.Text, "Name", 0, new PdfRect(10, 10, 100, 30))]);

        // The same form is merged twice, so its Name field would clash. BookmarkEachFile is off,
        // so the only bookmark left is the one carried over from the outline.
        var merged = MergeService.Merge(
            [new MergeInput("A", withOutline, Pages: [1]), new MergeInput("F1", form), new MergeInput("F2", form)],
            new MergeOptions { BookmarkEachFile = false });

        using var document = PdfiumDocument.Load(merged);
        Assert.Equal([("Kept", 0)], document.GetBookmarks().Select(b => (b.Title, b.PageIndex)));
        // Pages 1 and 2 hold the two copies of the form, and the second copy's field is renamed
        // Name_2.
        Assert.Equal(["Name", "Name_2"], new[] { 1, 2 }.SelectMany(document.GetFormFields).Select(f => f.Name));
    }

    [Fact]
    public void MergeRefusesNothingToMergeAndWrongPasswords()
    {
        // An empty input list is rejected, and so is a selection that keeps no page at all.
        Assert.Throws<ArgumentException>(() => MergeService.Merge([]));
        Assert.Throws<InvalidOperationException>(() => MergeService.Merge([new MergeInput("A", TestPdf.Make("a"), Pages: [5])]));
        var locked = SecurityService.Encrypt(TestPdf.Make("a"), new SecurityOptions { UserPassword = "open" });
        // A wrong password is reported with PasswordWasSupplied set, which tells it apart from an
        // open attempted with no password.
        Assert.True(Assert.Throws<PdfPasswordException>(() => MergeService.Merge([new MergeInput("A", locked, "wrong")])).PasswordWasSupplied);
        Assert.Equal(["a"], TestPdf.Texts(MergeService.Merge([new MergeInput("A", locked, "open")])));
    }

    [Fact]
    public void EncryptionSetsPasswordsAndPermissions()
    {
        // With copying and changes denied, the user password opens the file with only the
        // remaining permissions.
        var locked = SecurityService.Encrypt(TestPdf.Make("secret"),
            new SecurityOptions { UserPassword = "user", OwnerPassword = "owner", AllowCopying = false, AllowChanges = false });

        Assert.True(PdfiumDocument.RequiresPassword(locked));
        // Opening without a password fails, and the error records that none was supplied.
        Assert.False(Assert.Throws<PdfPasswordException>(() => PdfiumDocument.Load(locked)).PasswordWasSupplied);
        using (var user = PdfiumDocument.Load(locked, "user"))
        {
            Assert.True(user.IsEncrypted);
            Assert.False(user.HasFullAccess);
            // The expected value is All with the Copy and Modify bits cleared: the two denied
            // rights and nothing else.
            Assert.Equal(PdfPermissions.All & ~(PdfPermissions.Copy | PdfPermissions.Modify), user.UserPermissions);
            // Describe works back from the security revision and the permission bits. With no
            // Level set, the file is expected to come out as AES-256.
            var described = SecurityService.Describe(user.SecurityRevision, user.UserPermissions);
            Assert.Equal((EncryptionLevel.Aes256, false, true), (described.Level, described.AllowCopying, described.AllowPrinting));
        }
        using var owner = PdfiumDocument.Load(locked, "owner");
        Assert.True(owner.HasFullAccess);
        // An ordinary save keeps the encryption even when opened by the owner; only removeSecurity
        // writes an unprotected file.
        Assert.True(PdfiumDocument.RequiresPassword(owner.Save(false)));
        var open = owner.Save(removeSecurity: true);
        Assert.False(PdfiumDocument.RequiresPassword(open));
        Assert.Equal(["secret"], TestPdf.Texts(open));
    }

    [Fact]
    public void EncryptionLevelsAndMissingPasswords()
    {
        // Each older level is recognised from the security revision PDFium reports: 3 for 128-bit
        // RC4 and 4 for 128-bit AES.
        foreach (var (level, revision) in new[] { (EncryptionLevel.Rc4128, 3), (EncryptionLevel.Aes128, 4) })
        {
            using var document = PdfiumDocument.Load(SecurityService.Encrypt(TestPdf.Make("a"), new SecurityOptions { OwnerPassword = "o", Level = level }));
            Assert.Equal(revision, document.SecurityRevision);
            Assert.Equal(level, SecurityService.Describe(document.SecurityRevision, document.UserPermissions).Level);
        }
        // With neither password set there is nothing to encrypt with, so Encrypt throws.
        Assert.Throws<ArgumentException>(() => SecurityService.Encrypt(TestPdf.Make("a"), new SecurityOptions()));
        using var plain = PdfiumDocument.Load(TestPdf.Make("a"));
        Assert.Equal(PdfPermissions.All, plain.UserPermissions);
    }

    [Fact]
    public void MetadataIsWrittenAndSanitized()
    {
        var pdf = MetadataService.Write(TestPdf.Make("a"), new DocumentProperties("Title", "Author", "Subject", "Keys", "Tool"));
        using (var document = PdfiumDocument.Load(pdf))
        {
            var info = document.GetInfo();
            Assert.Equal(("Title", "Author", "Subject", "Keys", "Tool"), (info.Title, info.Author, info.Subject, info.Keywords, info.Creator));
            // The attachment is added here so that Sanitize has one to keep or remove.
            document.AddAttachment("notes.txt", [1, 2, 3]);
            pdf = document.Save(false);
        }
        // PDFsharp writes a JavaScript open action straight into the catalog, giving Sanitize
        // something to strip.
        using (var edit = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify))
        {
            var script = new PdfDictionary(edit);
            script.Elements.SetName("/S", "/JavaScript");
            edit.Internals.Catalog.Elements["/OpenAction"] = script;
            using var output = new MemoryStream();
            edit.Save(output, closeStream: false);
            pdf = output.ToArray();
        }

        // Passing removeAttachments false keeps the attachment. The default call below empties
        // title and author, drops the attachment and removes the open action.
        using var kept = PdfiumDocument.Load(MetadataService.Sanitize(pdf, removeAttachments: false));
        Assert.Single(kept.GetAttachments());
        var clean = MetadataService.Sanitize(pdf);
        using var sanitized = PdfiumDocument.Load(clean);
        Assert.Equal(("", ""), (sanitized.GetInfo().Title, sanitized.GetInfo().Author));
        Assert.Empty(sanitized.GetAttachments());
        Assert.Null(PdfReader.Open(new MemoryStream(clean), PdfDocumentOpenMode.Import).Internals.Catalog.Elements["/OpenAction"]);
    }

    [Fact]
    public void AttachmentsAreAddedReadAndRemoved()
    {
        using var document = PdfiumDocument.Load(TestPdf.Make("a"));
        document.AddAttachment("data.bin", [7, 8, 9]);
        // A second attachment with the same name is refused.
        Assert.Throws<PdfiumException>(() => document.AddAttachment("data.bin", [1]));
        using var reopened = PdfiumDocument.Load(document.Save(false));
        // Size is the byte count of the stored data, 3 here.
        Assert.Equal(("data.bin", 3L), (reopened.GetAttachments()[0].Name, reopened.GetAttachments()[0].Size));
        Assert.Equal([7, 8, 9], reopened.GetAttachmentData(0));
        reopened.DeleteAttachment(0);
        Assert.Empty(reopened.GetAttachments());
    }

    [Fact]
    public void BookmarksAreReplacedAsATree()
    {
        // The child has a blank title and a page past the end. It comes back as Untitled on page
        // index 2, the last of the three pages.
        var pdf = BookmarkService.Replace(TestPdf.Make("a", "b", "c"),
        [
            new OutlineNode { Title = "Part", PageIndex = 1, Children = { new OutlineNode { Title = " ", PageIndex = 9 } } },
            new OutlineNode { Title = "Start", PageIndex = 0 },
        ]);
        using var document = PdfiumDocument.Load(pdf);
        var bookmarks = document.GetBookmarks();
        Assert.Equal([("Part", 1), ("Start", 0)], bookmarks.Select(b => (b.Title, b.PageIndex)));
        Assert.Equal(("Untitled", 2), (bookmarks[0].Children[0].Title, bookmarks[0].Children[0].PageIndex));

        // An empty list replaces the outline with none.
        using var replaced = PdfiumDocument.Load(BookmarkService.Replace(pdf, []));
        Assert.Empty(replaced.GetBookmarks());
    }

    [Fact]
    public void LinksGoToAddressesAndPages()
    {
        // The rectangle is given with its corners swapped, 120,40 and 20,10. It is read back in
        // order as left 20, bottom 10, right 120, top 40.
        var pdf = LinkService.AddLink(TestPdf.Make("a", "b"), 0, new PdfRect(120, 40, 20, 10), "https://example.org/x", null);
        // The second link goes to page index 1 instead of an address.
        pdf = LinkService.AddLink(pdf, 0, new PdfRect(20, 200, 80, 220), null, 1);

        using var document = PdfiumDocument.Load(pdf);
        var links = document.GetLinks(0);
        Assert.Equal(2, links.Count);
        Assert.Equal(("https://example.org/x", 20d, 10d, 120d, 40d), (links[0].Uri, links[0].Rect.Left, links[0].Rect.Bottom, links[0].Rect.Right, links[0].Rect.Top));
        Assert.Equal((1, (string?)null), (links[1].PageIndex, links[1].Uri));
        // (50, 20) falls inside the first link's box.
        Assert.Equal("https://example.org/x", document.GetLinkAt(0, 50, 20)?.Uri);

        // A link needs either a non-blank address or a page, and a page past the last one is out
        // of range.
        Assert.Throws<ArgumentException>(() => LinkService.AddLink(pdf, 0, new PdfRect(0, 0, 1, 1), " ", null));
        Assert.Throws<ArgumentOutOfRangeException>(() => LinkService.AddLink(pdf, 2, new PdfRect(0, 0, 1, 1), null, 0));
    }

    [Fact]
    public void OptimizeDropsThumbnailsAndOptionallyMetadata()
    {
        var pdf = MetadataService.Write(TestPdf.Make("a"), new DocumentProperties("T", "A", "", "", ""));
        // The page holds only text, so no image is recompressed. RemoveMetadata clears the title
        // while the text stays.
        var result = OptimizeService.Optimize(pdf, new OptimizeOptions { RemoveMetadata = true });
        Assert.Equal(0, result.ImagesRecompressed);
        using var document = PdfiumDocument.Load(result.Bytes);
        Assert.Equal(("", "a"), (document.GetInfo().Title, document.GetPageText(0).Trim()));
    }
}
