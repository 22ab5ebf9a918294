using System.ComponentModel;

namespace Evvovik.DentalUnitControl.Service {
    /// <summary>
    /// Provides progress data while the CAN log files are read.
    /// </summary>
    public class GetCanLogFilesProgressChangedEventArgs : AsyncCompletedEventArgs {
        /// <summary>
        /// Initializes a new class of <see cref="GetCanLogFilesProgressChangedEventArgs"/>. 
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="progressPercentageTotal">Progress percentage total.</param>
        /// <param name="progressPercentagePerFile">Progress percentage per file.</param>
        public GetCanLogFilesProgressChangedEventArgs(string fileName, int progressPercentageTotal, int progressPercentagePerFile)
            : base(null, false, null) {
            // Error is always null and Cancelled always false here, because the type carries
            // progress rather than completion.
            this.FileName = fileName;
            this.ProgressPercentageTotal = progressPercentageTotal;
            this.ProgressPercentagePerFile = progressPercentagePerFile;
        }
        /// <summary>
        /// Gets the file.
        /// </summary>
        public string FileName { get; private set; }
        /// <summary>
        /// Taken as given with no range check, so values outside 0 to 100 pass through unchanged.
        /// </summary>
        public int ProgressPercentageTotal { get; private set; }
        public int ProgressPercentagePerFile { get; private set; }
    }
}
