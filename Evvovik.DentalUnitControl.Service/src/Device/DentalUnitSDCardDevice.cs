using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evvovik.DentalUnitControl.Device
{
    /// <summary>
    /// A dental unit's SD card, mounted as a folder: its service XML files lie in the root, its CAN
    /// log files in the folder CanLog.
    /// </summary>
    public class DentalUnitSDCardDevice
    {
        private readonly string m_Name;

        /// <summary>
        /// Creates a device for the SD card mounted at the given folder.
        /// </summary>
        /// <param name="folder">Root folder of the SD card.</param>
        public DentalUnitSDCardDevice(string folder)
        {
            DirectoryInfo root = new DirectoryInfo(folder);
            m_Name = root.Name;
            ServiceDataFiles = root.GetFiles("*.xml").Select(file => file.FullName).OrderBy(path => path).ToList();
            DirectoryInfo canLog = new DirectoryInfo(Path.Combine(root.FullName, "CanLog"));
            CanLogFiles = canLog.Exists ? canLog.GetFiles().Select(file => file.FullName).OrderBy(path => path).ToList() : new List<string>();
        }

        /// <summary>
        /// Full paths of the service XML files.
        /// </summary>
        public List<string> ServiceDataFiles { get; private set; }

        /// <summary>
        /// Full paths of the CAN log files.
        /// </summary>
        public List<string> CanLogFiles { get; private set; }

        /// <summary>
        /// Serial number of the unit, if the caller knows it.
        /// </summary>
        public string Serialnumber { get; set; }

        /// <summary>
        /// Names the unit with its card in parentheses, e.g. "SDCard (CARD1)".
        /// </summary>
        public override string ToString()
        {
            return "SDCard (" + m_Name + ")";
        }
    }
}
