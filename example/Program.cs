using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Tools;
using ImageMagick;
using System;
using System.IO;

namespace Gartetix.GartetixX.ImageHandling.Example
{
    /// <summary>
    /// Imports a picture into a ReportItemImage and writes its stored picture as a JPEG file.
    /// </summary>
    internal class Program
    {
        private static int Main(string[] aArgs)
        {
            if (aArgs.Length != 2)
            {
                Console.WriteLine("Usage: mono Example.exe <picture> <output.jpg>");
                return 2;
            }
            // Under Mono, Magick.NET's native library has to be loaded before System.Drawing
            // loads libgdiplus.
            MagickNET.Initialize();

            // As the program does at sign-in.
            var lEnvironment = new CurrentUserEnvironment { CurrentUser = new User { UserID = 1 } };
            RightsManager.UserEnvironment = lEnvironment;

            bool lSuccess = XControllerImages.CreateImageModelFromFile(lEnvironment, Path.GetFullPath(aArgs[0]), ImageLayoutSetting.Header, true, 1, out ReportItemImage lImage, out Status_ImageHandling lStatus);
            Console.WriteLine($"CreateImageModelFromFile: {lSuccess}, {lStatus}");
            if (!lSuccess)
            {
                return 1;
            }
            Console.WriteLine($"ImageFileSize: {lImage.ImageFileSize} bytes, thumbnail: {lImage.BinaryImage.ThumbnailImage.Length} bytes");

            lSuccess = XControllerImages.SaveBinaryImageToFile(lEnvironment, lImage.BinaryImage, Path.GetFullPath(aArgs[1]), out lStatus);
            Console.WriteLine($"SaveBinaryImageToFile: {lStatus}");
            return lSuccess ? 0 : 1;
        }
    }
}
