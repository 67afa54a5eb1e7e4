/*
 * Each public method takes a native pointer and a byte count, copies that many bytes into a
 * managed array, and wraps them in a MemoryStream for a document library to read. The image
 * methods render the first page, slide or sheet of a CAD, PDF, Word, SVG, spreadsheet or
 * presentation file into JPEG or PNG bytes. They report the length through BmpSize and return the
 * address of those bytes, pinned through the one shared handle. Each Pin call frees the previous
 * pin, so the caller must copy a returned picture before the next image call on the same instance.
 * The epub method returns plain text, and the two check methods return integer codes for the
 * detected format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Aspose.Words;
using Aspose.Slides;
using System.Runtime.InteropServices;
using Aspose.Words.Saving;
using System.IO;
using System.Drawing.Imaging;
using Aspose.CAD;
using Aspose.CAD.ImageOptions;
using Aspose.Pdf;
using Aspose.Pdf.Devices;
using netDxf;
using O2S.Components.PDFRender4NET;
using Aspose.Cells;
using Aspose.Cells.Rendering;
using eBdb.EpubReader;
using Aspose.Svg;
using Aspose.Svg.Dom;
using Aspose.Svg.Rendering.Image;
using Aspose.Svg.Rendering;

namespace OpenWordDll
{
    /// <summary>
    /// All image methods share one pinned handle, so one instance holds at most one returned
    /// picture at a time, and calls on one instance from several threads all write that same field.
    /// </summary>
    public class OpenWord
    {
        // The picture last handed to the caller stays pinned, and so in place, until the next
        // one replaces it.
        GCHandle pinned;
        /// <summary>
        /// Frees any earlier pin, then pins the new array and returns its address. The handle keeps
        /// the array reachable and unmoved, so the address stays valid until the next Pin call.
        /// </summary>
        IntPtr Pin(byte[] bytes)
        {
            // The field starts as a default handle whose IsAllocated is false, so the first call
            // skips Free.
            if (pinned.IsAllocated)
                pinned.Free();
            pinned = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            return pinned.AddrOfPinnedObject();
        }

        //"CAD转图片";
        public IntPtr CadToImage(IntPtr lpfile, int size, ref int BmpSize)
        {
            // size must be the exact byte count available at lpfile, because Marshal.Copy reads
            // that many bytes from it.
            byte[] bytes1 = new byte[size];
            Marshal.Copy(lpfile, bytes1, 0, size);
            MemoryStream memoryStream = new MemoryStream();
            MemoryStream memoryStreamCad = new MemoryStream(bytes1);

            // CanLoad probes the stream first, so input that is not a supported CAD format takes
            // the else branch instead of throwing from Load.
            if (Aspose.CAD.Image.CanLoad(memoryStreamCad))
            {
                Aspose.CAD.Image image = Aspose.CAD.Image.Load(memoryStreamCad);

                CadRasterizationOptions rasterizationOptions = new Aspose.CAD.ImageOptions.CadRasterizationOptions();
                // The drawing is rasterized onto a 500 by 500 page before JPEG encoding.
                rasterizationOptions.PageWidth = 500;
                rasterizationOptions.PageHeight = 500;



                ImageOptionsBase imageOptions = new Aspose.CAD.ImageOptions.JpegOptions();
                imageOptions.VectorRasterizationOptions = rasterizationOptions;

                image.Save(memoryStream, imageOptions);
                image.Dispose();

                // BmpSize is taken from the stream length, so it matches the length of the array
                // pinned below.
                BmpSize = (int)memoryStream.Length;
            }
            else
            {
                // Unloadable input returns the caller's own pointer with BmpSize 0, so the caller
                // must test BmpSize rather than the returned pointer.
                BmpSize = 0;
                memoryStream.Close();
                memoryStreamCad.Close();
                return lpfile;
            }
            byte[] bytes2 = memoryStream.ToArray();
            memoryStream.Close();
            memoryStreamCad.Close();
            return Pin(bytes2);
        }
        //"equb文件";
        public String equbToImage(IntPtr lpfile, int size)
        {
            string strText = "";

            byte[] bytes1 = new byte[size];
            Marshal.Copy(lpfile, bytes1, 0, size);
            MemoryStream memoryStreamEpub = new MemoryStream(bytes1);
            try
            {
                // The whole book is parsed from the copied bytes; any parse or read error falls to
                // the catch below.
                Epub epub = new Epub(memoryStreamEpub);
                List<NavPoint> toc = epub.TOC;
                // With a table of contents, only the content of its first entry is returned;
                // without one, the whole book's text is returned.
                if(toc.Count>0)
                {
                    strText = toc[0].ContentData.GetContentAsPlainText();
                }
                else
                {
                    strText = epub.GetContentAsPlainText();
                }
            }
            catch (Exception ex)
            {
                memoryStreamEpub.Close();
                // Any failure returns this fixed message in place of book text, so a caller can
                // only tell failure apart by comparing against it.
                return "打开equb文件失败";
            }
            memoryStreamEpub.Close();
            return strText;
        }

        //"PDF转图片";
        public IntPtr pdftoImage(IntPtr lpfile, int size, ref int BmpSize)
        {
            byte[] bytes1 = new byte[size];
            Marshal.Copy(lpfile, bytes1, 0, size);
            MemoryStream memoryStream = new MemoryStream();
            MemoryStream memoryStreamPDF = new MemoryStream(bytes1);
 

            try
            {
                PDFFile file = PDFFile.Open(memoryStreamPDF);
                // Renders page index 0 at 200 dpi, then re-encodes it as JPEG into memoryStream.
                System.Drawing.Image img = file.GetPageImage(0, 200); //set dpi value to 200
                img.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                img.Dispose();
                file.Dispose();
            }
            catch (Exception ex)
            {

            }
            // If opening or rendering threw, memoryStream is still empty, so BmpSize becomes 0 and
            // an empty array is pinned and returned.
            BmpSize = (int)memoryStream.Length;
            byte[] bytes2 = memoryStream.ToArray();
            memoryStream.Close();
            memoryStreamPDF.Close();
            return Pin(bytes2);
        }

        //"word转图片";
        public IntPtr WordBmp(IntPtr lpfile, int size, ref int BmpSize)
        {
            byte[] bytes1 = new byte[size];
            Marshal.Copy(lpfile, bytes1, 0, size);
            MemoryStream memoryStream = new MemoryStream();
            MemoryStream memoryStreamWord = new MemoryStream(bytes1);
            Aspose.Words.Saving.ImageSaveOptions imageSaveOptions = null;
            try
            {
                Aspose.Words.Document doc = new Aspose.Words.Document(memoryStreamWord);

                imageSaveOptions = new Aspose.Words.Saving.ImageSaveOptions(Aspose.Words.SaveFormat.Jpeg);
                // PageIndex 0 limits the output to the first page; without it only one page still
                // fits in the single JPEG stream.
                imageSaveOptions.PageIndex = 0;
                doc.Save(memoryStream, imageSaveOptions);
            }
            catch (Exception ex)
            {

            }
            // On an exception this is 0 and an empty array is pinned, the same empty-result rule
            // as the PDF method.
            BmpSize = (int)memoryStream.Length;
            byte[] bytes2 = memoryStream.ToArray();
            memoryStream.Close();
            memoryStreamWord.Close();
            return Pin(bytes2);
        }

        //"svg转图片";
        public IntPtr SVGBmp(IntPtr lpfile, int size, ref int BmpSize)
        {
            byte[] bytes1 = new byte[size];
            Marshal.Copy(lpfile, bytes1, 0, size);
            MemoryStream memoryStream = new MemoryStream();
            MemoryStream memoryStreamSvg = new MemoryStream(bytes1);
            try
            {
                // The empty string is passed as the document's base location.
                SVGDocument doc = new Aspose.Svg.SVGDocument(memoryStreamSvg, "");


                Aspose.Svg.Rendering.Image.ImageRenderingOptions options = new Aspose.Svg.Rendering.Image.ImageRenderingOptions();
                // This method yields PNG, while the other image methods yield JPEG, so the caller
                // cannot assume one encoding.
                options.Format = Aspose.Svg.Rendering.Image.ImageFormat.Png;
                // The device writes the rendered picture straight into memoryStream when RenderTo
                // runs.
                Aspose.Svg.Rendering.Image.ImageDevice device = new Aspose.Svg.Rendering.Image.ImageDevice(options, memoryStream);
                doc.RenderTo(device);

            }
            catch (Exception ex)
            {

            }
            BmpSize = (int)memoryStream.Length;
            byte[] bytes2 = memoryStream.ToArray();
            memoryStream.Close();
            memoryStreamSvg.Close();
            return Pin(bytes2);
        }

        //"excel转图片";
        public IntPtr ExcelBmp(IntPtr lpfile, int size, ref int BmpSize, bool bIsShowAll = false)
        {
            byte[] bytes1 = new byte[size];
            Marshal.Copy(lpfile, bytes1, 0, size);
            MemoryStream memoryStream = new MemoryStream();
            MemoryStream memoryStreamExcel = new MemoryStream(bytes1);



            try
            {
                // Only the first worksheet is rendered; other sheets are ignored.
                var workbook = new Workbook(memoryStreamExcel);
                //获取工作表
                Worksheet worksheet = workbook.Worksheets[0];


                ImageOrPrintOptions options = new ImageOrPrintOptions();
                options.PageIndex = 0;
                options.ImageType = Aspose.Cells.Drawing.ImageType.Jpeg;
                // With bIsShowAll the whole sheet is laid out on one page, so page 0 holds all of
                // it. Otherwise page 0 is just the first printed page of the sheet.
                if (bIsShowAll)
                    options.OnePagePerSheet = true;
                SheetRender sr = new SheetRender(worksheet, options);
                // Writes page index 0 as a JPEG into memoryStream.
                sr.ToImage(0, memoryStream);


            }
            catch (Exception ex)
            {

            }
            // Empty output after an exception gives BmpSize 0, as in the other render methods.
            BmpSize = (int)memoryStream.Length;
            byte[] bytes2 = memoryStream.ToArray();
            memoryStream.Close();

            return Pin(bytes2);
        }

        /// <summary>
        /// Renders the first slide of a presentation to JPEG. Unlike the other methods, a failure
        /// returns the input pointer.
        /// </summary>
        public IntPtr PPtBmp(IntPtr lpfile, int size, ref int BmpSize)
        {
            byte[] bytes1 = new byte[size];
            Marshal.Copy(lpfile, bytes1, 0, size);
            MemoryStream memoryStream = new MemoryStream();
            MemoryStream memoryStreamPPT = new MemoryStream(bytes1);
           

            try
            {
                Presentation ppt = new Presentation(memoryStreamPPT);

                // A scale of 1 on both axes keeps the thumbnail at the slide's own pixel size; the
                // using block disposes the bitmap after it is saved.
                using (Bitmap thumbnail = ppt.Slides[0].GetThumbnail(1f, 1f))
                    thumbnail.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                ppt.Dispose();
            }
            catch (Exception ex)
            {
                // On failure BmpSize is not assigned, so the caller keeps whatever value it passed
                // in, and the return value is lpfile itself.
                memoryStream.Close();
                memoryStreamPPT.Close();
                return lpfile;
            }
            BmpSize = (int)memoryStream.Length;
            byte[] bytes2 = memoryStream.ToArray();
            memoryStream.Close();
            memoryStreamPPT.Close();
            return Pin(bytes2);
        }

        //pdf文件转图形
        public IntPtr PdfBmp(IntPtr lpfile, int size, ref int BmpSize)
        {
            byte[] bytes1 = new byte[size];
            Marshal.Copy(lpfile, bytes1, 0, size);
            MemoryStream memoryStreamPdf = new MemoryStream(bytes1);
            MemoryStream memoryStreamOut = new MemoryStream();
            try
            {
                // This method renders through Aspose.Pdf, while pdftoImage renders through
                // PDFRender4NET.
                Aspose.Pdf.Document doc = new Aspose.Pdf.Document(memoryStreamPdf);

                Aspose.Pdf.Devices.JpegDevice jpegDevice = new Aspose.Pdf.Devices.JpegDevice();
                // Aspose.Pdf page collections are 1-based, so Pages[1] is the first page.
                jpegDevice.Process(doc.Pages[1],memoryStreamOut);

            }
            catch (Exception ex)
            {

            }
            BmpSize = (int)memoryStreamOut.Length;
            byte[] bytes2 = memoryStreamOut.ToArray();
            memoryStreamOut.Close();
            memoryStreamPdf.Close();
            return Pin(bytes2);
        }

        //判断文档格式;
        public int CheckFileFormat(IntPtr lpfile, int size, bool bIsCanLoadDWG, bool bIsOpenPdf)
        {
            byte[] bytes1 = new byte[size];
            Marshal.Copy(lpfile, bytes1, 0, size);
            MemoryStream memoryStream = new MemoryStream(bytes1);
            Aspose.Words.FileFormatInfo info = null;
            try
            {
                // The Words detector runs first; any exception from it ends detection with -1.
                info = Aspose.Words.FileFormatUtil.DetectFileFormat(memoryStream);
            }
            catch (Exception ex)
            {
                memoryStream.Close();
                return -1;
            }
            int nReturn = -1;
            // Codes 11 to 22 are Word family formats; a macro-enabled document shares 13 with docx.
            // The other codes are 1 for plain text, 5 for DXF, 2 for CAD, 6 for PDF, 3 for
            // spreadsheet and 4 for presentation. Negative values mean the format was not
            // recognised by the probe that was tried.
            switch (info.LoadFormat)
            {
                case Aspose.Words.LoadFormat.Doc:
                    nReturn = 11;
                    break;
                case Aspose.Words.LoadFormat.Dot:
                    nReturn = 12;
                    break;
                case Aspose.Words.LoadFormat.Docx:
                case Aspose.Words.LoadFormat.Docm:
                    nReturn = 13;
                    break;
                case Aspose.Words.LoadFormat.Dotx:
                    nReturn = 14;
                    break;
                case Aspose.Words.LoadFormat.Dotm:
                    nReturn = 15;
                    break;
                case Aspose.Words.LoadFormat.FlatOpc:
                    nReturn = 16;
                    break;
                case Aspose.Words.LoadFormat.Rtf:
                    nReturn = 17;
                    break;
                case Aspose.Words.LoadFormat.Html:
                    nReturn = 18;
                    break;
                case Aspose.Words.LoadFormat.Mhtml:
                    nReturn = 19;
                    break;
                case Aspose.Words.LoadFormat.WordML:
                    nReturn = 20;
                    break;
                case Aspose.Words.LoadFormat.Odt:
                    nReturn = 21;
                    break;
                case Aspose.Words.LoadFormat.Ott:
                    nReturn = 22;
                    break;
                default:
                    nReturn = -1;
                    break;

            }
            // A Word family match returns at once, so the later probes only see non-Word input.
            if(nReturn!=-1 )
            {
                memoryStream.Close();
                return nReturn;
            }
            // Input the Words detector calls plain text is probed again as DXF to split it into
            // code 5 or code 1.
            if (info.LoadFormat == Aspose.Words.LoadFormat.Text)
            {
                netDxf.Header.DxfVersion version = netDxf.Header.DxfVersion.Unknown;
                
                try
                {
                    bool bIsTextDxf = false;

                    // The out flag is filled by the call but not read here; only the returned
                    // version decides the code.
                    version = netDxf.DxfDocument.CheckDxfFileVersion(memoryStream, out bIsTextDxf);
                }
                catch (Exception ex)
                {
                    memoryStream.Close();
                    // A DXF probe that throws still counts as plain text, not as an unknown
                    // format.
                    return 1;
                }
                memoryStream.Close();
                if (version != netDxf.Header.DxfVersion.Unknown)
                {
                    memoryStream.Close();
                    return 5;
                }
                else
                {
                    memoryStream.Close();
                    return 1;
                }
            }

            // The flags choose exactly one further probe, and bIsCanLoadDWG wins over bIsOpenPdf.
            // For example, with both flags true a PDF gets -2, because only the CAD probe runs.
            if(bIsCanLoadDWG)
            {
                // A successful CAD probe gives 2; a failed one gives -2 without trying any other
                // format.
                if (Aspose.CAD.Image.CanLoad(memoryStream))
                {
                    memoryStream.Close();
                    return 2;
                }
                else
                    return -2;
            }
            else if(bIsOpenPdf)
            {

                try
                {
                    // Opening the PDF just tests that it parses; the file is disposed at once and
                    // only the code 6 is kept.
                    PDFFile file = PDFFile.Open(memoryStream);
                    file.Dispose();
                    return 6;
                }
                catch (Exception ex)
                {
                    // -6 reports a failed PDF probe, separate from the -1 of other paths.
                    return -6;
                }

            }
            else
            {
                // Without either flag, the input is tried as a spreadsheet first, then as a
                // presentation.
                Aspose.Cells.FileFormatInfo infoCell;
                try
                {
                    infoCell = Aspose.Cells.FileFormatUtil.DetectFileFormat(memoryStream);
                }
                catch (Exception ex)
                {
                    memoryStream.Close();
                    return -1;
                }
                // Zero means an accepted spreadsheet format; any other detected format sets -1 and
                // falls through to the presentation probe.
                int iCellReturn = 0;
                switch (infoCell.LoadFormat)
                {
                    case Aspose.Cells.LoadFormat.Csv:
                    case Aspose.Cells.LoadFormat.Excel97To2003:
                    case Aspose.Cells.LoadFormat.Xlsx:
                    case Aspose.Cells.LoadFormat.TabDelimited:
                    case Aspose.Cells.LoadFormat.Html:
                    case Aspose.Cells.LoadFormat.MHtml:
                    case Aspose.Cells.LoadFormat.Ods:
                    case Aspose.Cells.LoadFormat.SpreadsheetML:
                    case Aspose.Cells.LoadFormat.Xlsb:
                    case Aspose.Cells.LoadFormat.Fods:
                    case Aspose.Cells.LoadFormat.Sxc:
                        break;
                    default:
                        iCellReturn = -1;
                        break;
                }
                if (iCellReturn == 0)
                {
                    memoryStream.Close();
                    // Every listed spreadsheet format, including CSV and tab-delimited text, maps
                    // to the single code 3.
                    return 3;
                }
                //判断PPT
                try
                {
                    // Full loading serves as the presentation probe: success gives 4, and any
                    // exception gives -1.
                    Presentation p = new Aspose.Slides.Presentation(memoryStream);
                    p.Dispose();
                }
                catch (Exception ex)
                {
                    return -1;
                }
                return 4;
            }
        }
        //判断文档格式是否为文本,返回1是文本（dxf），2是html，-1为未知格式，其他返回0;
        public int CheckFileText(IntPtr lpfile, int size)
        {
            byte[] bytes1 = new byte[size];
            Marshal.Copy(lpfile, bytes1, 0, size);
            MemoryStream memoryStream = new MemoryStream(bytes1);
            Aspose.Words.FileFormatInfo info = null;
            try
            {
                // The same detector as in CheckFileFormat, but only text and HTML are told apart
                // here.
                info = Aspose.Words.FileFormatUtil.DetectFileFormat(memoryStream);
            }
            catch (Exception ex)
            {
                memoryStream.Close();
                return -1;
            }
            memoryStream.Close();
            // Unknown formats and detector exceptions both give -1.
            if (info.LoadFormat == Aspose.Words.LoadFormat.Unknown)
                return -1;
            if (info.LoadFormat == Aspose.Words.LoadFormat.Text)
            {
                return 1;
            }

            if (info.LoadFormat == Aspose.Words.LoadFormat.Html)
            {
                return 2;
            }
            // Any other recognised format gives 0. For example, a docx is detected as Docx and
            // returns 0.
            return 0;

        }
    }

}
