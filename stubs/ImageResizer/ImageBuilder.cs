// Stand-in for the ImageResizer package (not served by the package registry): only what the
// plug-in calls. System.Drawing does the resizing; the result is written as a JPEG.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace ImageResizer
{
    public enum ScaleMode { Both }

    public class ResizeSettings
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public ScaleMode Scale { get; set; }
        public int Quality { get; set; }
    }

    public class ImageBuilder
    {
        public static ImageBuilder Current { get; } = new ImageBuilder();

        /// <summary>Resizes the source image to the settings' size and writes it to dest as a JPEG.</summary>
        public void Build(object source, Stream dest, ResizeSettings settings)
        {
            var image = (Image)source;
            using (var result = new Bitmap(settings.Width, settings.Height))
            {
                using (var graphics = Graphics.FromImage(result))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.Clear(Color.White);
                    graphics.DrawImage(image, 0, 0, settings.Width, settings.Height);
                }
                var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                var parameters = new EncoderParameters(1);
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)(settings.Quality > 0 ? settings.Quality : 90));
                result.Save(dest, jpeg, parameters);
            }
        }
    }
}
