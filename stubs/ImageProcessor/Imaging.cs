// Stand-in for the ImageProcessor library (not served by NuGet): only the members that
// src/ImageTools.cs and src/XControllerImages.cs call, done with System.Drawing.
using System.Drawing;

namespace ImageProcessor.Imaging
{
    /// <summary>
    /// Max fits the picture inside the layer's size keeping its aspect ratio; Min does the same
    /// but never enlarges a picture that already fits.
    /// </summary>
    public enum ResizeMode
    {
        Max,
        Min
    }

    public class ResizeLayer
    {
        public ResizeLayer(Size size, ResizeMode resizeMode)
        {
            Size = size;
            ResizeMode = resizeMode;
        }

        public Size Size { get; }
        public ResizeMode ResizeMode { get; }
    }
}

namespace ImageProcessor.Imaging.MetaData
{
    /// <summary>
    /// The EXIF values of the resolution unit.
    /// </summary>
    public enum PropertyTagResolutionUnit
    {
        Inch = 2,
        Cm = 3
    }
}

namespace ImageProcessor.Imaging.Formats
{
    public interface ISupportedImageFormat
    {
        System.Drawing.Imaging.ImageFormat ImageFormat { get; }
    }

    public class JpegFormat : ISupportedImageFormat
    {
        public System.Drawing.Imaging.ImageFormat ImageFormat => System.Drawing.Imaging.ImageFormat.Jpeg;
    }

    /// <summary>
    /// Carries the format of a loaded PNG, BMP or GIF picture.
    /// </summary>
    public class LoadedImageFormat : ISupportedImageFormat
    {
        public LoadedImageFormat(System.Drawing.Imaging.ImageFormat imageFormat)
        {
            ImageFormat = imageFormat;
        }

        public System.Drawing.Imaging.ImageFormat ImageFormat { get; }
    }
}
