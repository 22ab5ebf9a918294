using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Evvovik.Diagnostics;

namespace Evvovik.Net.TcpIp
{
    /// <summary>
    /// TCP ports of the DUCP services on a dental unit. Both names stand for the one service
    /// management port, so both protocol clients share a single connection.
    /// </summary>
    public enum DucpServicePort : ushort
    {
        ServiceManagement = 49411,
        DuMC_Service = ServiceManagement
    }

    /// <summary>
    /// States of a TCP endpoint. Open is the same state as OpenTcpIp.
    /// </summary>
    public enum EndpointConnectionState
    {
        Closed,
        OpenTcpIp,
        Open = OpenTcpIp,
        CloseTcpIp,
        Failed
    }

    /// <summary>
    /// Provides data for the <see cref="TcpIpClient.ConnectionStateChanged"/> event.
    /// </summary>
    public class ConnectionStateChangedEventArgs : EventArgs
    {
        public ConnectionStateChangedEventArgs(EndpointConnectionState connectionState)
        {
            ConnectionState = connectionState;
        }

        /// <summary>
        /// The state the connection has changed to.
        /// </summary>
        public EndpointConnectionState ConnectionState { get; private set; }
    }

    /// <summary>
    /// Provides the bytes of one read for the <see cref="TcpIpClient.DataReceived"/> event.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        public DataReceivedEventArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }
    }

    /// <summary>
    /// A TCP connection to one port of a dental unit. Opening and closing run in the background and
    /// report through ConnectionStateChanged; received bytes are raised through DataReceived on the
    /// receive thread.
    /// </summary>
    public class TcpIpClient
    {
        internal static readonly IAppLog Log = AppLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int ConnectTimeout = 5000;
        private const int ConnectRetryDelay = 500;

        private readonly object m_SyncLock = new object();
        private readonly object m_SendLock = new object();
        private readonly ushort m_Port;
        private readonly bool m_ForceReconnect;
        private EndpointConnectionState m_ConnectionState = EndpointConnectionState.Closed;
        private bool m_Opening;
        private bool m_CloseRequested;
        private TcpClient m_TcpClient;
        private NetworkStream m_Stream;

        /// <summary>
        /// Creates a closed client for the given port.
        /// </summary>
        /// <param name="port">Port of the service.</param>
        /// <param name="forceReconnect">If <see langword="true"/>, a connection that was open and is dropped by the unit is opened again.</param>
        public TcpIpClient(DucpServicePort port, bool forceReconnect)
        {
            m_Port = (ushort)port;
            m_ForceReconnect = forceReconnect;
        }

        public ushort Port
        {
            get { return m_Port; }
        }

        public EndpointConnectionState ConnectionState
        {
            get { return m_ConnectionState; }
        }

        public string ConnectionStateLocalizedString
        {
            get { return m_ConnectionState.ToString(); }
        }

        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        public event EventHandler<DataReceivedEventArgs> DataReceived;

        /// <summary>
        /// Opens the connection in the background, from Closed only. After the first attempt up to
        /// connectRetries more are made; when all have failed, the state goes to Failed and back to
        /// Closed.
        /// </summary>
        public void OpenAsync(IPAddress remoteIpAddress, int connectRetries)
        {
            lock (m_SyncLock)
            {
                if (m_ConnectionState != EndpointConnectionState.Closed || m_Opening)
                    return;
                m_Opening = true;
                m_CloseRequested = false;
            }
            ThreadPool.QueueUserWorkItem(state => Open(remoteIpAddress, connectRetries));
        }

        /// <summary>
        /// Closes an open connection, or stops an open that is still trying. The receive thread
        /// reports Closed once the socket has ended.
        /// </summary>
        public void CloseAsync()
        {
            TcpClient tcpClient;
            lock (m_SyncLock)
            {
                m_CloseRequested = true;
                if (m_ConnectionState != EndpointConnectionState.OpenTcpIp)
                    return;
                tcpClient = m_TcpClient;
            }
            SetState(EndpointConnectionState.CloseTcpIp);
            try
            {
                tcpClient.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception ex)
            {
                Log.WriteEntry(this, AppLogEntryType.Debug, "Shutdown failed: " + ex.Message);
            }
            tcpClient.Close();
        }

        /// <summary>
        /// Writes the bytes to the open connection. A failed write is logged; the receive thread
        /// notices the broken connection.
        /// </summary>
        internal void Send(byte[] data)
        {
            NetworkStream stream = m_Stream;
            if (stream == null || m_ConnectionState != EndpointConnectionState.OpenTcpIp)
                return;
            try
            {
                lock (m_SendLock)
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                Log.WriteEntry(this, AppLogEntryType.Warning, "Send failed: " + ex.Message);
            }
        }

        private void Open(IPAddress remoteIpAddress, int connectRetries)
        {
            for (int attempt = 0; ; attempt++)
            {
                TcpClient tcpClient = new TcpClient(remoteIpAddress.AddressFamily);
                try
                {
                    IAsyncResult connecting = tcpClient.BeginConnect(remoteIpAddress, m_Port, null, null);
                    if (!connecting.AsyncWaitHandle.WaitOne(ConnectTimeout))
                        throw new TimeoutException("No answer from " + remoteIpAddress + ":" + m_Port);
                    tcpClient.EndConnect(connecting);
                    bool closeRequested;
                    lock (m_SyncLock)
                    {
                        m_Opening = false;
                        closeRequested = m_CloseRequested;
                        if (!closeRequested)
                        {
                            m_TcpClient = tcpClient;
                            m_Stream = tcpClient.GetStream();
                            m_ConnectionState = EndpointConnectionState.OpenTcpIp;
                        }
                    }
                    if (closeRequested)
                    {
                        tcpClient.Close();
                        SetState(EndpointConnectionState.Closed);
                        return;
                    }
                    RaiseConnectionStateChanged(EndpointConnectionState.OpenTcpIp);
                    Thread receiver = new Thread(() => Receive(tcpClient, remoteIpAddress, connectRetries));
                    receiver.IsBackground = true;
                    receiver.Start();
                    return;
                }
                catch (Exception ex)
                {
                    tcpClient.Close();
                    Log.WriteEntry(this, AppLogEntryType.Info, string.Format("Connect to {0}:{1} failed ({2}): {3}", remoteIpAddress, m_Port, attempt + 1, ex.Message));
                    if (attempt >= connectRetries || m_CloseRequested)
                        break;
                    Thread.Sleep(ConnectRetryDelay);
                }
            }
            lock (m_SyncLock)
            {
                m_Opening = false;
            }
            SetState(EndpointConnectionState.Failed);
            SetState(EndpointConnectionState.Closed);
        }

        private void Receive(TcpClient tcpClient, IPAddress remoteIpAddress, int connectRetries)
        {
            byte[] buffer = new byte[8192];
            try
            {
                int count;
                while ((count = m_Stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] data = new byte[count];
                    Array.Copy(buffer, data, count);
                    try
                    {
                        if (DataReceived != null)
                            DataReceived(this, new DataReceivedEventArgs(data));
                    }
                    catch (Exception ex)
                    {
                        // A handler's fault does not end the connection.
                        Log.WriteEntry(this, AppLogEntryType.Error, "Handling received data failed.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteEntry(this, AppLogEntryType.Debug, "Receive ended: " + ex.Message);
            }
            tcpClient.Close();

            bool dropped;
            lock (m_SyncLock)
            {
                dropped = !m_CloseRequested;
                m_Stream = null;
                m_TcpClient = null;
                if (dropped && m_ForceReconnect)
                    m_Opening = true;
            }
            if (!dropped)
            {
                SetState(EndpointConnectionState.Closed);
                return;
            }
            // Dropped by the unit: Failed, then either a new open or Closed.
            SetState(EndpointConnectionState.Failed);
            if (m_ForceReconnect)
                Open(remoteIpAddress, connectRetries);
            else
                SetState(EndpointConnectionState.Closed);
        }

        private void SetState(EndpointConnectionState connectionState)
        {
            lock (m_SyncLock)
            {
                if (m_ConnectionState == connectionState)
                    return;
                m_ConnectionState = connectionState;
            }
            RaiseConnectionStateChanged(connectionState);
        }

        private void RaiseConnectionStateChanged(EndpointConnectionState connectionState)
        {
            if (ConnectionStateChanged != null)
                ConnectionStateChanged(this, new ConnectionStateChangedEventArgs(connectionState));
        }
    }
}
