using Gartetix.GartetixX.Tools;
using System;
using System.IO;

namespace Gartetix.GartetixX.Log.Logging
{
    /// <summary>
    /// Appends the log entries to gartetixX.log in the "Logs" subfolder of the gartetixX temp folder.
    /// </summary>
    public static class Logger
    {
        private static readonly object WriteLock = new object();

        /// <summary>
        /// Writes one line: time, level, source, message and, when there is one, the exception.
        /// </summary>
        public static void Write(ErrorLogLevel aLevel, string aSource, string aMessage, Exception aException = null)
        {
            string lLine = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{aLevel}\t{aSource}\t{aMessage}";
            if (aException != null)
            {
                lLine += "\t" + aException.ToString().Replace(Environment.NewLine, " ");
            }
            lock (WriteLock)
            {
                File.AppendAllText(FileTools.CreateGartetixXTempFolder("Logs", false, ".log", "gartetixX"), lLine + Environment.NewLine);
            }
        }
    }
}
