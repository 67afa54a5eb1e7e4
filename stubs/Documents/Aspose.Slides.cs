// Stand-in for Aspose.Slides (a paid presentation library): a pptx's slide size and slides, in
// presentation order with their text, drawn as thumbnails.
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using StandIns;

namespace Aspose.Slides
{
    public class Presentation : System.IDisposable
    {
        /// <summary>
        /// Only a pptx package is read, and any other input throws, whereas Aspose.Slides also
        /// opens ppt and odp files.
        /// </summary>
        public Presentation(Stream stream)
        {
            XNamespace p = "http://schemas.openxmlformats.org/presentationml/2006/main";
            XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
            XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            using (var zip = Render.Zip(Render.Peek(stream)))
            {
                XDocument presentation = Render.Xml(zip, "ppt/presentation.xml") ?? throw new InvalidDataException("Not a presentation.");
                XElement size = presentation.Descendants(p + "sldSz").First();
                var targets = Render.Xml(zip, "ppt/_rels/presentation.xml.rels").Root.Elements()
                    .ToDictionary(relation => (string)relation.Attribute("Id"), relation => (string)relation.Attribute("Target"));
                foreach (XElement id in presentation.Descendants(p + "sldId"))
                {
                    string target = targets[(string)id.Attribute(r + "id")];
                    XDocument slide = Render.Xml(zip, target.StartsWith("/") ? target.Substring(1) : "ppt/" + target);
                    // 9525 EMU to a pixel at 96 dpi.
                    Slides.Add(new Slide
                    {
                        Width = (int)((long)size.Attribute("cx") / 9525),
                        Height = (int)((long)size.Attribute("cy") / 9525),
                        Paragraphs = slide.Descendants(a + "p").Select(paragraph => string.Concat(paragraph.Descendants(a + "t").Select(t => t.Value))).ToList(),
                    });
                }
            }
        }

        public List<Slide> Slides { get; } = new List<Slide>();

        public void Dispose() => Slides.Clear();
    }

    public class Slide
    {
        internal int Width, Height;
        internal List<string> Paragraphs;

        /// <summary>
        /// The thumbnail shows only the slide's paragraphs as text, without the pictures, shapes
        /// and layout that Aspose.Slides draws.
        /// </summary>
        public Bitmap GetThumbnail(float scaleX, float scaleY)
        {
            Bitmap thumbnail = Render.Page((int)(Width * scaleX), (int)(Height * scaleY), out Graphics graphics);
            graphics.ScaleTransform(scaleX, scaleY);
            Render.DrawText(graphics, Paragraphs, 0, Width, Height);
            return thumbnail;
        }
    }
}
