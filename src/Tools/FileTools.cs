using System;
using System.IO;

namespace Gartetix.GartetixX.Tools
{
    public static class FileTools
    {
        /// <summary>
        /// Makes sure the folder gartetixX\aSubFolder exists in the temp directory and returns the
        /// path of a file in it, without creating the file.
        /// </summary>
        /// <param name="aSubFolder">Subfolder of the gartetixX temp folder</param>
        /// <param name="aGenerateName">True for a new GUID as file name, else aFileName is used</param>
        /// <param name="aExtension">Extension of the file, with or without the dot</param>
        /// <param name="aFileName">File name used when aGenerateName is false</param>
        /// <returns>Path of the file</returns>
        public static string CreateGartetixXTempFolder(string aSubFolder, bool aGenerateName, string aExtension, string aFileName = "")
        {
            string lFolder = Path.Combine(Path.GetTempPath(), "gartetixX", aSubFolder);
            Directory.CreateDirectory(lFolder);
            string lFileName = aGenerateName ? Guid.NewGuid().ToString() : aFileName;
            return Path.ChangeExtension(Path.Combine(lFolder, lFileName), aExtension);
        }
    }
}
