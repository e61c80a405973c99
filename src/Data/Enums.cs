namespace Gartetix.GartetixX.Data
{
    /// <summary>
    /// Quality of stored images; each setting has its own target file size.
    /// </summary>
    public enum ImageQualitySetting
    {
        VeryHigh,
        High,
        Medium,
        Low
    }

    /// <summary>
    /// Image layout setting (header, footer, etc.)
    /// </summary>
    public enum ImageLayoutSetting
    {
        Header,
        Footer
    }

    public enum HeaderOrFooter
    {
        Header,
        Footer
    }

    public enum Alignment
    {
        Left,
        Center,
        Right
    }

    /// <summary>
    /// Result of the image handling functions.
    /// </summary>
    public enum Status_ImageHandling
    {
        OK,
        ResizeError,
        NullImageReceived,
        SavingError,
        Error_ApplyingExif,
        BitmapConversionError,
        OutsideSizeLimit,
        ConversionFailed,
        QualitySettingError,
        ToBinaryConversionError,
        ThumbnailConversionError,
        ThumbnailError,
        FileNotFound,
        API_CRITICAL_ERROR,
        NO_FILE_WITH_PATH,
        FILE_FORMAT_INVALID,
        FILE_SIZE_EXCEEDED,
        READ_IMAGE_NOT_POSSIBLE,
        NULL_INPUT_FOR_CONVERSION,
        INVALID_IMAGE,
        BINARY_CONVERSION_FAILED,
        NO_DIRECTORY_WITH_PATH,
        FILE_INFO_NOT_READABLE
    }
}
