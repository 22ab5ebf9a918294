using System;
using System.Data;

namespace Evvovik.DentalUnitControl.Service {
    /// <summary>
    /// Provides data for the <see cref="DentalUnit.UnitConfigurationUpdated"/> event.
    /// </summary>
    public class UnitConfigurationUpdatedEventArgs : EventArgs {
        /// <summary>
        /// Plain EventArgs, so there is no Error or Cancelled to check before reading.
        /// </summary>
        private DataSet m_UnitConfiguration;

        /// <summary>
        /// Initializes a new class of <see cref="UnitConfigurationUpdatedEventArgs"/>. 
        /// </summary>
        /// <param name="unitConfiguration">Unit configuration.</param>
        public UnitConfigurationUpdatedEventArgs(DataSet unitConfiguration) {
            // Stored by reference with no null check, so all handlers share the same DataSet.
            m_UnitConfiguration = unitConfiguration;
        }

        /// <summary>
        /// Get unit configuration.
        /// </summary>
        public DataSet UnitConfiguration {
            get { return m_UnitConfiguration; }
        }
    }
}
