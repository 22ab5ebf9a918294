/*
 * Event argument types for the service messages client: one for an error response, one for a
 * message-stack response with its error element and data, and one for a live-log event with data
 * only. Each keeps the raw message stream by passing it to the MessageReceivedEventArgs base.
 */
using Evvovik.DentalUnitControl.Service.Serialization;

namespace Evvovik.DentalUnitControl.Service
{
    public class ServiceMessagesErrorEventArgs : MessageReceivedEventArgs
    {
        private DUCPServiceMessagesResponseError m_Error;

        public DUCPServiceMessagesResponseError Error
        {
            get { return m_Error; }
            set { m_Error = value; }
        }

        /// <summary>
        /// Only the MessageStream of the original arguments is kept; a null argument throws
        /// NullReferenceException before the body runs.
        /// </summary>
        public ServiceMessagesErrorEventArgs(
            MessageReceivedEventArgs messageReceivedEventArgs,
            DUCPServiceMessagesResponseError error)
            : base(messageReceivedEventArgs.MessageStream)
        {
            m_Error = error;
        }
    }

    public class ServiceMessagesMessageStackEventArgs : MessageReceivedEventArgs
    {
        private DUCPServiceMessagesResponseError m_Error;
        private ServiceMessagesServiceMessages m_Data;

        public DUCPServiceMessagesResponseError Error
        {
            get { return m_Error; }
            set { m_Error = value; }
        }

        public ServiceMessagesServiceMessages Data
        {
            get { return m_Data; }
            set { m_Data = value; }
        }

        /// <summary>
        /// Error and Data are both stored; the client passes the response's Error even when Data is
        /// present.
        /// </summary>
        public ServiceMessagesMessageStackEventArgs(
            MessageReceivedEventArgs messageReceivedEventArgs,
            DUCPServiceMessagesResponseError error,
            ServiceMessagesServiceMessages data)
            : base(messageReceivedEventArgs.MessageStream)
        {
            m_Error = error;
            m_Data = data;
        }
    }

    public class ServiceMessagesLiveLogEventArgs : MessageReceivedEventArgs
    {
        private ServiceMessagesServiceMessages m_Data;

        public ServiceMessagesServiceMessages Data
        {
            get { return m_Data; }
            set { m_Data = value; }
        }

        public ServiceMessagesLiveLogEventArgs(
            MessageReceivedEventArgs messageReceivedEventArgs,
            ServiceMessagesServiceMessages data)
            : base(messageReceivedEventArgs.MessageStream)
        {
            m_Data = data;
        }
    }
}
