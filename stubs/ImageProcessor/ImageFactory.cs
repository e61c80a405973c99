// Stand-in for the ImageProcessor library (not served by NuGet): only the members that
// src/ImageTools.cs and src/XControllerImages.cs call, done with System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using ImageProcessor.Imaging;
using ImageProcessor.Imaging.Formats;
using ImageProcessor.Imaging.MetaData;

namespace ImageProcessor
{
    /// <summary>
    /// Holds one picture, always as a Bitmap of its own, and applies the processing steps to it.
    /// </summary>
    public class ImageFactory : IDisposable
    {
        private int? quality;

        /// <summary>
        /// No EXIF metadata is written to saved files, so preserveExifData takes no effect.
        /// </summary>
        public ImageFactory(bool preserveExifData)
        {
        }

        public Image Image { get; private set; }

        public Dictionary<int, PropertyItem> ExifPropertyItems { get; } = new Dictionary<int, PropertyItem>();

        public ISupportedImageFormat CurrentImageFormat { get; private set; }

        /// <summary>
        /// Copies the picture out of the file, so the file stays free to delete. The file is
        /// opened by path because libgdiplus reads EXIF property items only from files.
        /// </summary>
        public ImageFactory Load(string imagePath)
        {
            using (var image = Image.FromFile(imagePath))
            {
                return Load(image);
            }
        }

        public ImageFactory Load(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            using (var image = Image.FromStream(stream))
            {
                return Load(image);
            }
        }

        /// <summary>
        /// Takes a copy, so the caller's image is never touched by the factory.
        /// </summary>
        public ImageFactory Load(Image image)
        {
            ExifPropertyItems.Clear();
            foreach (var item in image.PropertyItems)
            {
                ExifPropertyItems[item.Id] = item;
            }

            // A picture drawn in memory has no file format; it is carried as JPEG.
            var format = image.RawFormat;
            var otherFormats = new[] { ImageFormat.Png, ImageFormat.Bmp, ImageFormat.Gif };
            CurrentImageFormat = otherFormats.Contains(format) ? new LoadedImageFormat(format) : new JpegFormat();

            Replace(CopyResolution(new Bitmap(image), image));
            return this;
        }

        public ImageFactory Resize(ResizeLayer resizeLayer)
        {
            double ratio = Math.Min((double)resizeLayer.Size.Width / Image.Width, (double)resizeLayer.Size.Height / Image.Height);
            if (ratio == 1 || (resizeLayer.ResizeMode == ResizeMode.Min && ratio > 1))
            {
                return this;
            }

            int width = Math.Max(1, (int)Math.Round(Image.Width * ratio));
            int height = Math.Max(1, (int)Math.Round(Image.Height * ratio));
            Replace(Paint(width, height, Color.Transparent));
            return this;
        }

        /// <summary>
        /// Paints the colour behind the picture, so its transparent parts take it.
        /// </summary>
        public ImageFactory BackgroundColor(Color color)
        {
            Replace(Paint(Image.Width, Image.Height, color));
            return this;
        }

        /// <summary>
        /// The JPEG quality, from 1 to 100, that later saves use.
        /// </summary>
        public ImageFactory Quality(int percentage)
        {
            quality = percentage;
            return this;
        }

        public ImageFactory Resolution(int horizontal, int vertical, PropertyTagResolutionUnit unit)
        {
            float toInch = unit == PropertyTagResolutionUnit.Cm ? 2.54f : 1f;
            ((Bitmap)Image).SetResolution(horizontal * toInch, vertical * toInch);
            return this;
        }

        public ImageFactory Format(ISupportedImageFormat format)
        {
            CurrentImageFormat = format;
            return this;
        }

        public ImageFactory Save(string filePath)
        {
            using (var stream = File.Create(filePath))
            {
                return Save(stream);
            }
        }

        /// <summary>
        /// Encodes the picture in CurrentImageFormat, JPEG with the quality set.
        /// </summary>
        public ImageFactory Save(Stream stream)
        {
            var format = CurrentImageFormat.ImageFormat;
            if (format.Equals(ImageFormat.Jpeg) && quality.HasValue)
            {
                var encoder = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == format.Guid);
                using (var parameters = new EncoderParameters(1))
                {
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality.Value);
                    Image.Save(stream, encoder, parameters);
                }
            }
            else
            {
                Image.Save(stream, format);
            }
            return this;
        }

        /// <summary>
        /// Releases the factory itself and leaves Image alone: its callers dispose it.
        /// </summary>
        public void Dispose()
        {
            ExifPropertyItems.Clear();
        }

        private Bitmap Paint(int width, int height, Color background)
        {
            var painted = CopyResolution(new Bitmap(width, height), Image);
            using (var graphics = Graphics.FromImage(painted))
            {
                graphics.Clear(background);
                graphics.DrawImage(Image, new Rectangle(0, 0, width, height));
            }
            return painted;
        }

        /// <summary>
        /// Gives the bitmap the source's resolution, where the source has one.
        /// </summary>
        private static Bitmap CopyResolution(Bitmap bitmap, Image source)
        {
            if (source.HorizontalResolution > 0 && source.VerticalResolution > 0)
            {
                bitmap.SetResolution(source.HorizontalResolution, source.VerticalResolution);
            }
            return bitmap;
        }

        private void Replace(Image image)
        {
            Image?.Dispose();
            Image = image;
        }
    }
}
