/*
 * Holds one dental unit's diagnostic data as five optional parts (three DataSets and two
 * XDocuments) backed by a working directory, and moves that data to and from an .ssm archive. Load
 * unpacks a zip archive into a fresh temporary directory, rewrites namespace names in two of the
 * XML files, then reads each part. A file that is not a zip is read instead as a single XML
 * DataSet and split into messages and configuration. Save writes every non-null part plus
 * VersionInfo.txt into the working directory and zips the whole directory. Merge folds other
 * stacks into this one, and GetFileNameProposal derives a name from the configuration.
 */
using Ionic.Zip;
using Microsoft.VisualBasic.Devices;
using Microsoft.VisualBasic.FileIO;
using Evvovik.Diagnostics;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Xceed.Zip;

namespace Evvovik.DentalUnitControl.Service {
    /// <summary>
    /// Provides a stack of service messages of one dental unit. With this stack you are able to store or retrieve
    /// service messages from one unit on the drive.
    /// The service messages are extended by configuration parameters which belongs to the log stack.
    /// </summary>
    public class ExtendedMessageStack {
        internal static readonly IAppLog Log = AppLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set only by the parameterless constructor, which also uses it as the name of the
        /// temporary directory; ToString returns it.
        /// </summary>
        private Guid m_SessionId;
        /// <summary>
        /// True when the working directory was placed under a caller-supplied root; the finalizer
        /// then leaves it in place, otherwise it deletes the temporary directory with all its
        /// contents.
        /// </summary>
        private bool m_HasRootDirectory;
        /// <summary>
        /// Updated by Load to the path that was opened and by Save to the path that was written.
        /// </summary>
        private string m_SourceFile;
        private DataSet m_ServiceMessages;
        private DataSet m_UnitConfiguration;
        private DataSet m_ServiceProtocols;
        private XDocument m_MaintenanceTaskLogs;
        private XDocument m_UnitMemory;
        /// <summary>
        /// Working directory: Load unpacks into it and Save zips all of it, so any extra file left
        /// here, such as the _BAK copies or Temp.ssm, ends up in the next saved archive.
        /// </summary>
        private DirectoryInfo m_ResultDirectory;
        /// <summary>
        /// Serial numbers taken from network devices; Merge joins several with ", ", and
        /// GetFileNameProposal falls back to this when the configuration row has no serial number.
        /// </summary>
        private string m_SerialNumberNetworkDevice;

        /// <summary>
        /// Returns a <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </returns>
        /// <filterpriority>2</filterpriority>
        public override string ToString() {
            return m_SessionId.ToString();
        }

        /// <summary>
        /// Gets the source file.
        /// </summary>
        /// <value>The source file.</value>
        public string SourceFile {
            get { return m_SourceFile; }
            private set { m_SourceFile = value; }
        }

        /// <summary>
        /// Service messages.
        /// </summary>
        public DataSet ServiceMessages {
            get { return m_ServiceMessages; }
            internal set { m_ServiceMessages = value; }
        }

        /// <summary>
        /// Service protocols.
        /// </summary>
        public DataSet ServiceProtocols {
            get { return m_ServiceProtocols; }
            internal set { m_ServiceProtocols = value; }
        }

        /// <summary>
        /// Configuration of the dental unit.
        /// </summary>
        public DataSet UnitConfiguration {
            get { return m_UnitConfiguration; }
            internal set { m_UnitConfiguration = value; }
        }

        /// <summary>
        /// Maintenance task logs of the dental unit.
        /// </summary>
        public XDocument MaintenanceTaskLogs {
            get { return m_MaintenanceTaskLogs; }
            internal set { m_MaintenanceTaskLogs = value; }
        }

        /// <summary>
        /// Memory of the dental unit.
        /// </summary>
        public XDocument UnitMemory {
            get { return m_UnitMemory; }
            internal set { m_UnitMemory = value; }
        }

        /// <summary>
        /// Result directory.
        /// </summary>
        public DirectoryInfo ResultDirectory {
            get { return m_ResultDirectory; }
            private set { m_ResultDirectory = value; }
        }

        /// <summary>
        /// Creates a new instance of <see cref="ExtendedMessageStack"/>.
        /// </summary>
        public ExtendedMessageStack() {
            // Each parameterless instance gets its own directory under the system temp path, named
            // by a new GUID, so separate loads do not share files.
            m_SessionId = Guid.NewGuid();
            m_ResultDirectory = Directory.CreateDirectory(Path.GetTempPath() + @"\" + m_SessionId.ToString());
        }
        /// <summary>
        /// Creates a new instance of <see cref="ExtendedMessageStack"/>.
        /// </summary>
        /// <param name="rootDirectory">Root directory of the netowrk device.</param>
        /// <param name="dentalUnit">Information about the dental unit.</param>
        internal ExtendedMessageStack(DirectoryInfo rootDirectory, DentalUnitNetworkDevice dentalUnit) {
            if (rootDirectory == null) {
                throw new ArgumentNullException("rootDirectory");
            }
            m_HasRootDirectory = true;
            // The working directory is a subdirectory named after the device's ToString;
            // CreateDirectory returns the existing directory if it is already there, so repeated
            // reads of one device share it.
            m_ResultDirectory = Directory.CreateDirectory(rootDirectory.FullName + @"\" + dentalUnit.ToString());
            // if there is a valid serialnumber save it, so it can be used later
            if(!String.IsNullOrEmpty(dentalUnit.SerialNumber)){
                m_SerialNumberNetworkDevice = dentalUnit.SerialNumber;
            }
        }
        /// <summary>
        /// Creates a new instance of <see cref="ExtendedMessageStack"/>.
        /// </summary>
        /// <param name="rootDirectory">Root directory of the SD card.</param>
        /// <param name="dentalUnit">Information about the dental unit.</param>
        internal ExtendedMessageStack(DirectoryInfo rootDirectory, DentalUnitSDCardDevice dentalUnit) {
            if (rootDirectory == null) {
                throw new ArgumentNullException("rootDirectory");
            }
            m_HasRootDirectory = true;
            // Same layout as the network-device constructor, but no serial number is kept.
            m_ResultDirectory = Directory.CreateDirectory(rootDirectory.FullName + @"\" + dentalUnit.ToString());
        }

        ~ExtendedMessageStack() {
            // Only temporary directories from the parameterless constructor are removed. A
            // deletion failure is logged as a warning rather than thrown, since an exception
            // escaping a finalizer would end the process.
            if (!m_HasRootDirectory) {
                if (m_ResultDirectory.Exists) {
                    Computer computer = new Computer();
                    try {
                        computer.FileSystem.DeleteDirectory(m_ResultDirectory.FullName, DeleteDirectoryOption.DeleteAllContents);
                    } catch (Exception ex) {
                        Log.WriteEntry(this, AppLogEntryType.Warning, String.Format("Couldn't delete directory: {0} Exception: {1}", m_ResultDirectory.FullName, ex));
                    }
                }
            }
        }

        /// <summary>
        /// Folds another stack into this one and leaves the argument unchanged. Each DataSet is
        /// copied the first time, so this stack does not share the other's instance; after that it
        /// is combined with DataSet.Merge.
        /// </summary>
        internal void Merge(ExtendedMessageStack messageStack) {
            if (messageStack == null) {
                throw new ArgumentNullException("messageStack");
            }
            if (messageStack.ServiceMessages != null) {
                if (m_ServiceMessages == null) {
                    m_ServiceMessages = messageStack.ServiceMessages.Copy();
                } else {
                    m_ServiceMessages.Merge(messageStack.ServiceMessages);
                }
            }
            if (messageStack.UnitConfiguration != null) {
                if (m_UnitConfiguration == null) {
                    m_UnitConfiguration = messageStack.UnitConfiguration.Copy();
                } else {
                    m_UnitConfiguration.Merge(messageStack.UnitConfiguration);
                }
            }
            if (messageStack.ServiceProtocols != null) {
                if (m_ServiceProtocols == null) {
                    m_ServiceProtocols = messageStack.ServiceProtocols.Copy();
                } else {
                    m_ServiceProtocols.Merge(messageStack.ServiceProtocols);
                }
            }
            // XDocument.Elements yields the source's root element, so each merge appends one whole
            // root under the AllMaintenanceTaskLogs wrapper. Because that element already has a
            // parent, LINQ to XML adds a copy of it.
            if ((messageStack.MaintenanceTaskLogs != null) && (messageStack.MaintenanceTaskLogs.Root != null)) {
                if (m_MaintenanceTaskLogs == null) {
                    m_MaintenanceTaskLogs = new XDocument(new XElement("AllMaintenanceTaskLogs"));
                }
                if (m_MaintenanceTaskLogs.Root != null) {
                    m_MaintenanceTaskLogs.Root.Add(messageStack.MaintenanceTaskLogs.Elements());
                }
            }
            // Same wrapping for unit memory, under AllUnitMemory.
            if ((messageStack.UnitMemory != null) && (messageStack.UnitMemory.Root != null)) {
                if (m_UnitMemory == null) {
                    m_UnitMemory = new XDocument(new XElement("AllUnitMemory"));
                }
                if(m_UnitMemory.Root != null){
                    m_UnitMemory.Root.Add(messageStack.UnitMemory.Elements());
                }
            }
            // Serials accumulate as a comma list; for example, "A1" merged with "B2" gives "A1,
            // B2". An empty value on either side adds no separator.
            if (!String.IsNullOrEmpty(messageStack.m_SerialNumberNetworkDevice)){
                if(!String.IsNullOrEmpty(m_SerialNumberNetworkDevice)){
                    m_SerialNumberNetworkDevice = m_SerialNumberNetworkDevice + ", " + messageStack.m_SerialNumberNetworkDevice;
                }else{
                    m_SerialNumberNetworkDevice = messageStack.m_SerialNumberNetworkDevice;
                }
            }
        }

        /// <summary>
        /// Loads the ExtendedMessageStack with data from a ssm file.
        /// </summary>
        /// <param name="fileName">Name of the ssmfile.</param>
        public static ExtendedMessageStack Load(string fileName) {
            if (string.IsNullOrEmpty(fileName)) {
                throw new ArgumentNullException("fileName");
            }

            if (!File.Exists(fileName)) {
                throw new FileNotFoundException(fileName);
            }

            // The parameterless constructor supplies a fresh temporary working directory that the
            // finalizer later deletes.
            ExtendedMessageStack messageStack = new ExtendedMessageStack();
            messageStack.SourceFile = fileName;

            try {
                // Extracts every entry into the working directory; a non-zip input surfaces as a
                // QuickZipException, which is handled at the end of this method.
                QuickZip.Unzip(fileName, messageStack.ResultDirectory.FullName, "*");

                // An archive that extracted nothing is rejected.
                if (messageStack.m_ResultDirectory.GetFileSystemInfos().Length == 0) {
                    throw new InvalidDataException("Unknown file format");
                }

                DirectoryInfo resultDirectory = messageStack.m_ResultDirectory;


                // Patch the service messages
                bool changed = false;
                // Rewrites one namespace name in ServiceMessages.xml to this library's. Only when
                // the text actually changed is the original kept as ServiceMessages_BAK.xml and
                // the file overwritten.
                if (resultDirectory.GetFiles("ServiceMessages.xml").Length > 0) {
                    using (StreamReader sr = System.IO.File.OpenText(resultDirectory.GetFiles("ServiceMessages.xml")[0].FullName)) {
                        string sOriginData = sr.ReadToEnd();
                        sr.Close();

                        // Rename old assembly name
                        string sTemp = sOriginData.Replace("Evvovik.Dumc.ServiceManagement", "Evvovik.DentalUnitControl.Service");

                        if (!sOriginData.Equals(sTemp)) {
                            // Backup old file
                            resultDirectory.GetFiles("ServiceMessages.xml")[0].CopyTo(messageStack.ResultDirectory.FullName + @"\ServiceMessages_BAK.xml");
                            // Write back patched file
                            System.IO.File.WriteAllText(resultDirectory.GetFiles("ServiceMessages.xml")[0].FullName, sTemp);
                            changed = true;
                        }
                    };
                }

                // Patch the unit configuration
                if (resultDirectory.GetFiles("UnitConfiguration.xml").Length > 0) {
                    // UnitConfiguration.xml gets two replacements, applied in sequence, with the
                    // same backup-then-overwrite rule.
                    using (StreamReader sr = System.IO.File.OpenText(resultDirectory.GetFiles("UnitConfiguration.xml")[0].FullName)) {
                        string sOriginData = sr.ReadToEnd();
                        sr.Close();

                        // Rename old assembly name
                        string sTemp = sOriginData.Replace("Evvovik.WinDumc.ServiceManagement", "Evvovik.DentalUnitControl.Service");
                        sTemp = sTemp.Replace("Evvovik.Dumc.ServiceManagement", "Evvovik.DentalUnitControl.Service");

                        if (!sOriginData.Equals(sTemp)) {
                            // Backup old file
                            resultDirectory.GetFiles("UnitConfiguration.xml")[0].CopyTo(messageStack.ResultDirectory.FullName + @"\UnitConfiguration_BAK.xml");
                            // Write back patched file
                            System.IO.File.WriteAllText(resultDirectory.GetFiles("UnitConfiguration.xml")[0].FullName, sTemp);
                            changed = true;
                        }
                    };
                }
                // After any patch, VersionInfo.txt is copied to VersionInfo_BAK.txt and replaced
                // by this assembly's full name. VersionInfo.txt must exist at this point, because
                // GetFiles(...)[0] is read without a length check.
                if (changed) {
                    // Backup version information
                    resultDirectory.GetFiles("VersionInfo.txt")[0].CopyTo(messageStack.ResultDirectory.FullName + @"\VersionInfo_BAK.txt");
                    System.IO.File.WriteAllText(messageStack.ResultDirectory.FullName + @"\VersionInfo.txt", System.Reflection.Assembly.GetExecutingAssembly().GetName().FullName);
                }
                // End Patch


                DataSet serviceMessages = new DataSet();
                // A missing file fails on GetFiles(...)[0] with an exception other than
                // XmlException; the empty catch ignores it and leaves the part null. Only
                // malformed XML aborts the load.
                try {
                    serviceMessages.ReadXml(resultDirectory.GetFiles("ServiceMessages.xml")[0].FullName);
                    // On a fresh stack the field is null, so the DataSet that was read is taken as
                    // is.
                    if (messageStack.m_ServiceMessages == null) {
                        messageStack.m_ServiceMessages = serviceMessages;
                    } else {
                        messageStack.m_ServiceMessages.Merge(serviceMessages);
                    }
                } catch (XmlException ex) {
                    throw new InvalidDataException("Unknown file format", ex);
                } catch (Exception) {
                }

                // Same rules as for service messages: an absent file leaves UnitConfiguration
                // null, and malformed XML aborts the load.
                DataSet unitConfiguration = new DataSet();
                try {
                    unitConfiguration.ReadXml(resultDirectory.GetFiles("UnitConfiguration.xml")[0].FullName);
                    if (messageStack.m_UnitConfiguration == null) {
                        messageStack.m_UnitConfiguration = unitConfiguration;
                    } else {
                        messageStack.m_UnitConfiguration.Merge(unitConfiguration);
                    }
                } catch (XmlException ex) {
                    throw new InvalidDataException("Unknown file format", ex);
                } catch (Exception) {
                }

                // Same rules again for the service protocols.
                DataSet serviceProtocols = new DataSet();
                try {
                    serviceProtocols.ReadXml(resultDirectory.GetFiles("ServiceProtocols.xml")[0].FullName);
                    if (messageStack.m_ServiceProtocols == null) {
                        messageStack.m_ServiceProtocols = serviceProtocols;
                    } else {
                        messageStack.m_ServiceProtocols.Merge(serviceProtocols);
                    }
                } catch (XmlException ex) {
                    throw new InvalidDataException("Unknown file format", ex);
                } catch (Exception) {
                }

                // The two XDocument parts are optional, and a read error on either is ignored.
                // Because both share one try, a failure in the first also skips the second.
                try {
                    if (resultDirectory.GetFiles("MaintenanceTaskLogs.xml").Length > 0)
                        messageStack.m_MaintenanceTaskLogs = XDocument.Load(resultDirectory.GetFiles("MaintenanceTaskLogs.xml")[0].FullName);
                    if (resultDirectory.GetFiles("UnitMemory.xml").Length > 0)
                        messageStack.m_UnitMemory = XDocument.Load(resultDirectory.GetFiles("UnitMemory.xml")[0].FullName);
                } catch (Exception){
                }

                return messageStack;
            } catch (QuickZipException ex) {
                // An invalid zip structure means the whole file is read as a single XML DataSet;
                // any other zip failure is rethrown below.
                if (ex.InnerException is InvalidZipStructureException) {
                    // Old file format without zip, patch the file
                    using (StreamReader sr = System.IO.File.OpenText(fileName)) {
                        string sOriginData = sr.ReadToEnd();
                        sr.Close();

                        // Rename old assembly name
                        string sTemp = sOriginData.Replace("Evvovik.WinDumc.ServiceManagement", "Evvovik.DentalUnitControl.Service");
                        sTemp = sTemp.Replace("Evvovik.Dumc.ServiceManagement", "Evvovik.DentalUnitControl.Service");

                        // When the namespace text changes, the patched copy is written to Temp.ssm
                        // in the working directory and fileName is redirected to it; the input
                        // file itself is not modified.
                        if (!sOriginData.Equals(sTemp)) {
                            fileName = messageStack.m_ResultDirectory.FullName + @"\Temp.ssm";

                            System.IO.File.WriteAllText(fileName, sTemp);
                        }
                    };

                    // Read ssm file
                    DataSet serviceMessages = new DataSet();
                    try {
                        serviceMessages.ReadXml(fileName);
                        // A Message table is required; without it the file is rejected.
                        if (serviceMessages.Tables["Message"] == null) {
                            throw new InvalidDataException("Unknown file format");
                        }

                        // If the DentalUnitType_DUMC column is missing, it is added and every
                        // existing row is set to 0.
                        if (!serviceMessages.Tables["Message"].Columns.Contains("DentalUnitType_DUMC")) {
                            DataColumn newDataColumn = serviceMessages.Tables["Message"].Columns.Add("DentalUnitType_DUMC");
                            foreach (DataRow dr in serviceMessages.Tables["Message"].Rows) {
                                dr[newDataColumn] = 0;
                            }
                        }
                        // The MessageStack and LiveLog tables are dropped. Message's constraints
                        // are cleared first because they may refer to the table being removed.
                        if (serviceMessages.Tables["MessageStack"] != null) {
                            // Remove table output of output structure
                            serviceMessages.Tables["Message"].Constraints.Clear();
                            serviceMessages.Tables.Remove("MessageStack");
                        }
                        if (serviceMessages.Tables["LiveLog"] != null) {
                            // Remove table output of output structure
                            serviceMessages.Tables["Message"].Constraints.Clear();
                            serviceMessages.Tables.Remove("LiveLog");
                        }

                        // Message is copied into its own DataSet because a DataTable can belong to
                        // only one DataSet. The original is then removed, and whatever tables
                        // remain, if any, become the unit configuration.
                        messageStack.m_ServiceMessages = new DataSet();
                        DataTable messageTable = serviceMessages.Tables["Message"].Copy();
                        messageStack.m_ServiceMessages.Tables.Add(messageTable);
                        serviceMessages.Tables.Remove("Message");

                        if (serviceMessages.Tables.Count > 0) {
                            messageStack.m_UnitConfiguration = serviceMessages;
                        }

                        return messageStack;
                    } catch (XmlException) {
                        throw new InvalidDataException("Unknown file format");
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Saves the content from the ExtendedMessageStack into a ssm file.
        /// </summary>
        /// <param name="fileName">Name of the ssm file.</param>
        public void Save(string fileName) {
            if (string.IsNullOrEmpty(fileName)) {
                throw new ArgumentNullException("fileName");
            }

            // An existing target is deleted first, so the archive is built from scratch.
            if (System.IO.File.Exists(fileName)) {
                System.IO.File.Delete(fileName);
            }

            // Each non-null part is written with its schema into the working directory. A null
            // part writes nothing, so a file unpacked earlier for that part stays and is archived.
            if (m_ServiceMessages != null) {
                m_ServiceMessages.WriteXml(m_ResultDirectory.FullName + @"\ServiceMessages.xml", XmlWriteMode.WriteSchema);
            }
            if (m_UnitConfiguration != null) {
                m_UnitConfiguration.WriteXml(m_ResultDirectory.FullName + @"\UnitConfiguration.xml", XmlWriteMode.WriteSchema);
            }
            if (m_ServiceProtocols != null) {
                m_ServiceProtocols.WriteXml(m_ResultDirectory.FullName + @"\ServiceProtocols.xml", XmlWriteMode.WriteSchema);
            }
            if (m_MaintenanceTaskLogs != null) {
                m_MaintenanceTaskLogs.Save(m_ResultDirectory.FullName + @"\MaintenanceTaskLogs.xml");
            }
            if (m_UnitMemory != null) {
                m_UnitMemory.Save(m_ResultDirectory.FullName + @"\UnitMemory.xml");
            }

            // VersionInfo.txt always records the executing assembly's full name, overwriting any
            // unpacked copy.
            System.IO.File.WriteAllText(m_ResultDirectory.FullName + @"\VersionInfo.txt", System.Reflection.Assembly.GetExecutingAssembly().GetName().FullName);


            GC.Collect();
            // The whole working directory is zipped, including any backups and other files that
            // Load left there.
            using (ZipFile zip = new ZipFile()) {
                zip.AddDirectory(m_ResultDirectory.FullName);
                zip.Save(fileName);
            }
            // The stack now refers to the file just written.
            m_SourceFile = fileName;
        }

        /// <summary>
        /// Using the data from the message stack, it returns a suggested file name.
        /// </summary>
        public string GetFileNameProposal() {
            if (UnitConfiguration != null) {
                DataTable dataTable = UnitConfiguration.Tables["SystemConfiguration"];
                if (dataTable != null) {
                    // Only the first SystemConfiguration row is examined, since every branch
                    // returns. If DentalUnit_DUMC contains parentheses, their content is replaced:
                    // "Unit (X)" with serial "123" gives "Unit (123)". The row's serial is used
                    // first, then the network serials, and otherwise the text is returned
                    // unchanged.
                    foreach (DataRow row in dataTable.Rows) {
                        string dentalUnit = row["DentalUnit_DUMC"] as string;
                        string serialnumber = row["SerialNumber_DUMC"] as string;
                        if (!String.IsNullOrEmpty(dentalUnit) && dentalUnit.Contains("(") && dentalUnit.Contains(")")) {
                            // The first '(' must come before the first ')'; otherwise the count
                            // passed to Remove is negative and Remove throws
                            // ArgumentOutOfRangeException.
                            int startIndex = dentalUnit.IndexOf('(');
                            int endIndex = dentalUnit.IndexOf(')');
                            string backupString = dentalUnit;
                            dentalUnit = dentalUnit.Remove(startIndex + 1, endIndex - startIndex - 1);
                            // if there is a serial number in the serial number field use it!
                            if(!String.IsNullOrEmpty(serialnumber)){
                                return dentalUnit.Insert(startIndex+1, serialnumber);
                            //Otherwise look for any information is a network device has beeen used
                            }else if(!String.IsNullOrEmpty(m_SerialNumberNetworkDevice)){
                                return dentalUnit.Insert(startIndex + 1, m_SerialNumberNetworkDevice);
                            }else{
                                return backupString;
                            }
                        } else {
                            // Without parentheses the text is returned as is, or empty when the
                            // cell is null or not a string.
                            return String.IsNullOrEmpty(dentalUnit)?string.Empty:dentalUnit;
                        }
                    }
                }
            }

            // Empty when there is no configuration, no SystemConfiguration table or no rows.
            return string.Empty;
        }
    }
}
