/*
 * Runs the file import, logging, HEIC, EXIF orientation and size-limit paths of XControllerImages
 * against drawn pictures in private folders. It also checks which of the original, modified and
 * thumbnail bytes are read, written or replaced. One test changes the shared user's quality
 * setting, and it puts the setting back in a finally block.
 */
using Gartetix.GartetixX.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace Gartetix.GartetixX.ImageHandling.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    [Collection("Images")]
    public class RuleTests
    {
        private readonly CurrentUserEnvironment mEnvironment;

        public RuleTests(SignedInUser aUser)
        {
            mEnvironment = aUser.Environment;
        }

        [Fact]
        public void FileChecks_RejectMissingForeignAndOversizedFiles()
        {
            Assert.False(XControllerImages.CreateBinaryModelFromFile(mEnvironment, "/no/such/photo.jpg", out _, out Status_ImageHandling lMissing));
            Assert.Equal(Status_ImageHandling.NO_FILE_WITH_PATH, lMissing);

            // The file exists and is small but has a .txt name, so the expected status is
            // FILE_FORMAT_INVALID and not a read error.
            string lText = Path.Combine(SignedInUser.NewFolder(), "notes.txt");
            File.WriteAllText(lText, "no picture");
            Assert.False(XControllerImages.CreateBinaryModelFromFile(mEnvironment, lText, out _, out Status_ImageHandling lForeign));
            Assert.Equal(Status_ImageHandling.FILE_FORMAT_INVALID, lForeign);

            string lLarge = Path.Combine(SignedInUser.NewFolder(), "large.jpg");
            using (var lStream = File.Create(lLarge))
            {
                // SetLength gives the file a length of 10 × 1024 × 1024 + 1 bytes without writing
                // any picture data, so the size check has to fail before the picture is decoded.
                lStream.SetLength(10485761);
            }
            Assert.False(XControllerImages.CreateBinaryModelFromFile(mEnvironment, lLarge, out _, out Status_ImageHandling lOversized));
            Assert.Equal(Status_ImageHandling.FILE_SIZE_EXCEEDED, lOversized);
        }

        [Fact]
        public void FileChecks_UnreadablePictureIsInvalidAndLogged()
        {
            string lBroken = Path.Combine(SignedInUser.NewFolder(), "broken.jpg");
            // The .jpg name gets past the format check, but the content cannot be decoded as a
            // picture.
            File.WriteAllText(lBroken, "no picture");
            string lLog = Path.Combine(Path.GetTempPath(), "gartetixX", "Logs", "gartetixX.log");
            // The log is only ever appended to, so the length taken here marks where this test's
            // entries begin.
            long lLogLength = File.Exists(lLog) ? new FileInfo(lLog).Length : 0;

            Assert.False(XControllerImages.CreateImageModelFromFile(mEnvironment, lBroken, "T-1", 1, out TaskItemImage _, out Status_ImageHandling lStatus));

            Assert.Equal(Status_ImageHandling.INVALID_IMAGE, lStatus);
            string lNewEntries = File.ReadAllText(lLog).Substring((int)lLogLength);
            // The entry has Logger's tab-separated form of level, source, message and exception,
            // and "System." matches the start of the exception text.
            Assert.Contains("ERROR\tXControllerImages.ImportBinaryImageFromFile\tError during Image import to Binary.\tSystem.", lNewEntries);
        }

        [Fact]
        public void FileChecks_ConvertHeicBeforeUse()
        {
            bool lSuccess = XControllerImages.CreateImageModelFromFile(mEnvironment, Path.GetFullPath("Data/sample.heic"), "T-2", 1, out TaskItemImage lImage, out Status_ImageHandling lStatus);

            Assert.True(lSuccess);
            Assert.Equal(Status_ImageHandling.OK, lStatus);
            // The HEIC file is imported from a converted copy named after the source, with a .jpg
            // extension, in the gartetixX Images temp folder.
            Assert.Equal(Path.Combine(Path.GetTempPath(), "gartetixX", "Images", "sample.jpg"), lImage.ImageFullPath);
            Assert.Equal(new Size(64, 48), SignedInUser.SizeOf(lImage.BinaryImage.OriginalImage));
        }

        [Fact]
        public void ExifOrientation_TurnsThePixels()
        {
            // An APP1 segment whose only EXIF entry is orientation 6 (turned by 90 degrees).
            byte[] lExif = { 0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'I', (byte)'I', 0x2A, 0, 8, 0, 0, 0, 1, 0, 0x12, 1, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0 };
            string lPath = SignedInUser.Draw("turned.jpg", 400, 300, ImageFormat.Jpeg);
            byte[] lJpeg = File.ReadAllBytes(lPath);
            // The first two bytes are the JPEG start-of-image marker, and the APP1 segment is
            // inserted right after them.
            File.WriteAllBytes(lPath, lJpeg.Take(2).Concat(lExif).Concat(lJpeg.Skip(2)).ToArray());

            Assert.True(XControllerImages.CreateAddressByteArrayFromFile(mEnvironment, lPath, out byte[] lBytes, out _));

            // The stored size is 300×400 rather than 400×300, so the orientation has been applied
            // to the pixels themselves.
            Assert.Equal(new Size(300, 400), SignedInUser.SizeOf(lBytes));
        }

        [Fact]
        public void SizeAndQuality_OverrideWinsOverTheUsersSetting()
        {
            // Random noise makes the 2400×1800 picture hard to compress, so only a reduced size
            // and quality can bring it within the byte limit checked below.
            string lPath = SignedInUser.Draw("far-over.jpg", 2400, 1800, ImageFormat.Jpeg, true);
            mEnvironment.ImageQuality = ImageQualitySetting.VeryHigh;
            try
            {
                Assert.True(XControllerImages.CreateBinaryModelFromFile(mEnvironment, lPath, out BinaryImage lBinaryImage, out _, true, ImageQualitySetting.Low));

                // The user's setting is VeryHigh, so a result of at most 60000 bytes shows that
                // the Low override was used.
                Assert.InRange(lBinaryImage.OriginalImage.Length, 1, 60000);
                // 2400×1800 comes out as 1280×960: both sides scale by 1280/2400, so the 4:3 ratio
                // is kept.
                Assert.Equal(new Size(1280, 960), SignedInUser.SizeOf(lBinaryImage.OriginalImage));
            }
            finally
            {
                // The environment is shared by every test in the collection, so the default Medium
                // has to be put back.
                mEnvironment.ImageQuality = ImageQualitySetting.Medium;
            }
        }

        [Fact]
        public void GetImageFromBinaryImage_ChoosesTheBytes()
        {
            // The three byte arrays have different sizes, so the decoded size shows which array
            // was chosen.
            var lBinaryImage = new BinaryImage { OriginalImage = SignedInUser.DrawBytes(60, 40), ModifiedImage = SignedInUser.DrawBytes(80, 40), ThumbnailImage = SignedInUser.DrawBytes(30, 20) };

            Assert.Equal(new Size(80, 40), SizeOfImageFrom(lBinaryImage, false, false));
            // When both flags are true the original is decoded, so the original flag wins over the
            // thumbnail flag.
            Assert.Equal(new Size(60, 40), SizeOfImageFrom(lBinaryImage, true, true));
            Assert.Equal(new Size(30, 20), SizeOfImageFrom(lBinaryImage, false, true));

            // A BinaryImage with no bytes returns false and a null image rather than throwing.
            Assert.False(XControllerImages.GetImageFromBinaryImage(mEnvironment, new BinaryImage(), out Status_ImageHandling lStatus, out Image lImage));
            Assert.Equal(Status_ImageHandling.NULL_INPUT_FOR_CONVERSION, lStatus);
            Assert.Null(lImage);
        }

        [Fact]
        public void SaveBinaryImageToFile_ChoosesTheBytesAndChecksTheTarget()
        {
            var lBinaryImage = new BinaryImage { OriginalImage = SignedInUser.DrawBytes(60, 40), ModifiedImage = SignedInUser.DrawBytes(80, 40) };
            string lFolder = SignedInUser.NewFolder();

            Assert.True(XControllerImages.SaveBinaryImageToFile(mEnvironment, lBinaryImage, Path.Combine(lFolder, "modified.jpg"), out _));
            // The default writes the modified bytes, and the true flag writes the original bytes.
            Assert.True(XControllerImages.SaveBinaryImageToFile(mEnvironment, lBinaryImage, Path.Combine(lFolder, "original.jpg"), out _, true));
            Assert.Equal(new Size(80, 40), SignedInUser.SizeOf(File.ReadAllBytes(Path.Combine(lFolder, "modified.jpg"))));
            Assert.Equal(new Size(60, 40), SignedInUser.SizeOf(File.ReadAllBytes(Path.Combine(lFolder, "original.jpg"))));

            // The "missing" subfolder is never created, and the save has to fail rather than
            // create it.
            Assert.False(XControllerImages.SaveBinaryImageToFile(mEnvironment, lBinaryImage, Path.Combine(lFolder, "missing", "out.jpg"), out Status_ImageHandling lNoDirectory));
            Assert.Equal(Status_ImageHandling.NO_DIRECTORY_WITH_PATH, lNoDirectory);
            Assert.False(XControllerImages.SaveBinaryImageToFile(mEnvironment, null, Path.Combine(lFolder, "out.jpg"), out Status_ImageHandling lNoImage));
            Assert.Equal(Status_ImageHandling.NULL_INPUT_FOR_CONVERSION, lNoImage);
        }

        [Fact]
        public void SetBinaryModelNewImageFromImage_CanReplaceTheOriginal()
        {
            byte[] lModified = SignedInUser.DrawBytes(80, 40);
            var lBinaryImage = new BinaryImage { OriginalImage = SignedInUser.DrawBytes(60, 40), ModifiedImage = lModified };

            using (var lReplacement = new Bitmap(50, 50))
            {
                // The true flag writes the 50×50 replacement into OriginalImage.
                Assert.True(XControllerImages.SetBinaryModelNewImageFromImage(mEnvironment, lReplacement, lBinaryImage, out _, out _, true));
                Assert.False(XControllerImages.SetBinaryModelNewImageFromImage(mEnvironment, lReplacement, null, out _, out Status_ImageHandling lStatus));
                Assert.Equal(Status_ImageHandling.NULL_INPUT_FOR_CONVERSION, lStatus);
            }
            Assert.Equal(new Size(50, 50), SignedInUser.SizeOf(lBinaryImage.OriginalImage));
            // ModifiedImage keeps the same array instance, so replacing the original leaves the
            // modified picture alone.
            Assert.Same(lModified, lBinaryImage.ModifiedImage);
        }

        private Size SizeOfImageFrom(BinaryImage aBinaryImage, bool aUseOriginal, bool aUseThumbnail)
        {
            Assert.True(XControllerImages.GetImageFromBinaryImage(mEnvironment, aBinaryImage, out _, out Image lImage, aUseOriginal, aUseThumbnail));
            using (lImage)
            {
                // Size is a struct, so the returned value is still valid after the image is
                // disposed.
                return lImage.Size;
            }
        }
    }
}
