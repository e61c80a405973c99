/*
 * Runs XControllerImages against pictures of known size that the SignedInUser fixture draws during
 * each test. Each test hands a file path, byte array or Bitmap plus the fixture's
 * CurrentUserEnvironment to one conversion. It then checks the success flag and
 * Status_ImageHandling.OK, and decodes the stored bytes with SignedInUser.SizeOf. The expected
 * sizes pin down the scaling rules: thumbnails are 120 wide, address pictures are at most 640 on
 * the longer side, and a 2400×1800 modified picture comes back as 1280×960. Sharing the "Images"
 * collection keeps these tests from running in parallel with each other.
 */
using Gartetix.GartetixX.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace Gartetix.GartetixX.ImageHandling.Tests
{
    [Collection("Images")]
    public class XControllerImagesTests
    {
        /// <summary>
        /// Every library call receives this environment, and no test changes it.
        /// </summary>
        private readonly CurrentUserEnvironment mEnvironment;

        /// <summary>
        /// xUnit injects the fixture through this constructor, and only its Environment is kept.
        /// </summary>
        public XControllerImagesTests(SignedInUser aUser)
        {
            mEnvironment = aUser.Environment;
        }

        [Fact]
        public void CreateImageModelFromFile_MakesReportItemImage()
        {
            string lPath = SignedInUser.Draw("report.png", 300, 200, ImageFormat.Png);

            // The true flag and the 3 are expected to come back as
            // ImagePositionIsHeaderOrBeforeText and SortingNumber, while the layout is stored
            // unchanged.
            bool lSuccess = XControllerImages.CreateImageModelFromFile(mEnvironment, lPath, ImageLayoutSetting.Footer, true, 3, out ReportItemImage lImage, out Status_ImageHandling lStatus);

            Assert.True(lSuccess);
            Assert.Equal(Status_ImageHandling.OK, lStatus);
            Assert.Equal(lPath, lImage.ImageFullPath);
            // The customized name defaults to the file name without its folder.
            Assert.Equal("report.png", lImage.ImageNameCustomized);
            Assert.Equal(3, lImage.SortingNumber);
            Assert.Equal(ImageLayoutSetting.Footer, lImage.ImageLayoutSetting);
            Assert.True(lImage.ImagePositionIsHeaderOrBeforeText);
            // The recorded file size must equal the length of the stored original bytes.
            Assert.Equal(lImage.BinaryImage.OriginalImage.Length, lImage.ImageFileSize);
            Assert.Equal(7, lImage.CreatedByID);
            Assert.Equal(7, lImage.LastModifiedByID);
            Assert.Equal(new Size(300, 200), SignedInUser.SizeOf(lImage.BinaryImage.OriginalImage));
        }

        [Fact]
        public void CreateImageModelFromFile_MakesTaskItemImage()
        {
            string lPath = SignedInUser.Draw("task.bmp", 100, 80, ImageFormat.Bmp);

            // The task overload takes a code string where the report overload takes a layout and a
            // position flag.
            bool lSuccess = XControllerImages.CreateImageModelFromFile(mEnvironment, lPath, "T-7", 2, out TaskItemImage lImage, out Status_ImageHandling lStatus);

            Assert.True(lSuccess);
            Assert.Equal(Status_ImageHandling.OK, lStatus);
            Assert.Equal("T-7", lImage.Code);
            Assert.Equal("task.bmp", lImage.ImageNameCustomized);
            Assert.Equal(2, lImage.SortingNumber);
            Assert.Equal(new Size(100, 80), SignedInUser.SizeOf(lImage.BinaryImage.OriginalImage));
        }

        [Fact]
        public void CreateBinaryModelFromFile_KeepsPictureAndMakesThumbnail()
        {
            string lPath = SignedInUser.Draw("drawn.gif", 300, 200, ImageFormat.Gif);

            bool lSuccess = XControllerImages.CreateBinaryModelFromFile(mEnvironment, lPath, out BinaryImage lBinaryImage, out Status_ImageHandling lStatus);

            Assert.True(lSuccess);
            Assert.Equal(Status_ImageHandling.OK, lStatus);
            Assert.Equal(new Size(300, 200), SignedInUser.SizeOf(lBinaryImage.OriginalImage));
            // The 300×200 picture scaled to width 120 keeps its 3:2 ratio, so the height is 200 ×
            // 120/300 = 80.
            Assert.Equal(new Size(120, 80), SignedInUser.SizeOf(lBinaryImage.ThumbnailImage));
            Assert.Equal(7, lBinaryImage.CreatedByID);
        }

        [Fact]
        public void SetBinaryModelNewImageFromImage_StoresTheEditAsModifiedImage()
        {
            byte[] lOriginal = SignedInUser.DrawBytes(60, 40);
            var lBinaryImage = new BinaryImage { OriginalImage = lOriginal };

            // The edited Bitmap is disposed before the later asserts, so the stored bytes must not
            // depend on it staying alive.
            using (var lEdited = new Bitmap(90, 30))
            {
                bool lSuccess = XControllerImages.SetBinaryModelNewImageFromImage(mEnvironment, lEdited, lBinaryImage, out BinaryImage lModified, out Status_ImageHandling lStatus);

                Assert.True(lSuccess);
                Assert.Equal(Status_ImageHandling.OK, lStatus);
                // The model is updated in place and returned as the same instance.
                Assert.Same(lBinaryImage, lModified);
            }
            // Storing an edit leaves the original byte array untouched.
            Assert.Same(lOriginal, lBinaryImage.OriginalImage);
            Assert.Equal(new Size(90, 30), SignedInUser.SizeOf(lBinaryImage.ModifiedImage));
            Assert.Equal(new Size(90, 30), SignedInUser.SizeOf(lBinaryImage.ModifiedOrOriginalImage));
            // The thumbnail follows the edit rather than the original: 90×30 at width 120 gives a
            // height of 30 × 120/90 = 40, whereas the 60×40 original would have given 120×80.
            Assert.Equal(new Size(120, 40), SignedInUser.SizeOf(lBinaryImage.ThumbnailImage));
        }

        [Fact]
        public void CreateAddressByteArrayFromFile_LimitsTo640()
        {
            string lPath = SignedInUser.Draw("address.png", 1000, 500, ImageFormat.Png);

            bool lSuccess = XControllerImages.CreateAddressByteArrayFromFile(mEnvironment, lPath, out byte[] lBytes, out Status_ImageHandling lStatus);

            Assert.True(lSuccess);
            Assert.Equal(Status_ImageHandling.OK, lStatus);
            // The longer side is capped at 640, so 1000×500 scales by 0.64 to 640×320.
            Assert.Equal(new Size(640, 320), SignedInUser.SizeOf(lBytes));
        }

        [Fact]
        public void CreateAddressByteArrayFromImage_NeverEnlarges()
        {
            using (var lSmall = new Bitmap(300, 200))
            {
                // A 300×200 picture is already within 640 and keeps its size.
                bool lSuccess = XControllerImages.CreateAddressByteArrayFromImage(mEnvironment, lSmall, out byte[] lBytes, out Status_ImageHandling lStatus);

                Assert.True(lSuccess);
                Assert.Equal(Status_ImageHandling.OK, lStatus);
                Assert.Equal(new Size(300, 200), SignedInUser.SizeOf(lBytes));
            }
        }

        [Fact]
        public void CreateReportItemImageFromImageBase_CopiesTheSourcePicture()
        {
            string lPath = SignedInUser.Draw("task.png", 320, 240, ImageFormat.Png);
            // The source TaskItemImage is built through the library itself, and its status is
            // discarded because only the success flag matters here.
            Assert.True(XControllerImages.CreateImageModelFromFile(mEnvironment, lPath, "T-1", 1, out TaskItemImage lTaskImage, out _));

            bool lSuccess = XControllerImages.CreateReportItemImageFromImageBase(mEnvironment, lTaskImage, ImageLayoutSetting.Footer, true, 4, out ReportItemImage lReportImage, out Status_ImageHandling lStatus);

            Assert.True(lSuccess);
            Assert.Equal(Status_ImageHandling.OK, lStatus);
            // The report copy keeps the source's path and file name.
            Assert.Equal(lTaskImage.ImageFullPath, lReportImage.ImageFullPath);
            Assert.Equal("task.png", lReportImage.ImageNameCustomized);
            Assert.Equal(ImageLayoutSetting.Footer, lReportImage.ImageLayoutSetting);
            Assert.True(lReportImage.ImagePositionIsHeaderOrBeforeText);
            Assert.Equal(4, lReportImage.SortingNumber);
            Assert.Equal(new Size(320, 240), SignedInUser.SizeOf(lReportImage.BinaryImage.OriginalImage));
        }

        [Fact]
        public void CreateReportItemImageFromImageBase_BringsAnOversizedModifiedPictureWithinSize()
        {
            // The modified picture is much larger than the 60×40 original, so only the modified
            // one exceeds the size limits.
            byte[] lModified = File.ReadAllBytes(SignedInUser.Draw("modified.jpg", 2400, 1800, ImageFormat.Jpeg, true));
            byte[] lOriginal = SignedInUser.DrawBytes(60, 40);
            var lSource = new TaskItemImage { ImageFullPath = "/pictures/edited.jpg", BinaryImage = new BinaryImage { OriginalImage = lOriginal, ModifiedImage = lModified } };

            // Converting the source also rewrites the source's own ModifiedImage, which the
            // asserts below check on lSource.
            Assert.True(XControllerImages.CreateReportItemImageFromImageBase(mEnvironment, lSource, ImageLayoutSetting.Header, false, 1, out ReportItemImage lReportImage, out _));

            // Medium, the user's setting, aims at 125000 bytes.
            Assert.InRange(lSource.BinaryImage.ModifiedImage.Length, 1, 125000);
            // 2400×1800 reduced to width 1280 keeps the 4:3 ratio, so the height is 1800 ×
            // 1280/2400 = 960.
            Assert.Equal(new Size(1280, 960), SignedInUser.SizeOf(lSource.BinaryImage.ModifiedImage));
            Assert.Same(lOriginal, lSource.BinaryImage.OriginalImage);
            // The report's original comes from the reduced modified picture, not from the 60×40
            // original.
            Assert.Equal(new Size(1280, 960), SignedInUser.SizeOf(lReportImage.BinaryImage.OriginalImage));
        }

        [Fact]
        public void CreateImageFromFilePath_LoadsAStandaloneBitmap()
        {
            string lPath = SignedInUser.Draw("loaded.jpg", 200, 100, ImageFormat.Jpeg);

            bool lSuccess = XControllerImages.CreateImageFromFilePath(mEnvironment, lPath, out Image lImage, out Status_ImageHandling lStatus);

            using (lImage)
            {
                Assert.True(lSuccess);
                Assert.Equal(Status_ImageHandling.OK, lStatus);
                // Deleting the file while the Image is still alive would fail if the Image kept
                // the file open.
                File.Delete(lPath);
                Assert.Equal(new Size(200, 100), lImage.Size);
            }
        }

        [Fact]
        public void GetImageFromBinaryImage_ReturnsTheStoredPicture()
        {
            var lBinaryImage = new BinaryImage { OriginalImage = SignedInUser.DrawBytes(60, 40) };

            // Here the status out parameter comes before the Image, unlike in the other calls.
            bool lSuccess = XControllerImages.GetImageFromBinaryImage(mEnvironment, lBinaryImage, out Status_ImageHandling lStatus, out Image lImage);

            using (lImage)
            {
                Assert.True(lSuccess);
                Assert.Equal(Status_ImageHandling.OK, lStatus);
                Assert.Equal(new Size(60, 40), lImage.Size);
            }
        }

        [Fact]
        public void SaveBinaryImageToFile_WritesJpegWithJpgExtension()
        {
            var lBinaryImage = new BinaryImage { OriginalImage = SignedInUser.DrawBytes(60, 40) };
            // The requested name ends in .png, yet that is not the file that gets written.
            string lTarget = Path.Combine(SignedInUser.NewFolder(), "saved.png");

            bool lSuccess = XControllerImages.SaveBinaryImageToFile(mEnvironment, lBinaryImage, lTarget, out Status_ImageHandling lStatus);

            Assert.True(lSuccess);
            Assert.Equal(Status_ImageHandling.OK, lStatus);
            // Nothing is written under the requested name; the picture goes to the same path with
            // a .jpg extension.
            Assert.False(File.Exists(lTarget));
            using (var lSaved = new Bitmap(Path.ChangeExtension(lTarget, ".jpg")))
            {
                // The saved file is JPEG whatever extension was asked for, and it keeps the 60×40
                // size.
                Assert.Equal(ImageFormat.Jpeg, lSaved.RawFormat);
                Assert.Equal(new Size(60, 40), lSaved.Size);
            }
        }
    }
}
