namespace Evvovik.DentalUnitControl.Device
{
    /// <summary>
    /// A dental unit reached over the network at its IP address.
    /// </summary>
    public class DentalUnitNetworkDevice
    {
        /// <summary>
        /// Creates a device for the unit at the given address.
        /// </summary>
        /// <param name="ipAddress">IP address of the unit, e.g. "192.168.0.20".</param>
        public DentalUnitNetworkDevice(string ipAddress)
        {
            IpAddress = ipAddress;
        }

        /// <summary>
        /// IP address of the unit.
        /// </summary>
        public string IpAddress { get; private set; }

        /// <summary>
        /// Serial number of the unit, if the caller knows it.
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Names the unit with its address in parentheses, e.g. "DentalUnit (192.168.0.20)".
        /// </summary>
        public override string ToString()
        {
            return "DentalUnit (" + IpAddress + ")";
        }
    }
}
