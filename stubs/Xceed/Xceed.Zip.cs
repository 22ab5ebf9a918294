// Stand-in for the commercial Xceed Zip library: only the members part 003 calls. Unzipping is
// handed on to DotNetZip.
using System;
using Ionic.Zip;

namespace Xceed.Zip
{
    /// <summary>
    /// Keeps the license key the caller sets; the stand-in checks no key.
    /// </summary>
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }

    /// <summary>
    /// Thrown when unzipping fails; InnerException tells why.
    /// </summary>
    public class QuickZipException : Exception
    {
        public QuickZipException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// The file is no zip archive.
    /// </summary>
    public class InvalidZipStructureException : Exception
    {
        public InvalidZipStructureException(string message) : base(message) { }
    }

    public static class QuickZip
    {
        /// <summary>
        /// Extracts the entries whose names match filesToUnzip (wildcards * and ?) into
        /// destinationFolder, overwriting files there.
        /// </summary>
        public static void Unzip(string zipFileName, string destinationFolder, string filesToUnzip)
        {
            if (!ZipFile.IsZipFile(zipFileName, false))
            {
                string message = zipFileName + " is not a zip file.";
                throw new QuickZipException(message, new InvalidZipStructureException(message));
            }
            try
            {
                using (ZipFile zip = ZipFile.Read(zipFileName))
                {
                    zip.ExtractSelectedEntries("name = " + filesToUnzip, null, destinationFolder, ExtractExistingFileAction.OverwriteSilently);
                }
            }
            catch (ZipException ex)
            {
                throw new QuickZipException(ex.Message, ex);
            }
        }
    }
}
