using System;
using System.Data;

namespace Evvovik.DentalUnitControl.Service {
    /// <summary>
    /// Provides data for the <see cref="DentalUnit.MessageStackUpdated"/> event.
    /// </summary>
    public class MessageStackUpdatedEventArgs : EventArgs {
        /// <summary>
        /// Derives from EventArgs, so unlike the completed-event types there is no Error or
        /// Cancelled to check.
        /// </summary>
        private DataSet m_ServiceMessages;

        /// <summary>
        /// Initializes a new class of <see cref="MessageStackUpdatedEventArgs"/>. 
        /// </summary>
        /// <param name="serviceMessages">Service messages.</param>
        public MessageStackUpdatedEventArgs(DataSet serviceMessages) {
            // Stored by reference with no null check.
            m_ServiceMessages = serviceMessages;
        }

        /// <summary>
        /// Get service messages.
        /// </summary>
        public DataSet ServiceMessages {
            get { return m_ServiceMessages; }
        }
    }
}
