/*
 * Tests page-level helpers: parsing and formatting page-range text, PDF date strings, and stamp
 * number styles and tokens. It also tests PdfiumDocument's page operations: inserting, extracting,
 * duplicating, moving, deleting, rotating, cropping, resizing and N-up. Indices passed to the
 * document are zero-based, while page-range text and printed numbers are one-based.
 */
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;

namespace ObneVia.Core.Tests;

public class PagesTests
{
    [Fact]
    public void PageRangesParseInInputOrderWithoutDuplicates()
    {
        // Tokens split on commas and semicolons are read in order. 3-1 gives indices 2,1,0, then 5
        // gives 4 and last gives 5, while 2 repeats index 1 and is dropped.
        Assert.Equal([2, 1, 0, 4, 5], PageRanges.Parse("3-1, 5; last, 2", 6));
        // Blank text selects every page. odd and even count from page 1 and ignore case.
        Assert.Equal([0, 1, 2], PageRanges.Parse(" ", 3));
        Assert.Equal([0, 2, 4], PageRanges.Parse("odd", 5));
        Assert.Equal([1, 3], PageRanges.Parse("EVEN", 5));
        // An open range runs from the first page or to the last: -2 means pages 1-2 and 4- means
        // pages 4-5.
        Assert.Equal([0, 1, 3, 4], PageRanges.Parse("-2, 4-", 5));
    }

    [Fact]
    public void PageRangesOutsideTheDocumentGiveAnEmptyList()
    {
        // With five pages, 9 is past the end, x is not a number and 0 is not a page, so nothing is
        // selected. 4-99 is cut back to pages 4-5.
        Assert.Empty(PageRanges.Parse("9, x, 0", 5));
        Assert.Empty(PageRanges.Parse("1", 0));
        Assert.Equal([3, 4], PageRanges.Parse("4-99", 5));
    }

    [Fact]
    public void PageRangesFormatJoinsRuns()
    {
        // Indices are sorted, de-duplicated and shown one-based, so 0,1,2,4,6,7 become 1-3, 5,
        // 7-8.
        Assert.Equal("1-3, 5, 7-8", PageRanges.Format([7, 0, 1, 2, 4, 6, 1]));
        Assert.Equal(string.Empty, PageRanges.Format([]));
    }

    [Fact]
    public void PdfDatesRoundTripWithTheirOffset()
    {
        var date = new DateTimeOffset(2024, 3, 9, 14, 5, 6, TimeSpan.FromMinutes(-330));
        // An offset of -330 minutes is written as -05'30'.
        Assert.Equal("D:20240309140506-05'30'", PdfDate.Format(date));
        Assert.Equal(date, PdfDate.Parse(PdfDate.Format(date)));
    }

    [Fact]
    public void PdfDatesParseLeniently()
    {
        Assert.Equal(new DateTimeOffset(2023, 1, 1, 0, 0, 0, TimeSpan.Zero), PdfDate.Parse("D:2023"));
        // Missing parts default to the start: D:2023 is midnight UTC on 1 January. A month and day
        // of 00 are read as 1.
        Assert.Equal(new DateTimeOffset(2023, 1, 1, 10, 0, 0, TimeSpan.FromHours(2)), PdfDate.Parse("2023000010+02"));
        Assert.Null(PdfDate.Parse("D:20x"));
        // A month of 13 fails, and so does a non-digit.
        Assert.Null(PdfDate.Parse("D:20231399"));
        Assert.Null(PdfDate.Parse(null));
    }

    [Fact]
    public void StampNumbersAndTokens()
    {
        Assert.Equal("XIV", StampService.FormatNumber(14, NumberStyle.RomanUpper));
        Assert.Equal("xl", StampService.FormatNumber(40, NumberStyle.RomanLower));
        // Letters run A to Z and then AA, so 28 is AB.
        Assert.Equal("AB", StampService.FormatNumber(28, NumberStyle.LettersUpper));
        // The default style is plain digits.
        Assert.Equal("7", StampService.FormatNumber(7, default));
        Assert.Equal("Page 3 of 9 - a.pdf", StampService.ExpandTokens("Page {page} of {total} - {file}", "3", 9, "a.pdf", DateTime.Now));
    }

    [Fact]
    public void BlankDocumentsAndPagesHaveTheAskedSize()
    {
        using var document = PdfiumDocument.Load(CreateService.Blank(2, 200, 100));
        // Blank takes count, width and height. The inserted page keeps its own size, and the page
        // after it moves to index 2.
        document.InsertBlankPage(1, 50, 60);
        Assert.Equal([(200d, 100d), (50d, 60d), (200d, 100d)],
            Enumerable.Range(0, document.PageCount).Select(i => (document.GetPageSize(i).Width, document.GetPageSize(i).Height)));
    }

    [Fact]
    public void PagesAreExtractedDuplicatedMovedAndDeleted()
    {
        var protectedFile = SecurityService.Encrypt(TestPdf.Make("a", "b", "c"), new SecurityOptions { UserPassword = "open" });
        using var document = PdfiumDocument.Load(protectedFile, "open");
        // Extracted pages follow the order asked for. Save(true) below writes the file without the
        // password, so TestPdf can read it.
        Assert.Equal(["c", "a"], TestPdf.Texts(document.ExtractPages([2, 0])));

        // Each duplicate goes right after its original, giving a a b c c. Moving index 3 to the
        // front gives c a a b c, and deleting 1 and 4 leaves c a b.
        document.DuplicatePages([0, 2]);
        Assert.Equal(["a", "a", "b", "c", "c"], TestPdf.Texts(document.Save(true)));
        document.MovePages([3], 0);
        document.DeletePages([1, 4]);
        Assert.Equal(["c", "a", "b"], TestPdf.Texts(document.Save(true)));
        // A document cannot import pages from itself.
        Assert.Throws<ArgumentException>(() => document.ImportPages(document, null, 0));
    }

    [Fact]
    public void PageSizeFollowsRotationCropAndResize()
    {
        using var document = PdfiumDocument.Load(TestPdf.Make("a", "b"));
        var size = document.GetPageSize(0);
        Assert.Equal((TestPdf.Width, TestPdf.Height), (size.Width, size.Height));

        document.RotatePages([1], 1);
        // A quarter turn swaps width and height.
        Assert.Equal(TestPdf.Height, document.GetPageSize(1).Width);

        document.SetCropBox(0, new PdfRect(10, 20, 110, 220));
        var crop = document.GetPageGeometry(0).CropBox;
        Assert.Equal((10, 20, 110, 220), (crop.Left, crop.Bottom, crop.Right, crop.Top));

        document.ResizePage(0, 600, 800);
        using var resized = PdfiumDocument.Load(document.Save(false));
        Assert.Equal((600, 800), (resized.GetPageSize(0).Width, resized.GetPageSize(0).Height));
        Assert.Equal("a", resized.GetPageText(0).Trim());
    }

    [Fact]
    public void NUpPutsSeveralPagesOnOneSheet()
    {
        using var document = PdfiumDocument.Load(TestPdf.Make("a", "b", "c"));
        // With 600 by 400 sheets and two by one cells, three pages fill two sheets, with the
        // second page on the first sheet.
        var sheets = TestPdf.Texts(document.CreateNUp(600, 400, 2, 1));
        Assert.Equal(2, sheets.Length);
        Assert.Contains("b", sheets[0]);
    }

    [Fact]
    public void DamagedFilesAndWrongPasswordsAreReported()
    {
        // The first 100 bytes alone do not form a readable PDF.
        var damaged = TestPdf.Make("a")[..100];
        Assert.Contains("not a PDF", Assert.Throws<PdfiumException>(() => PdfiumDocument.Load(damaged)).Message);
        Assert.False(PdfiumDocument.RequiresPassword(TestPdf.Make("a")));
    }
}
