using System;
using System.IO;
using Evvovik.DentalUnitControl.Service.Serialization;

namespace Evvovik.Net.TcpIp
{
    /// <summary>
    /// Cuts the byte stream of a <see cref="TcpIpClient"/> into DUCP documents and writes them.
    /// Framing: each document is its UTF-8 XML text followed by one NUL byte (0x00), which XML text
    /// never holds.
    /// </summary>
    public class MessageEndpoint
    {
        private const byte FrameEnd = 0;

        private readonly object m_SyncLock = new object();
        private readonly TcpIpClient m_TcpIpClient;
        private MemoryStream m_Frame = new MemoryStream();

        public MessageEndpoint(TcpIpClient tcpIpClient)
        {
            m_TcpIpClient = tcpIpClient;
            m_TcpIpClient.DataReceived += HandleDataReceived;
        }

        /// <summary>
        /// Raised for every complete document, with a stream of its own.
        /// </summary>
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Writes one document and its end mark.
        /// </summary>
        public void SendMessage(MemoryStream messageStream)
        {
            byte[] message = messageStream.ToArray();
            byte[] frame = new byte[message.Length + 1];
            Array.Copy(message, frame, message.Length);
            frame[message.Length] = FrameEnd;
            m_TcpIpClient.Send(frame);
        }

        /// <summary>
        /// Drops a partly received document, as when the connection has been opened anew.
        /// </summary>
        internal void Reset()
        {
            lock (m_SyncLock)
            {
                m_Frame = new MemoryStream();
            }
        }

        private void HandleDataReceived(object sender, DataReceivedEventArgs e)
        {
            foreach (byte value in e.Data)
            {
                MemoryStream message = null;
                lock (m_SyncLock)
                {
                    if (value != FrameEnd)
                    {
                        m_Frame.WriteByte(value);
                        continue;
                    }
                    if (m_Frame.Length > 0)
                    {
                        message = new MemoryStream(m_Frame.ToArray());
                        m_Frame = new MemoryStream();
                    }
                }
                if (message != null && MessageReceived != null)
                    MessageReceived(this, new MessageReceivedEventArgs(message));
            }
        }
    }
}

namespace Evvovik.DentalUnitControl.Service.Serialization
{
    /// <summary>
    /// Carries the stream of one received DUCP document.
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        private MemoryStream m_MessageStream;

        public MessageReceivedEventArgs(MemoryStream messageStream)
        {
            m_MessageStream = messageStream;
        }

        public MemoryStream MessageStream
        {
            get { return m_MessageStream; }
        }
    }
}
