// Stand-in for a dental unit (a device): it serves the unit's DUCP service port on the loopback
// address it is given, with the Firmware, Nodes and MessageStack of a unit data file (an SD card's
// service XML file). Documents are built by part 003's own Serialization classes and framed as its
// MessageEndpoint frames them (UTF-8 XML, then one NUL byte). The unit's log files come from an FTP
// server beside it (python3-pyftpdlib, see README.md).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Evvovik.DentalUnitControl.Service.Serialization;
using Evvovik.Net.TcpIp;

namespace DentalUnitStandIn
{
    public class DentalUnit : IDisposable
    {
        private readonly XmlSerializer m_Serializer = new XmlSerializer(typeof(DUCP));
        private readonly TcpListener m_Listener;
        private readonly DUCPUnitConfigurationResponseFirmware m_Firmware;
        private readonly XmlElement[] m_Nodes;
        private readonly XmlElement[] m_Messages;

        /// <summary>
        /// Pause between two LiveLog events, each carrying the next message of the file.
        /// </summary>
        public int LiveLogInterval { get; set; } = 300;

        public DentalUnit(IPAddress address, string unitDataFile)
        {
            XmlDocument unitData = new XmlDocument();
            unitData.Load(unitDataFile);
            m_Firmware = (DUCPUnitConfigurationResponseFirmware)new XmlSerializer(typeof(DUCPUnitConfigurationResponseFirmware), new XmlRootAttribute("Firmware"))
                .Deserialize(new XmlNodeReader(unitData.SelectSingleNode("//Firmware")));
            m_Nodes = unitData.SelectNodes("//Nodes/Node").Cast<XmlElement>().ToArray();
            m_Messages = unitData.SelectNodes("//MessageStack/Message").Cast<XmlElement>().ToArray();
            m_Listener = new TcpListener(address, (int)DucpServicePort.ServiceManagement);
            m_Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_Listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            m_Listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            Connection connection = new Connection { Stream = client.GetStream() };
            MemoryStream frame = new MemoryStream();
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                while ((count = connection.Stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (buffer[i] != 0)
                        {
                            frame.WriteByte(buffer[i]);
                            continue;
                        }
                        frame.Position = 0;
                        DUCP reply = Answer((DUCP)m_Serializer.Deserialize(frame), connection);
                        frame = new MemoryStream();
                        if (reply != null)
                            Send(connection, reply);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Connection ended: " + ex.Message);
            }
            connection.LiveLog = false;
            client.Close();
        }

        /// <summary>
        /// The reply to one command: firmware and nodes from the file, the file's messages as the
        /// message stack, and a NoError acknowledgement for starting and stopping the live log.
        /// </summary>
        protected virtual DUCP Answer(DUCP command, Connection connection)
        {
            DUCPUnitConfiguration unitConfiguration = command.Item as DUCPUnitConfiguration;
            if (unitConfiguration != null)
            {
                DUCPUnitConfigurationCommand unitCommand = (DUCPUnitConfigurationCommand)unitConfiguration.Item;
                object data = unitCommand.ItemElementName == ItemChoiceType1.GetFirmware
                    ? (object)m_Firmware : new DUCPUnitConfigurationResponseNodes { Node = m_Nodes };
                return new DUCP { Item = new DUCPUnitConfiguration { Item = new DUCPUnitConfigurationResponse {
                    Error = new DUCPUnitConfigurationResponseError { CommandResult = DUCPServiceUnitConfigurationResponseErrorCommandResult.NoError },
                    Item = data } } };
            }

            DUCPServiceMessagesCommand messagesCommand = (DUCPServiceMessagesCommand)((DUCPServiceMessages)command.Item).Item;
            DUCPServiceMessagesResponse response = new DUCPServiceMessagesResponse {
                Error = new DUCPServiceMessagesResponseError { CommandResult = DUCPServiceMessagesResponseErrorCommandResult.NoError } };
            switch (messagesCommand.ItemElementName)
            {
                case ItemChoiceType.GetMessageStack:
                    response.Item = new ServiceMessagesServiceMessages { DeviceModelID = m_Firmware.DeviceModelID, Message = m_Messages };
                    break;
                case ItemChoiceType.StartLiveLog:
                    if (!connection.LiveLog)
                    {
                        connection.LiveLog = true;
                        new Thread(() => PushLiveLog(connection)) { IsBackground = true }.Start();
                    }
                    break;
                case ItemChoiceType.StopLiveLog:
                    connection.LiveLog = false;
                    break;
            }
            return new DUCP { Item = new DUCPServiceMessages { Item = response } };
        }

        private void PushLiveLog(Connection connection)
        {
            for (int next = 0; m_Messages.Length > 0; next++)
            {
                Thread.Sleep(LiveLogInterval);
                if (!connection.LiveLog)
                    return;
                ServiceMessagesServiceMessages liveLog = new ServiceMessagesServiceMessages {
                    DeviceModelID = m_Firmware.DeviceModelID, Message = new[] { m_Messages[next % m_Messages.Length] } };
                Send(connection, new DUCP { Item = new DUCPServiceMessages { Item = new DUCPServiceMessagesEvent { Item = liveLog } } });
            }
        }

        private void Send(Connection connection, DUCP document)
        {
            MemoryStream message = new MemoryStream();
            m_Serializer.Serialize(message, document);
            message.WriteByte(0);
            lock (connection)
            {
                try
                {
                    connection.Stream.Write(message.GetBuffer(), 0, (int)message.Length);
                }
                catch (Exception ex)
                {
                    connection.LiveLog = false;
                    Console.WriteLine("Send failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// One client connection and whether its live log runs.
        /// </summary>
        public class Connection
        {
            public NetworkStream Stream;
            public volatile bool LiveLog;
        }
    }

    public static class Program
    {
        /// <summary>
        /// Usage: DentalUnitStandIn.exe &lt;loopback address&gt; &lt;unit data file&gt;
        /// </summary>
        public static void Main(string[] args)
        {
            using (new DentalUnit(IPAddress.Parse(args[0]), args[1]))
            {
                Console.WriteLine("Dental unit stand-in on {0}:{1}", args[0], (int)DucpServicePort.ServiceManagement);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
