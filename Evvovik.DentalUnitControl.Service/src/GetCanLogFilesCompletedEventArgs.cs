using System.ComponentModel;

namespace Evvovik.DentalUnitControl.Service {
    /// <summary>
    /// Provides data for the <see cref="DentalUnit.GetCanLogFilesCompleted"/> event.
    /// </summary>
    public class GetCanLogFilesCompletedEventArgs : AsyncCompletedEventArgs {
        private ExtendedMessageStack m_MessageStack;

        /// <summary>
        /// Initializes a new class of <see cref="GetCanLogFilesCompletedEventArgs"/>. 
        /// </summary>
        /// <param name="messageStack">Message stack.</param>
        public GetCanLogFilesCompletedEventArgs(ExtendedMessageStack messageStack)
            : base(null, false, null) {
            // The base call fixes Error to null and Cancelled to false, so this type cannot report
            // a failure.
            m_MessageStack = messageStack;
        }

        /// <summary>
        /// Get message stack.
        /// </summary>
        public ExtendedMessageStack MessageStack {
            // Returns the stored reference as given, null included.
            get { return m_MessageStack; }
        }
    }
}
