using System.ComponentModel;
using System.Data;

namespace Evvovik.DentalUnitControl.Service {
    /// <summary>
    /// Provides data for the <see cref="DentalUnit.GetMessageStackCompleted"/> event.
    /// </summary>
    public class GetMessageStackCompletedEventArgs : AsyncCompletedEventArgs {
        private DataSet m_MessageStack;

        /// <summary>
        /// Initializes a new class of <see cref="GetMessageStackCompletedEventArgs"/>. 
        /// </summary>
        /// <param name="messageStack">Message stack.</param>
        public GetMessageStackCompletedEventArgs(DataSet messageStack)
            : base(null, false, null) {
            // Stored by reference, so a handler that edits this DataSet changes it for every other
            // holder. Error is always null.
            m_MessageStack = messageStack;
        }

        /// <summary>
        /// Get message stack.
        /// </summary>
        public DataSet MessageStack {
            get { return m_MessageStack; }
        }
    }
}
