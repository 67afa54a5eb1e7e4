// Stand-in for Aspose.Words (a paid document library): the format told from the bytes, and a
// WordprocessingML package or plain text drawn as A4 pages at 96 dpi.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using StandIns;

namespace Aspose.Words
{
    public enum LoadFormat { Unknown, Doc, Dot, Docx, Docm, Dotx, Dotm, FlatOpc, Rtf, Html, Mhtml, WordML, Odt, Ott, Text }

    public enum SaveFormat { Jpeg }

    public class FileFormatInfo
    {
        public LoadFormat LoadFormat { get; internal set; }
    }

    public static class FileFormatUtil
    {
        public static FileFormatInfo DetectFileFormat(Stream stream) =>
            new FileFormatInfo { LoadFormat = Detect(Render.Peek(stream)) };

        internal static LoadFormat Detect(byte[] bytes)
        {
            if (Render.HasOle2Stream(bytes, "WordDocument"))
                return LoadFormat.Doc;
            using (var zip = Render.Zip(bytes))
                if (zip != null)
                {
                    string types = Render.Text(zip, "[Content_Types].xml") ?? "";
                    string mimetype = Render.Text(zip, "mimetype");
                    if (types.Contains("wordprocessingml.document.main+xml"))
                        return LoadFormat.Docx;
                    if (types.Contains("ms-word.document.macroEnabled.main+xml"))
                        return LoadFormat.Docm;
                    if (types.Contains("wordprocessingml.template.main+xml"))
                        return LoadFormat.Dotx;
                    if (types.Contains("ms-word.template.macroEnabledTemplate.main+xml"))
                        return LoadFormat.Dotm;
                    if (mimetype == "application/vnd.oasis.opendocument.text")
                        return LoadFormat.Odt;
                    if (mimetype == "application/vnd.oasis.opendocument.text-template")
                        return LoadFormat.Ott;
                    return LoadFormat.Unknown;
                }
            if (bytes.Length == 0 || bytes.Any(b => b < 0x20 && b != '\t' && b != '\n' && b != '\r' && b != '\f'))
                return LoadFormat.Unknown;
            string text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            if (text.StartsWith(@"{\rtf"))
                return LoadFormat.Rtf;
            if (text.StartsWith("<") && text.Contains("<pkg:package"))
                return LoadFormat.FlatOpc;
            if (text.StartsWith("<") && text.Contains("<w:wordDocument"))
                return LoadFormat.WordML;
            if (Regex.IsMatch(text, @"^content-type:\s*multipart/related", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                return LoadFormat.Mhtml;
            if (Regex.IsMatch(text, @"^(<!--[\s\S]*?-->\s*)?<(!doctype\s+html|html)\b", RegexOptions.IgnoreCase))
                return LoadFormat.Html;
            return LoadFormat.Text;
        }
    }

    public class Document
    {
        readonly List<string> paragraphs = new List<string>();

        /// <summary>
        /// Only plain text and WordprocessingML packages load. Doc, Rtf, Html, Odt and the other
        /// detected formats throw here, while Aspose.Words opens them.
        /// </summary>
        public Document(Stream stream)
        {
            byte[] bytes = Render.Peek(stream);
            LoadFormat format = FileFormatUtil.Detect(bytes);
            if (format == LoadFormat.Text)
            {
                paragraphs.AddRange(Encoding.UTF8.GetString(bytes).Split('\n').Select(line => line.TrimEnd('\r')));
            }
            else if (format == LoadFormat.Docx || format == LoadFormat.Docm || format == LoadFormat.Dotx || format == LoadFormat.Dotm)
            {
                XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                using (var zip = Render.Zip(bytes))
                    paragraphs.AddRange(Render.Xml(zip, "word/document.xml").Descendants(w + "p")
                        .Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value))));
            }
            else
            {
                throw new NotSupportedException("This stand-in reads WordprocessingML packages and plain text only: " + format);
            }
        }

        /// <summary>
        /// Paragraphs are drawn as unformatted text, and the page is always JPEG because
        /// ImageSaveOptions discards the format it is given. Aspose.Words lays out the document
        /// with its formatting and writes the requested format.
        /// </summary>
        public void Save(Stream stream, Saving.ImageSaveOptions saveOptions)
        {
            using (var page = Render.Page(Render.A4Width, Render.A4Height, out var graphics))
            {
                Render.DrawText(graphics, paragraphs, saveOptions.PageIndex, Render.A4Width, Render.A4Height);
                page.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }
    }
}

namespace Aspose.Words.Saving
{
    public class ImageSaveOptions
    {
        public ImageSaveOptions(SaveFormat saveFormat)
        {
        }

        public int PageIndex { get; set; }
    }
}
