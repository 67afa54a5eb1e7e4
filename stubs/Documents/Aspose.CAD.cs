// Stand-ins for Aspose.CAD (a paid CAD library) and netDxf (not on NuGet): an ASCII DXF's LINE,
// LWPOLYLINE, CIRCLE and ARC entities fitted into the page and drawn. A DWG, which no served
// package reads, is drawn as a blank page: a plain stand-in for a CAD system.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using StandIns;

namespace Aspose.CAD
{
    public class Image : IDisposable
    {
        readonly List<PointF[]> shapes = new List<PointF[]>();

        public static bool CanLoad(Stream stream)
        {
            string text = Encoding.ASCII.GetString(Render.Peek(stream));
            return Regex.IsMatch(text, @"^AC10\d\d") || Regex.IsMatch(text, @"^\s*0\r?\n\s*SECTION\s*\n");
        }

        /// <summary>
        /// Any entity type other than the four named above yields no shape here. Aspose.CAD, by
        /// contrast, also draws text, hatches, inserts and other entities.
        /// </summary>
        public static Image Load(Stream stream)
        {
            var image = new Image();
            string[] lines = Encoding.ASCII.GetString(Render.Peek(stream)).Split('\n').Select(line => line.Trim()).ToArray();
            bool inEntities = false;
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                if (lines[i] != "0")
                    continue;
                if (lines[i + 1] == "ENDSEC")
                    inEntities = false;
                else if (lines[i + 1] == "SECTION")
                    inEntities = i + 3 < lines.Length && lines[i + 3] == "ENTITIES";
                if (!inEntities)
                    continue;
                var groups = new List<KeyValuePair<string, double>>();
                for (int j = i + 2; j + 1 < lines.Length && lines[j] != "0"; j += 2)
                    if (double.TryParse(lines[j + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                        groups.Add(new KeyValuePair<string, double>(lines[j], value));
                image.Add(lines[i + 1], groups);
            }
            return image;
        }

        public void Dispose() => shapes.Clear();

        void Add(string type, List<KeyValuePair<string, double>> groups)
        {
            double Value(string code) => groups.FirstOrDefault(group => group.Key == code).Value;
            if (type == "LINE")
                shapes.Add(new[] { new PointF((float)Value("10"), (float)Value("20")), new PointF((float)Value("11"), (float)Value("21")) });
            else if (type == "CIRCLE")
                shapes.Add(Arc(Value("10"), Value("20"), Value("40"), 0, 360));
            else if (type == "ARC")
                shapes.Add(Arc(Value("10"), Value("20"), Value("40"), Value("50"), Value("51")));
            else if (type == "LWPOLYLINE")
            {
                var xs = groups.Where(group => group.Key == "10").Select(group => group.Value).ToList();
                var ys = groups.Where(group => group.Key == "20").Select(group => group.Value).ToList();
                var points = xs.Zip(ys, (x, y) => new PointF((float)x, (float)y)).ToList();
                // Bit 1 of group 70 closes the polyline.
                if (((int)Value("70") & 1) != 0 && points.Count > 0)
                    points.Add(points[0]);
                shapes.Add(points.ToArray());
            }
        }

        // Counter-clockwise from start to end, in degrees.
        static PointF[] Arc(double x, double y, double radius, double start, double end)
        {
            double sweep = end - start <= 0 ? end - start + 360 : end - start;
            return Enumerable.Range(0, 73).Select(step => (start + sweep * step / 72) * Math.PI / 180)
                .Select(angle => new PointF((float)(x + radius * Math.Cos(angle)), (float)(y + radius * Math.Sin(angle)))).ToArray();
        }

        /// <summary>
        /// The output is always JPEG, whatever options type is passed. Aspose.CAD instead picks the
        /// format from the options class, for example PNG for PngOptions.
        /// </summary>
        public void Save(Stream stream, ImageOptions.ImageOptionsBase options)
        {
            int width = (int)options.VectorRasterizationOptions.PageWidth, height = (int)options.VectorRasterizationOptions.PageHeight;
            using (Bitmap page = Render.Page(width, height, out Graphics graphics))
            {
                var points = shapes.SelectMany(shape => shape).ToList();
                if (points.Count > 0)
                {
                    float left = points.Min(p => p.X), bottom = points.Min(p => p.Y);
                    float scale = Math.Min((width - 20) / Math.Max(1e-6f, points.Max(p => p.X) - left),
                        (height - 20) / Math.Max(1e-6f, points.Max(p => p.Y) - bottom));
                    // Drawing Y runs up, the page's down.
                    foreach (PointF[] shape in shapes.Where(shape => shape.Length > 1))
                        graphics.DrawLines(Pens.Black, shape.Select(p => new PointF(10 + (p.X - left) * scale, height - 10 - (p.Y - bottom) * scale)).ToArray());
                }
                page.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }
    }
}

namespace Aspose.CAD.ImageOptions
{
    public class CadRasterizationOptions
    {
        public float PageWidth { get; set; }
        public float PageHeight { get; set; }
    }

    public class ImageOptionsBase
    {
        public CadRasterizationOptions VectorRasterizationOptions { get; set; }
    }

    public class JpegOptions : ImageOptionsBase
    {
    }
}

namespace netDxf
{
    public class DxfDocument
    {
        // The header's $ACADVER, in a text or a binary DXF.
        public static Header.DxfVersion CheckDxfFileVersion(Stream stream, out bool isBinary)
        {
            string text = Encoding.ASCII.GetString(Render.Peek(stream));
            isBinary = text.StartsWith("AutoCAD Binary DXF\r\n\x1a\0");
            Match version = Regex.Match(text, @"\$ACADVER[\s\S]{0,16}?(AC10\d\d)");
            return version.Success && Enum.TryParse(version.Groups[1].Value, out Header.DxfVersion found) ? found : Header.DxfVersion.Unknown;
        }
    }
}

namespace netDxf.Header
{
    public enum DxfVersion { Unknown, AC1009, AC1012, AC1014, AC1015, AC1018, AC1021, AC1024, AC1027, AC1032 }
}
