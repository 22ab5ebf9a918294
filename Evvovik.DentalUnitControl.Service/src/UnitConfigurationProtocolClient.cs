/*
 * Client for the unit configuration part of the service support protocol over TCP/IP; it asks the
 * unit for its nodes or firmware. Construction links the TCP client to a message endpoint whose
 * received messages reach ProcessMessage. That method decodes the frame, records the remote
 * protocol version, and raises ErrorReceived, NodesReceived or FirmwareReceived according to the
 * type of the response payload. Unlike the service messages client, it offers no raw DataReceived
 * event.
 */
using System;
using System.Net;
using Evvovik.DentalUnitControl.Service.Serialization;
using Evvovik.Net.TcpIp;

namespace Evvovik.DentalUnitControl.Service
{
    public class UnitConfigurationProtocolClient : ServiceSupportProtocolEndpoint
    {
        public UnitConfigurationProtocolClient()
            : this(null)
        {
        }

        public UnitConfigurationProtocolClient(TcpIpClient tcpIpClient)
        {
            // It connects on the same service management port as the service messages client; a
            // given client on any other port, or null, is replaced by a new one with
            // forceReconnect.
            if ((tcpIpClient != null) && (tcpIpClient.Port == (ushort)DucpServicePort.ServiceManagement))
                m_TcpIpEndpoint = tcpIpClient;
            else
                m_TcpIpEndpoint = new TcpIpClient(DucpServicePort.ServiceManagement, forceReconnect: true);

            m_TcpIpEndpoint.ConnectionStateChanged += HandleChangedConnectionState;

            m_MessageEndpoint = new MessageEndpoint(m_TcpIpEndpoint);
            m_MessageEndpoint.MessageReceived += ProcessMessage;
        }

        public bool ProtocolError { get; set; }

        public void ConnectAsync(IPAddress remoteIpAddress)
        {
            m_TcpIpEndpoint.OpenAsync(remoteIpAddress, 0);
        }

        public void ConnectAsync(IPAddress remoteIpAddress, int connectRetries)
        {
            m_TcpIpEndpoint.OpenAsync(remoteIpAddress, connectRetries);
        }

        public void SendGetNodes()
        {
            // Empty payload object; ItemChoiceType1.GetNodes alone selects the request.
            SendUnitConfigurationCommand(
                new object(), ItemChoiceType1.GetNodes);
        }

        public void SendGetFirmware()
        {
            SendUnitConfigurationCommand(
                new object(), ItemChoiceType1.GetFirmware);
        }

        public event EventHandler<UnitConfigurationErrorEventArgs> ErrorReceived;
        public event EventHandler<UnitConfigurationNodesEventArgs> NodesReceived;
        public event EventHandler<UnitConfigurationFirmwareEventArgs> FirmwareReceived;

        protected override void ProcessMessage(object sender, MessageReceivedEventArgs e)
        {
            if ((e == null) || (e.MessageStream == null))
                return;

            // Decoding comes first; GetDucp rewinds the stream to 0, so base.ProcessMessage still
            // reads the whole message.
            DUCP ducp = GetDucp(e.MessageStream);

            base.ProcessMessage(sender, e);

            if ((ducp == null) || (ducp.Item == null))
                return;

            if (ducp.Item.GetType() == typeof(DUCPUnitConfiguration))
            {
                DUCPUnitConfiguration duCPUnitConfiguration = (DUCPUnitConfiguration)ducp.Item;

                if (!m_ProtocolVersion.Specified)
                    m_ProtocolVersion.Set(
                        duCPUnitConfiguration.MajorVersion,
                        duCPUnitConfiguration.MinorVersion);

                // The major version of a fresh DUCPUnitConfiguration is the one this client
                // supports; a higher remote major, such as 3 against 2, sets ProtocolError and the
                // frame is not dispatched.
                if (m_ProtocolVersion.MajorVersion > (new DUCPUnitConfiguration()).MajorVersion)
                {
                    ProtocolError = true;
                    return;
                }

                if (duCPUnitConfiguration.Item == null)
                    return;

                if (duCPUnitConfiguration.Item.GetType() == typeof(DUCPUnitConfigurationResponse))
                {
                    DUCPUnitConfigurationResponse duCPUnitConfigurationResponse = (DUCPUnitConfigurationResponse)duCPUnitConfiguration.Item;

                    // A response with no payload is reported as an error with the response's Error
                    // element.
                    if (duCPUnitConfigurationResponse.Item == null)
                    {
                        if (ErrorReceived != null)
                            ErrorReceived(this, new UnitConfigurationErrorEventArgs(e, duCPUnitConfigurationResponse.Error));

                        return;
                    }

                    // Nodes and firmware responses are told apart only by the runtime type of the
                    // payload; any other type raises no event.
                    if (duCPUnitConfigurationResponse.Item.GetType() == typeof(DUCPUnitConfigurationResponseNodes))
                    {
                        if (NodesReceived != null)
                            NodesReceived(this, new UnitConfigurationNodesEventArgs(e, duCPUnitConfigurationResponse.Error, (DUCPUnitConfigurationResponseNodes)duCPUnitConfigurationResponse.Item));

                        return;
                    }

                    if (duCPUnitConfigurationResponse.Item.GetType() == typeof(DUCPUnitConfigurationResponseFirmware))
                    {
                        if (FirmwareReceived != null)
                            FirmwareReceived(this, new UnitConfigurationFirmwareEventArgs(e, duCPUnitConfigurationResponse.Error, (DUCPUnitConfigurationResponseFirmware)duCPUnitConfigurationResponse.Item));
                        return;
                    }
                }
            }
        }
    }
}
