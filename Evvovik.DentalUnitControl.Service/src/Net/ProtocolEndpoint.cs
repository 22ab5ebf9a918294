using System;
using System.IO;
using System.Threading;
using Evvovik.DentalUnitControl.Service.Serialization;

namespace Evvovik.Net.TcpIp
{
    /// <summary>
    /// Base of a protocol client: a TCP endpoint and the message endpoint that frames its documents.
    /// A derived class creates both and subscribes HandleChangedConnectionState and ProcessMessage.
    /// </summary>
    public abstract class ProtocolEndpoint
    {
        protected TcpIpClient m_TcpIpEndpoint;
        protected MessageEndpoint m_MessageEndpoint;

        /// <summary>
        /// If <see langword="true"/>, SendMessage returns at once and the document is written on the
        /// thread pool.
        /// </summary>
        public bool SendAsync { get; set; }

        public EndpointConnectionState ConnectionState
        {
            get { return m_TcpIpEndpoint.ConnectionState; }
        }

        public virtual void SendMessage(MemoryStream messageStream)
        {
            if (!SendAsync)
            {
                m_MessageEndpoint.SendMessage(messageStream);
                return;
            }
            // The caller may close its stream as soon as this returns, so a copy is written.
            MemoryStream copy = new MemoryStream(messageStream.ToArray());
            ThreadPool.QueueUserWorkItem(state => m_MessageEndpoint.SendMessage(copy));
        }

        public void DisconnectAsync()
        {
            m_TcpIpEndpoint.CloseAsync();
        }

        /// <summary>
        /// Hands the message on rewound to its start.
        /// </summary>
        protected virtual void ProcessMessage(object sender, MessageReceivedEventArgs e)
        {
            e.MessageStream.Position = 0;
        }

        /// <summary>
        /// A new or closed connection starts without a partly received document.
        /// </summary>
        protected void HandleChangedConnectionState(object sender, ConnectionStateChangedEventArgs e)
        {
            if (e.ConnectionState == EndpointConnectionState.OpenTcpIp || e.ConnectionState == EndpointConnectionState.Closed)
                m_MessageEndpoint.Reset();
        }
    }

    /// <summary>
    /// The protocol version of a remote endpoint, unspecified until the first document names it.
    /// </summary>
    public class ProtocolVersion : ICloneable
    {
        public bool Specified { get; private set; }
        public int MajorVersion { get; private set; }
        public int MinorVersion { get; private set; }

        public void Set(int majorVersion, int minorVersion)
        {
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
            Specified = true;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
