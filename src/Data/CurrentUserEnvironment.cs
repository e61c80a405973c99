using Gartetix.GartetixX.Log;
using Gartetix.GartetixX.Log.Logging;
using System;

namespace Gartetix.GartetixX.Data
{
    public class User
    {
        public int UserID { get; set; }
    }

    /// <summary>
    /// The signed-in user with the settings that the image handling reads, and the log it writes to.
    /// </summary>
    public class CurrentUserEnvironment
    {
        public User CurrentUser { get; set; }

        /// <summary>
        /// The user's choice of image quality, Medium unless set.
        /// </summary>
        public ImageQualitySetting ImageQuality { get; set; } = ImageQualitySetting.Medium;

        public void Log(ErrorLogLevel aLevel, string aSource, string aMessage, Exception aException = null)
        {
            Logger.Write(aLevel, aSource, aMessage, aException);
        }
    }
}
