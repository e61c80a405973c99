/*
 * Tests the ImageTools helpers: which file names count as pictures, HEIC conversion and its null
 * results, fitting a picture into a box with a set resolution, and saving a transparent picture as
 * a JPEG in the gartetixX temp folder. Each test also checks that the caller's source bitmap keeps
 * its size.
 */
using Gartetix.GartetixX.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace Gartetix.GartetixX.ImageHandling.Tests
{
    [Collection("Images")]
    public class ImageToolsTests
    {
        private readonly CurrentUserEnvironment mEnvironment;

        /// <summary>
        /// xUnit passes in the one SignedInUser of the "Images" collection, so these tests use the
        /// same environment as every other class in it.
        /// </summary>
        public ImageToolsTests(SignedInUser aUser)
        {
            mEnvironment = aUser.Environment;
        }

        [Fact]
        public void CheckIfFileIsImage_AcceptsTheDialogsExtensionsOnly()
        {
            // The part after the first '|' is read as a ';'-separated list of patterns such as
            // *.ext, and trimming the '*' turns each pattern into an extension.
            string[] lExtensions = ImageTools.FileDialogFilterForImages.Split('|')[1].Split(';').Select(aPattern => aPattern.TrimStart('*')).ToArray();

            Assert.Equal(7, lExtensions.Length);
            // Each extension is upper-cased and added to a Windows-style path, so the check has to
            // accept upper case and that path form.
            Assert.All(lExtensions, aExtension => Assert.True(ImageTools.CheckIfFileIsImage(@"C:\pictures\photo" + aExtension.ToUpper())));
            Assert.False(ImageTools.CheckIfFileIsImage("notes.txt"));
            // A name of only whitespace has no extension and must be rejected.
            Assert.False(ImageTools.CheckIfFileIsImage(" "));
        }

        [Fact]
        public void ConvertHeifToBitmap_ConvertsHeicOnly()
        {
            using (Bitmap lBitmap = ImageTools.ConvertHeifToBitmap(mEnvironment, Path.GetFullPath("Data/sample.heic"), out Status_ImageHandling lStatus))
            {
                Assert.Equal(Status_ImageHandling.OK, lStatus);
                Assert.Equal(new Size(64, 48), lBitmap.Size);
            }

            // A JPEG input gives a null bitmap but still an OK status, so a caller has to tell
            // "not HEIC" apart from an error by the status.
            Assert.Null(ImageTools.ConvertHeifToBitmap(mEnvironment, SignedInUser.Draw("photo.jpg", 20, 10, ImageFormat.Jpeg), out Status_ImageHandling lJpegStatus));
            Assert.Equal(Status_ImageHandling.OK, lJpegStatus);

            // A missing file also gives null, and only the status shows that it failed.
            Assert.Null(ImageTools.ConvertHeifToBitmap(mEnvironment, "/no/such/photo.heic", out Status_ImageHandling lMissingStatus));
            Assert.Equal(Status_ImageHandling.FileNotFound, lMissingStatus);
        }

        [Fact]
        public void ResizeImage_FitsTheBoxAndSetsTheResolution()
        {
            using (var lSource = new Bitmap(400, 300))
            using (Image lResized = ImageTools.ResizeImage(mEnvironment, lSource, 200, out Status_ImageHandling lStatus, null, ImageProcessor.Imaging.ResizeMode.Max, new ImageDpiSetting(300)))
            {
                Assert.Equal(Status_ImageHandling.OK, lStatus);
                // 400×300 fitted into 200 keeps the 4:3 ratio: 200/400 = 0.5, so the height
                // becomes 300 × 0.5 = 150.
                Assert.Equal(new Size(200, 150), lResized.Size);
                Assert.Equal(300, lResized.HorizontalResolution);
                Assert.Equal(new Size(400, 300), lSource.Size);
            }
        }

        [Fact]
        public void SaveImageToTemp_WritesJpegOnWhite()
        {
            // A new Bitmap starts with every pixel transparent.
            using (var lTransparent = new Bitmap(40, 30))
            {
                bool lSuccess = ImageTools.SaveImageToTemp(mEnvironment, lTransparent, out string lTempPath, out Status_ImageHandling lStatus, ".jpg", "saved-to-temp");

                Assert.True(lSuccess);
                Assert.Equal(Status_ImageHandling.OK, lStatus);
                Assert.Equal(Path.Combine(Path.GetTempPath(), "gartetixX", "Images", "saved-to-temp.jpg"), lTempPath);
                using (var lSaved = new Bitmap(lTempPath))
                {
                    Assert.Equal(ImageFormat.Jpeg, lSaved.RawFormat);
                    // A centre pixel with brightness above 0.95 shows that the transparent area
                    // was saved as white, not black.
                    Assert.True(lSaved.GetPixel(20, 15).GetBrightness() > 0.95f);
                }
                Assert.Equal(new Size(40, 30), lTransparent.Size);
            }
        }
    }
}
