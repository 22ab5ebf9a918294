using System;
using System.Data;

namespace Evvovik.DentalUnitControl.Service {
    /// <summary>
    /// Provides data for the <see cref="DentalUnit.ServiceProtocolsUpdated"/> event.
    /// </summary>
    public class ServiceProtocolsUpdatedEventArgs : EventArgs {
        /// <summary>
        /// Plain EventArgs, so no Error, Cancelled or UserState travels with the protocols.
        /// </summary>
        private DataSet m_serviceProtocols;

        /// <summary>
        /// Initializes a new class of <see cref="ServiceProtocolsUpdatedEventArgs"/>. 
        /// </summary>
        /// <param name="serviceProtocols">Service protocol.</param>
        public ServiceProtocolsUpdatedEventArgs(DataSet serviceProtocols) {
            // The DataSet is shared, not copied, so edits made by one handler reach every holder.
            m_serviceProtocols = serviceProtocols;
        }

        /// <summary>
        /// Get service protocol.
        /// </summary>
        public DataSet ServiceProtocols {
            get { return m_serviceProtocols; }
        }
    }
}
