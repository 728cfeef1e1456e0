/*
 * Exercises the content-level services on PDFs built by TestPdf. Designed form fields are read
 * back and filled through PdfiumDocument, and annotations are moved, edited and removed.
 * Signatures are made and then checked after the file is extended or altered, and text is
 * extracted, searched and exported to a Word file. Two documents are also compared line by line.
 * Each test builds its own input bytes, so no test depends on another's state, and every loaded
 * document is disposed by a using declaration.
 */
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;

namespace ObneVia.Core.Tests;

public class ContentTests
{
    [Fact]
    public void DesignedFieldsAreReadAndFilled()
    {
        // Both fields named Name come back as Name and Name_2. The checkbox with an empty name is
        // read as CheckBox, and its Value of yes makes it start checked.
        var pdf = FormDesignService.AddFields(TestPdf.Make("form"),
        [
            new FieldDefinition(FieldKind.Text, "Name", 0, new PdfRect(10, 10, 110, 30)) { Required = true },
            new FieldDefinition(FieldKind.Text, "Name", 0, new PdfRect(10, 40, 110, 60)),
            new FieldDefinition(FieldKind.CheckBox, "", 0, new PdfRect(10, 70, 24, 84)) { Value = "yes" },
            new FieldDefinition(FieldKind.Dropdown, "Pick", 0, new PdfRect(10, 90, 110, 110)) { Options = ["One", "Two"] },
            new FieldDefinition(FieldKind.ListBox, "List", 0, new PdfRect(10, 120, 110, 160)) { Options = ["X"] },
        ]);
        using var document = PdfiumDocument.Load(pdf);
        Assert.True(document.HasForm);
        var fields = document.GetFormFields(0);
        // Fields come back in the order they were defined, and a Dropdown is read back as
        // ComboBox.
        Assert.Equal(
            [("Name", FormFieldType.TextField), ("Name_2", FormFieldType.TextField), ("CheckBox", FormFieldType.CheckBox), ("Pick", FormFieldType.ComboBox), ("List", FormFieldType.ListBox)],
            fields.Select(f => (f.Name, f.Type)));
        Assert.Equal((true, false), (fields[0].IsRequired, fields[1].IsRequired));
        Assert.True(fields[2].IsChecked);
        // PdfRect takes left, bottom, right and top, in page units.
        Assert.Equal((10, 10, 110, 30), (fields[0].Rect.Left, fields[0].Rect.Bottom, fields[0].Rect.Right, fields[0].Rect.Top));

        // (50, 20) lies inside the first field's box of 10..110 by 10..30, while (200, 300) lies
        // outside all five fields.
        Assert.Equal(FormFieldType.TextField, document.GetFormFieldTypeAt(0, 50, 20));
        Assert.Equal(FormFieldType.None, document.GetFormFieldTypeAt(0, 200, 300));

        var changes = 0;
        // The handler only counts, because the test needs only that at least one change was
        // raised.
        document.FormValueChanged += (_, _) => changes++;
        Assert.True(document.SetFieldText(0, fields[0].AnnotationIndex, "Ada"));
        // The checkbox starts checked, so one toggle leaves it unchecked, which the reloaded copy
        // confirms.
        Assert.True(document.ToggleField(0, fields[2].AnnotationIndex));
        Assert.True(changes > 0);
        // Reloading the saved bytes shows that the new text and the toggle were written into the
        // file, not only held in the open document.
        using var saved = PdfiumDocument.Load(document.Save(false));
        Assert.Equal(("Ada", false), (saved.GetFormFields(0)[0].Value, saved.GetFormFields(0)[2].IsChecked));
        // The form was built on a single page, so page index 3 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => FormDesignService.AddFields(pdf, [new FieldDefinition(FieldKind.Text, "x", 3, default)]));
    }

    [Fact]
    public void AnnotationsMoveWithTheirPointsAndGoWithTheirPopups()
    {
        // Annotation 2 is a note whose popup is annotation 3, and TestPdf links the pair through
        // /Popup and /Parent.
        var pdf = TestPdf.WithAnnotations(TestPdf.Make("a"),
            "<</Subtype/Highlight/Rect[10 40 60 50]/QuadPoints[10 50 60 50 10 40 60 40]>>",
            "<</Subtype/Ink/Rect[10 10 20 20]/InkList[[10 10 20 20]]>>",
            "<</Subtype/Text/Rect[100 100 120 120]/Popup 9 0 R>>",
            "<</Subtype/Popup/Rect[120 100 200 160]>>");
        using var document = PdfiumDocument.Load(pdf);
        // Each move shifts 5 across and 100 up. The highlight's Rect 10 40 60 50 becomes 15 140 65
        // 150, and its QuadPoints and the ink stroke move by the same offset.
        document.MoveAnnotation(0, 0, 5, 100);
        document.MoveAnnotation(0, 1, 5, 100);
        document.SetAnnotationContents(0, 1, "moved");
        // Removing the note also takes its popup away, so only the highlight and the ink remain.
        document.RemoveAnnotation(0, 2);

        var annotations = TestPdf.Annotations(document.Save(false));
        Assert.Equal(["/Highlight", "/Ink"], annotations.Select(a => a.Elements.GetName("/Subtype")));
        Assert.Equal([15, 140, 65, 150], Numbers(annotations[0], "/Rect"));
        Assert.Equal([15, 150, 65, 150, 15, 140, 65, 140], Numbers(annotations[0], "/QuadPoints"));
        Assert.Equal([15, 110, 25, 120], Numbers(annotations[1].Elements.GetArray("/InkList")!.Elements.GetArray(0)!));
        Assert.Equal("moved", annotations[1].Elements.GetString("/Contents"));

        // Reads a numeric array, either the owner itself or the array under key in the owner
        // dictionary. Rounding to two places lets reals written back after a move equal the whole
        // numbers expected.
        static double[] Numbers(PdfSharp.Pdf.PdfObject owner, string? key = null)
        {
            var array = key is null ? (PdfSharp.Pdf.PdfArray)owner : ((PdfSharp.Pdf.PdfDictionary)owner).Elements.GetArray(key)!;
            return array.Elements.Select(e => Math.Round(e is PdfSharp.Pdf.PdfInteger i ? i.Value : ((PdfSharp.Pdf.PdfReal)e).Value, 2)).ToArray();
        }
    }

    [Fact]
    public void PagesWithoutFormHaveNoFields()
    {
        using var document = PdfiumDocument.Load(TestPdf.Make("a"));
        Assert.False(document.HasForm);
        Assert.Empty(document.GetFormFields(0));
        Assert.Equal(FormFieldType.None, document.GetFormFieldTypeAt(0, 10, 10));
    }

    [Fact]
    public void SignaturesValidateUntilTheSignedBytesChange()
    {
        // The certificate is self-signed, so validation can report the signature as intact but not
        // trusted.
        using var certificate = DigitalSignatureService.CreateSelfSignedCertificate("Ada Lovelace", "ada@example.org", "Engines");
        // A signature field left to sign beside the signature is not a signature.
        var unsigned = FormDesignService.AddFields(TestPdf.Make("contract"), [new FieldDefinition(FieldKind.Signature, "Witness", 0, new PdfRect(10, 10, 110, 40))]);
        var signed = DigitalSignatureService.Sign(unsigned, new SigningRequest(certificate) { Reason = "Approved" });

        // Only the signature just made is reported, and the empty Witness field is not counted.
        var check = Assert.Single(DigitalSignatureService.Validate(signed));
        Assert.Equal(("Ada Lovelace", "Approved", true, true, false), (check.SignerName, check.Reason, check.IsIntact, check.CoversWholeDocument, check.IsTrusted));
        Assert.Equal("Valid signature from a certificate that is not trusted on this computer.", check.Summary);
        using (var document = PdfiumDocument.Load(signed))
            Assert.Equal(("Approved", 1), (Assert.Single(document.GetSignatures()).Reason, document.GetInfo().SignatureCount));

        // Bytes appended after the signed range leave the signed bytes intact, but the signature
        // then no longer covers the whole file.
        var extended = signed.Concat("\n%%EOF\n"u8.ToArray()).ToArray();
        Assert.Equal((true, false), (Validate(extended).IsIntact, Validate(extended).CoversWholeDocument));

        var tampered = (byte[])signed.Clone();
        // ASCII decoding maps each byte to one character, so the index found is the byte offset to
        // change inside the signed content.
        var at = System.Text.Encoding.ASCII.GetString(tampered).IndexOf("contract", StringComparison.Ordinal);
        tampered[at] = (byte)'k';
        Assert.False(Validate(tampered).IsIntact);

        // Loaded from RawData alone, the certificate has no private key, so signing with it is
        // expected to throw.
        using var publicOnly = X509CertificateLoader.LoadCertificate(certificate.RawData);
        Assert.Throws<InvalidOperationException>(() => DigitalSignatureService.Sign(signed, new SigningRequest(publicOnly)));

        static SignatureValidation Validate(byte[] pdf) => Assert.Single(DigitalSignatureService.Validate(pdf));
    }

    [Fact]
    public void TextIsExtractedFoundAndExported()
    {
        using var document = PdfiumDocument.Load(TestPdf.Make("Hello world\nsecond line", "Goodbye world"));
        // Only page index 1 is extracted, headed with its one-based page number.
        Assert.Equal("--- Page 2 ---" + Environment.NewLine + "Goodbye world", ExportService.ExtractText(document, [1]).Trim());

        // Search ignores case unless matchCase is set, so WORLD finds one hit on each page. The
        // first hit's area is wider than 20 units, showing it spans the word.
        var marks = RedactionService.FindText(document, "WORLD");
        Assert.Equal([0, 1], marks.Select(m => m.PageIndex));
        Assert.True(marks[0].Area.Width > 20);
        Assert.Empty(RedactionService.FindText(document, "WORLD", matchCase: true));
        // G[a-z]+bye matches Goodbye, which appears only on the second page.
        Assert.Equal([1], RedactionService.FindText(document, "G[a-z]+bye", useRegex: true).Select(m => m.PageIndex));

        // A fresh GUID name keeps runs from clashing, and the finally block deletes the file
        // whether or not the checks pass.
        var path = Path.Combine(Path.GetTempPath(), $"obnevia-{Guid.NewGuid():N}.docx");
        try
        {
            ExportService.ExportTextDocx(document, path);
            using var zip = ZipFile.OpenRead(path);
            using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
            var xml = reader.ReadToEnd();
            // The two lines of page 1 are joined with a space in the Word text, and a page-break
            // element separates the pages.
            Assert.Contains("Hello world second line", xml);
            Assert.Contains("w:type=\"page\"", xml);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ComparisonListsAddedAndRemovedLines()
    {
        using var original = PdfiumDocument.Load(TestPdf.Make("alpha\nbeta\ngamma"));
        using var revised = PdfiumDocument.Load(TestPdf.Make("alpha\ngamma", "delta"));
        // The diff runs over the lines of all pages in order. beta is missing from the revision,
        // and delta, on its new second page, is extra.
        var result = CompareService.CompareText(original, revised);

        Assert.Equal(
            [(DiffKind.Unchanged, "alpha"), (DiffKind.Removed, "beta"), (DiffKind.Unchanged, "gamma"), (DiffKind.Added, "delta")],
            result.Lines.Select(l => (l.Kind, l.Text)));
        Assert.Equal((1, 1, 1, 2), (result.Added, result.Removed, result.OldPageCount, result.NewPageCount));
        // A removed line carries the page it came from in the old document and no page in the new
        // one.
        Assert.Equal((0, (int?)null), (result.Lines[1].OldPage!.Value, result.Lines[1].NewPage));
        Assert.True(CompareService.CompareText(original, original).Identical);
    }
}
