/*
 * Shared base for the service support protocol clients. It wraps a command inside its protocol
 * section and a DUCP root, serializes it to XML and sends it, and decodes received streams back
 * into DUCP. It also holds the remote protocol version that subclasses fill in from incoming
 * frames.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using Evvovik.Net.TcpIp;

using Evvovik.DentalUnitControl.Service.Serialization;

namespace Evvovik.DentalUnitControl.Service
{
    public abstract class ServiceSupportProtocolEndpoint : ProtocolEndpoint
    {
        /// <summary>
        /// Streams that do not deserialize into a DUCP frame are dropped silently; GetDucp rewinds
        /// a valid stream to 0, so the base sends it whole.
        /// </summary>
        public override void SendMessage(MemoryStream messageStream)
        {
            if (GetDucp(messageStream) == null)
                return;

            base.SendMessage(messageStream);
        }

        public ProtocolVersion RemoteEndpointProtocolVersion
        {
            // The as-cast yields null if Clone returns anything other than a ProtocolVersion.
            get { return m_ProtocolVersion.Clone() as ProtocolVersion; }
        }

        protected void SendServiceMessagesCommand(object data, ItemChoiceType commandName)
        {
            DUCPServiceMessagesCommand duCPServiceMessagesCommand = new DUCPServiceMessagesCommand();
            duCPServiceMessagesCommand.ItemElementName = commandName;
            duCPServiceMessagesCommand.Item = data;

            DUCPServiceMessages duCPServiceMessages = new DUCPServiceMessages();
            duCPServiceMessages.Item = duCPServiceMessagesCommand;

            Send(duCPServiceMessages);
        }

        protected void SendUnitConfigurationCommand(object data, ItemChoiceType1 commandName)
        {
            DUCPUnitConfigurationCommand duCPUnitConfigurationCommand = new DUCPUnitConfigurationCommand();
            duCPUnitConfigurationCommand.ItemElementName = commandName;
            duCPUnitConfigurationCommand.Item = data;

            DUCPUnitConfiguration duCPUnitConfiguration = new DUCPUnitConfiguration();
            duCPUnitConfiguration.Item = duCPUnitConfigurationCommand;

            Send(duCPUnitConfiguration);
        }

        /// <summary>
        /// Nothing is serialized or sent unless the TCP connection is Open; otherwise the command
        /// is dropped without error.
        /// </summary>
        private void Send(object data)
        {
            if (m_TcpIpEndpoint.ConnectionState == EndpointConnectionState.Open)
            {
                MemoryStream memoryStream = new MemoryStream();

                DUCP ducp = new DUCP();
                ducp.Item = data;

                m_DucpServiceSupportProtocolFrameSerializer.Serialize(memoryStream, ducp);

                this.SendMessage(memoryStream);

                memoryStream.Close();
            }
        }

        protected DUCP GetDucp(MemoryStream messageStream)
        {
            // Null, empty and undeserializable streams all yield null, so callers only need a null
            // check.
            if ((messageStream == null) || (messageStream.Length == 0))
                return null;

            try
            {
                // Position is reset before reading because a freshly written stream is left at its
                // end.
                messageStream.Position = 0;

                DUCP ducp = (DUCP)m_DucpServiceSupportProtocolFrameSerializer.Deserialize(messageStream);

                messageStream.Position = 0;

                return ducp;
            }
            catch (Exception)
            {
                return null;
            }
        }

        XmlSerializer m_DucpServiceSupportProtocolFrameSerializer = new XmlSerializer(typeof(DUCP));

        // preset with minimum starting version
        // don't know yet about remote version, not yet connected
        protected ProtocolVersion m_ProtocolVersion = new ProtocolVersion();
    }
}
