// Shared by the document library stand-ins: reading the input's bytes without moving the stream,
// OLE2 and zip probes, and drawing text, PDF words and shapes on white pages.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace StandIns
{
    internal static class Render
    {
        // A4 at 96 dpi, with half-inch margins.
        internal const int A4Width = 794, A4Height = 1123, Margin = 48;
        internal static readonly Font TextFont = new Font(FontFamily.GenericSansSerif, 14f, GraphicsUnit.Pixel);

        // The stream's bytes from its position; the position is left where it was.
        internal static byte[] Peek(Stream stream)
        {
            long position = stream.Position;
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            stream.Position = position;
            return copy.ToArray();
        }

        // An OLE2 compound file whose directory (128-byte entries after the 512-byte header)
        // names the stream.
        internal static bool HasOle2Stream(byte[] bytes, params string[] names)
        {
            if (!IsOle2(bytes))
                return false;
            // Every 128-byte slot after the header is taken as a directory entry and matched on
            // its name bytes and the length at 0x40. The directory's own sector chain is not
            // followed, as a full OLE2 reader would do.
            for (int entry = 512; entry + 128 <= bytes.Length; entry += 128)
                foreach (string name in names)
                {
                    byte[] wanted = Encoding.Unicode.GetBytes(name + "\0");
                    if (BitConverter.ToUInt16(bytes, entry + 0x40) == wanted.Length
                        && new ArraySegment<byte>(bytes, entry, wanted.Length).SequenceEqual(wanted))
                        return true;
                }
            return false;
        }

        internal static bool IsOle2(byte[] bytes) => bytes.Length >= 512 && BitConverter.ToUInt64(bytes, 0) == 0xE11AB1A1E011CFD0;

        internal static bool IsZip(byte[] bytes) => bytes.Length > 4 && bytes[0] == 'P' && bytes[1] == 'K' && bytes[2] == 3 && bytes[3] == 4;

        internal static ZipArchive Zip(byte[] bytes) => IsZip(bytes) ? new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read) : null;

        internal static string Text(ZipArchive zip, string name)
        {
            ZipArchiveEntry entry = zip?.GetEntry(name);
            if (entry == null)
                return null;
            using (var reader = new StreamReader(entry.Open()))
                return reader.ReadToEnd();
        }

        internal static XDocument Xml(ZipArchive zip, string name)
        {
            string text = Text(zip, name);
            return text == null ? null : XDocument.Parse(text);
        }

        internal static Bitmap Page(int width, int height, out Graphics graphics)
        {
            var bitmap = new Bitmap(Math.Max(1, width), Math.Max(1, height));
            graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.White);
            return bitmap;
        }

        // The paragraphs wrapped to the width, and the lines of page pageIndex drawn.
        internal static void DrawText(Graphics graphics, IEnumerable<string> paragraphs, int pageIndex, int width, int height)
        {
            var lines = new List<string>();
            foreach (string paragraph in paragraphs)
            {
                string line = "";
                foreach (string word in paragraph.Split(' '))
                {
                    string longer = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && graphics.MeasureString(longer, TextFont).Width > width - 2 * Margin)
                    {
                        lines.Add(line);
                        longer = word;
                    }
                    line = longer;
                }
                lines.Add(line);
            }
            int perPage = Math.Max(1, (height - 2 * Margin) / TextFont.Height);
            int y = Margin;
            foreach (string line in lines.Skip(pageIndex * perPage).Take(perPage))
            {
                graphics.DrawString(line, TextFont, Brushes.Black, Margin, y);
                y += TextFont.Height;
            }
        }

        // A PDF page at dpi, its words drawn in their boxes.
        internal static Bitmap PdfPage(UglyToad.PdfPig.Content.Page page, float dpi)
        {
            // Only the words' text is drawn, in a generic sans-serif font sized to each box's
            // height. Images, paths and embedded fonts are not rendered as a PDF renderer would
            // render them.
            float scale = dpi / 72f;
            Bitmap bitmap = Page((int)(page.Width * scale), (int)(page.Height * scale), out Graphics graphics);
            foreach (var word in page.GetWords())
            {
                var box = word.BoundingBox;
                using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(1f, (float)box.Height * scale), GraphicsUnit.Pixel))
                    graphics.DrawString(word.Text, font, Brushes.Black, (float)box.Left * scale, (float)(page.Height - box.Top) * scale);
            }
            return bitmap;
        }
    }
}
