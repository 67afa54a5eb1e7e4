// Stand-in for eBdb.EpubReader (not on NuGet): VersOne.Epub reads the book, and its navigation
// entries and reading order come back as plain text.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using VersOne.Epub;

namespace eBdb.EpubReader
{
    public class Epub
    {
        readonly EpubBook book;

        public Epub(Stream stream)
        {
            book = VersOne.Epub.EpubReader.ReadBook(stream);
            TOC = (book.Navigation ?? new List<EpubNavigationItem>())
                .Select(item => new NavPoint { ContentData = new ContentData { Content = item.HtmlContentFile?.Content } }).ToList();
        }

        public List<NavPoint> TOC { get; }

        public string GetContentAsPlainText() =>
            string.Join("\n", book.ReadingOrder.Select(file => new ContentData { Content = file.Content }.GetContentAsPlainText()));
    }

    public class NavPoint
    {
        public ContentData ContentData { get; internal set; }
    }

    public class ContentData
    {
        internal string Content;

        // The body's text, a line a block, with entities decoded.
        public string GetContentAsPlainText()
        {
            string text = Regex.Replace(Content ?? "", @"<(head|script|style)\b[\s\S]*?</\1>", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<(br|/p|/div|/h\d|/li)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
            return string.Join("\n", text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));
        }
    }
}
