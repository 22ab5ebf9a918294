/*
 * Event argument types raised by the unit configuration client: an error response, a nodes
 * response and a firmware response. Each passes the raw message stream of the received message to
 * the MessageReceivedEventArgs base and adds the decoded Error element and, for nodes and
 * firmware, the payload.
 */
using Evvovik.DentalUnitControl.Service.Serialization;

namespace Evvovik.DentalUnitControl.Service
{
    public class UnitConfigurationErrorEventArgs : MessageReceivedEventArgs
    {
        private DUCPUnitConfigurationResponseError m_Error;

        public DUCPUnitConfigurationResponseError Error
        {
            get { return m_Error; }
            set { m_Error = value; }
        }

        /// <summary>
        /// Keeps only the original arguments' MessageStream; passing null arguments throws
        /// NullReferenceException.
        /// </summary>
        public UnitConfigurationErrorEventArgs(
            MessageReceivedEventArgs messageReceivedEventArgs,
            DUCPUnitConfigurationResponseError error)
            : base(messageReceivedEventArgs.MessageStream)
        {
            m_Error = error;
        }
    }

    public class UnitConfigurationNodesEventArgs : MessageReceivedEventArgs
    {
        private DUCPUnitConfigurationResponseError m_Error;
        private DUCPUnitConfigurationResponseNodes m_Data;

        public DUCPUnitConfigurationResponseError Error
        {
            get { return m_Error; }
            set { m_Error = value; }
        }

        public DUCPUnitConfigurationResponseNodes Data
        {
            get { return m_Data; }
            set { m_Data = value; }
        }

        /// <summary>
        /// The client passes the response's Error here as well, so a nodes response can carry an
        /// error element alongside its data.
        /// </summary>
        public UnitConfigurationNodesEventArgs(
            MessageReceivedEventArgs messageReceivedEventArgs,
            DUCPUnitConfigurationResponseError error,
            DUCPUnitConfigurationResponseNodes data)
            : base(messageReceivedEventArgs.MessageStream)
        {
            m_Error = error;
            m_Data = data;
        }
    }

    public class UnitConfigurationFirmwareEventArgs : MessageReceivedEventArgs
    {
        private DUCPUnitConfigurationResponseError m_Error;
        private DUCPUnitConfigurationResponseFirmware m_Data;

        public DUCPUnitConfigurationResponseError Error
        {
            get { return m_Error; }
            set { m_Error = value; }
        }

        public DUCPUnitConfigurationResponseFirmware Data
        {
            get { return m_Data; }
            set { m_Data = value; }
        }

        /// <summary>
        /// Same shape as the nodes arguments; Error and Data are both settable after construction,
        /// so handlers may replace them.
        /// </summary>
        public UnitConfigurationFirmwareEventArgs(
            MessageReceivedEventArgs messageReceivedEventArgs,
            DUCPUnitConfigurationResponseError error,
            DUCPUnitConfigurationResponseFirmware data)
            : base(messageReceivedEventArgs.MessageStream)
        {
            m_Error = error;
            m_Data = data;
        }
    }
}
