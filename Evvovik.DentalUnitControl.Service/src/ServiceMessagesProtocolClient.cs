/*
 * Client for the service messages part of the service support protocol over TCP/IP. The
 * constructor wires the TCP client into a message endpoint whose MessageReceived leads to
 * ProcessMessage, and the Send methods build empty commands that read the message stack or start
 * or stop the live log. ProcessMessage decodes each incoming frame and records the remote protocol
 * version while none is recorded yet. It then raises ErrorReceived, MessageStackReceived or
 * LiveLogReceived, depending on whether the frame is an error response, a message-stack response
 * or a live-log event. DataReceived relays each raw data arrival without content.
 */
using System;
using System.Net;
using Evvovik.DentalUnitControl.Service.Serialization;
using Evvovik.Net.TcpIp;

namespace Evvovik.DentalUnitControl.Service
{
    public class ServiceMessagesProtocolClient : ServiceSupportProtocolEndpoint
    {
        public ServiceMessagesProtocolClient()
            : this(null)
        {
        }

        public ServiceMessagesProtocolClient(TcpIpClient tcpIpClient)
        {
            // A caller-supplied client is reused only if it is bound to the service management
            // port; null, or a client on any other port, is replaced by a new client on that port
            // with forceReconnect set.
            if ((tcpIpClient != null) && (tcpIpClient.Port == (ushort)DucpServicePort.ServiceManagement))
                m_TcpIpEndpoint = tcpIpClient;
            else
                m_TcpIpEndpoint = new TcpIpClient(DucpServicePort.ServiceManagement, forceReconnect: true);

            // HandleChangedConnectionState is not declared in this class, so connection changes
            // are handled by the inherited endpoint code.
            m_TcpIpEndpoint.ConnectionStateChanged += HandleChangedConnectionState;

            // Framing is left to MessageEndpoint: complete messages arrive as MessageReceived and
            // go to ProcessMessage below.
            m_MessageEndpoint = new MessageEndpoint(m_TcpIpEndpoint);
            m_MessageEndpoint.MessageReceived += ProcessMessage;

            m_TcpIpEndpoint.DataReceived += m_TcpIpEndpoint_DataReceived;
        }

        public bool ProtocolError { get; set; }

        /// <summary>
        /// Forwards each raw TCP data arrival with empty arguments, so subscribers learn only that
        /// data came in, not what it was.
        /// </summary>
        private void m_TcpIpEndpoint_DataReceived(object sender, DataReceivedEventArgs e)
        {
            if (DataReceived != null)
                this.DataReceived(this, EventArgs.Empty);
        }

        public void ConnectAsync(IPAddress remoteIpAddress)
        {
            m_TcpIpEndpoint.OpenAsync(remoteIpAddress, 0);
        }

        public void ConnectAsync(IPAddress remoteIpAddress, int connectRetries)
        {
            m_TcpIpEndpoint.OpenAsync(remoteIpAddress, connectRetries);
        }

        public void SendGetMessageStack()
        {
            // The command carries a bare object as payload; only the ItemChoiceType value tells
            // the unit which request is meant.
            SendServiceMessagesCommand(
                new object(), ItemChoiceType.GetMessageStack);
        }

        public void SendStartLiveLog()
        {
            SendServiceMessagesCommand(
                new object(), ItemChoiceType.StartLiveLog);
        }

        public void SendStopLiveLog()
        {
            SendServiceMessagesCommand(
                new object(), ItemChoiceType.StopLiveLog);
        }

        public event EventHandler<ServiceMessagesErrorEventArgs> ErrorReceived;
        public event EventHandler<ServiceMessagesMessageStackEventArgs> MessageStackReceived;
        public event EventHandler<ServiceMessagesLiveLogEventArgs> LiveLogReceived;
        public event EventHandler DataReceived;

        protected override void ProcessMessage(object sender, MessageReceivedEventArgs e)
        {
            if ((e == null) || (e.MessageStream == null))
                return;

            // The frame is decoded before the base sees it; GetDucp rewinds the stream to position
            // 0 afterwards, so base.ProcessMessage reads it from the start.
            DUCP ducp = GetDucp(e.MessageStream);

            base.ProcessMessage(sender, e);

            // Frames that do not deserialize into DUCP, or that carry no item, stop here after the
            // base has processed them.
            if ((ducp == null) || (ducp.Item == null))
                return;

            if (ducp.Item.GetType() == typeof(DUCPServiceMessages))
            {
                DUCPServiceMessages duCPServiceMessages = (DUCPServiceMessages)ducp.Item;

                // The remote version is taken from an incoming frame only while m_ProtocolVersion
                // is not yet specified.
                if (!m_ProtocolVersion.Specified)
                    m_ProtocolVersion.Set(
                        duCPServiceMessages.MajorVersion,
                        duCPServiceMessages.MinorVersion);

                // A new DUCPServiceMessages carries the major version this client was built with;
                // a remote major above it, for example 2 against 1, sets ProtocolError and the
                // frame is not dispatched.
                if (m_ProtocolVersion.MajorVersion > (new DUCPServiceMessages()).MajorVersion)
                {
                    ProtocolError = true;
                    return;
                }

                if (duCPServiceMessages.Item == null)
                    return;

                if (duCPServiceMessages.Item.GetType() == typeof(DUCPServiceMessagesResponse))
                {
                    DUCPServiceMessagesResponse duCPServiceMessagesResponse = (DUCPServiceMessagesResponse)duCPServiceMessages.Item;

                    // A response without payload counts as an error report and is raised with its
                    // Error element.
                    if (duCPServiceMessagesResponse.Item == null)
                    {
                        if (ErrorReceived != null)
                            ErrorReceived(this, new ServiceMessagesErrorEventArgs(e, duCPServiceMessagesResponse.Error));

                        return;
                    }

                    // A response payload of any other type raises nothing here and also fails the
                    // event check below, since the item is a response.
                    if (duCPServiceMessagesResponse.Item.GetType() == typeof(ServiceMessagesServiceMessages))
                    {
                        if (MessageStackReceived != null)
                            MessageStackReceived(this, new ServiceMessagesMessageStackEventArgs(e, duCPServiceMessagesResponse.Error, (ServiceMessagesServiceMessages)duCPServiceMessagesResponse.Item));
                        return;
                    }
                }

                if (duCPServiceMessages.Item.GetType() == typeof(DUCPServiceMessagesEvent))
                {
                    DUCPServiceMessagesEvent duCPServiceMessagesEvent = (DUCPServiceMessagesEvent)duCPServiceMessages.Item;

                    // An event without payload is ignored.
                    if (duCPServiceMessagesEvent.Item != null && duCPServiceMessagesEvent.Item.GetType() == typeof(ServiceMessagesServiceMessages))
                    {
                        // Live-log events carry no error element, so only the message data is
                        // passed on.
                        if (LiveLogReceived != null)
                            LiveLogReceived(this, new ServiceMessagesLiveLogEventArgs(e, (ServiceMessagesServiceMessages)duCPServiceMessagesEvent.Item));
                    }
                }
            }
        }
    }
}
