// Stand-in for Aspose.Svg (a paid SVG library): the Svg package renders the document to a Bitmap,
// written to the device's stream.
using System.Drawing;
using System.IO;

namespace Aspose.Svg
{
    public class SVGDocument : Dom.Document
    {
        /// <summary>
        /// baseUri is ignored here, whereas Aspose.Svg resolves relative references against it.
        /// </summary>
        public SVGDocument(Stream stream, string baseUri)
        {
            Content = global::Svg.SvgDocument.Open<global::Svg.SvgDocument>(stream);
        }
    }
}

namespace Aspose.Svg.Dom
{
    public class Document
    {
        internal global::Svg.SvgDocument Content;

        public void RenderTo(Rendering.IDevice device)
        {
            using (Bitmap picture = Content.Draw())
                ((Rendering.Image.ImageDevice)device).Write(picture);
        }
    }
}

namespace Aspose.Svg.Rendering
{
    public interface IDevice
    {
    }
}

namespace Aspose.Svg.Rendering.Image
{
    public enum ImageFormat { Png }

    public class ImageRenderingOptions
    {
        public ImageFormat Format { get; set; }
    }

    public class ImageDevice : IDevice
    {
        readonly Stream stream;

        public ImageDevice(ImageRenderingOptions options, Stream stream)
        {
            this.stream = stream;
        }

        internal void Write(Bitmap picture) => picture.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
    }
}
