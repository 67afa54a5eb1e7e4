// Stand-in for Aspose.Cells (a paid spreadsheet library): the format told from the bytes, the
// cells read by ExcelDataReader, and a sheet drawn as a grid with its text.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using ExcelDataReader;
using StandIns;

namespace Aspose.Cells
{
    public enum LoadFormat { Unknown, Csv, Excel97To2003, Xlsx, TabDelimited, Html, MHtml, Ods, SpreadsheetML, Xlsb, Fods, Sxc }

    public class FileFormatInfo
    {
        public LoadFormat LoadFormat { get; internal set; }
    }

    public static class FileFormatUtil
    {
        /// <summary>
        /// Only Excel97To2003, Xlsx, Xlsb and Ods are ever reported; CSV, HTML and the other
        /// formats come back as Unknown. Aspose.Cells tells those formats apart.
        /// </summary>
        public static FileFormatInfo DetectFileFormat(Stream stream)
        {
            byte[] bytes = Render.Peek(stream);
            var info = new FileFormatInfo();
            if (Render.HasOle2Stream(bytes, "Workbook", "Book"))
                info.LoadFormat = LoadFormat.Excel97To2003;
            using (var zip = Render.Zip(bytes))
                if (zip?.GetEntry("xl/workbook.xml") != null)
                    info.LoadFormat = LoadFormat.Xlsx;
                else if (zip?.GetEntry("xl/workbook.bin") != null)
                    info.LoadFormat = LoadFormat.Xlsb;
                else if (Render.Text(zip, "mimetype") == "application/vnd.oasis.opendocument.spreadsheet")
                    info.LoadFormat = LoadFormat.Ods;
            return info;
        }
    }

    public class Workbook
    {
        public Workbook(Stream stream)
        {
            byte[] bytes = Render.Peek(stream);
            using (var input = new MemoryStream(bytes))
            using (IExcelDataReader reader = Render.IsZip(bytes) || Render.IsOle2(bytes) ? ExcelReaderFactory.CreateReader(input) : ExcelReaderFactory.CreateCsvReader(input))
                do
                {
                    var sheet = new Worksheet();
                    while (reader.Read())
                        sheet.Rows.Add(Enumerable.Range(0, reader.FieldCount)
                            .Select(column => Convert.ToString(reader.GetValue(column), CultureInfo.InvariantCulture)).ToArray());
                    Worksheets.Add(sheet);
                } while (reader.NextResult());
        }

        public List<Worksheet> Worksheets { get; } = new List<Worksheet>();
    }

    public class Worksheet
    {
        internal readonly List<string[]> Rows = new List<string[]>();
    }
}

namespace Aspose.Cells.Drawing
{
    public enum ImageType { Jpeg }
}

namespace Aspose.Cells.Rendering
{
    public class ImageOrPrintOptions
    {
        public int PageIndex { get; set; }
        public Drawing.ImageType ImageType { get; set; }
        public bool OnePagePerSheet { get; set; }
    }

    public class SheetRender
    {
        const int ColumnWidth = 64, RowHeight = 20;
        readonly Worksheet sheet;
        readonly ImageOrPrintOptions options;

        public SheetRender(Worksheet worksheet, ImageOrPrintOptions options)
        {
            sheet = worksheet;
            this.options = options;
        }

        // An A4 page holds the rows and columns that fit in it, and pages follow one another down
        // the rows; with OnePagePerSheet one image holds the whole used range.
        public void ToImage(int pageIndex, Stream stream)
        {
            // Every column is 64 pixels wide and every row 20 high, and values are drawn as plain
            // text. Aspose.Cells uses the sheet's own widths, heights and formatting. ImageType is
            // never read, so the result is always JPEG.
            int rows = sheet.Rows.Count, columns = sheet.Rows.Select(row => row.Length).DefaultIfEmpty(0).Max();
            int width = Render.A4Width, height = Render.A4Height, first = 0;
            if (options.OnePagePerSheet)
            {
                width = 2 * Render.Margin + columns * ColumnWidth + 1;
                height = 2 * Render.Margin + rows * RowHeight + 1;
            }
            else
            {
                int pageRows = (height - 2 * Render.Margin) / RowHeight;
                columns = Math.Min(columns, (width - 2 * Render.Margin) / ColumnWidth);
                first = (options.PageIndex + pageIndex) * pageRows;
                rows = Math.Max(0, Math.Min(rows - first, pageRows));
            }
            using (var page = Render.Page(width, height, out var graphics))
            {
                for (int row = 0; row < rows; row++)
                    for (int column = 0; column < columns; column++)
                    {
                        var cell = new Rectangle(Render.Margin + column * ColumnWidth, Render.Margin + row * RowHeight, ColumnWidth, RowHeight);
                        graphics.DrawRectangle(Pens.Gray, cell);
                        string[] values = sheet.Rows[first + row];
                        if (column < values.Length)
                            graphics.DrawString(values[column], Render.TextFont, Brushes.Black, cell);
                    }
                page.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }
    }
}
