/*
 * These tests call the OpenWord converters the way a native host would: each input is copied into
 * unmanaged memory, the converter is called with its pointer, its length and a ref size, and the
 * returned pointer and size are read back into a Bitmap. Sample inputs are built in memory: Office
 * packages zipped from inline XML, a one-line DXF, a PDF made with PdfPig, two EPUB books, and a
 * short byte run that is in no known format. Assertions check picture sizes, whether regions hold
 * dark pixels, and the integer codes or text the checks return.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using OpenWordDll;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

// OpenWord as DataConvertShow calls it: the file's bytes in unmanaged memory, the picture read
// back from the returned pointer.
public class OpenWordTests
{
    /// <summary>
    /// Matches the converters' signature: file pointer and length in, byte count of the picture out
    /// through bmpSize, and a pointer to the picture bytes as the result.
    /// </summary>
    delegate IntPtr Call(IntPtr lpfile, int size, ref int bmpSize);

    readonly OpenWord word = new OpenWord();

    static IntPtr Unmanaged(byte[] input)
    {
        // The block is one byte longer than the input, and that last byte is left unwritten.
        IntPtr lpfile = Marshal.AllocHGlobal(input.Length + 1);
        Marshal.Copy(input, 0, lpfile, input.Length);
        return lpfile;
    }

    static Bitmap Picture(Call call, byte[] input)
    {
        // The host keeps the address in its own memory and reads the picture later, when the
        // collector may have run.
        IntPtr host = Marshal.AllocHGlobal(IntPtr.Size + 4);
        // The host block holds the returned pointer at offset 0 and the Int32 size right after it,
        // which is why it is IntPtr.Size + 4 bytes long.
        Host(call, input, host);
        // Collecting twice, with finalizers run in between, means any managed object reachable
        // only through the returned address is gone before the bytes are copied out.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        int size = Marshal.ReadInt32(host, IntPtr.Size);
        byte[] output = new byte[size];
        Marshal.Copy(Marshal.ReadIntPtr(host), output, 0, size);
        // A size of zero stands for no picture, so the converter's failure case becomes null here;
        // Marshal.Copy of zero bytes reads nothing.
        return size == 0 ? null : new Bitmap(new MemoryStream(output));
    }

    // A frame of its own, so that no copy of the address stays on the stack that Mono scans.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Host(Call call, byte[] input, IntPtr host)
    {
        int size = 0;
        // The pointer from Unmanaged is passed straight into the call, so no local in this frame
        // keeps it.
        Marshal.WriteIntPtr(host, call(Unmanaged(input), input.Length, ref size));
        Marshal.WriteInt32(host, IntPtr.Size, size);
    }

    /// <summary>
    /// Returns true if any pixel in the rectangle has HSL lightness below one half; for example,
    /// (48, 48, 100, 16) scans x 48 to 147 and y 48 to 63.
    /// </summary>
    static bool Inked(Bitmap picture, int left, int top, int width, int height) =>
        Enumerable.Range(left, width).Any(x => Enumerable.Range(top, height).Any(y => picture.GetPixel(x, y).GetBrightness() < 0.5f));

    /// <summary>
    /// Arguments alternate between entry name and entry text, so an odd count would index past the
    /// end.
    /// </summary>
    static byte[] Zip(params string[] namesAndTexts)
    {
        var bytes = new MemoryStream();
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
            for (int i = 0; i < namesAndTexts.Length; i += 2)
                using (var writer = new StreamWriter(zip.CreateEntry(namesAndTexts[i]).Open()))
                    writer.Write(namesAndTexts[i + 1]);
        // ToArray runs after the archive is disposed, so the central directory has been written;
        // MemoryStream still allows ToArray once closed.
        return bytes.ToArray();
    }

    /// <summary>
    /// The content type is spliced into the override, so the same document can be labelled as a
    /// plain or a macro-enabled Word file.
    /// </summary>
    static byte[] WordPackage(string contentType) => Zip(
        "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Override PartName=\"/word/document.xml\" ContentType=\"application/" + contentType + ".main+xml\"/></Types>",
        "word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Hello </w:t></w:r><w:r><w:t>world</w:t></w:r></w:p></w:body></w:document>");

    static readonly byte[] Docx = WordPackage("vnd.openxmlformats-officedocument.wordprocessingml.document");

    // Columns A to O, rows 1 to 60: larger than an A4 page.
    static readonly byte[] Xlsx = Zip(
        "xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"S\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
        "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
        "xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>"
            + string.Concat(Enumerable.Range(1, 60).Select(row => $"<row r=\"{row}\">" + string.Concat(Enumerable.Range(0, 15).Select(column => $"<c r=\"{(char)('A' + column)}{row}\"><v>{row}</v></c>")) + "</row>"))
            + "</sheetData></worksheet>");

    /// <summary>
    /// The slide is 9144000 by 6858000 EMU, which at 914400 EMU per inch is 10 by 7.5 inches, or
    /// 960 by 720 pixels at 96 DPI.
    /// </summary>
    static readonly byte[] Pptx = Zip(
        "ppt/presentation.xml", "<p:presentation xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><p:sldIdLst><p:sldId id=\"256\" r:id=\"rId2\"/></p:sldIdLst><p:sldSz cx=\"9144000\" cy=\"6858000\"/></p:presentation>",
        "ppt/_rels/presentation.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId2\" Target=\"slides/slide1.xml\"/></Relationships>",
        "ppt/slides/slide1.xml", "<p:sld xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><p:cSld><p:spTree><p:sp><p:txBody><a:p><a:r><a:t>Slide title</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:sld>");

    /// <summary>
    /// A single LINE entity on layer 0 runs from (0,0) (codes 10/20) to (100,100) (codes 11/21), so
    /// its diagonal crosses the middle of a square picture.
    /// </summary>
    static readonly byte[] Dxf = Encoding.ASCII.GetBytes(
        "0\nSECTION\n2\nHEADER\n9\n$ACADVER\n1\nAC1015\n0\nENDSEC\n0\nSECTION\n2\nENTITIES\n0\nLINE\n8\n0\n10\n0\n20\n0\n11\n100\n21\n100\n0\nENDSEC\n0\nEOF\n");

    static readonly byte[] Binary = { 0, 1, 2, 3, 0xff, 0xfe, 7, 8 };

    static byte[] Pdf()
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        // Places 48-point Helvetica at 50 points from the left and 700 points up from the bottom
        // of the 595 by 842 point page.
        page.AddText("Hello", 48, new PdfPoint(50, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        return builder.Build();
    }

    /// <summary>
    /// withNavigation decides whether the nav list links c1, which changes what equbToImage
    /// returns.
    /// </summary>
    static byte[] Epub(bool withNavigation) => Zip(
        "mimetype", "application/epub+zip",
        "META-INF/container.xml", "<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>",
        "content.opf", "<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\" unique-identifier=\"id\"><metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:identifier id=\"id\">b</dc:identifier><dc:title>B</dc:title><dc:language>en</dc:language></metadata><manifest>"
            + "<item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/><item id=\"c1\" href=\"c1.xhtml\" media-type=\"application/xhtml+xml\"/><item id=\"c2\" href=\"c2.xhtml\" media-type=\"application/xhtml+xml\"/></manifest><spine><itemref idref=\"c1\"/><itemref idref=\"c2\"/></spine></package>",
        "nav.xhtml", "<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\"><body><nav epub:type=\"toc\"><ol>" + (withNavigation ? "<li><a href=\"c1.xhtml\">One</a></li>" : "") + "</ol></nav></body></html>",
        "c1.xhtml", "<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>T</title></head><body><p>First &amp; chapter</p></body></html>",
        "c2.xhtml", "<html xmlns=\"http://www.w3.org/1999/xhtml\"><body><p>Second</p></body></html>");

    [Fact]
    public void WordBmpDrawsTheFirstPage()
    {
        Bitmap page = Picture(word.WordBmp, Docx);
        // 794 by 1123 is A4 (210 by 297 mm) at 96 DPI, rounded.
        Assert.Equal(new Size(794, 1123), page.Size);
        Assert.True(Inked(page, 48, 48, 100, 16));
        Assert.False(Inked(page, 48, 200, 700, 800));
        Assert.Null(Picture(word.WordBmp, Binary));
    }

    [Fact]
    public void ExcelBmpDrawsTheFirstPageOrTheWholeSheet()
    {
        // A lambda is needed because ExcelBmp takes an extra optional bool, so its method group
        // does not fit the Call delegate.
        Bitmap page = Picture((IntPtr f, int s, ref int b) => word.ExcelBmp(f, s, ref b), Xlsx);
        Assert.Equal(new Size(794, 1123), page.Size);
        Assert.True(Inked(page, 50, 50, 30, 16));
        Bitmap all = Picture((IntPtr f, int s, ref int b) => word.ExcelBmp(f, s, ref b, true), Xlsx);
        // The whole sheet measures 96 + 15 × 64 + 1 = 1057 by 96 + 60 × 20 + 1 = 1297 pixels; the
        // next line looks for ink in cell O60, at 50 + 14 × 64 = 946 and 50 + 59 × 20 = 1230.
        Assert.Equal(new Size(96 + 15 * 64 + 1, 96 + 60 * 20 + 1), all.Size);
        Assert.True(Inked(all, 50 + 14 * 64, 50 + 59 * 20, 30, 16));
    }

    [Fact]
    public void PPtBmpDrawsTheFirstSlide()
    {
        Bitmap slide = Picture(word.PPtBmp, Pptx);
        Assert.Equal(new Size(960, 720), slide.Size);
        Assert.True(Inked(slide, 48, 48, 80, 16));
        // Called directly rather than through Picture: for unreadable input PPtBmp returns the
        // input pointer itself and leaves the caller's size, 7, unchanged.
        int size = 7;
        IntPtr lpfile = Unmanaged(Binary);
        Assert.Equal(lpfile, word.PPtBmp(lpfile, Binary.Length, ref size));
        Assert.Equal(7, size);
    }

    [Fact]
    public void PdfBmpAndPdftoImageDrawTheFirstPage()
    {
        Bitmap at150 = Picture(word.PdfBmp, Pdf());
        // At 150 DPI the page is 595 × 150 / 72 = 1239 by 842 × 150 / 72 = 1754 pixels after
        // truncation, and the text starts at 50 × 150 / 72 ≈ 104 pixels from the left; at 200 DPI
        // the same sums give 1652 by 2338.
        Assert.Equal(new Size(1239, 1754), at150.Size);
        Assert.True(Inked(at150, 104, 250, 150, 60));
        Assert.False(Inked(at150, 104, 400, 150, 60));
        Bitmap at200 = Picture(word.pdftoImage, Pdf());
        Assert.Equal(new Size(1652, 2338), at200.Size);
        Assert.Null(Picture(word.pdftoImage, Binary));
    }

    [Fact]
    public void SVGBmpRendersPng()
    {
        Bitmap picture = Picture(word.SVGBmp, Encoding.UTF8.GetBytes(
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"40\" height=\"30\"><rect width=\"20\" height=\"30\" fill=\"red\"/></svg>"));
        Assert.Equal(new Size(40, 30), picture.Size);
        Assert.Equal(Color.Red.ToArgb(), picture.GetPixel(5, 5).ToArgb());
        // The right half has no rectangle, so its alpha is 0, which shows the picture keeps
        // transparency.
        Assert.Equal(0, picture.GetPixel(30, 5).A);
    }

    [Fact]
    public void CadToImageDrawsTheEntities()
    {
        Bitmap picture = Picture(word.CadToImage, Dxf);
        Assert.Equal(new Size(500, 500), picture.Size);
        Assert.True(Inked(picture, 247, 247, 6, 6));
        Assert.False(Inked(picture, 100, 300, 50, 50));
        int size = 7;
        IntPtr lpfile = Unmanaged(Binary);
        Assert.Equal(lpfile, word.CadToImage(lpfile, Binary.Length, ref size));
        // Unlike PPtBmp, CadToImage also hands back the input pointer but sets the size to 0.
        Assert.Equal(0, size);
        byte[] dwg = Encoding.ASCII.GetBytes("AC1015\0\0\0\0\0\0");
        // A DWG version header with nothing after it still yields a picture, but an empty one.
        Assert.False(Inked(Picture(word.CadToImage, dwg), 0, 0, 500, 500));
    }

    [Fact]
    public void EqubToImageReturnsText()
    {
        byte[] book = Epub(true);
        // When the navigation lists only c1, only that chapter's text comes back, with the entity
        // decoded; with an empty list, all spine chapters are joined by a newline.
        Assert.Equal("First & chapter", word.equbToImage(Unmanaged(book), book.Length));
        book = Epub(false);
        Assert.Equal("First & chapter\nSecond", word.equbToImage(Unmanaged(book), book.Length));
        // Unreadable input gives a fixed message string rather than an exception.
        Assert.Equal("打开equb文件失败", word.equbToImage(Unmanaged(Binary), Binary.Length));
    }

    /// <summary>
    /// The dwg and pdf flags select those checks; the codes as tested are 13 Word, 17 RTF, 5 DXF, 1
    /// plain text, 3 Excel, 4 PowerPoint and -1 unknown.
    /// </summary>
    int Format(byte[] input, bool dwg = false, bool pdf = false) => word.CheckFileFormat(Unmanaged(input), input.Length, dwg, pdf);

    [Fact]
    public void CheckFileFormatCodes()
    {
        Assert.Equal(13, Format(Docx));
        Assert.Equal(13, Format(WordPackage("vnd.ms-word.document.macroEnabled")));
        Assert.Equal(17, Format(Encoding.ASCII.GetBytes(@"{\rtf1 text}")));
        Assert.Equal(5, Format(Dxf));
        Assert.Equal(1, Format(Encoding.ASCII.GetBytes("just text\n")));
        // With a flag set, a match gives the flag's code (2 for DWG, 6 for PDF) and a mismatch
        // gives its negation.
        Assert.Equal(2, Format(Encoding.ASCII.GetBytes("AC1015\0\0\0\0"), dwg: true));
        Assert.Equal(-2, Format(Binary, dwg: true));
        Assert.Equal(6, Format(Pdf(), pdf: true));
        Assert.Equal(-6, Format(Binary, pdf: true));
        Assert.Equal(3, Format(Xlsx));
        Assert.Equal(4, Format(Pptx));
        Assert.Equal(-1, Format(Binary));
    }

    [Fact]
    public void CheckFileTextResults()
    {
        // As tested: 1 for DXF, 2 for HTML, 0 for a zipped Word package and -1 for the byte run.
        int Text(byte[] input) => word.CheckFileText(Unmanaged(input), input.Length);
        Assert.Equal(1, Text(Dxf));
        Assert.Equal(2, Text(Encoding.ASCII.GetBytes("<!DOCTYPE html><html><body>x</body></html>")));
        Assert.Equal(0, Text(Docx));
        Assert.Equal(-1, Text(Binary));
    }
}
