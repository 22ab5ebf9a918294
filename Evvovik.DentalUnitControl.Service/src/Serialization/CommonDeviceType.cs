namespace Evvovik.DentalUnitControl.Service.Serialization
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName="Common.DeviceType")]
    public enum CommonDeviceType {
	    
	    /// <remarks/>
	    DentalUnit,

        /// <remarks/>
	    XrayMachine,

        /// <remarks/>
	    CerecMill,
    }
}
