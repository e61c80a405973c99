/*
 * Turns image files, in-memory images and stored image bytes into the program's image models and
 * back. Most public methods take a file path through CommonCheckOnFile, which checks existence,
 * extension and size and converts HEIC/HEIF files to a temporary JPEG. They then go through
 * ImportBinaryImageFromFile and CreateBinaryImage, which load the file into an ImageProcessor
 * factory, resize it and store the encoded bytes plus an optional thumbnail in a BinaryImage.
 * Public methods report failure through a bool and a Status_ImageHandling out value rather than by
 * throwing. Each method disposes the factory and its image in a finally block, so no caller owns
 * the factory.
 */
using System.Drawing;
using Gartetix.GartetixX.Tools;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using Gartetix.GartetixX.Log.Logging;
using ImageProcessor.Imaging;
using System.IO;
using System;
using ImageMagick;
using System.Drawing.Imaging;
using ImageProcessor.Imaging.Formats;

namespace Gartetix.GartetixX.ImageHandling
{
    /// <summary>
    /// Stateless set of static helpers; every method builds its own ImageProcessor factory, so
    /// calls share no state apart from temporary files on disk.
    /// </summary>
    public class XControllerImages
    {
        #region ( BL ) - ( CreateImageModelFromFile ) , ( CreateBinaryModelFromFile )
        /// <summary>
        /// Creates a ReportItemImage, including an attached BinaryImage instance.
        /// </summary>
        /// <param name="aEnvironment">Indicates current user environment.</param>
        /// <param name="aFilePath">Image Filepath</param>
        /// <param name="aImageLayoutSetting">Image layout setting (header, footer, etc.)</param>
        /// <param name="aImageBeforeText">Should the image be displayed before the description?</param>
        /// <param name="aImageModel">Indicates created ReportItemImage.</param>
        /// <param name="aStatus">Indicates resulting status, can be <see cref="Status_ImageHandling.OK"/>, <see cref="Status_ImageHandling.API_CRITICAL_ERROR"/>, <see cref="Status_ImageHandling.NO_FILE_WITH_PATH"/>, <see cref="Status_ImageHandling.FILE_FORMAT_INVALID"/> or <see cref="Status_ImageHandling.FILE_SIZE_EXCEEDED"/></param>
        /// <returns>Indicates success</returns>
        public static bool CreateImageModelFromFile(CurrentUserEnvironment aEnvironment, string aFilePath, ImageLayoutSetting aImageLayoutSetting, bool aImageBeforeText, int aImageSortingNumber, out ReportItemImage aImageModel, out Status_ImageHandling aStatus)
        {
            // Outputs are reset first so that on every failure path the caller sees a null model
            // and at worst the status set by the failing step.
            aImageModel = null;
            aStatus = Status_ImageHandling.OK;
            bool success = true;
            try
            {
                // CommonCheckOnFile writes back into aFilePath, so a HEIC or HEIF input is
                // replaced here by the path of its converted JPEG copy. Every later step,
                // including the stored ImageFullPath, uses that replaced path.
                if (CommonCheckOnFile(aEnvironment, aFilePath, out aStatus, out aFilePath))
                {
                    // When the checks fail, this import is skipped, success stays true and aStatus
                    // holds the check's failure code; the status test at the end of the method
                    // turns that into a false result.
                    success = ImportBinaryImageFromFile(aEnvironment, aFilePath, out BinaryImage img, out aStatus);

                    if (success)
                    {
                        if (img != null && img.OriginalImage != null)
                        {
                            aImageModel = new ReportItemImage();
                            // HandleImageBaseProperties fills and returns the same instance it is
                            // given, so the cast always succeeds for a ReportItemImage.
                            aImageModel = (ReportItemImage)HandleImageBaseProperties(aEnvironment, aImageModel, img, aFilePath, aImageSortingNumber);

                            aImageModel.ImageLayoutSetting = aImageLayoutSetting;
                            aImageModel.ImagePositionIsHeaderOrBeforeText = aImageBeforeText;
                        }
                        else
                        {
                            aStatus = Status_ImageHandling.API_CRITICAL_ERROR;
                            // The status is set before throwing so that the catch below keeps
                            // API_CRITICAL_ERROR instead of its own default, and the message
                            // records which of the two references was null.
                            throw new Exception($"Returned BinaryImage was null: {img == null} or BinaryImage.OriginalImage was null {img == null || (img != null && img.OriginalImage == null)}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerImages.CreateImageModelFromFile", "Error while creating ReportItemImage from File.", e);
                // A status already set by a failing step is kept; only an exception that left the
                // status at OK is reported as API_CRITICAL_ERROR.
                if (aStatus == Status_ImageHandling.OK) aStatus = Status_ImageHandling.API_CRITICAL_ERROR;
                success = false;
            }
            // Maps check failures that did not throw onto the result. Example: a ".tif" file makes
            // CommonCheckOnFile return false with FILE_FORMAT_INVALID, the import block is skipped
            // with success still true, and this test sets success to false.
            if (aStatus == Status_ImageHandling.FILE_SIZE_EXCEEDED
                || aStatus == Status_ImageHandling.FILE_FORMAT_INVALID
                || aStatus == Status_ImageHandling.NO_FILE_WITH_PATH
                || aStatus == Status_ImageHandling.READ_IMAGE_NOT_POSSIBLE)
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Creates a TaskItemImage, including an attached BinaryImage instance.
        /// </summary>
        /// <param name="aEnvironment">Indicates current user environment.</param>
        /// <param name="aFilePath">Image Filepath</param>
        /// <param name="aImageCode">Code of the image</param>
        /// <param name="aImageModel">Indicates created TaskItemImage.</param>
        /// <param name="aStatus">Indicates resulting status, can be <see cref="Status_ImageHandling.OK"/>, <see cref="Status_ImageHandling.API_CRITICAL_ERROR"/>, <see cref="Status_ImageHandling.NO_FILE_WITH_PATH"/>, <see cref="Status_ImageHandling.FILE_FORMAT_INVALID"/> or <see cref="Status_ImageHandling.FILE_SIZE_EXCEEDED"/></param>
        /// <returns>Indicates success</returns>
        public static bool CreateImageModelFromFile(CurrentUserEnvironment aEnvironment, string aFilePath, string aImageCode, int aImageSortingNumber, out TaskItemImage aImageModel, out Status_ImageHandling aStatus)
        {
            aImageModel = null;
            aStatus = Status_ImageHandling.OK;
            bool success = true;
            try
            {
                // Same check-then-import sequence as the ReportItemImage overload; only the model
                // type and the Code property differ.
                if (CommonCheckOnFile(aEnvironment, aFilePath, out aStatus, out aFilePath))
                {
                    success = ImportBinaryImageFromFile(aEnvironment, aFilePath, out BinaryImage img, out aStatus);

                    if (success)
                    {
                        if (img != null && img.OriginalImage != null)
                        {
                            aImageModel = new TaskItemImage();
                            aImageModel = (TaskItemImage)HandleImageBaseProperties(aEnvironment, aImageModel, img, aFilePath, aImageSortingNumber);

                            // Code is assigned after the shared properties, so nothing set by
                            // HandleImageBaseProperties can overwrite it.
                            aImageModel.Code = aImageCode;
                        }
                        else
                        {
                            aStatus = Status_ImageHandling.API_CRITICAL_ERROR;
                            throw new Exception($"Returned BinaryImage was null: {img == null} or BinaryImage.OriginalImage was null {img == null || (img != null && img.OriginalImage == null)}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerImages.CreateImageModelFromFile", "Error while creating ReportItemImage from File.", e);
                if (aStatus == Status_ImageHandling.OK) aStatus = Status_ImageHandling.API_CRITICAL_ERROR;
                success = false;
            }
            // Failures from CommonCheckOnFile that did not throw leave success true until this
            // test clears it.
            if (aStatus == Status_ImageHandling.FILE_SIZE_EXCEEDED
                || aStatus == Status_ImageHandling.FILE_FORMAT_INVALID
                || aStatus == Status_ImageHandling.NO_FILE_WITH_PATH
                || aStatus == Status_ImageHandling.READ_IMAGE_NOT_POSSIBLE)
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Creates a BinaryImage.
        /// </summary>
        /// <param name="aEnvironment">Indicates current user environment.</param>
        /// <param name="aFilePath">Image Filepath</param>
        /// <param name="aBinaryImage">Indicates resulting BinaryImage.</param>
        /// <param name="aStatus">Indicates resulting status, can be <see cref="Status_ImageHandling.OK"/>, <see cref="Status_ImageHandling.API_CRITICAL_ERROR"/>, <see cref="Status_ImageHandling.NO_FILE_WITH_PATH"/>, <see cref="Status_ImageHandling.FILE_FORMAT_INVALID"/> or <see cref="Status_ImageHandling.FILE_SIZE_EXCEEDED"/></param>
        /// <param name="aCreateThumbnail">Indicates whether a thumbnail should be created or not.</param>
        /// <param name="aOverrideQualitySetting">Optionally used to override image quality setting, i.e. for covering images.</param>
        /// <remarks>If the size of the filepath is larger than 10MB, <paramref name="aStatus"/> will be set <see cref="Status_ImageHandling.FILE_SIZE_EXCEEDED"/></remarks>
        /// <returns>Indicates success</returns>
        public static bool CreateBinaryModelFromFile(CurrentUserEnvironment aEnvironment, string aFilePath, out BinaryImage aBinaryImage, out Status_ImageHandling aStatus, bool aCreateThumbnail = true, ImageQualitySetting? aOverrideQualitySetting = null)
        {
            aBinaryImage = null;
            aStatus = Status_ImageHandling.OK;
            bool success = true;
            try
            {
                // Returns the BinaryImage without wrapping it in a model. aCreateThumbnail and
                // aOverrideQualitySetting pass straight through to CreateBinaryImage.
                if (CommonCheckOnFile(aEnvironment, aFilePath, out aStatus, out aFilePath))
                {
                    success = ImportBinaryImageFromFile(aEnvironment, aFilePath, out aBinaryImage, out aStatus, aCreateThumbnail, aOverrideQualitySetting);
                }
            }
            catch (Exception e)
            {
                aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerImages.CreateBinaryModelFromFile", "Error while creating BinaryImage from File.", e);
                if (aStatus == Status_ImageHandling.OK) aStatus = Status_ImageHandling.API_CRITICAL_ERROR;
                success = false;
            }
            // As in the model builders, a failing check that skipped the import still leaves
            // success true until this test sets it to false.
            if (aStatus == Status_ImageHandling.FILE_SIZE_EXCEEDED
                || aStatus == Status_ImageHandling.FILE_FORMAT_INVALID
                || aStatus == Status_ImageHandling.NO_FILE_WITH_PATH
                || aStatus == Status_ImageHandling.READ_IMAGE_NOT_POSSIBLE)
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Modify given BinaryModel by ITS OWN Image: Be careful! 
        /// This is not for RE-importing an image!
        /// </summary>
        /// <param name="aEnvironment"> indicates current user environment </param>
        /// <param name="aImage">new Image to be set in BinaryModel</param>
        /// <param name="aBinaryImage">indicates given BinaryModel</param>
        /// <param name="aModifiedBinaryImage">indicates modified BinaryModel</param>
        /// <param name="aStatus">indicates apperance of any error</param>
        /// <returns></returns>
        public static bool SetBinaryModelNewImageFromImage(CurrentUserEnvironment aEnvironment, Image aImage, BinaryImage aBinaryImage, out BinaryImage aModifiedBinaryImage, out Status_ImageHandling aStatus, bool aSetAsOriginalImage = false, bool aCreateThumbnail = true)
        {
            // The output starts as the very same object as the input, so the BinaryImage passed in
            // is changed in place rather than copied.
            aModifiedBinaryImage = aBinaryImage;
            aStatus = Status_ImageHandling.OK;

            bool success = true;
            if (aModifiedBinaryImage != null)
            {
                ImageProcessor.ImageFactory imageFactory = null;
                try
                {
                    imageFactory = new ImageProcessor.ImageFactory(false);
                    // The new image goes through the same resize and encoding as a file import,
                    // only loaded from memory instead of from disk.
                    imageFactory.Load(aImage);

                    // Modify Binary
                    aModifiedBinaryImage = CreateBinaryImage(aEnvironment, imageFactory, out aStatus, aModifiedBinaryImage, aSetAsOriginalImage, aCreateThumbnail);

                    if (aBinaryImage == null || aStatus != Status_ImageHandling.OK)
                    {
                        success = false;
                    }
                }
                catch (Exception e)
                {
                    aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerImages.SetBinaryModelModifiedImageFromImage", "Error while creating BinaryImage from File.", e);
                    if (aStatus == Status_ImageHandling.OK) aStatus = Status_ImageHandling.API_CRITICAL_ERROR;
                    success = false;
                }
                finally
                {
                    // The factory's image is disposed explicitly before the factory, on success
                    // and on failure alike.
                    if (imageFactory != null)
                    {
                        if (imageFactory.Image != null)
                            imageFactory.Image.Dispose();
                        imageFactory.Dispose();
                    }
                }
            }
            else
            {
                aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerImages.SetBinaryModelModifiedImageFromImage", $"Provided BinaryImage was null: {aBinaryImage == null}", null);
                // A null BinaryImage is reported as NULL_INPUT_FOR_CONVERSION without loading
                // aImage at all.
                aStatus = Status_ImageHandling.NULL_INPUT_FOR_CONVERSION;
                success = false;
            }
            if (aStatus == Status_ImageHandling.FILE_SIZE_EXCEEDED
                || aStatus == Status_ImageHandling.FILE_FORMAT_INVALID
                || aStatus == Status_ImageHandling.NO_FILE_WITH_PATH
                || aStatus == Status_ImageHandling.READ_IMAGE_NOT_POSSIBLE)
            {
                success = false;
            }

            return success;
        }
        #endregion


        #region ( BL ) - ( CreateAddressByteArrayFromFile ) , ( CreateAddressByteArrayFromImage )
        /// <summary>
        /// Creates (partly) processed byte[] from given path.
        /// The resulting image(! in byte[]) is 640px as max height/width!
        /// </summary>
        /// <param name="aEnvironment"></param>
        /// <param name="aFilePath">indicates Filepath</param>
        /// <param name="aByteArray">indicates new byte[]</param>
        /// <param name="aStatus">indicates result status</param>
        /// <returns></returns>
        public static bool CreateAddressByteArrayFromFile(CurrentUserEnvironment aEnvironment, string aFilePath, out byte[] aByteArray, out Status_ImageHandling aStatus)
        {
            aByteArray = null;
            aStatus = Status_ImageHandling.OK;

            ImageProcessor.ImageFactory imageFactory = null;
            bool success = true;
            try
            {
                // Unlike the model builders, success comes straight from the checks, so a failed
                // check already yields false without a trailing status test.
                success = CommonCheckOnFile(aEnvironment, aFilePath, out aStatus, out aFilePath);
                if (success)
                {
                    imageFactory = new ImageProcessor.ImageFactory(false);
                    // Loads the checked path, which may be the converted JPEG of a HEIC source
                    // rather than the caller's file.
                    imageFactory.Load(aFilePath);

                    // The status from this call is overwritten by ResizeImage on the next line, so
                    // only the resize and conversion statuses reach the caller.
                    ImageTools.LoadBitmapUnlocked(aEnvironment, imageFactory, out aStatus);
                    // Conversion to bytes happens only when the resize reports success; otherwise
                    // aByteArray stays null.
                    success = ImageTools.ResizeImage(aEnvironment, imageFactory, 640, out aStatus, null, ResizeMode.Min);

                    if (success)
                    {
                        aByteArray = ImageTools.ConvertImageToBinary(aEnvironment, imageFactory, out aStatus);
                    }
                }
            }
            catch (Exception e)
            {
                if (aStatus == Status_ImageHandling.OK) aStatus = Status_ImageHandling.API_CRITICAL_ERROR;
                aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerImages.CreateAddressBinaryFromPath", "Error while creating AddressBinaryArray from Path.", e);
                success = false;
            }
            finally
            {
                // Disposal runs even when the checks failed before the factory was created, which
                // is why the factory is tested for null.
                if (imageFactory != null)
                {
                    if (imageFactory.Image != null)
                        imageFactory.Image.Dispose();
                    imageFactory.Dispose();
                }
            }

            return success;
        }

        /// <summary>
        /// Creates (partly) processed byte[] from given <see cref="Image"/>.
        /// The resulting image(! in byte[]) is 640px as max height/width!
        /// </summary>
        /// <param name="aEnvironment"></param>
        /// <param name="aImage">indicates source Image</param>
        /// <param name="aByteArray">indicates new byte[]</param>
        /// <param name="aStatus">indicates result status</param>
        /// <returns></returns>
        public static bool CreateAddressByteArrayFromImage(CurrentUserEnvironment aEnvironment, Image aImage, out byte[] aByteArray, out Status_ImageHandling aStatus)
        {
            aByteArray = null;
            aStatus = Status_ImageHandling.OK;

            bool success = true;
            ImageProcessor.ImageFactory imageFactory = null;
            // A null aImage skips all processing: the method then returns true with aByteArray
            // null and status OK, so callers have to test the array as well as the result.
            if (aImage != null)
            {
                try
                {

                    imageFactory = new ImageProcessor.ImageFactory(false);
                    imageFactory.Load(aImage);

                    // Unlike the file variant, there is no unlocked bitmap load and no format or
                    // size check; the in-memory image is resized directly.
                    success = ImageTools.ResizeImage(aEnvironment, imageFactory, 640, out aStatus, null, ResizeMode.Min);

                    if (success)
                    {
                        aByteArray = ImageTools.ConvertImageToBinary(aEnvironment, imageFactory, out aStatus);
                    }
                }
                catch (Exception e)
                {
                    if (aStatus == Status_ImageHandling.OK) aStatus = Status_ImageHandling.API_CRITICAL_ERROR;
                    aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerImages.CreateAddressBinaryFromImage", "Error while creating AddressBinaryArray from Image.", e);
                    success = false;
                }
                finally
                {
                    if (imageFactory != null)
                    {
                        if (imageFactory.Image != null)
                            imageFactory.Image.Dispose();
                        imageFactory.Dispose();
                    }
                }
            }

            return success;
        }
        #endregion

        /// <summary>
        /// Writes a new ReportItemImage instance from existing ImageBase instance.
        /// </summary>
        /// <param name="aEnvironment"></param>
        /// <param name="aSourceImageBase"></param>
        /// <param name="aReportItemImage"></param>
        /// <param name="aStatus"></param>
        /// <returns></returns>
        public static bool CreateReportItemImageFromImageBase(CurrentUserEnvironment aEnvironment, ImageBase aSourceImageBase, ImageLayoutSetting aLayoutSetting, bool aIsBeforeText, int aSortingNumber, out ReportItemImage aReportItemImage, out Status_ImageHandling aStatus)
        {
            aReportItemImage = null;
            aStatus = Status_ImageHandling.OK;

            bool success = true;
            ImageProcessor.ImageFactory imageFactory = null;
            // Both the image base and its BinaryImage are required; either being null yields
            // NULL_INPUT_FOR_CONVERSION and false.
            if (aSourceImageBase != null && aSourceImageBase.BinaryImage != null)
            {
                try
                {
                    var reportImageBytes = aSourceImageBase.BinaryImage.ModifiedOrOriginalImage_ForReport; // Workaround, invokes correction-process for modified images that are/were too big
                    imageFactory = new ImageProcessor.ImageFactory(false);
                    // The report bytes are loaded only to write them back out as a temporary file,
                    // because CreateImageModelFromFile accepts only a path.
                    imageFactory.Load(reportImageBytes);
                    string path;
                    // The temp save and the model creation use RightsManager.UserEnvironment,
                    // while logging in this method uses aEnvironment.
                    success = ImageTools.SaveImageToTemp(RightsManager.UserEnvironment, imageFactory, out path, out aStatus);
                    if (success)
                    {
                        imageFactory.Load(path);
                        // The temporary copy goes through the full file pipeline again: checks,
                        // import, resize and thumbnail creation.
                        success = CreateImageModelFromFile(RightsManager.UserEnvironment, path, aLayoutSetting, aIsBeforeText, aSortingNumber, out aReportItemImage, out aStatus);
                        // ImageFullPath and ImageNameCustomized are restored from the source so
                        // the new model names the source file, not the temporary copy that
                        // HandleImageBaseProperties recorded.
                        aReportItemImage.ImageFullPath = aSourceImageBase.ImageFullPath;
                        aReportItemImage.ImageNameCustomized = Path.GetFileName(aSourceImageBase.ImageFullPath);
                    }
                }
                catch (Exception e)
                {
                    if (aStatus == Status_ImageHandling.OK)
                        aStatus = Status_ImageHandling.API_CRITICAL_ERROR;
                    aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerImages.CreateReportItemImageFromImageBase", "Error creating new ReportItemImage from ImageBase.", e);
                    success = false;
                }
                finally
                {
                    if (imageFactory != null)
                    {
                        if (imageFactory.Image != null)
                            imageFactory.Image.Dispose();
                        imageFactory.Dispose();
                    }
                }
            }
            else
            {
                aStatus = Status_ImageHandling.NULL_INPUT_FOR_CONVERSION;
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Loads a checked file as a resized, quality-adjusted Image without building a
        /// BinaryImage; the result is a Bitmap copy independent of the factory.
        /// </summary>
        public static bool CreateImageFromFilePath(CurrentUserEnvironment aEnvironment, string aFilePath, out Image aImage, out Status_ImageHandling aStatus, ImageQualitySetting? aOverrideQualitySetting = null)
        {
            aImage = null;
            aStatus = Status_ImageHandling.OK;
            bool success = true;

            ImageProcessor.ImageFactory imageFactory = null;
            try
            {
                if (CommonCheckOnFile(aEnvironment, aFilePath, out aStatus, out aFilePath))
                {
                    imageFactory = new ImageProcessor.ImageFactory(false);
                    // The inner catch only logs and sets INVALID_IMAGE when no step has set a
                    // status yet, then rethrows; the outer catch logs again and keeps that status.
                    try
                    {
                        imageFactory.Load(aFilePath);
                        ImageTools.LoadBitmapUnlocked(aEnvironment, imageFactory, out aStatus);

                        // The status from LoadBitmapUnlocked is replaced by this call's status.
                        success = ImageTools.ResizeBitmapAndQuality(aEnvironment, imageFactory, out aStatus, 1280, aOverrideQualitySetting);
                    }
                    catch (Exception)
                    {
                        aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerImages.CreateImageFromFilePath", $"Can't create Image from Filepath.");
                        if (aStatus == Status_ImageHandling.OK) aStatus = Status_ImageHandling.INVALID_IMAGE;
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerImages.CreateImageFromFilePath", "Error while creating Image from File.", e);
                if (aStatus == Status_ImageHandling.OK) aStatus = Status_ImageHandling.API_CRITICAL_ERROR;
                success = false;
            }
            finally
            {
                if (imageFactory != null)
                {
                    if (imageFactory.Image != null)
                    {
                        // The copy is made in finally, so aImage is set whenever the factory holds
                        // an image. That includes a resize that returned false or a step that
                        // threw after loading. Copying first lets the factory's own image be
                        // disposed on the next line.
                        aImage = new Bitmap(imageFactory.Image);

                        imageFactory.Image.Dispose();
                    }
                    imageFactory.Dispose();
                }
            }

            // A failed check that did not throw leaves success true until this test, as in the
            // model builders.
            if (aStatus == Status_ImageHandling.FILE_SIZE_EXCEEDED
                || aStatus == Status_ImageHandling.FILE_FORMAT_INVALID
                || aStatus == Status_ImageHandling.NO_FILE_WITH_PATH
                || aStatus == Status_ImageHandling.READ_IMAGE_NOT_POSSIBLE)
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Decodes one of the stored byte arrays of a BinaryImage into a standalone Bitmap that the
        /// caller owns.
        /// </summary>
        public static bool GetImageFromBinaryImage(CurrentUserEnvironment aEnvironment,
                                                   BinaryImage aBinaryImage,
                                                   out Status_ImageHandling aStatus,
                                                   out Image aImage,
                                                   bool aUseOriginal = false,
                                                   bool aUseThumbnail = false)
        {
            aStatus = Status_ImageHandling.OK;
            aImage = null;
            ImageProcessor.ImageFactory imageFactory = null;

            bool success = true;
            // Only ModifiedOrOriginalImage is tested for null, even when aUseOriginal or
            // aUseThumbnail selects a different array.
            if (aBinaryImage != null && aBinaryImage.ModifiedOrOriginalImage != null)
            {
                try
                {
                    imageFactory = new ImageProcessor.ImageFactory(false);
                    // aUseOriginal wins over aUseThumbnail; with both false the
                    // modified-or-original bytes are used. Example: true and true loads
                    // OriginalImage.
                    imageFactory.Load(aUseOriginal ? aBinaryImage.OriginalImage :
                                        aUseThumbnail ? aBinaryImage.ThumbnailImage :
                                        aBinaryImage.ModifiedOrOriginalImage);
                    // The Bitmap constructor makes a copy, so the returned image stays valid after
                    // the factory's image is disposed in finally.
                    aImage = new Bitmap(imageFactory.Image);
                }
                catch (Exception e)
                {
                    // Any decode error is reported as BINARY_CONVERSION_FAILED, regardless of
                    // which array was chosen.
                    aStatus = Status_ImageHandling.BINARY_CONVERSION_FAILED;

                    aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerImages.GetImageFromBinaryImage", "Èrror creating Image from BinaryImage", e);
                    success = false;
                }
                finally
                {
                    if (imageFactory != null)
                    {
                        if (imageFactory.Image != null)
                            imageFactory.Image.Dispose();
                        imageFactory.Dispose();
                    }
                }
            }
            else
            {
                aStatus = Status_ImageHandling.NULL_INPUT_FOR_CONVERSION;
                aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerImages.GetImageFromBinaryImage", $"BinaryImage Null {aBinaryImage == null} or BinaryImage.ModOrOrigImage Null {aBinaryImage == null || (aBinaryImage != null && aBinaryImage.ModifiedOrOriginalImage == null)}");
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Writes a BinaryImage's bytes to disk as JPEG, optionally from the original instead of
        /// the modified-or-original bytes.
        /// </summary>
        public static bool SaveBinaryImageToFile(
            CurrentUserEnvironment aEnvironment,
            BinaryImage aBinaryImage,
            string aTargetPath,
            out Status_ImageHandling aStatus,
            bool aUseOriginal = false,
            string aFileExtension = ".jpg")
        {
            aStatus = Status_ImageHandling.OK;

            ImageProcessor.ImageFactory imageFactory = null;

            bool success = true;
            if (aBinaryImage != null && aBinaryImage.ModifiedOrOriginalImage != null)
            {
                // The target directory must already exist; it is never created. A bare file name
                // has an empty directory part, fails Directory.Exists and is reported as
                // NO_DIRECTORY_WITH_PATH.
                if (!string.IsNullOrWhiteSpace(aTargetPath) && Directory.Exists(Path.GetDirectoryName(aTargetPath)))
                {
                    try
                    {
                        imageFactory = new ImageProcessor.ImageFactory(false);
                        imageFactory.Load(aUseOriginal ? aBinaryImage.OriginalImage : aBinaryImage.ModifiedOrOriginalImage);
                        // The encoding is always JPEG; aFileExtension only renames the file and
                        // does not choose the format.
                        imageFactory.Format(new JpegFormat());

                        // The extension comparison is case-sensitive. Example: "C:\out\pic.JPG"
                        // with the default ".jpg" becomes "C:\out\pic.jpg", and "C:\out\pic.png"
                        // also becomes "C:\out\pic.jpg".
                        if (Path.GetExtension(aTargetPath) != aFileExtension)
                            aTargetPath = Path.ChangeExtension(aTargetPath, aFileExtension);

                        imageFactory.Save(aTargetPath);
                    }
                    catch (Exception e)
                    {
                        aStatus = Status_ImageHandling.BINARY_CONVERSION_FAILED;

                        // The logged path is the one after the extension change, so it names the
                        // file the save actually tried to write.
                        aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerImages.SaveBinaryImageToFile", $"Error saving BinaryImage to TargetPath: {aTargetPath}", e);
                        success = false;
                    }
                    finally
                    {
                        if (imageFactory != null)
                        {
                            if (imageFactory.Image != null)
                                imageFactory.Image.Dispose();
                            imageFactory.Dispose();
                        }
                    }
                }
                else
                {
                    // Both a null or blank path and a missing directory end here with the same
                    // status.
                    aStatus = Status_ImageHandling.NO_DIRECTORY_WITH_PATH;
                    aEnvironment.Log(ErrorLogLevel.ERROR,
                        "XControllerImages.SaveBinaryImageToFile",
                        $"Path {(aTargetPath == null ? "NULL" : aTargetPath)} does not exist.");
                    success = false;
                }
            }
            else
            {
                aStatus = Status_ImageHandling.NULL_INPUT_FOR_CONVERSION;
                aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerImages.SaveBinaryImageToFile", $"BinaryImage Null {aBinaryImage == null} or BinaryImage.ModOrOrigImage Null {aBinaryImage == null || (aBinaryImage != null && aBinaryImage.ModifiedOrOriginalImage == null)}");
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Common checks on given aFilePath:
        /// <list type="number">
        /// <item>FileInfo, Exists</item>
        /// <item>Size of image file not larger than 10485760 bytes</item>
        /// <item>Check file format</item>
        /// </list>
        /// </summary>
        /// <param name="environment">Indicates current user environment</param>
        /// <param name="aFilePath">Indicates path to be checked on</param>
        /// <param name="aStatus">Resulting status :
        /// <see cref="Status_ImageHandling.OK"/> |
        /// <see cref="Status_ImageHandling.FILE_FORMAT_INVALID"/> |
        /// <see cref="Status_ImageHandling.FILE_SIZE_EXCEEDED"/> |
        /// <see cref="Status_ImageHandling.NO_FILE_WITH_PATH"/> |
        /// <see cref="Status_ImageHandling.FILE_INFO_NOT_READABLE"/>
        /// </param>
        /// <returns>Indicates success</returns>
        private static bool CommonCheckOnFile(CurrentUserEnvironment environment, string aFilePath, out Status_ImageHandling aStatus, out string aUsePath, bool aCheckOnFileFormat = true, bool aCheckOnFileSize = true)
        {
            // aUsePath starts as the input path and changes only when a HEIC or HEIF file is
            // converted; callers pass their own path variable as this out argument to pick up the
            // change.
            aStatus = Status_ImageHandling.OK;
            bool success = true;
            aUsePath = aFilePath;

            try
            {
                // A missing file returns NO_FILE_WITH_PATH without any format or size check.
                if (File.Exists(aUsePath))
                {
                    FileInfo finfo = new FileInfo(aUsePath);

                    if (aCheckOnFileFormat)
                    {
                        // The extension is lowercased, so ".JPG" and ".Png" pass the same way as
                        // their lowercase forms.
                        var extension = finfo.Extension.ToLower();
                        if (extension == ".heic" || extension == ".heif")
                        {
                            // HEIC and HEIF files are decoded with ImageMagick and written as a
                            // JPEG into the temp folder under the source's file name. The later
                            // steps then read a format the ImageProcessor factory can load.
                            using (MagickImage image = new MagickImage(aUsePath))
                            {
                                aUsePath = FileTools.CreateGartetixXTempFolder("Images",
                                 string.IsNullOrWhiteSpace(aUsePath),
                                 "jpg",
                                 Path.GetFileName(aUsePath));
                                image.Write(aUsePath);
                            }
                        }
                        else if (!(extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp" || extension == ".gif"))
                        {
                            success = false;
                            aStatus = Status_ImageHandling.FILE_FORMAT_INVALID;
                        }
                    }
                    // The limit is 10 × 1024 × 1024 bytes. The length comes from the FileInfo of
                    // the source, so for a HEIC input the original file is measured, not the
                    // converted JPEG. A size failure overwrites an earlier format status.
                    if (aCheckOnFileSize && finfo.Length > 10485760)
                    {
                        success = false;
                        aStatus = Status_ImageHandling.FILE_SIZE_EXCEEDED;
                    }
                }
                else
                {
                    success = false;
                    aStatus = Status_ImageHandling.NO_FILE_WITH_PATH;
                }
            }
            catch (Exception)
            {
                // Errors are rethrown after setting FILE_INFO_NOT_READABLE. Callers' catch blocks
                // keep this status, because they replace only an OK status.
                aStatus = Status_ImageHandling.FILE_INFO_NOT_READABLE;
                environment.Log(ErrorLogLevel.ERROR, "XControllerImages.CommonCheckOnFile", $"Error while reading FileInfo. Path: {aFilePath} - CheckFileFormat: {aCheckOnFileFormat} - CheckFileSize: {aCheckOnFileSize}");
                throw;
            }

            return success;
        }

        /// <summary>
        /// Fills the shared ImageBase fields for a newly imported image and returns the same
        /// instance so callers can cast it back to their concrete type.
        /// </summary>
        private static ImageBase HandleImageBaseProperties(CurrentUserEnvironment environment, ImageBase aImageBase, BinaryImage aBinaryImage, string aFilePath, int aImageSortingNumber)
        {
            try
            {
                aImageBase.ImageFullPath = aFilePath;
                aImageBase.ImageNameCustomized = Path.GetFileName(aFilePath);
                aImageBase.SortingNumber = aImageSortingNumber;
                aImageBase.BinaryImage = aBinaryImage;
                // ImageFileSize is the length of the stored, already resized and re-encoded bytes,
                // not the size of the source file on disk.
                aImageBase.ImageFileSize = aBinaryImage.OriginalImage.Length;

                // Creation and modification fields are set together, so a new model starts with
                // the same author in both fields and near-identical times from two separate
                // DateTime.Now reads.
                aImageBase.CreationDate = DateTime.Now;
                aImageBase.CreatedByID = environment.CurrentUser.UserID;
                aImageBase.LastModifiedDate = DateTime.Now;
                aImageBase.LastModifiedByID = environment.CurrentUser.UserID;
            }
            catch (Exception)
            {
                environment.Log(ErrorLogLevel.ERROR, "XControllerImages.HandleImageBaseProperties", $"Error while handling basic ImageBase properties.");
                throw;
            }

            return aImageBase;
        }

        /// <summary>
        /// Header/footer variant: it sets position, edge printing and alignment but neither the
        /// customized name nor a sorting number.
        /// </summary>
        private static HeaderFooterImageBase HandleImageBaseProperties(CurrentUserEnvironment environment, HeaderFooterImageBase aImageBase, BinaryImage aBinaryImage, string aFilePath, HeaderOrFooter aPosition, bool aPrintToEdge, Alignment aAlignment)
        {
            try
            {
                aImageBase.ImageFullPath = aFilePath;
                aImageBase.BinaryImage = aBinaryImage;
                // Needs a BinaryImage with non-null OriginalImage; otherwise the access throws, is
                // logged and is rethrown to the caller.
                aImageBase.ImageFileSize = aBinaryImage.OriginalImage.Length;
                aImageBase.ImagePositionIsHeaderOrFooter = aPosition;
                aImageBase.PrintToEdge = aPrintToEdge;
                aImageBase.HorizontalAlignment = aAlignment;

                aImageBase.CreationDate = DateTime.Now;
                aImageBase.CreatedByID = environment.CurrentUser.UserID;
                aImageBase.LastModifiedDate = DateTime.Now;
                aImageBase.LastModifiedByID = environment.CurrentUser.UserID;
            }
            catch (Exception)
            {
                environment.Log(ErrorLogLevel.ERROR, "XControllerImages.HandleImageBaseProperties", $"Error while handling basic ImageBase properties.");
                throw;
            }

            return aImageBase;
        }

        /// <summary>
        /// Loads one file into a factory and builds a new BinaryImage that keeps the processed
        /// bytes as its OriginalImage. It returns false and never throws.
        /// </summary>
        private static bool ImportBinaryImageFromFile(CurrentUserEnvironment environment, string aFilePath, out BinaryImage aBinaryImage, out Status_ImageHandling aStatus, bool aCreateThumbnail = true, ImageQualitySetting? aOverrideQualitySetting = null)
        {
            aBinaryImage = null;
            aStatus = Status_ImageHandling.OK;
            bool success = true;
            ImageProcessor.ImageFactory imageFactory = null;

            try
            {
                // Callers already ran CommonCheckOnFile, but the path is checked again here
                // because this method can be reached with a converted temp path.
                if (!string.IsNullOrWhiteSpace(aFilePath) && File.Exists(aFilePath))
                {
                    imageFactory = new ImageProcessor.ImageFactory(false);
                    try
                    {
                        imageFactory.Load(aFilePath);
                        // Files outside the gartetixX temp folder are saved to a temp copy and
                        // reloaded from there. Files already in that folder, such as converted
                        // HEIC files, skip the extra copy.
                        if (!aFilePath.Contains(Path.Combine(Path.GetTempPath(), "gartetixX")))
                        {
                            // After this call aFilePath points to the temp copy, so the log
                            // message in the catch below names that copy rather than the caller's
                            // file.
                            success = ImageTools.SaveImageToTemp(RightsManager.UserEnvironment, imageFactory, out aFilePath, out aStatus);
                            imageFactory.Load(aFilePath);
                        }
                        // The status from LoadBitmapUnlocked is overwritten by CreateBinaryImage
                        // on the next line.
                        ImageTools.LoadBitmapUnlocked(environment, imageFactory, out aStatus);
                        // A null existing binary and true for aApplyByteArrayToOriginal make
                        // CreateBinaryImage create a fresh BinaryImage with its bytes in
                        // OriginalImage.
                        aBinaryImage = CreateBinaryImage(environment, imageFactory, out aStatus, null, true, aCreateThumbnail, aOverrideQualitySetting);

                        if (aBinaryImage == null || aStatus != Status_ImageHandling.OK)
                        {
                            success = false;
                        }
                    }
                    catch (Exception)
                    {
                        environment.Log(ErrorLogLevel.ERROR, "XControllerImages.ImportBinaryImageFromFile", $"Can't import file {(string.IsNullOrWhiteSpace(aFilePath) ? "NULL" : aFilePath)} to BinaryImage");
                        if (aStatus == Status_ImageHandling.OK) aStatus = Status_ImageHandling.INVALID_IMAGE;
                        throw;
                    }
                }
                else
                {
                    // A missing or blank path is reported as INVALID_IMAGE; the throw lets the
                    // outer catch log it and set success to false.
                    aStatus = Status_ImageHandling.INVALID_IMAGE;
                    throw new Exception($"Provided path does not exists. Path: { (string.IsNullOrWhiteSpace(aFilePath) ? "NULL" : aFilePath)}");
                }
            }
            catch (Exception e)
            {
                environment.Log(ErrorLogLevel.ERROR, "XControllerImages.ImportBinaryImageFromFile", "Error during Image import to Binary.", e);
                if (aStatus == Status_ImageHandling.OK) aStatus = Status_ImageHandling.API_CRITICAL_ERROR;
                success = false;
            }
            finally
            {
                if (imageFactory != null)
                {
                    if (imageFactory.Image != null)
                        imageFactory.Image.Dispose();
                    imageFactory.Dispose();
                }
                // A garbage collection is forced after every import, whether it succeeded or
                // failed, once the factory and its image are disposed.
                GC.Collect();
            }

            return success;
        }

        /// <summary>
        /// Resizes the factory's image in place, encodes it and writes the bytes into either a new
        /// or a given BinaryImage; a thumbnail is optional.
        /// </summary>
        private static BinaryImage CreateBinaryImage(CurrentUserEnvironment environment, ImageProcessor.ImageFactory aImageProcessor, out Status_ImageHandling aStatus, BinaryImage aExistingBinaryImage = null, bool aApplyByteArrayToOriginal = true, bool aCreateThumbnail = true, ImageQualitySetting? aOverrideQualitySetting = null)
        {
            aStatus = Status_ImageHandling.OK;
            BinaryImage newBinary = aExistingBinaryImage;
            // When the factory holds no Bitmap, nothing happens: the given binary, possibly null,
            // is returned unchanged with status OK.
            if (aImageProcessor.Image != null && aImageProcessor.Image is Bitmap)
            {
                try
                {
                    // Creation fields are set only for a new binary, so modifying an existing one
                    // keeps its original author and creation time.
                    if (newBinary == null)
                    {
                        newBinary = new BinaryImage();
                        newBinary.CreationDate = DateTime.Now;
                        newBinary.CreatedByID = environment.CurrentUser.UserID;
                    }
                    // The resize changes the factory's image itself, so both the stored bytes and
                    // the thumbnail come from the resized image.
                    bool success = ImageTools.ResizeBitmapAndQuality(environment, aImageProcessor, out aStatus, 1280, aOverrideQualitySetting);

                    if (success)
                    {
                        byte[] imgBytes = ImageTools.ConvertImageToBinary(environment, aImageProcessor, out aStatus);
                        if (aApplyByteArrayToOriginal)
                        {
                            newBinary.OriginalImage = imgBytes;
                        }
                        else
                        {
                            newBinary.ModifiedImage = imgBytes;
                        }
                        if (aCreateThumbnail)
                            newBinary.ThumbnailImage = ImageTools.CreateThumbnailBinary(environment, aImageProcessor, out aStatus, 120);

                        newBinary.LastModifiedDate = DateTime.Now;
                        newBinary.LastModifiedByID = environment.CurrentUser.UserID;
                    }
                    else
                    {
                        // A failed resize returns null even if an existing binary was passed in,
                        // so callers compare the result and the status, not the object they
                        // supplied.
                        newBinary = null;
                    }
                }
                catch (Exception)
                {
                    environment.Log(ErrorLogLevel.ERROR, "XControllerImages.CreateBinaryImage", "Error creating Binary from Image.");
                    throw;
                }
            }

            return newBinary;
        }
    }
}
