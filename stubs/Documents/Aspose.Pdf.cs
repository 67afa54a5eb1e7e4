// Stand-ins for Aspose.Pdf (a paid PDF library) and O2S PDFRender4NET (not on NuGet): PdfPig reads
// a page's size and words, and the page is drawn white with its words at their positions.
using System.Drawing;
using System.IO;
using StandIns;
using UglyToad.PdfPig;

namespace Aspose.Pdf
{
    public class Document
    {
        public Document(Stream stream)
        {
            Pages = new PageCollection { Content = PdfDocument.Open(Render.Peek(stream)) };
        }

        public PageCollection Pages { get; }
    }

    public class PageCollection
    {
        internal PdfDocument Content;

        // Numbered from 1.
        public Page this[int number] => new Page { Content = Content.GetPage(number) };
    }

    public class Page
    {
        internal UglyToad.PdfPig.Content.Page Content;
    }
}

namespace Aspose.Pdf.Devices
{
    public class JpegDevice
    {
        public void Process(Page page, Stream output)
        {
            using (Bitmap image = Render.PdfPage(page.Content, 150f))
                image.Save(output, System.Drawing.Imaging.ImageFormat.Jpeg);
        }
    }
}

namespace O2S.Components.PDFRender4NET
{
    public class PDFFile : System.IDisposable
    {
        PdfDocument document;

        public static PDFFile Open(Stream stream) => new PDFFile { document = PdfDocument.Open(Render.Peek(stream)) };

        // Numbered from 0.
        public Bitmap GetPageImage(int pageIndex, float dpi) => Render.PdfPage(document.GetPage(pageIndex + 1), dpi);

        public void Dispose() => document.Dispose();
    }
}
