using System;
using System.ComponentModel;

namespace Evvovik.DentalUnitControl.Service {
    /// <summary>
    /// Provides data for the <see cref="DentalUnit.GetMessageStackCompleted"/> event.
    /// </summary>
    public class GetAllLogFilesCompletedEventArgs : AsyncCompletedEventArgs {
        /// <summary>
        /// Assigned only in the constructors and there is no setter, so handlers see exactly the
        /// reference given at construction.
        /// </summary>
        private ExtendedMessageStack m_MessageStack;

        /// <summary>
        /// Initializes a new class of <see cref="GetAllLogFilesCompletedEventArgs"/>. 
        /// </summary>
        /// <param name="messageStack">Message stack.</param>
        public GetAllLogFilesCompletedEventArgs(ExtendedMessageStack messageStack)
            : base(null, false, null) {
            m_MessageStack = messageStack;
        }

        /// <summary>
        /// Initializes a new class of <see cref="GetAllLogFilesCompletedEventArgs"/>. 
        /// </summary>
        /// <param name="messageStack">Message stack.</param>
        /// <param name="error">Exception.</param>
        /// <param name="cancelled">If <see langword="true"/> the operation was cancelled, other wise <see langword="false"/>.</param>
        /// <param name="userState">User state.</param>
        public GetAllLogFilesCompletedEventArgs(ExtendedMessageStack messageStack, Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState) {
            // Stored whatever error and cancelled say, so a failed or cancelled run can still
            // carry a stack.
            m_MessageStack = messageStack;
        }

        /// <summary>
        /// Get message stack.
        /// </summary>
        public ExtendedMessageStack MessageStack {
            // Does not call RaiseExceptionIfNecessary, so reading this never throws; check Error
            // first.
            get { return m_MessageStack; }
        }
    }
}
