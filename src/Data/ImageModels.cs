using Gartetix.GartetixX.ImageHandling;
using Gartetix.GartetixX.Tools;
using System;
using System.Drawing;

namespace Gartetix.GartetixX.Data
{
    /// <summary>
    /// The stored bytes of an image: the imported original, an optional modified version and a thumbnail.
    /// </summary>
    public class BinaryImage
    {
        public byte[] OriginalImage { get; set; }
        public byte[] ModifiedImage { get; set; }
        public byte[] ThumbnailImage { get; set; }

        /// <summary>
        /// The modified bytes when there are any, else the original.
        /// </summary>
        public byte[] ModifiedOrOriginalImage
        {
            get { return HasModifiedImage ? ModifiedImage : OriginalImage; }
        }

        private bool HasModifiedImage
        {
            get { return ModifiedImage != null && ModifiedImage.Length > 0; }
        }

        /// <summary>
        /// ModifiedOrOriginalImage for a report: modified bytes are first brought through the
        /// same size and quality step as every import, so a modified picture that is or was too
        /// big is corrected in place.
        /// </summary>
        public byte[] ModifiedOrOriginalImage_ForReport
        {
            get
            {
                if (HasModifiedImage)
                {
                    CurrentUserEnvironment lEnvironment = RightsManager.UserEnvironment;
                    if (XControllerImages.GetImageFromBinaryImage(lEnvironment, this, out Status_ImageHandling lStatus, out Image lImage))
                    {
                        using (lImage)
                        {
                            XControllerImages.SetBinaryModelNewImageFromImage(lEnvironment, lImage, this, out BinaryImage lCorrectedImage, out lStatus, false, false);
                        }
                    }
                }
                return ModifiedOrOriginalImage;
            }
        }

        public DateTime CreationDate { get; set; }
        public int CreatedByID { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public int LastModifiedByID { get; set; }
    }

    /// <summary>
    /// Common fields of the image records.
    /// </summary>
    public class ImageBase
    {
        public string ImageFullPath { get; set; }
        public string ImageNameCustomized { get; set; }
        public int SortingNumber { get; set; }
        public BinaryImage BinaryImage { get; set; }

        /// <summary>
        /// Byte length of the stored OriginalImage.
        /// </summary>
        public int ImageFileSize { get; set; }

        public DateTime CreationDate { get; set; }
        public int CreatedByID { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public int LastModifiedByID { get; set; }
    }

    public class ReportItemImage : ImageBase
    {
        public ImageLayoutSetting ImageLayoutSetting { get; set; }
        public bool ImagePositionIsHeaderOrBeforeText { get; set; }
    }

    public class TaskItemImage : ImageBase
    {
        public string Code { get; set; }
    }

    public class HeaderFooterImageBase : ImageBase
    {
        public HeaderOrFooter ImagePositionIsHeaderOrFooter { get; set; }
        public bool PrintToEdge { get; set; }
        public Alignment HorizontalAlignment { get; set; }
    }
}
