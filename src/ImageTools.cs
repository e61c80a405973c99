/*
 * Prepares images for storage and display: fixing camera orientation, shrinking to a target box,
 * pushing JPEG file size under a quality-dependent limit, encoding to bytes, making thumbnails and
 * writing temp files. It uses ImageProcessor's ImageFactory for most steps, Magick.NET only to
 * decode HEIC/HEIF, and System.Drawing for rotation and thumbnail encoding. The internal helpers
 * share one caller-owned ImageFactory and change its Image in place, so the order of calls
 * matters: the thumbnail step shrinks the image and then disposes it, so full-size bytes must be
 * taken before it. Failures set an out status and are logged through the environment; most helpers
 * then rethrow, while the resize methods and the public Image-based SaveImageToTemp return a
 * result instead.
 */
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using Gartetix.GartetixX.Tools;
using ImageMagick;
using ImageProcessor;
using ImageProcessor.Imaging;
using ImageProcessor.Imaging.Formats;
using ImageProcessor.Imaging.MetaData;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Gartetix.GartetixX.ImageHandling
{
    /// <summary>
    /// Class to store the Dpi-Values for High-Res Output.
    /// </summary>
    public class ImageDpiSetting
    {
        /// <summary>
        /// Defaults to 96 by 96 per inch when no resolution is given.
        /// </summary>
        public ImageDpiSetting()
        {
            DpiVertical = 96;
            DpiHorizontal = 96;
            DpiUnit = PropertyTagResolutionUnit.Inch;
        }

        /// <summary>
        /// Uses one value for both axes, so new ImageDpiSetting(300) gives 300 horizontal and 300
        /// vertical per inch.
        /// </summary>
        public ImageDpiSetting(int aDpi, PropertyTagResolutionUnit aUnit = PropertyTagResolutionUnit.Inch)
        {
            DpiVertical = aDpi;
            DpiHorizontal = aDpi;
            DpiUnit = aUnit;
        }

        /// <summary>
        /// The arguments come in horizontal, vertical order, even though the body assigns the
        /// vertical value first.
        /// </summary>
        public ImageDpiSetting(int aHorizontalDpi, int aVerticalDpi, PropertyTagResolutionUnit aUnit = PropertyTagResolutionUnit.Inch)
        {
            DpiVertical = aVerticalDpi;
            DpiHorizontal = aHorizontalDpi;
            DpiUnit = aUnit;
        }

        /// <summary>
        /// These three values are passed to ImageFactory.Resolution in horizontal, vertical, unit
        /// order by both ResizeImage overloads.
        /// </summary>
        public int DpiVertical { get; set; }
        public int DpiHorizontal { get; set; }
        public PropertyTagResolutionUnit DpiUnit { get; set; }
    }
    
    /// <summary>
    /// Holds only static helpers with no fields of their own; the state they touch is the caller's
    /// ImageFactory, temp files from FileTools and the global RightsManager quality setting.
    /// </summary>
    public class ImageTools
    {
        /// <summary>
        /// Uses the "label|patterns" filter syntax of file dialogs, and lists the same seven
        /// extensions that CheckIfFileIsImage accepts, so a change to one list should be made in
        /// the other.
        /// </summary>
        public const string FileDialogFilterForImages = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.heic;*.heif";

        #region Public Functions

        /// <summary>
        /// Resizes the Bitmap to the Target Width and Height, if aTargetHeight is NULL, then the aTargetWidth is used for both, when there is a conflict the smallest SIde is used as the reference. 
        /// </summary>
        /// <param name="aEnvironment"></param>
        /// <param name="aImage"></param>
        /// <param name="aTargetWidth"></param>
        /// <param name="aStatus"></param>
        /// <param name="aTargetHeight"></param>
        /// <param name="aMode"></param>
        /// <param name="aTargetDpiSetting"></param>
        /// <returns></returns>
        public static System.Drawing.Image ResizeImage(CurrentUserEnvironment aEnvironment, System.Drawing.Image aImage, int aTargetWidth, out Status_ImageHandling aStatus, int? aTargetHeight = null, ResizeMode aMode = ResizeMode.Max, ImageDpiSetting aTargetDpiSetting = null)
        {
            // Wraps the given Image in a new factory for this call only, applies the optional
            // resolution and the resize, and hands back the factory's Image. Errors are logged and
            // reported as ResizeError instead of being rethrown.
            aStatus = Status_ImageHandling.OK;
            ImageFactory lImageFactory = null;
            if (aImage != null)
            {
                try
                {
                    lImageFactory = new ImageFactory(false);
                    lImageFactory.Load(aImage);

                    // Resolution is applied only when a setting is given, and always before the
                    // resize.
                    if (aTargetDpiSetting != null)
                    {
                        lImageFactory.Resolution(aTargetDpiSetting.DpiHorizontal, aTargetDpiSetting.DpiVertical, aTargetDpiSetting.DpiUnit);
                    }

                    // Without a height the target box is square: a width of 800 gives an 800 x 800
                    // box.
                    var lSize = new System.Drawing.Size(aTargetWidth, aTargetHeight.HasValue ? aTargetHeight.Value : aTargetWidth);
                    lImageFactory.Resize(new ResizeLayer(lSize, aMode));
                }
                catch (Exception ex)
                {
                    // The exception is swallowed here, and the return below still reads from the
                    // factory because it is not null at this point.
                    aStatus = Status_ImageHandling.ResizeError;
                    aEnvironment.Log(ErrorLogLevel.Warning, "ImageTools.ResizeImage", "Error ResizingImage.", ex);
                }
                finally
                {
                    // The factory is disposed on success and on failure alike, before the return
                    // reads its Image property.
                    if (lImageFactory != null)
                    {
                        lImageFactory.Dispose();
                    }
                }
            }
            else
            {
                aStatus = Status_ImageHandling.NullImageReceived;
            }
            // A null input skips all work and returns null with NullImageReceived.
            return lImageFactory != null ? lImageFactory.Image : aImage;
        }

        /// <summary>
        /// Saves the provided Image to a location in the Temp Directory and saves the Path in the aTempPath.
        /// </summary>
        /// <param name="aEnvironment">Current UserInformation</param>
        /// <param name="aImage">Image to Save</param>
        /// <param name="aTempPath">Filepath to Image</param>
        /// <param name="aStatus">Status of Function Execution</param>
        /// <param name="aFileExtension">Extension of Image</param>
        /// <param name="aFileName">Filename of Image, generates a GUID if not filled</param>
        /// <returns>True if Successful, else False</returns>
        public static bool SaveImageToTemp(CurrentUserEnvironment aEnvironment, System.Drawing.Image aImage, out string aTempPath, out Status_ImageHandling aStatus, string aFileExtension = ".jpg", string aFileName = "")
        {
            // Loads the Image into a short-lived factory and delegates to the internal overload,
            // turning that overload's rethrown exceptions into a false result.
            aTempPath = string.Empty;
            aStatus = Status_ImageHandling.OK;
            ImageFactory lImageProcessor = null;
            bool lRet = true;
            if (aImage != null)
            {
                try
                {
                    lImageProcessor = new ImageFactory(false);
                    lImageProcessor.Load(aImage);
                    // The internal overload rethrows on failure, so reaching the catch below means
                    // its exception was turned into a false result here.
                    lRet = SaveImageToTemp(aEnvironment, lImageProcessor, out aTempPath, out aStatus, aFileExtension, aFileName);
                }
                catch (Exception ex)
                {
                    aStatus = Status_ImageHandling.SavingError;
                    // Because out parameters write straight to the caller's storage, aTempPath
                    // already holds the path here if the callee got that far; otherwise it is
                    // still empty.
                    aEnvironment.Log(ErrorLogLevel.Warning, "ImageTools.SaveImageToTemp", "Error saving Image to Filepath: " + aTempPath, ex);
                    lRet = false;
                }
                finally
                {
                    if (lImageProcessor != null)
                    {
                        // The image held by the factory is disposed first, then the factory
                        // itself, so nothing from this call outlives it except the file written to
                        // aTempPath.
                        if (lImageProcessor.Image != null)
                        {
                            lImageProcessor.Image.Dispose();
                        }
                        lImageProcessor.Dispose();
                    }
                }
            }
            else
            {
                aStatus = Status_ImageHandling.NullImageReceived;
                lRet = false;
            }

            return lRet;
        }

        #endregion Public Functions
        #region Internal Functions

        /// <summary>
        /// Resizes the Bitmap to the Target Width and Height, if aTargetHeight is NULL, then the aTargetWidth is used for both, when there is a conflict the smallest SIde is used as the reference. 
        /// </summary>
        /// <param name="aEnvironment"></param>
        /// <param name="aImageProcessor">Reference to the Imageprocessor</param>
        /// <param name="aTargetWidth"></param>
        /// <param name="aStatus"></param>
        /// <param name="aTargetHeight"></param>
        /// <param name="aMode"></param>
        /// <param name="aTargetDpiSetting"></param>
        /// <returns></returns>
        internal static bool ResizeImage(CurrentUserEnvironment aEnvironment, ImageFactory aImageProcessor, int aTargetWidth, out Status_ImageHandling aStatus, int? aTargetHeight = null, ResizeMode aMode = ResizeMode.Max, ImageDpiSetting aTargetDpiSetting = null)
        {
            // Works on the caller's factory in place and returns false on failure instead of
            // rethrowing. aImageProcessor must not be null, because the Image check below runs
            // outside the try.
            aStatus = Status_ImageHandling.OK;
            bool lRet = true;
            if (aImageProcessor.Image != null)
            {
                try
                {
                    if (aTargetDpiSetting != null)
                    {
                        aImageProcessor.Resolution(aTargetDpiSetting.DpiHorizontal, aTargetDpiSetting.DpiVertical, aTargetDpiSetting.DpiUnit);
                    }

                    // Same square-box rule as the public overload: width 640 with no height
                    // targets 640 x 640.
                    var lSize = new System.Drawing.Size(aTargetWidth, aTargetHeight.HasValue ? aTargetHeight.Value : aTargetWidth);
                    aImageProcessor.Resize(new ResizeLayer(lSize, aMode));
                }
                catch (Exception ex)
                {
                    // This is the only internal helper that swallows its exception; callers must
                    // check the bool or the status.
                    aStatus = Status_ImageHandling.ResizeError;
                    aEnvironment.Log(ErrorLogLevel.Warning, "ImageTools.ResizeImage", "Error ResizingImage.", ex);
                    lRet = false;
                }
            }
            else
            {
                aStatus = Status_ImageHandling.NullImageReceived;
                lRet = false;
            }
            return lRet;
        }

        internal static void LoadBitmapUnlocked(CurrentUserEnvironment aEnvironment, ImageFactory aImageProcessor, out Status_ImageHandling aStatus)
        {
            // Rotates the factory's image upright from its Exif orientation, then makes sure the
            // factory holds a plain Bitmap copy. Every failure is logged and rethrown, so the
            // status is only useful to a caller that catches the exception.
            aStatus = Status_ImageHandling.OK;
            try
            {
                //Nullcheck of Bitmap
                if (aImageProcessor.Image != null)
                {
                    //1. Check if the Image has Rotation Flags and adjust them
                    try
                    {
                        // Stays at no rotation when the orientation tag is absent, so images
                        // without Exif data pass through unchanged.
                        RotateFlipType lStandardRotationOrientation = RotateFlipType.RotateNoneFlipNone;
                        //274 = Exif Orientation Tag
                        if (aImageProcessor.ExifPropertyItems.TryGetValue(274, out System.Drawing.Imaging.PropertyItem lExifOrientationProperty))
                        {
                            // Only the first byte of the property value is read and mapped through
                            // GetRotateFlipTypeByExifOrientationData; a value outside 1 to 8 maps
                            // to no change.
                            lStandardRotationOrientation = GetRotateFlipTypeByExifOrientationData(lExifOrientationProperty.Value[0]);
                            if (lStandardRotationOrientation != RotateFlipType.RotateNoneFlipNone)
                            {
                                // RotateFlip changes the bitmap in place, so width and height swap
                                // for the 90 and 270 degree cases.
                                aImageProcessor.Image.RotateFlip(lStandardRotationOrientation);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        aStatus = Status_ImageHandling.Error_ApplyingExif;
                        aEnvironment.Log(ErrorLogLevel.Warning, "ImageTools.LoadBitmapUnlocked", @"Error during reading and Setting of ExifValues for Orientation/Rotation.");
                        // Rethrown to the outer catch, which logs a second, generic message; the
                        // status keeps the specific Error_ApplyingExif value.
                        throw;
                    }

                    //2. Check if the Image is a Bitmap and not an ImageType
                    try
                    {
                        // An image that is already a Bitmap is left as it is, so the copy is made
                        // only for other Image types.
                        if (!(aImageProcessor.Image is System.Drawing.Bitmap))
                        {
                            //Create a New Bitmap -> releases the Stream from the Image File making it possible to delete the original image after saving
                            var lUnlockedBitmap = new System.Drawing.Bitmap(aImageProcessor.Image);
                            // The copy must exist before the original is disposed, because the
                            // Bitmap constructor reads from it.
                            aImageProcessor.Image.Dispose();
                            aImageProcessor.Load(lUnlockedBitmap);
                        }
                    }
                    catch (Exception)
                    {
                        aStatus = Status_ImageHandling.BitmapConversionError;
                        aEnvironment.Log(ErrorLogLevel.Warning, "ImageTools.LoadBitmapUnlocked", @"Error converting Image to Bitmap.");
                        throw;
                    }
                }
                else
                {
                    // A null image reaches the outer catch with the status still OK, since no
                    // inner step set it.
                    throw new Exception(@"Provided Image is null");
                }
            }
            catch
            {
                // Logs once more for any failure and rethrows, so the caller sees the original
                // exception.
                aEnvironment.Log(ErrorLogLevel.Warning, "ImageTools.LoadBitmapUnlocked", @"Error during Bitmap Unlocking.");
                throw;
            }
        }

        /// <summary>
        /// Standard Exif Orientation Data:
        ///     1 = Normal
        ///     3 = 180
        ///     6 = 90
        ///     8 = 270
        ///  Getting a flipeed data use the following cases: 
        ///     2 = Mirrored in Horztontal Axes
        ///     4 = Mirrored in Vertical Axes
        ///     5 = Mirrored in Horztontal Axes and Rotatet by 90
        ///     7 = Mirrored in Vertical Axes and Rotatet by 90
        /// </summary>
        /// <param name="aOrientation"></param>
        /// <returns></returns>
        internal static RotateFlipType GetRotateFlipTypeByExifOrientationData(int aOrientation)
        {
            //Default Rotation
            RotateFlipType lStandardRotationOrientation = RotateFlipType.RotateNoneFlipNone;
            //Adjust for Orientation Setting of Camera
            switch (aOrientation)
            {
                // Maps the eight Exif orientation values to the System.Drawing operation that
                // undoes them; for example, 6 gives Rotate90FlipNone, a clockwise quarter turn.
                case 1:
                    lStandardRotationOrientation = RotateFlipType.RotateNoneFlipNone;
                    break;
                case 2:
                    lStandardRotationOrientation = RotateFlipType.RotateNoneFlipX;
                    break;
                case 3:
                    lStandardRotationOrientation = RotateFlipType.Rotate180FlipNone;
                    break;
                case 4:
                    // Rotate180FlipX has the same enum value as RotateNoneFlipY, so orientation 4
                    // is in effect a vertical mirror.
                    lStandardRotationOrientation = RotateFlipType.Rotate180FlipX;
                    break;
                case 5:
                    lStandardRotationOrientation = RotateFlipType.Rotate90FlipX;
                    break;
                case 6:
                    lStandardRotationOrientation = RotateFlipType.Rotate90FlipNone;
                    break;
                case 7:
                    lStandardRotationOrientation = RotateFlipType.Rotate270FlipX;
                    break;
                case 8:
                    lStandardRotationOrientation = RotateFlipType.Rotate270FlipNone;
                    break;
            }

            // Any value outside 1 to 8, such as 0 or 9, falls through the switch and returns
            // RotateNoneFlipNone.
            return lStandardRotationOrientation;
        }

        internal static bool ResizeBitmapAndQuality(CurrentUserEnvironment aEnvironment, ImageFactory aImageProcessor, out Status_ImageHandling aStatus, int aMaxDimensionSide = 1280, ImageQualitySetting? aOverrideQualitySetting = null)
        {
            // Measures the image by saving it to a temp JPEG, rejects files over 10 MiB, clamps
            // the dimensions when the file exceeds the ideal size, then re-saves at falling JPEG
            // quality until the file fits or quality runs out. The factory is left holding the
            // last reloaded image with the last quality applied.
            aStatus = Status_ImageHandling.OK;
            bool lRet = true;
            try
            {
                //Nullcheck of Image
                if (aImageProcessor.Image != null)
                {

                    //Save Bitmap to calculate the Size (Workaround because Bitmap.Save(System.IO.Stream) and like that arent settable with Settings)
                    string lImagePath = FileTools.CreateGartetixXTempFolder(@"Images", true, @".jpg");
                    // The size is measured on disk because the file length is the only figure the
                    // later checks compare.
                    aImageProcessor.Save(lImagePath);
                    //1.b Specify the max size:
                    int lIdealFileSize = 125000;
                    // When no override is given, the quality comes from the global RightsManager
                    // environment rather than from aEnvironment.
                    var lQualitySetting = aOverrideQualitySetting != null ? aOverrideQualitySetting.Value : RightsManager.UserEnvironment.ImageQuality;
                    // The byte budgets are 700000 for VeryHigh, 350000 for High, 125000 for Medium
                    // or any unlisted value, and 60000 for Low.
                    switch (lQualitySetting)
                    {
                        case ImageQualitySetting.VeryHigh:
                            lIdealFileSize = 700000;
                            break;
                        case ImageQualitySetting.High:
                            lIdealFileSize = 350000;
                            break;
                        case ImageQualitySetting.Low:
                            lIdealFileSize = 60000;
                            break;
                        case ImageQualitySetting.Medium:
                        default:
                            lIdealFileSize = 125000;
                            break;
                    }
                    
                    // lFileInfo is reassigned after each re-save, and the loop below compares its
                    // Length against the ideal size.
                    FileInfo lFileInfo = new(lImagePath);

                    //Hold Filepaths at former level
                    string lRestoreFilepath = FileTools.CreateGartetixXTempFolder(@"Images", true, @".jpg");
                    //2. First try reducing the dimension of the jpg
                    if (lFileInfo.Length > 10485760)
                    {
                        //also check handly anyway bc of ddos risk
                        lRet = false;
                        // 10485760 bytes is 10 MiB; a larger file returns false with
                        // OutsideSizeLimit and gets no resize or quality work.
                        aStatus = Status_ImageHandling.OutsideSizeLimit;
                    }
                    else
                    {
                        //3. Checks to adjust Image Proportion to fit into Allowed Size
                        if (lFileInfo.Length > lIdealFileSize)
                        {
                            //First things first -  reroute the first dimension to the max dimensions
                            //3.1 Try changing the Dimensions to a valid level
                            try
                            {
                                // Switches the factory to JPEG output on a white background before
                                // resizing, so the restore file is written in that format.
                                aImageProcessor.BackgroundColor(System.Drawing.Color.White);
                                aImageProcessor.Format(new JpegFormat());
                                //Changed to scale the longer side to the max Dimension
                                if (aImageProcessor.Image.Width > aMaxDimensionSide || aImageProcessor.Image.Height > aMaxDimensionSide)
                                {
                                    // Each side is clamped on its own: 4000 x 3000 with a limit of
                                    // 1280 gives a 1280 x 1280 box, and 1000 x 2000 gives 1000 x
                                    // 1280.
                                    int lTargetWidth = aImageProcessor.Image.Width;
                                    if (lTargetWidth > aMaxDimensionSide)
                                    {
                                        lTargetWidth = aMaxDimensionSide;
                                    }
                                    int lTargetHeight = aImageProcessor.Image.Height;
                                    if (lTargetHeight > aMaxDimensionSide)
                                    {
                                        lTargetHeight = aMaxDimensionSide;
                                    }
                                    // Only runs when a side exceeds the limit; otherwise the
                                    // dimensions stay as they are and lImagePath still points to
                                    // the first measurement file.
                                    aImageProcessor.Resize(new ResizeLayer(new Size(lTargetWidth, lTargetHeight), ResizeMode.Max));

                                    //3.1.c Save file to disk with new dimensions
                                    aImageProcessor.Save(lRestoreFilepath);

                                    //3.1.d Reinitialize the length
                                    lFileInfo = new FileInfo(lRestoreFilepath);

                                    //Reload File to ImageProcessor to make ReSizing possible
                                    aImageProcessor.Image.Dispose();
                                    // After the reload, lImagePath names the resized file, so the
                                    // quality loop always starts from this smaller baseline.
                                    aImageProcessor.Load(lRestoreFilepath);
                                    lImagePath = lRestoreFilepath;
                                }


                            }
                            catch (Exception)
                            {
                                aStatus = Status_ImageHandling.ResizeError;
                                aEnvironment.Log(ErrorLogLevel.Warning, "ImageTools.ResizeBitmap", @"Error adjusting Size of Bitmap.");
                                throw;
                            }
                        }

                        //3.2 Start check/converting if File is still to large
                        if (lRet)
                        {
                            //3.2.a) Set 75 Default quality for reduction down to min of 50 
                            int lQuality = 75;
                            // Starts at quality 75 and lowers it each pass; despite the step
                            // comment above, the lowering continues below 50 down to 10.
                            try
                            {
                                //3.2.b) Decrease Quality until File is Smaller as idealFileSize
                                string lQualityChangePath = FileTools.CreateGartetixXTempFolder(@"Images", true, @".jpg");
                                // Runs only while the last saved file is larger than the ideal
                                // size; a file already small enough skips the loop and keeps its
                                // quality.
                                while (lFileInfo.Length > lIdealFileSize)
                                {
                                    // When the quality file exists from an earlier save, the
                                    // factory is reloaded from lImagePath, so each pass compresses
                                    // the same baseline rather than the previous lossy result.
                                    if (System.IO.File.Exists(lQualityChangePath))
                                    {
                                        //Reload File to ImageProcessor to make ReSizing possible
                                        aImageProcessor.Image.Dispose();
                                        aImageProcessor.Load(lImagePath);
                                    }


                                    // The reload can bring back a non-JPEG format, so JPEG is set
                                    // again before quality is applied.
                                    if (!(aImageProcessor.CurrentImageFormat.ImageFormat.GetType() == typeof(JpegFormat)))
                                    {
                                        aImageProcessor.Format(new JpegFormat());
                                    }
                                    aImageProcessor.Quality(lQuality);
                                    aImageProcessor.Save(lQualityChangePath);


                                    //Set the new File Length to the smaller one
                                    lFileInfo = new FileInfo(lQualityChangePath);

                                    
                                    // Steps depend on how far the file is over budget. With a
                                    // 125000 budget, a 200000-byte file is over 156250 and drops
                                    // 75 to 50, while a 140000-byte file is over 137500 and drops
                                    // 10. From 50 down, each pass drops 5 until quality reaches
                                    // 10.
                                    if (lQuality > 50)
                                    {
                                        if (lFileInfo.Length > lIdealFileSize * 1.25f)
                                        {
                                            lQuality -= 25;
                                        }
                                        else if (lFileInfo.Length > lIdealFileSize * 1.1f)
                                        {
                                            lQuality -= 10;
                                        }
                                        else
                                        {
                                            lQuality -= 5;
                                        }
                                    }
                                    else if (lQuality > 10)
                                    {
                                        lQuality -= 5;
                                    }
                                    else
                                    {
                                        // Reached after the pass at quality 10 has saved and been
                                        // measured; it returns false with ConversionFailed.
                                        lRet = false;
                                        aStatus = Status_ImageHandling.ConversionFailed;
                                        break;
                                    }


                                }

                                //Now delete old file, so the restore point is eradicated
                                if (System.IO.File.Exists(lQualityChangePath))
                                {
                                    // Only the quality file is deleted here; the size check below
                                    // that still compares against lFileInfo read earlier.
                                    System.IO.File.Delete(lQualityChangePath);
                                }
                            }
                            catch (Exception)
                            {
                                aStatus = Status_ImageHandling.QualitySettingError;
                                aEnvironment.Log(ErrorLogLevel.Warning, "ImageTools.ResizeBitmap", @"Error during Quality adjustment of Bitmap.");
                                throw;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Logs a generic message for any failure in the method and rethrows, keeping
                // whatever specific status an inner catch set.
                aEnvironment.Log(ErrorLogLevel.Warning, "ImageTools.ResizeBitmap", @"Error during Bitmap resizing.");
                throw;
            }
            return lRet;
        }

        internal static byte[] ConvertImageToBinary(CurrentUserEnvironment aEnvironment, ImageFactory aImageProcessor, out Status_ImageHandling aStatus)
        {
            // Saves the factory's current image, in whatever format and quality earlier steps set,
            // into memory and returns the bytes. A failure sets ToBinaryConversionError, logs and
            // rethrows.
            aStatus = Status_ImageHandling.OK;
            MemoryStream lStream = null;
            byte[] lRet = null;
            try
            {
                lRet = new byte[0];
                lStream = new MemoryStream();
                lStream.Position = 0;

                //Write Changes to the Stream
                aImageProcessor.Save(lStream);

                // ToArray copies only the bytes written, so the array length equals the encoded
                // size.
                lRet = lStream.ToArray();
            }
            catch
            {
                aStatus = Status_ImageHandling.ToBinaryConversionError;
                aEnvironment.Log(ErrorLogLevel.Warning, "ImageTools.ConvertToJpgBinary", @"Error converting Image to Binary.");
                // The stream is still closed by the finally block before the exception leaves.
                throw;
            }
            finally
            {
                if (lStream != null)
                {
                    lStream.Close();
                    lStream.Dispose();
                }
            }

            return lRet;
        }

        internal static byte[] CreateThumbnailBinary(CurrentUserEnvironment aEnvironment, ImageFactory aImageProcessor, out Status_ImageHandling aStatus, int aSideLength = 120)
        {
            // Shrinks the factory's image to thumbnail size, encodes it as JPEG into memory and
            // returns the bytes, or null when no thumbnail came back. The factory's image is
            // disposed at the end, so this must be the last step that uses the factory.
            aStatus = Status_ImageHandling.OK;
            MemoryStream lStream = null;
            byte[] lRet = null;
            System.Drawing.Image lThumbnail = null;
            try
            {

                //Create Thumbnail
                lThumbnail = CreateImageThumbnail(aEnvironment, aImageProcessor, out aStatus, aSideLength);
                // A null thumbnail leaves the result null without an error status.
                if (lThumbnail != null)
                {
                    lRet = new byte[0];
                    lStream = new MemoryStream();
                    lStream.Position = 0;

                    //Save Jpeg as a Stream
                    lThumbnail.Save(lStream, System.Drawing.Imaging.ImageFormat.Jpeg);

                    //Create Byte from Stream
                    lRet = lStream.ToArray();
                }
            }
            catch
            {
                // A ThumbnailError already set by CreateImageThumbnail is kept, so
                // ThumbnailConversionError only marks failures in the encoding step.
                if (aStatus == Status_ImageHandling.OK)
                {
                    aStatus = Status_ImageHandling.ThumbnailConversionError;
                }
                aEnvironment.Log(ErrorLogLevel.Warning, "ImageTools.CreateThumbnailBinary", @"Error converting Thumbnail-Image to Binary.");
                throw;
            }
            finally
            {
                if (lThumbnail != null)
                {
                    // lThumbnail is the factory's own Image, so disposing it here leaves
                    // aImageProcessor holding a disposed image.
                    lThumbnail.Dispose();
                }

                if (lStream != null)
                {
                    lStream.Close();
                    lStream.Dispose();
                }
            }

            return lRet;
        }

        private static System.Drawing.Image CreateImageThumbnail(CurrentUserEnvironment aEnvironment, ImageFactory aImageProcessor, out Status_ImageHandling aStatus, int aSideLength = 120)
        {
            // Resizes the caller's factory in place and returns its Image; on failure it sets
            // ThumbnailError, logs and rethrows.
            aStatus = Status_ImageHandling.OK;
            System.Drawing.Image lThumbnail = null;
            try
            {
                // The default side length of 120 gives a 120 x 120 box.
                aImageProcessor.Resize(new ResizeLayer(new System.Drawing.Size(aSideLength, aSideLength), ResizeMode.Max));

                // This is the factory's live Image, not a copy, so whoever disposes it also
                // empties the factory.
                lThumbnail = aImageProcessor.Image;
            }
            catch (Exception)
            {
                aStatus = Status_ImageHandling.ThumbnailError;
                aEnvironment.Log(ErrorLogLevel.Warning, "ImageTools.CreateImageThumbnail", @"Error creating Thumbnail-Image.");
                throw;
            }

            return lThumbnail;
        }
        #endregion Internal Functions

        #region private Functions

        /// <summary>
        /// Saves the provided Image to a location in the Temp Directory and saves the Path in the aTempPath.
        /// </summary>
        /// <param name="aEnvironment">Current UserInformation</param>
        /// <param name="aImageProcessor">ImageProcessor containing the Image to Save</param>
        /// <param name="aTempPath">Filepath to Image</param>
        /// <param name="aStatus">Status of Function Execution</param>
        /// <param name="aFileExtension">Extension of Image</param>
        /// <param name="aFileName">Filename of Image, generates a GUID if not filled</param>
        /// <returns>True if Successful, else False</returns>
        internal static bool SaveImageToTemp(CurrentUserEnvironment aEnvironment, ImageFactory aImageProcessor, out string aTempPath, out Status_ImageHandling aStatus, string aFileExtension = ".jpg", string aFileName = "")
        {
            // Writes the factory's image to a temp file as JPEG and reports the path. A null
            // factory or image returns false without throwing, while a failure during saving is
            // logged and rethrown.
            aTempPath = string.Empty;
            aStatus = Status_ImageHandling.OK;
            bool lRet = true;
            if (aImageProcessor != null && aImageProcessor.Image != null)
            {
                try
                {
                    //Always save to temp -> so the task can be autoremoved by windows (directories UserName Downloads & Desktop can't be targeted yet)
                    aTempPath = FileTools.CreateGartetixXTempFolder(@"Images", string.IsNullOrWhiteSpace(aFileName), aFileExtension, aFileName);
                    // The white background fills transparent areas before the JPEG encode, which
                    // cannot store transparency.
                    aImageProcessor.BackgroundColor(System.Drawing.Color.White);
                    // The content is always encoded as JPEG, so passing ".png" gives a JPEG stream
                    // inside a file with a .png extension.
                    aImageProcessor.Format(new JpegFormat());
                    aImageProcessor.Save(aTempPath);
                }
                catch (Exception)
                {
                    aStatus = Status_ImageHandling.SavingError;
                    aEnvironment.Log(ErrorLogLevel.Warning, "ImageTools.SaveImageToTemp", "Error saving Image from ImageProcessor to Filepath: " + aTempPath);
                    // Unlike the null case, this failure propagates; the public overload is what
                    // turns it into a false result.
                    throw;
                }
            }
            else
            {
                // Covers both a null factory and a factory without an image, using the same
                // status.
                lRet = false;
                aStatus = Status_ImageHandling.NullImageReceived;
            }

            return lRet;
        }
        #endregion Private Functions

        public static Bitmap? ConvertHeifToBitmap(CurrentUserEnvironment aEnvironment, string aFilePath, out Status_ImageHandling aStatus)
        {
            // Decodes a HEIC/HEIF file through a temp file into a Bitmap the caller then owns. A
            // missing file gives FileNotFound and null; a decode or write failure sets
            // SavingError, logs and rethrows.
            aStatus = Status_ImageHandling.OK;
            Bitmap? lRet = null;
            try
            {
                // Check if the file exists
                if (File.Exists(aFilePath))
                {
                    var lFile = new FileInfo(aFilePath);
                    // Lower-casing makes the check case-insensitive, so "IMG.HEIC" is accepted.
                    var lExtension = lFile.Extension.ToLower();

                    // A file that exists with any other extension returns null while the status
                    // stays OK, so callers must check for null as well as the status.
                    if (lExtension == ".heic" || lExtension == ".heif")
                    {
                        // Load the file
                        using (var lImage = new MagickImage(aFilePath))
                        {
                            // Convert to a Bitmap and save it in the temp folder
                            // Generate a temp file path with .jpg extension
                            string lTempFilePath = FileTools.CreateGartetixXTempFolder(@"Images", string.IsNullOrWhiteSpace(aFilePath), "jpg", System.IO.Path.GetFileName(aFilePath));

                            // The "generate name" flag is false whenever this line is reached,
                            // because File.Exists already returned true for aFilePath, so the temp
                            // name is built from the original file name.
                            lImage.Write(lTempFilePath);
                            // A Bitmap opened from a path keeps that file locked until the Bitmap
                            // is disposed, so the temp file cannot be deleted while the caller
                            // holds the result.
                            lRet = new Bitmap(lTempFilePath);
                        }
                    }
                }
                else
                {
                    // Also covers null, empty or whitespace paths, for which File.Exists returns
                    // false.
                    aStatus = Status_ImageHandling.FileNotFound;
                }
            }
            catch (Exception)
            {
                aStatus = Status_ImageHandling.SavingError;
                aEnvironment.Log(ErrorLogLevel.Warning, "ImageTools.ConvertHeifToBitmap", "Error converting .heif from Filepath: " + aFilePath);
                throw;
            }
            return lRet;
        }

        public static bool CheckIfFileIsImage(string aFileName)
        {
            // Judges by extension only, never by file content, and matches the list in
            // FileDialogFilterForImages.
            bool lRet = false;
            if (!string.IsNullOrWhiteSpace(aFileName))
            {
                // "photo.JPG" becomes ".jpg" and passes, while a name without an extension gives
                // an empty string and fails.
                string lFileExtension = Path.GetExtension(aFileName).ToLower();

                if (
                    lFileExtension == ".jpg" ||
                    lFileExtension == ".jpeg" ||
                    lFileExtension == ".png" ||
                    lFileExtension == ".bmp" ||
                    lFileExtension == ".gif" ||
                    lFileExtension == ".heic" ||
                    lFileExtension == ".heif"
                  ) 
                {
                    lRet = true;
                }
            }
            return lRet;
        }
    }
}
