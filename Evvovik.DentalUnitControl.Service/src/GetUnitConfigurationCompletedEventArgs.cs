using System.ComponentModel;
using System.Data;

namespace Evvovik.DentalUnitControl.Service {
    /// <summary>
    /// Provides data for the <see cref="DentalUnit.GetUnitConfigurationCompleted"/> event.
    /// </summary>
    public class GetUnitConfigurationCompletedEventArgs : AsyncCompletedEventArgs {
        private DataSet m_UnitConfiguration;

        /// <summary>
        /// Initializes a new class of <see cref="GetUnitConfigurationCompletedEventArgs"/>. 
        /// </summary>
        /// <param name="unitConfiguration">Unit configuration.</param>
        public GetUnitConfigurationCompletedEventArgs(DataSet unitConfiguration)
            : base(null, false, null) {
            // Stored by reference, so edits to the DataSet by one handler are visible to every
            // other holder.
            m_UnitConfiguration = unitConfiguration;
        }

        /// <summary>
        /// Get unit configuration.
        /// </summary>
        public DataSet UnitConfiguration {
            // There is no RaiseExceptionIfNecessary call, and Error is always null for this type.
            get { return m_UnitConfiguration; }
        }
    }
}
