using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Tools;
using ImageMagick;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace Gartetix.GartetixX.ImageHandling.Tests
{
    /// <summary>
    /// All test classes share one signed-in user, set as the program sets it at sign-in, and run
    /// one after another, since RightsManager.UserEnvironment is static.
    /// </summary>
    [CollectionDefinition("Images")]
    public class ImagesCollection : ICollectionFixture<SignedInUser>
    {
    }

    public class SignedInUser
    {
        public SignedInUser()
        {
            // Under Mono, Magick.NET's native library brings its own GLib and has to be loaded
            // before System.Drawing loads libgdiplus.
            MagickNET.Initialize();
            Environment = new CurrentUserEnvironment { CurrentUser = new User { UserID = 7 } };
            RightsManager.UserEnvironment = Environment;
        }

        public CurrentUserEnvironment Environment { get; }

        /// <summary>
        /// Draws a picture of colour gradients, with random noise when asked to make it hard to
        /// compress, and saves it under aFileName in a new folder outside the gartetixX temp folder.
        /// </summary>
        public static string Draw(string aFileName, int aWidth, int aHeight, ImageFormat aFormat, bool aNoisy = false)
        {
            string lPath = Path.Combine(NewFolder(), aFileName);
            var lRandom = new Random(1);
            using (var lBitmap = new Bitmap(aWidth, aHeight))
            {
                for (int lX = 0; lX < aWidth; lX++)
                {
                    for (int lY = 0; lY < aHeight; lY++)
                    {
                        int lNoise = aNoisy ? lRandom.Next(64) : 0;
                        lBitmap.SetPixel(lX, lY, Color.FromArgb((lX * 255 / aWidth + lNoise) % 256, (lY * 255 / aHeight + lNoise) % 256, 128));
                    }
                }
                lBitmap.Save(lPath, aFormat);
            }
            return lPath;
        }

        /// <summary>
        /// The bytes of a drawn JPEG picture.
        /// </summary>
        public static byte[] DrawBytes(int aWidth, int aHeight)
        {
            return File.ReadAllBytes(Draw("picture.jpg", aWidth, aHeight, ImageFormat.Jpeg));
        }

        /// <summary>
        /// A new, empty folder outside the gartetixX temp folder.
        /// </summary>
        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ImageHandlingTests", Guid.NewGuid().ToString())).FullName;
        }

        public static Size SizeOf(byte[] aPicture)
        {
            using (var lImage = Image.FromStream(new MemoryStream(aPicture)))
            {
                return lImage.Size;
            }
        }
    }
}
