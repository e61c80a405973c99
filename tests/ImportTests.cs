using Gartetix.GartetixX.Data;
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace Gartetix.GartetixX.ImageHandling.Tests
{
    [Collection("Images")]
    public class ImportTests
    {
        private readonly CurrentUserEnvironment mEnvironment;

        public ImportTests(SignedInUser aUser)
        {
            mEnvironment = aUser.Environment;
        }

        [Fact]
        public void CheckIfFileIsImage_AcceptsPictureExtensionsOnly()
        {
            Assert.True(ImageTools.CheckIfFileIsImage(@"photo.JPG"));
            Assert.True(ImageTools.CheckIfFileIsImage(@"C:\pictures\photo.heif"));
            Assert.False(ImageTools.CheckIfFileIsImage("notes.txt"));
            Assert.False(ImageTools.CheckIfFileIsImage(" "));
        }

        [Fact]
        public void CreateBinaryModelFromFile_KeepsPictureAndMakesThumbnail()
        {
            string lPath = SignedInUser.Draw("drawn.png", 300, 200, ImageFormat.Png);

            bool lSuccess = XControllerImages.CreateBinaryModelFromFile(mEnvironment, lPath, out BinaryImage lBinaryImage, out Status_ImageHandling lStatus);

            Assert.True(lSuccess);
            Assert.Equal(Status_ImageHandling.OK, lStatus);
            Assert.Equal(new Size(300, 200), SignedInUser.SizeOf(lBinaryImage.OriginalImage));
            Assert.Equal(new Size(120, 80), SignedInUser.SizeOf(lBinaryImage.ThumbnailImage));
        }
    }
}
