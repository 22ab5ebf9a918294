namespace Evvovik.DentalUnitControl.Service.Serialization
{
    using System.Xml;
    using System.Xml.Serialization;

    // The DUCP documents exchanged with a dental unit, in the form xsd.exe gives them; only the
    // members the service code uses. Message and Node elements are kept as XML, since the service
    // code reads them through DataSet.ReadXml.

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public partial class DUCP {
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ServiceMessages", typeof(DUCPServiceMessages))]
        [System.Xml.Serialization.XmlElementAttribute("UnitConfiguration", typeof(DUCPUnitConfiguration))]
        public object Item { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class DUCPServiceMessages {
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Command", typeof(DUCPServiceMessagesCommand))]
        [System.Xml.Serialization.XmlElementAttribute("Event", typeof(DUCPServiceMessagesEvent))]
        [System.Xml.Serialization.XmlElementAttribute("Response", typeof(DUCPServiceMessagesResponse))]
        public object Item { get; set; }

        /// <summary>
        /// Protocol version of this build; a received document overwrites it with the sender's.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte MajorVersion { get; set; } = 1;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte MinorVersion { get; set; } = 0;
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class DUCPServiceMessagesCommand {
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("GetMessageStack", typeof(object))]
        [System.Xml.Serialization.XmlElementAttribute("StartLiveLog", typeof(object))]
        [System.Xml.Serialization.XmlElementAttribute("StopLiveLog", typeof(object))]
        [System.Xml.Serialization.XmlChoiceIdentifierAttribute("ItemElementName")]
        public object Item { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ItemChoiceType ItemElementName { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(IncludeInSchema=false)]
    public enum ItemChoiceType {
        /// <remarks/>
        GetMessageStack,
        /// <remarks/>
        StartLiveLog,
        /// <remarks/>
        StopLiveLog,
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class DUCPServiceMessagesResponse {
        /// <remarks/>
        public DUCPServiceMessagesResponseError Error { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("MessageStack", typeof(ServiceMessagesServiceMessages))]
        public object Item { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class DUCPServiceMessagesResponseError {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public DUCPServiceMessagesResponseErrorCommandResult CommandResult { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public enum DUCPServiceMessagesResponseErrorCommandResult {
        /// <remarks/>
        NoError,
        /// <remarks/>
        CommandFailed,
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class DUCPServiceMessagesEvent {
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("LiveLog", typeof(ServiceMessagesServiceMessages))]
        public object Item { get; set; }
    }

    /// <summary>
    /// A unit's messages: the payload of MessageStack and LiveLog.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName="ServiceMessages.ServiceMessages")]
    public partial class ServiceMessagesServiceMessages {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte DeviceModelID { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute("Message")]
        public XmlElement[] Message { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class DUCPUnitConfiguration {
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Command", typeof(DUCPUnitConfigurationCommand))]
        [System.Xml.Serialization.XmlElementAttribute("Response", typeof(DUCPUnitConfigurationResponse))]
        public object Item { get; set; }

        /// <summary>
        /// Protocol version of this build; a received document overwrites it with the sender's.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte MajorVersion { get; set; } = 1;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte MinorVersion { get; set; } = 0;
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class DUCPUnitConfigurationCommand {
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("GetFirmware", typeof(object))]
        [System.Xml.Serialization.XmlElementAttribute("GetNodes", typeof(object))]
        [System.Xml.Serialization.XmlChoiceIdentifierAttribute("ItemElementName")]
        public object Item { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ItemChoiceType1 ItemElementName { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(IncludeInSchema=false)]
    public enum ItemChoiceType1 {
        /// <remarks/>
        GetFirmware,
        /// <remarks/>
        GetNodes,
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class DUCPUnitConfigurationResponse {
        /// <remarks/>
        public DUCPUnitConfigurationResponseError Error { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Firmware", typeof(DUCPUnitConfigurationResponseFirmware))]
        [System.Xml.Serialization.XmlElementAttribute("Nodes", typeof(DUCPUnitConfigurationResponseNodes))]
        public object Item { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class DUCPUnitConfigurationResponseError {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public DUCPServiceUnitConfigurationResponseErrorCommandResult CommandResult { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public enum DUCPServiceUnitConfigurationResponseErrorCommandResult {
        /// <remarks/>
        NoError,
        /// <remarks/>
        CommandFailed,
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class DUCPUnitConfigurationResponseNodes {
        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute("Node")]
        public XmlElement[] Node { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class DUCPUnitConfigurationResponseFirmware {
        /// <remarks/>
        public byte DeviceModelID { get; set; }

        /// <remarks/>
        public byte MajorVersion { get; set; }

        /// <remarks/>
        public byte MinorVersion { get; set; }

        /// <remarks/>
        public ushort Build { get; set; }

        /// <remarks/>
        public string DeviceSerialNo { get; set; }
    }
}
