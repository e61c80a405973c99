using Gartetix.GartetixX.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace Gartetix.GartetixX.ImageHandling.Tests
{
    [Collection("Images")]
    public class ReportItemImageTests
    {
        private readonly CurrentUserEnvironment mEnvironment;

        public ReportItemImageTests(SignedInUser aUser)
        {
            mEnvironment = aUser.Environment;
        }

        [Fact]
        public void CreateReportItemImageFromImageBase_CopiesTheSourcePicture()
        {
            string lPath = SignedInUser.Draw("task.png", 320, 240, ImageFormat.Png);
            Assert.True(XControllerImages.CreateImageModelFromFile(mEnvironment, lPath, "T-1", 1, out TaskItemImage lTaskImage, out _));

            bool lSuccess = XControllerImages.CreateReportItemImageFromImageBase(mEnvironment, lTaskImage, ImageLayoutSetting.Footer, true, 4, out ReportItemImage lReportImage, out Status_ImageHandling lStatus);

            Assert.True(lSuccess);
            Assert.Equal(Status_ImageHandling.OK, lStatus);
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
            byte[] lModified = File.ReadAllBytes(SignedInUser.Draw("modified.jpg", 2400, 1800, ImageFormat.Jpeg, true));
            byte[] lOriginal = File.ReadAllBytes(SignedInUser.Draw("original.jpg", 60, 40, ImageFormat.Jpeg));
            var lSource = new TaskItemImage { ImageFullPath = "/pictures/edited.jpg", BinaryImage = new BinaryImage { OriginalImage = lOriginal, ModifiedImage = lModified } };

            Assert.True(XControllerImages.CreateReportItemImageFromImageBase(mEnvironment, lSource, ImageLayoutSetting.Header, false, 1, out ReportItemImage lReportImage, out _));

            // Medium, the user's setting, aims at 125000 bytes.
            Assert.InRange(lSource.BinaryImage.ModifiedImage.Length, 1, 125000);
            Assert.Equal(new Size(1280, 960), SignedInUser.SizeOf(lSource.BinaryImage.ModifiedImage));
            Assert.Same(lOriginal, lSource.BinaryImage.OriginalImage);
            Assert.Equal(new Size(1280, 960), SignedInUser.SizeOf(lReportImage.BinaryImage.OriginalImage));
        }
    }
}
