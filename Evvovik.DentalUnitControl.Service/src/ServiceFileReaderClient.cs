namespace Evvovik.DentalUnitControl.Service
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;
    using Evvovik.Diagnostics;
    using Evvovik.DentalUnitControl.Service.Properties;

    /// <summary>
    /// Gets service tasks results from DUMC.
    /// </summary>
    public class ServiceFileReaderClient
    {
        /// <summary>
        /// Provides possibility to reference the logging facility of the current class.
        /// </summary>
        internal static readonly IAppLog Log = AppLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Occurs when the current task state changes.
        /// </summary>
        internal event EventHandler<TaskStateChangedEventArgs> TaskStateChanged;

        /// <summary>
        /// Occurs when an asynchronous read of the service XML files is completed.
        /// </summary>
        public event EventHandler<ReadServiceXMLFileCompletedEventArgs> GetServiceDataCompleted;

        /// <summary>
        /// Occurs when the list of received messages has been updated.
        /// </summary>
        internal event EventHandler<MessageStackUpdatedEventArgs> MessageStackUpdated;

        /// <summary>
        /// Occurs when the unit configuration has been updated.
        /// </summary>
        internal event EventHandler<UnitConfigurationUpdatedEventArgs> UnitConfigurationUpdated;

        /// <summary>
        /// Occurs when the service protocols has been updated.
        /// </summary>
        internal event EventHandler<ServiceProtocolsUpdatedEventArgs> ServiceProtocolsUpdated;

        /// <summary>
        /// Occurs when the progress of the Can-Log files transfer has changed.
        /// </summary>
        internal event EventHandler<GetCanLogFilesProgressChangedEventArgs> GetCanLogAndServiceDataFilesProgressChanged;

        /// <summary>
        /// Occurs when a Can-Log file transfer has been completed.
        /// </summary>
        internal event EventHandler<GetCanLogFilesCompletedEventArgs> GetCanLogAndServiceDataFilesCompleted;

        /// <summary>
        /// The current service management task.
        /// </summary>
        private ServiceManagementTask m_CurrentTask;

        /// <summary>
        /// Backing field of <see cref="DentalUnit"/>.
        /// </summary>
        private DentalUnitSDCardDevice m_DentalUnit;

        /// <summary>
        /// The dental unit type.
        /// </summary>
        private byte m_DentalUnitType;

        /// <summary>
        /// The unit configuration data.
        /// </summary>
        private DataSet m_UnitConfiguration;

        /// <summary>
        /// The stored message stack.
        /// </summary>
        private DataSet m_MessageStack;

        /// <summary>
        /// The stored service protocols.
        /// </summary>
        private DataSet m_ServiceProtocols;

        /// <summary>
        /// Contains XDocument of maintenanceTasklogs if there is one in ServiceXML (>S1).
        /// </summary>
        private XDocument m_MaintenanceTaskLogs;

        /// <summary>
        /// Contains XDocument of unitmemory if there is one in ServiceXML (>SL1-RC7).
        /// </summary>
        private XDocument m_UnitMemory;

        /// <summary>
        /// Backing field of <see cref="Cancel"/>.
        /// </summary>
        private bool m_Cancel;

        /// <summary>
        /// Gets or sets a value indicating whether there was an error while reading the service file.
        /// </summary>
        public bool Error { get; private set; }

        /// <summary>
        /// Gets a <see cref="System.DateTime"/> object that represents the Unix base date.
        /// </summary>
        private readonly DateTime unixStartDate = new DateTime(1970, 1, 1, 0, 0, 0, 0);

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceFileReaderClient"/> class with specific <see cref="DentalUnit"/>, which is mounted.
        /// </summary>
        /// <param name="unit">The dental unit.</param>
        public ServiceFileReaderClient(DentalUnitSDCardDevice unit)
        {
            this.DentalUnit = unit;
            this.Error = false;
            this.ConnectionStateLocalized = string.Empty;
            this.m_CurrentTask = new ServiceManagementTask(this);
            this.m_CurrentTask.TaskStateChanged += this.m_CurrentTask_TaskStateChanged;
        }

        /// <summary>
        /// Asynchronously gets the DentalUnit service data and raises the <see cref="GetServiceDataCompleted" /> event with the unit configuration, messages and service protocols.
        /// </summary>
        /// <param name="rootDirectory">The root directory. If <c>null</c> a temporary directory will be created.</param>
        /// <exception cref="System.InvalidOperationException">Another operation still running.</exception>
        public void GetServiceDataAsync(DirectoryInfo rootDirectory)
        {
            // The task is taken under the lock before the worker is queued, so a second request
            // finds it busy.
            lock (this.m_CurrentTask)
            {
            if (this.m_CurrentTask.TaskState != ServiceManagementTaskState.StandBy)
            {
                throw new InvalidOperationException("Another operation still running: " + this.m_CurrentTask.Operation);
            }
            this.m_CurrentTask.Operation = ServiceManagementOperation.ReadServiceXMLFile;
            this.m_CurrentTask.TaskState = ServiceManagementTaskState.ReadingServiceXMLFile;
            }

            // GetServiceData runs on a thread-pool thread, and the completion and update events it
            // raises arrive on that thread.
            ThreadPool.QueueUserWorkItem((state) => this.GetServiceData(rootDirectory));
        }

        /// <summary>
        /// Gets the DentalUnit service data. Returns an <see cref="ExtendedMessageStack" /> with the unit configuration, messages and service protocols.
        /// </summary>
        /// <param name="rootDirectory">The root directory. If <c>null</c> a temporary directory will be created.</param>
        /// <returns>
        /// The <see cref="ExtendedMessageStack" /> object containing the unit configuration, messages and service protocols.
        /// </returns>
        private ExtendedMessageStack GetServiceData(DirectoryInfo rootDirectory)
        {
            // With no service files, the completion event carries a null result and null is
            // returned. GetCanLogAndServiceDataFiles replaces that null with an empty stack.
            if (this.DentalUnit.ServiceDataFiles == null || this.DentalUnit.ServiceDataFiles.Count == 0)
            {
                this.m_CurrentTask.TaskResult = ServiceManagementTaskResult.Succeeded;
                this.m_CurrentTask.TaskState = ServiceManagementTaskState.ReadingServiceXMLFileNoFileFound;
                if (this.m_CurrentTask.Operation == ServiceManagementOperation.ReadServiceXMLFile)
                {
                    this.m_CurrentTask.Operation = ServiceManagementOperation.NOP;
                    this.m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
                }
                this.OnGetServiceDataCompleted(new ReadServiceXMLFileCompletedEventArgs(null));

                return null;
            }

            // Each read starts afresh, so a second read on this instance gives the same result as
            // the first.
            this.Error = false;
            this.m_UnitConfiguration = null;
            this.m_MessageStack = null;
            this.m_ServiceProtocols = null;

            var result = new ExtendedMessageStack(rootDirectory, this.DentalUnit);

            var messageData = new DataSet();
            var configData = new DataSet();
            var firmwareData = new DataSet();
            var serviceDataList = new List<DataSet>();

            // Firmware, nodes, maintenance logs and unit memory are only taken from the newest file
            var newestServiceDataFile = this.GetNewestServiceFile();

            foreach (var serviceDataFile in this.DentalUnit.ServiceDataFiles)
            {
                Log.WriteEntry(null, AppLogEntryType.Information, "Start reading Service XML-File: " + serviceDataFile);

                this.m_CurrentTask.Operation = ServiceManagementOperation.ReadServiceXMLFile;
                this.m_CurrentTask.TaskResult = ServiceManagementTaskResult.InProgress;
                this.m_CurrentTask.TaskState = ServiceManagementTaskState.ReadingServiceXMLFile;

                try
                {
                    // A malformed file ends in the outer catch, which stops only that file; nodes
                    // already read from it are kept and the next file is read. The inner catches
                    // each cover a single node, so reading continues after a failed node.
                    using (var messageReader = XmlReader.Create(serviceDataFile))
                    {
                        // Disposing a subtree reader leaves messageReader on that element's end
                        // tag. The next Read therefore moves past the element, and its children
                        // are not matched again.
                        while (messageReader.Read())
                        {
                            // This is ordinal string equality with FileInfo.FullName, so it only
                            // matches when ServiceDataFiles holds full paths in that same form.
                            if (messageReader.Name == "Firmware" && serviceDataFile == newestServiceDataFile)
                            {
                                try
                                {
                                    using (var subtreeReader = messageReader.ReadSubtree())
                                    {
                                        firmwareData.ReadXml(subtreeReader);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteEntry(null, AppLogEntryType.Fatal, "Error reading Firmware Node from XML Service File. " + ex);
                                    this.Error = true;
                                }
                            }
                            else if (messageReader.Name == "Nodes" && serviceDataFile == newestServiceDataFile)
                            {
                                try
                                {
                                    using (var subtreeReader = messageReader.ReadSubtree())
                                    {
                                        configData.ReadXml(subtreeReader);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteEntry(null, AppLogEntryType.Fatal, "Error reading Nodes Node from XML Service File. " + ex);
                                    this.Error = true;
                                }
                            }
                            else if (messageReader.Name == "MessageStack")
                            {
                                try
                                {
                                    using (var subtreeReader = messageReader.ReadSubtree())
                                    using (var messageStackData = new DataSet())
                                    {
                                        messageStackData.ReadXml(subtreeReader);
                                        // Each file's stack is read into its own DataSet and
                                        // merged in, so messageData collects the messages of all
                                        // files. Duplicates between files are removed later by
                                        // timestamp and item number.
                                        messageData.Merge(messageStackData);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteEntry(null, AppLogEntryType.Fatal, "Error reading MessageStack node from XML service file. " + ex);
                                    this.Error = true;
                                }
                            }
                            else if (messageReader.Name == "ServiceTaskLogs")
                            {
                                try
                                {
                                    using (var subtreeReader = messageReader.ReadSubtree())
                                    using (var serviceData = new DataSet())
                                    {
                                        serviceData.ReadXml(subtreeReader);
                                        serviceDataList.Add(serviceData);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteEntry(null, AppLogEntryType.Fatal, "Error reading ServiceTaskLogs node from XML service file. " + ex);
                                    this.Error = true;
                                }
                            }
                            else if (messageReader.Name == "MaintenanceTaskLogs" && serviceDataFile == newestServiceDataFile)
                            {
                                try
                                {
                                    result.MaintenanceTaskLogs = XDocument.Load(messageReader.ReadSubtree());

                                    if (result.MaintenanceTaskLogs.Root != null)
                                    {
                                        result.MaintenanceTaskLogs.Root.Add(new XAttribute("DentalUnit_DUMC", this.DentalUnit.ToString()));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteEntry(null, AppLogEntryType.Fatal, "Error reading MaintenanceTaskLogs node from XML service file. " + ex);
                                    this.Error = true;
                                }
                            }
                            else if (messageReader.Name == "Unitmemory" && serviceDataFile == newestServiceDataFile)
                            {
                                try
                                {
                                    result.UnitMemory = XDocument.Load(messageReader.ReadSubtree());

                                    if (result.UnitMemory.Root != null)
                                    {
                                        result.UnitMemory.Root.Add(new XAttribute("DentalUnit_DUMC", this.DentalUnit.ToString()));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteEntry(null, AppLogEntryType.Fatal, "Error reading unitmemory node from XML service file. " + ex);
                                    this.Error = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteEntry(null, AppLogEntryType.Fatal, "Error reading XML file. " + ex);
                    this.Error = true;
                }
            }

            // The firmware node must be read before nodes and messages
            try
            {
                // ReadFirmwareXMLNode sets m_DentalUnitType, which message rows are tagged with.
                // It also creates the SystemConfiguration table, whose NodesCount_DUMC and
                // OptionsCount_DUMC columns ReadNodesXMLNode fills. All four steps share one try,
                // so an exception in one skips the later ones and leaves their stored DataSets
                // empty.
                this.ReadFirmwareXMLNode(firmwareData);
                this.ReadNodesXMLNode(configData);
                this.ReadMessageStackXMLNode(messageData);
                this.ReadServiceTaskLogsNode(serviceDataList);
            }
            catch (Exception ex)
            {
                Log.WriteEntry(null, AppLogEntryType.Fatal, "Error processing XML file. " + ex);
                this.Error = true;
            }

            result.ServiceMessages = this.m_MessageStack;
            result.UnitConfiguration = this.m_UnitConfiguration;
            result.ServiceProtocols = this.m_ServiceProtocols;

            if (!Error)
            {
                this.m_CurrentTask.TaskResult = ServiceManagementTaskResult.Succeeded;
                this.m_CurrentTask.TaskState = ServiceManagementTaskState.ReadingServiceXMLFileFinished;
            }
            else
            {
                this.m_CurrentTask.TaskResult = ServiceManagementTaskResult.Error;
                this.m_CurrentTask.TaskState = ServiceManagementTaskState.ReadingServiceXMLFileErroneous;
            }

            // Finished or Erroneous is set before StandBy so that state listeners see the outcome.
            // TaskResult is not reset and still reports it afterwards.
            if (this.m_CurrentTask.Operation == ServiceManagementOperation.ReadServiceXMLFile)
            {
                this.m_CurrentTask.Operation = ServiceManagementOperation.NOP;
                this.m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
            }

            // This is raised after the return to StandBy, so a handler can start the next
            // operation without hitting the InvalidOperationException.
            this.OnGetServiceDataCompleted(new ReadServiceXMLFileCompletedEventArgs(result));

            return result;
        }

        /// <summary>
        /// Gets the full path of the most recently written service data file.
        /// </summary>
        /// <returns>The full path of the newest service data file, or <c>null</c> if there is none.</returns>
        private string GetNewestServiceFile()
        {
            // A path whose file does not exist gets FileInfo's date for missing files and sorts
            // last. Files with equal write times keep their list order, because OrderByDescending
            // is stable.
            var newestFile = this.DentalUnit.ServiceDataFiles
                .Select(filePath => new FileInfo(filePath))
                .OrderByDescending(fileInfo => fileInfo.LastWriteTime)
                .FirstOrDefault();

            if (newestFile != null)
            {
                return newestFile.FullName;
            }

            return null;
        }
        
        /// <summary>
        /// Reads messages from message XML node of the XML service file.
        /// </summary>
        /// <param name="dataSet">The message data.</param>
        private void ReadMessageStackXMLNode(DataSet dataSet)
        {
            // Merge these tables and drop DateTime table
            // as well as its primary key and any columns not of use anymore.
            // DataRows in Table Messages are related to each DentalUnit
            if (dataSet.Tables["DateTime"] != null)
            {
                // DataTable.Merge matches incoming rows by the target table's primary key, so this
                // merge must run before the Message key is cleared further down.
                dataSet.Tables["Message"].Merge(dataSet.Tables["DateTime"]);
                // A table still taking part in a relation or constraint cannot be removed from the
                // DataSet, so both are cleared first.
                dataSet.Relations.Clear();
                dataSet.Tables["DateTime"].Constraints.Clear();
                dataSet.Tables.Remove("DateTime");
                
                // Primary key and constraints must be removed for merging extended message stack messages
                dataSet.Tables["Message"].PrimaryKey = null;
                
                this.AddDentalUnit(dataSet.Tables["Message"], this.DentalUnit.ToString());
                // m_DentalUnitType comes from the firmware step. If that step found no firmware,
                // it keeps its earlier value, which starts at 0.
                this.AddDentalUnitType(dataSet.Tables["Message"], m_DentalUnitType);

                if (dataSet.Tables["MessageStack"] != null)
                {
                    dataSet.Relations.Clear();
                    dataSet.Tables["Message"].Constraints.Clear();
                    dataSet.Tables.Remove("MessageStack");
                }

                // Add TimeStamp column if it isn't there yet
                DataColumn timestampColumn = dataSet.Tables["Message"].Columns["TimeStamp_DUMC"];
                if (timestampColumn == null) 
                {
                    timestampColumn = dataSet.Tables["Message"].Columns.Add("TimeStamp_DUMC", typeof(DateTime));
                }

                foreach (DataRow dr in dataSet.Tables["Message"].Rows)
                {
                    if (dataSet.Tables["Message"].Columns.Contains("Year"))
                    {
                        try
                        {
                            dr["TimeStamp_DUMC"] = new DateTime(
                                Convert.ToInt32(dr["Year"]),
                                Convert.ToInt32(dr["Month"]),
                                Convert.ToInt32(dr["Day"]),
                                Convert.ToInt32(dr["Hour"]),
                                Convert.ToInt32(dr["Minute"]),
                                Convert.ToInt32(dr["Second"]),
                                Convert.ToInt32(dr["Millisecond"]));
                        }
                        catch
                        {
                            // Rows whose date fields are missing or out of range get a fixed
                            // fallback timestamp instead of being dropped. They all share that
                            // timestamp, so RemoveDuplicates keeps only the first such row for
                            // each item number.
                            dr["TimeStamp_DUMC"] = new DateTime(1111, 11, 11, 11, 11, 11, 111);
                        }
                    }
                    else
                    {
                        // Unix form: TimeStamp is in seconds and TimeStampMsec in milliseconds, so
                        // 86400 and 250 give one day and 250 ms after the base date. There is no
                        // try here, so a missing or non-numeric value throws out of the method.
                        dr["TimeStamp_DUMC"] = unixStartDate.AddSeconds(Convert.ToInt32(dr["TimeStamp"])).AddMilliseconds(Convert.ToDouble(dr["TimeStampMsec"]));
                    }
                }

                // A row counts as a duplicate when both timestamp and item number match an earlier
                // row; the first one is kept.
                this.RemoveDuplicates(dataSet.Tables["Message"], "TimeStamp_DUMC", "ItemNumber");

                if (dataSet.Tables["Message"].Columns.Contains("ItemNumber"))
                {
                    // A column's DataType cannot change once the table holds rows. So an empty
                    // clone gets the int type, and importing the rows converts the stored text.
                    var dt = dataSet.Tables["Message"].Clone();
                    dt.Columns["ItemNumber"].DataType = typeof(int);

                    foreach (DataRow dr in dataSet.Tables["Message"].Rows)
                    {
                        // Inferred columns hold text, so the value is parsed as UInt32 and
                        // reinterpreted as Int32. For example, 4294967295 becomes -1 and
                        // 2147483648 becomes -2147483648. Non-numeric text, or text above
                        // UInt32.MaxValue, throws.
                        dr["ItemNumber"] = unchecked((int)Convert.ToUInt32(dr["ItemNumber"]));
                        dt.ImportRow(dr);
                    }

                    dataSet.Tables.Remove("Message");
                    dataSet.Tables.Add(dt);
                }
            }

            if (this.m_MessageStack == null)
            {
                this.m_MessageStack = new DataSet();
            }

            // m_MessageStack collects the messages of one read. Because the Message key was
            // cleared, Merge appends rows instead of overwriting earlier rows that have equal ids.
            this.m_MessageStack.Merge(dataSet);

            if (this.MessageStackUpdated != null)
            {
                this.MessageStackUpdated(this, new MessageStackUpdatedEventArgs(this.m_MessageStack));
            }
        }

        /// <summary>
        /// Removes duplicated entries in DataTable.
        /// </summary> 
        /// <param name="table">The relevant DataTable.</param>
        /// <param name="uniqueColumnName1">Name of the first column forming a unique entry.</param>
        /// <param name="uniqueColumnName2">Name of the second column forming a unique entry (Default: <c>null</c>).</param>
        private void RemoveDuplicates(DataTable table, string uniqueColumnName1, string uniqueColumnName2 = null)
        {
            var hashSet = new HashSet<object>();
            var rowsToDelete = new List<DataRow>();

            foreach (DataRow row in table.Rows)
            {
                // The key is the text of one value, or of both values joined. DBNull values
                // compare equal to each other. The first row with a key is kept and later ones are
                // removed.
                var compareKey = row[uniqueColumnName1].ToString();
                if (uniqueColumnName2 != null)
                {
                    compareKey += row[uniqueColumnName2].ToString();
                }

                if (!hashSet.Add(compareKey))
                {
                    rowsToDelete.Add(row);
                }
            }
            
            // Rows are removed after the loop because changing Rows inside the foreach would
            // invalidate its enumerator.
            foreach (var deleteRow in rowsToDelete)
            {
                table.Rows.Remove(deleteRow);
            }
        }

        /// <summary>
        /// Adds a new Column "DentalUnit_DUMC" and puts the dental unit for all rows into it.
        /// </summary>
        /// <param name="table">The relevant DataTable.</param>
        /// <param name="dentalUnit">The name of the dental unit.</param>
        private void AddDentalUnit(DataTable table, string dentalUnit)
        {
            var dentalUnitColumn = table.Columns["DentalUnit_DUMC"];
            if (dentalUnitColumn == null)
            {
                dentalUnitColumn = table.Columns.Add("DentalUnit_DUMC");
                // Attribute mapping makes WriteXml emit the value as an attribute of the row
                // element rather than as a child element.
                dentalUnitColumn.ColumnMapping = MappingType.Attribute;
            }

            foreach (DataRow dr in table.Rows)
            {
                dr[dentalUnitColumn] = dentalUnit;
            }
        }

        /// <summary>
        /// Adds a new Column "DentalUnitType_DUMC" and puts the dental unit type for all rows into it.
        /// </summary>
        /// <param name="table">The relevant DataTable.</param>
        /// <param name="dentalUnitType">The type of the dental unit.</param>
        private void AddDentalUnitType(DataTable table, byte dentalUnitType)
        {
            var dentalUnitTypeColumn = table.Columns["DentalUnitType_DUMC"];
            if (dentalUnitTypeColumn == null)
            {
                // An untyped column holds strings, so the byte is stored as its text, e.g. 2 as
                // "2".
                dentalUnitTypeColumn = table.Columns.Add("DentalUnitType_DUMC");
            }

            foreach (DataRow dr in table.Rows)
            {
                dr[dentalUnitTypeColumn] = dentalUnitType;
            }
        }

        /// <summary>
        /// Reads nodes and options from Nodes node of the XML service file.
        /// </summary>
        /// <param name="configData">The configuration data.</param>
        private void ReadNodesXMLNode(DataSet configData)
        {
            if (this.m_UnitConfiguration == null)
            {
                this.m_UnitConfiguration = new DataSet();
            }

            this.m_UnitConfiguration.Merge(configData);

            // We only do the stuff if we have table Hardware (S1), else messages must get the info
            if (m_UnitConfiguration.Tables["Hardware"] != null)
            {
                // Move rows from hardware table to system configuration table, drop hardware table and software table
                m_UnitConfiguration.Relations.Clear();
                m_UnitConfiguration.Tables["Node"].TableName = "SystemConfigurationNodes";
                // Merge matches Hardware and Software rows by the node table's primary key, so
                // this must run while that key is still set.
                m_UnitConfiguration.Tables["SystemConfigurationNodes"].Merge(m_UnitConfiguration.Tables["Hardware"]);
                m_UnitConfiguration.Tables["SystemConfigurationNodes"].Merge(m_UnitConfiguration.Tables["Software"]);
                m_UnitConfiguration.Tables["Hardware"].Constraints.Clear();
                m_UnitConfiguration.Tables["Software"].Constraints.Clear();
                m_UnitConfiguration.Tables.Remove("Hardware");
                m_UnitConfiguration.Tables.Remove("Software");

                // Add Dental Unit property for all rows in System Configuration Table
                this.AddDentalUnit(m_UnitConfiguration.Tables["SystemConfigurationNodes"], this.DentalUnit.ToString());

                // Relate System Configuration Table with its nodes in the Node Table
                m_UnitConfiguration.Tables["SystemConfiguration"].Rows[0]["NodesCount_DUMC"] = m_UnitConfiguration.Tables["SystemConfigurationNodes"].Rows.Count;
                // Adding this relation puts a unique constraint on
                // SystemConfiguration.DentalUnit_DUMC, so that table may hold only one row per
                // unit. The Rows[0] write above also needs the firmware step to have produced a
                // row.
                m_UnitConfiguration.Relations.Add("DentalUnits_Nodes",
                                                m_UnitConfiguration.Tables["SystemConfiguration"].Columns["DentalUnit_DUMC"],
                                                m_UnitConfiguration.Tables["SystemConfigurationNodes"].Columns["DentalUnit_DUMC"]);

                // Concat hardware version for all rows in System Configuration Table
                m_UnitConfiguration.Tables["SystemConfigurationNodes"].Columns.Add("NodeHardwareVersion_DUMC", typeof(string));
                foreach (DataRow dr in m_UnitConfiguration.Tables["SystemConfigurationNodes"].Rows)
                {
                    // For example, revisions 3, 1 and 0 give "3.1.0"; an all-zero "0.0.0" is
                    // stored as null.
                    dr["NodeHardwareVersion_DUMC"] = dr["PcbRevision"] + "." +
                                                     dr["BoardDesignRevision"] + "." +
                                                     dr["BoardLayoutRevision"];
                    if (dr["NodeHardwareVersion_DUMC"] as string == "0.0.0")
                    {
                        dr["NodeHardwareVersion_DUMC"] = DBNull.Value;
                    }
                }
                
                // Concat firmware version for all rows in System Configuration Table
                m_UnitConfiguration.Tables["SystemConfigurationNodes"].Columns.Add("NodeFirmwareVersion_DUMC", typeof(string));
                foreach (DataRow dr in m_UnitConfiguration.Tables["SystemConfigurationNodes"].Rows)
                {
                    // A non-empty Version text takes precedence. Otherwise the value is
                    // MajorVersion.MinorVersion, e.g. "2.14", and "0.0" is stored as null.
                    if (m_UnitConfiguration.Tables["SystemConfigurationNodes"].Columns.Contains("Version") && dr["Version"].ToString().Length != 0)
                    {
                        dr["NodeFirmwareVersion_DUMC"] = dr["Version"];
                    }
                    else
                    {
                        dr["NodeFirmwareVersion_DUMC"] = dr["MajorVersion"] + "." + dr["MinorVersion"];
                    }

                    if (dr["NodeFirmwareVersion_DUMC"] as string == "0.0")
                    {
                        dr["NodeFirmwareVersion_DUMC"] = DBNull.Value;
                    }
                }

                // Replace "0" Serinumber with NULL
                foreach (DataRow dr in m_UnitConfiguration.Tables["SystemConfigurationNodes"].Rows)
                {
                    // SerialNo is compared as text, so only exactly "0" is cleared.
                    if (m_UnitConfiguration.Tables["SystemConfigurationNodes"].Columns.Contains("SerialNo") && dr["SerialNo"] as string == "0")
                    {
                        dr["SerialNo"] = DBNull.Value;
                    }
                }

                // Rename option table to SystemConfigurationNodesOptions
                UInt32 optionsCount = 0;
                this.m_UnitConfiguration.Tables["Option"].TableName = "SystemConfigurationNodesOptions";
                m_UnitConfiguration.Tables["SystemConfigurationNodesOptions"].Constraints.Clear();
                m_UnitConfiguration.Tables["SystemConfigurationNodesOptions"].Columns.Add("NodeId_DUMC", typeof(string));
                m_UnitConfiguration.Tables["SystemConfigurationNodesOptions"].Columns.Add("OptionInstalled_DUMC", typeof(bool));
                AddDentalUnit(m_UnitConfiguration.Tables["SystemConfigurationNodesOptions"], this.DentalUnit.ToString());

                // Besetzt die neue Option-Spalte OptionInstalled_DUMC und die neue Option-Spalte NodeId_DUMC
                foreach (DataRow optionRow in m_UnitConfiguration.Tables["SystemConfigurationNodesOptions"].Rows)
                {
                    // Any nonzero value marks the option as installed, but only a value of exactly
                    // 1 counts toward OptionsCount_DUMC. Values above 255 throw.
                    Byte installed = Convert.ToByte(optionRow["Installed"]);
                    optionRow["OptionInstalled_DUMC"] = Convert.ToBoolean(installed);

                    if (installed == 1)
                    {
                        optionsCount++;
                    }

                    // Each Options row links an Options_Id to a Node_Id, and the option takes the
                    // Id of the node with that Node_Id. Without a match, NodeId_DUMC stays null.
                    // The int casts require Int32 id columns and non-null values.
                    foreach (DataRow optionsRow in m_UnitConfiguration.Tables["Options"].Rows)
                    {
                        if ((int)optionsRow["Options_Id"] == (int)optionRow["Options_Id"])
                        {
                            foreach (DataRow configRow in m_UnitConfiguration.Tables["SystemConfigurationNodes"].Rows)
                            {
                                if ((int)configRow["Node_Id"] == (int)optionsRow["Node_Id"])
                                {
                                    optionRow["NodeId_DUMC"] = configRow["Id"];
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }

                // Set the options count in System Configuration Table
                m_UnitConfiguration.Tables["SystemConfiguration"].Rows[0]["OptionsCount_DUMC"] = optionsCount;

                // Relate detected nodes with options
                m_UnitConfiguration.Tables["Options"].Constraints.Clear();
                // The Options table only served the lookup above. The node table's primary key is
                // cleared next because a column that belongs to it cannot be removed.
                m_UnitConfiguration.Tables.Remove("Options");
                
                m_UnitConfiguration.Tables["SystemConfigurationNodes"].PrimaryKey = null;
                m_UnitConfiguration.Tables["SystemConfigurationNodes"].Columns.Remove("Node_Id");
                
                // This relation requires (DentalUnit_DUMC, Id) to be unique among nodes. Options
                // whose NodeId_DUMC stayed null are accepted and belong to no node.
                m_UnitConfiguration.Relations.Add("Nodes_Options",
                                                  new DataColumn[] { 
                                                      m_UnitConfiguration.Tables["SystemConfigurationNodes"].Columns["DentalUnit_DUMC"],
                                                      m_UnitConfiguration.Tables["SystemConfigurationNodes"].Columns["Id"] },
                                                  new DataColumn[] { 
                                                      m_UnitConfiguration.Tables["SystemConfigurationNodesOptions"].Columns["DentalUnit_DUMC"],
                                                      m_UnitConfiguration.Tables["SystemConfigurationNodesOptions"].Columns["NodeId_DUMC"] });

                // Rebuild the unit configuration as data set named "DentalUnitConfigData"
                DataSet UnitConfigurationCloned = new DataSet("DentalUnitConfigData");
                // Writing and reading back with the inline schema rebuilds the DataSet, with
                // column types and relations, as a new object. Code still holding the previous
                // m_UnitConfiguration reference does not see it.
                MemoryStream stream = new MemoryStream();
                m_UnitConfiguration.WriteXml(stream, XmlWriteMode.WriteSchema);
                stream.Seek(0, SeekOrigin.Begin);
                UnitConfigurationCloned.ReadXml(stream);

                this.m_UnitConfiguration = UnitConfigurationCloned;
                this.OnUnitConfigurationUpdated(new UnitConfigurationUpdatedEventArgs(this.m_UnitConfiguration));
            }
            else
            {
                // Without a Hardware table, the merged Nodes data stays in its raw form and the
                // call counts as an error.
                Log.WriteEntry(null, AppLogEntryType.Fatal, "No Nodes entries found in XML file. ");
                this.Error = true;
            }
        }

        /// <summary>
        /// Reads firmware configuration from <c>"Firmware"</c> node of the XML service file.
        /// </summary>
        /// <param name="configData">The firmware configuration data</param>
        private void ReadFirmwareXMLNode(DataSet configData)
        {
            if (configData.Tables["Firmware"] != null)
            {
                configData.Tables["Firmware"].TableName = "SystemConfiguration";

                var firmwareTextColumn = configData.Tables["SystemConfiguration"].Columns["Firmware_Text"];
                // CanRemove is false when the column takes part in a constraint or an expression,
                // and the column then stays.
                if (firmwareTextColumn != null && configData.Tables["SystemConfiguration"].Columns.CanRemove(firmwareTextColumn))
                {
                    configData.Tables["SystemConfiguration"].Columns.Remove(firmwareTextColumn);
                }

                // These defaults apply when the table has no rows; the firmware version then reads
                // "null.null.null".
                byte deviceModelID = 2;
                String majorVersion = "null";
                String minorVersion = "null";
                String build = "null";

                // Byte.TryParse sets its out value to 0 on failure, so an unparsable DeviceModelID
                // yields 0, not 2. The 2 only applies when the table has no rows. "as string"
                // yields null for DBNull, which adds nothing when concatenated: "3", null, "7"
                // gives "3..7".
                if (configData.Tables["SystemConfiguration"].Rows.Count >= 1)
                {
                    // Messages must get this for the dental unit type
                    Byte.TryParse(configData.Tables["SystemConfiguration"].Rows[0]["DeviceModelID"].ToString(), out deviceModelID);
                    majorVersion = configData.Tables["SystemConfiguration"].Rows[0]["MajorVersion"] as string;
                    minorVersion = configData.Tables["SystemConfiguration"].Rows[0]["MinorVersion"] as string;
                    build = configData.Tables["SystemConfiguration"].Rows[0]["Build"] as string;
                }

                // Messages must get this info for the dentalunitproject.xml (NHPT)
                this.m_DentalUnitType = deviceModelID;

                this.AddDentalUnit(configData.Tables["SystemConfiguration"], this.DentalUnit.ToString());
                this.AddDentalUnitType(configData.Tables["SystemConfiguration"], deviceModelID);

                // Add a SerialNumber_DUMC column and set data
                var serialNumberColumn = configData.Tables["SystemConfiguration"].Columns.Add("SerialNumber_DUMC", typeof(string));
                // These counts are filled in by ReadNodesXMLNode once the nodes and options have
                // been counted.
                configData.Tables["SystemConfiguration"].Columns.Add("NodesCount_DUMC", typeof(UInt32));
                configData.Tables["SystemConfiguration"].Columns.Add("OptionsCount_DUMC", typeof(UInt32));

                // Add a "FirmwareVersion_DUMC" column and set data
                var firmwareVersionColumn = configData.Tables["SystemConfiguration"].Columns.Add("FirmwareVersion_DUMC", typeof(string));
                foreach (DataRow dr in configData.Tables["SystemConfiguration"].Rows)
                {
                    // For example, "3", "2" and "15" give "3.2.15".
                    dr[firmwareVersionColumn] = majorVersion + "." + minorVersion + "." + build;
                }

                foreach (DataRow dr in configData.Tables["SystemConfiguration"].Rows)
                {
                    dr[serialNumberColumn] = this.DentalUnit.Serialnumber;
                }

                if (this.m_UnitConfiguration == null)
                {
                    this.m_UnitConfiguration = new DataSet();
                }

                this.m_UnitConfiguration.Merge(configData);
            }
            else
            {
                Log.WriteEntry(null, AppLogEntryType.Fatal, "No Firmware entries found in XML file. ");
                this.Error = true;
            }
        }

        /// <summary>
        /// Reads service protocols from <c>"ServiceTaskLogs"</c> node of the XML service file.
        /// </summary>
        /// <param name="configDataList">The list of service protocol data.</param>
        private void ReadServiceTaskLogsNode(List<DataSet> configDataList)
        {
            var configData = new DataSet();
            var table = new DataTable("ServiceProtocols");

            table.Columns.Add("ProtocolType_DUMC", typeof(string));
            table.Columns.Add("TimeStamp_DUMC", typeof(DateTime));
            table.Columns.Add("Action_DUMC", typeof(string));
            table.Columns.Add("AdditionalInfo_DUMC", typeof(string));

            configData.Tables.Add(table);

            // DataRows in Table ServiceProtocols are related to each DentalUnit
            foreach (var serviceProtocolDataSet in configDataList)
            {
                serviceProtocolDataSet.Relations.Clear();
                if (serviceProtocolDataSet.Tables["AmalgamChangeLogItem"] != null)
                {
                    // Duplicates are removed only within each file's tables, so the same entry in
                    // two service files yields two rows.
                    this.RemoveDuplicates(serviceProtocolDataSet.Tables["AmalgamChangeLogItem"], "TimeStamp");

                    foreach (DataRow logRow in serviceProtocolDataSet.Tables["AmalgamChangeLogItem"].Rows)
                    {
                        // The TimeStamp text is converted for the DateTime column when the row is
                        // added. A value that does not convert throws and ends the method.
                        table.Rows.Add(
                            "AmalgamChangeLog",
                            logRow["TimeStamp"],
                            Resources.Log_AmalgamChange,
                            string.Empty);
                    }
                }

                if (serviceProtocolDataSet.Tables["NodeChangeLogItem"] != null)
                {
                    this.RemoveDuplicates(serviceProtocolDataSet.Tables["NodeChangeLogItem"], "TimeStamp", "NodeId");

                    foreach (DataRow logRow in serviceProtocolDataSet.Tables["NodeChangeLogItem"].Rows)
                    {
                        table.Rows.Add(
                                "NodeChangeLog",
                                logRow["TimeStamp"],
                                Resources.Log_NodeChange,
                                logRow["NodeId"]);
                    }
                }

                if (serviceProtocolDataSet.Tables["CommonJobLogItem"] != null)
                {
                    this.RemoveDuplicates(serviceProtocolDataSet.Tables["CommonJobLogItem"], "TimeStamp");

                    foreach (DataRow logRow in serviceProtocolDataSet.Tables["CommonJobLogItem"].Rows)
                    {
                        table.Rows.Add(
                            "CommonJobLog",
                            logRow["TimeStamp"],
                            Resources.Log_CommonJob,
                            string.Empty);
                    }
                }
            }

            AddDentalUnit(table, this.DentalUnit.ToString());

            if (this.m_ServiceProtocols == null)
            {
                this.m_ServiceProtocols = new DataSet();
            }

            this.m_ServiceProtocols.Merge(configData);
            // The event carries configData, not m_ServiceProtocols; MessageStackUpdated, by
            // contrast, carries m_MessageStack.
            this.OnServiceProtocolsUpdated(new ServiceProtocolsUpdatedEventArgs(configData));
        }

        /// <summary>
        /// Asynchronously gets the service data as well as all CAN log files from the dental unit
        /// within the given date range. Raises the <see cref="GetCanLogAndServiceDataFilesCompleted"/> event 
        /// after those files are fetched or cancellation is pending. The files are contained in a new directory.
        /// </summary>
        /// <param name="directoryInfo">The directory info where the Log files should be stored.</param>
        /// <param name="from">The date where to begin fetching messages. Data before this date will be ignored. Use <c>null</c> to fetch messages since the beginning of all messages.</param>
        /// <param name="until">The date where to end fetching messages. Data after this date will be ignored. Use <c>null</c> to fetch messages until the latest message is fetched.</param>
        /// <exception cref="System.InvalidOperationException">Another operation still running.</exception>
        public void GetCanLogAndServiceDataFilesAsync(DirectoryInfo directoryInfo, DateTime? from, DateTime? until)
        {
            // As in GetServiceDataAsync. The SaveCanLogFiles operation also keeps the service data
            // step from returning the task to StandBy before the CAN log files are copied.
            lock (this.m_CurrentTask)
            {
            if (this.m_CurrentTask.TaskState != ServiceManagementTaskState.StandBy)
            {
                throw new InvalidOperationException("Another operation still running: " + this.m_CurrentTask.Operation);
            }
            this.m_CurrentTask.Operation = ServiceManagementOperation.SaveCanLogFiles;
            this.m_CurrentTask.TaskState = ServiceManagementTaskState.ReadingServiceXMLFile;
            }

            ThreadPool.QueueUserWorkItem((state) => this.GetCanLogAndServiceDataFiles(directoryInfo, from, until));
        }

        /// <summary>
        /// Gets the service data as well as all CAN log files from the dental unit within the given
        /// date range. Raises the <see cref="GetCanLogAndServiceDataFilesCompleted"/> 
        /// event after those files are fetched.
        /// </summary>
        /// <param name="directoryInfo">The directory info where the Log files should be stored.</param>
        /// <param name="from">The date where to begin fetching messages. Data before this date will be ignored. Use <c>null</c> to fetch messages since the beginning of all messages.</param>
        /// <param name="until">The date where to end fetching messages. Data after this date will be ignored. Use <c>null</c> to fetch messages until the latest message is fetched.</param>
        private void GetCanLogAndServiceDataFiles(DirectoryInfo directoryInfo, DateTime? from, DateTime? until)
        {
            var result = this.GetServiceData(directoryInfo);

            this.m_CurrentTask.Operation = ServiceManagementOperation.SaveCanLogFiles;
            this.m_CurrentTask.TaskResult = ServiceManagementTaskResult.InProgress;
            this.m_CurrentTask.TaskState = ServiceManagementTaskState.GetLogFilesRequested;

            // With no service files, the CAN logs are still copied, into the directory of an empty
            // stack.
            if (result == null)
            {
                result = new ExtendedMessageStack(directoryInfo, this.DentalUnit);
            }

            this.GetCanLogFiles(result.ResultDirectory, from, until);

            if (this.GetCanLogAndServiceDataFilesCompleted != null)
            {
                // Cancel is read only here, after all copying. When it is set, handlers receive
                // null event args.
                this.GetCanLogAndServiceDataFilesCompleted(this, this.Cancel ? null : new GetCanLogFilesCompletedEventArgs(result));
            }
        }

        /// <summary>
        /// Copies all CAN log files of the dental unit within the given date range into
        /// the <paramref name="resultDirectory" />.
        /// </summary>
        /// <param name="resultDirectory">
        /// The result directory.
        /// </param>
        /// <param name="from">The date where to begin fetching messages. Data before this date will be ignored. Use <c>null</c> to fetch messages since the beginning of all messages.</param>
        /// <param name="until">The date where to end fetching messages. Data after this date will be ignored. Use <c>null</c> to fetch messages until the latest message is fetched.</param>
        private void GetCanLogFiles(DirectoryInfo resultDirectory, DateTime? from, DateTime? until)
        {
            var result = true;

            var filteredList = this.FilterCanLogFileListByDate(this.DentalUnit.CanLogFiles, from, until);

            // An empty list ends with NoFileFound and Succeeded, and raises no progress events.
            if (filteredList == null || filteredList.Count == 0)
            {
                this.m_CurrentTask.TaskResult = ServiceManagementTaskResult.Succeeded;
                this.m_CurrentTask.TaskState = ServiceManagementTaskState.GetLogFilesNoFileFound;
                if (this.m_CurrentTask.Operation == ServiceManagementOperation.SaveCanLogFiles)
                {
                    this.m_CurrentTask.Operation = ServiceManagementOperation.NOP;
                    this.m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
                }
                return;
            }

            try
            {
                var currentFileCount = 0.0;
                foreach (var canLog in filteredList)
                {
                    Log.WriteEntry(null, AppLogEntryType.Information, "Start fetching CanLog-File: " + canLog);
                    // File.Copy does not overwrite, so an existing file with the same name throws
                    // and ends the loop. Files copied so far stay, and the task ends as
                    // interrupted.
                    var resultFilePath = Path.Combine(resultDirectory.FullName, Path.GetFileName(canLog));
                    // Total progress rounds half up: with 3 files it reports 0, then 33 after the
                    // first file, 67 after the second and 100 at the end. The per-file value only
                    // goes from 0 to 100, because File.Copy reports nothing in between.
                    this.OnCanLogProgressChanged(Path.GetFileName(canLog), (int)((currentFileCount * 100d / filteredList.Count) + 0.5), 0);
                    File.Copy(canLog, resultFilePath);
                    this.OnCanLogProgressChanged(Path.GetFileName(canLog), (int)(((currentFileCount += 1) * 100d / filteredList.Count) + 0.5), 100);
                }
            }
            catch (Exception ex)
            {
                Log.WriteEntry(this, AppLogEntryType.Fatal, "Collecting Log-Files failed! " + ex);
                result = false;
            }

            if (result)
            {
                this.m_CurrentTask.TaskResult = ServiceManagementTaskResult.Succeeded;
                this.m_CurrentTask.TaskState = ServiceManagementTaskState.GetLogFilesFinished;
            }
            else
            {
                this.m_CurrentTask.TaskResult = ServiceManagementTaskResult.Error;
                this.m_CurrentTask.TaskState = ServiceManagementTaskState.GetLogFilesInterrupted;
            }

            if (this.m_CurrentTask.Operation == ServiceManagementOperation.SaveCanLogFiles)
            {
                this.m_CurrentTask.Operation = ServiceManagementOperation.NOP;
                this.m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
            }
        }

        /// <summary>
        /// Filters the can log file list since messages could not be fetched before or after a certain date.
        /// </summary>
        /// <param name="listOfFileNamesToFilter">The list of file names to filter for.</param>
        /// <param name="fromDate">The from date.</param>
        /// <param name="untilDate">The to date.</param>
        /// <returns>The file paths within the date range.</returns>
        private List<string> FilterCanLogFileListByDate(IEnumerable<string> listOfFileNamesToFilter, DateTime? fromDate, DateTime? untilDate)
        {
            var result = new List<string>();
            if (listOfFileNamesToFilter != null)
            {
                foreach (var filePath in listOfFileNamesToFilter)
                {
                    var fileName = Path.GetFileName(filePath);
                    try
                    {
                        var logFileNameParts = fileName.Split('_');

                        if (logFileNameParts.Length >= 2)
                        {
                            var logMessageDate = logFileNameParts[1];
                            // The date is the second '_'-separated part of the file name and must
                            // be exactly six digits in yyMMdd form, parsed with the current
                            // culture. A name with no '_' is skipped silently. A name whose part
                            // does not parse is logged as a warning and skipped, even when no
                            // range is given.
                            var logfileDate = DateTime.ParseExact(logMessageDate, "yyMMdd", null);

                            // A null bound leaves that side open; with both null, every file whose
                            // name carries a valid date is returned. Both bounds are inclusive and
                            // are compared against the file date at midnight. A from value of 08:00
                            // on a given day therefore drops that day's file, while an until value
                            // at any time on that day keeps it.
                            if (!fromDate.HasValue && !untilDate.HasValue)
                            {
                                // single file export
                                result.Add(filePath);
                            }
                            else if (!fromDate.HasValue || fromDate <= logfileDate)
                            {
                                // might be in from and until range
                                if (!untilDate.HasValue || logfileDate <= untilDate)
                                {
                                    result.Add(filePath);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteEntry(this, AppLogEntryType.Warning, string.Format("Filter FtpFileList failed! [{0}] {1}", fileName, ex.ToString()));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Raises the <see cref="GetCanLogAndServiceDataFilesProgressChanged"/> event.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="progressPercentageTotal">The progress percentage total.</param>
        /// <param name="progressPercentagePerFile">The progress percentage per file.</param>
        private void OnCanLogProgressChanged(string fileName, int progressPercentageTotal, int progressPercentagePerFile)
        {
            if (this.GetCanLogAndServiceDataFilesProgressChanged != null)
            {
                this.GetCanLogAndServiceDataFilesProgressChanged(this, new GetCanLogFilesProgressChangedEventArgs(fileName, progressPercentageTotal, progressPercentagePerFile));
            }
        }

        /// <summary>
        /// Raises the <see cref="TaskStateChanged"/> event.
        /// </summary>
        /// <param name="ea">The <see cref="TaskStateChangedEventArgs"/> instance containing the event data.</param>
        private void OnTaskStateChanged(TaskStateChangedEventArgs ea)
        {
            if (this.TaskStateChanged != null)
            {
                this.TaskStateChanged(null, ea);
            }
        }

        /// <summary>
        /// Raises the <see cref="GetServiceDataCompleted"/> event.
        /// </summary>
        /// <param name="ea">The <see cref="ReadServiceXMLFileCompletedEventArgs"/> instance containing the event data.</param>
        private void OnGetServiceDataCompleted(ReadServiceXMLFileCompletedEventArgs ea)
        {
            if (this.GetServiceDataCompleted != null)
            {
                this.GetServiceDataCompleted(this, ea);
            }
        }

        /// <summary>
        /// Raises the <see cref="ServiceProtocolsUpdated"/> event.
        /// </summary>
        /// <param name="ea">The <see cref="ServiceProtocolsUpdatedEventArgs"/> instance containing the event data.</param>
        private void OnServiceProtocolsUpdated(ServiceProtocolsUpdatedEventArgs ea)
        {
            if (this.ServiceProtocolsUpdated != null)
            {
                this.ServiceProtocolsUpdated(this, ea);
            }
        }

        /// <summary>
        /// Raises the <see cref="UnitConfigurationUpdated"/> event.
        /// </summary>
        /// <param name="ea">The <see cref="UnitConfigurationUpdatedEventArgs"/> instance containing the event data.</param>
        private void OnUnitConfigurationUpdated(UnitConfigurationUpdatedEventArgs ea)
        {
            if (this.UnitConfigurationUpdated != null)
            {
                this.UnitConfigurationUpdated(this, ea);
            }
        }

        /// <summary>
        /// Handles the current task's <see cref="ServiceManagementTask.TaskStateChanged"/> event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="TaskStateChangedEventArgs"/> instance containing the event data.</param>
        private void m_CurrentTask_TaskStateChanged(object sender, TaskStateChangedEventArgs e)
        {
            if (this.TaskStateChanged != null)
            {
                // The event is re-raised with this client as the sender.
                this.TaskStateChanged(this, e);
            }
        }

        /// <summary>
        /// Gets the localized variant of the current task state.
        /// </summary>
        public string TaskStateLocalized
        {
            get
            {
                switch (this.m_CurrentTask.TaskState)
                {
                    case ServiceManagementTaskState.StandBy:
                        return Resources.TaskState_StandBy; 
                    case ServiceManagementTaskState.ResponseTimeout:
                        return Resources.TaskState_ResponseTimeout;
                    case ServiceManagementTaskState.CloseConnection:
                        return Resources.TaskState_CloseConnection;
                    case ServiceManagementTaskState.OpenConnection:
                        return Resources.TaskState_OpenConnection;
                    case ServiceManagementTaskState.GetUnitConfigurationFirmwareRequested:
                        return Resources.TaskState_GetUnitConfigurationFirmwareRequested;
                    case ServiceManagementTaskState.GetUnitConfigurationNodesRequested:
                        return Resources.TaskState_GetUnitConfigurationNodesRequested;
                    case ServiceManagementTaskState.GetUnitConfigurationInterrupted:
                        return Resources.TaskState_GetUnitConfigurationInterrupted;
                    case ServiceManagementTaskState.GetUnitConfigurationFinished:
                        return Resources.TaskState_GetUnitConfigurationFinished;
                    case ServiceManagementTaskState.GetMessageStackRequested:
                        return Resources.TaskState_GetMessageStackRequested;
                    case ServiceManagementTaskState.GetMessageStackInterrupted:
                        return Resources.TaskState_GetMessageStackInterrupted;
                    case ServiceManagementTaskState.GetMessageStackFinished:
                        return Resources.TaskState_GetMessageStackFinished;
                    case ServiceManagementTaskState.GetLogFilesFinished:
                        return Resources.TaskState_GetLogFilesFinished;
                    case ServiceManagementTaskState.GetLogFilesInterrupted:
                        return Resources.TaskState_GetLogFilesInterrupted;
                    case ServiceManagementTaskState.GetLogFilesRequested:
                        return Resources.TaskState_GetLogFilesRequested;
                    case ServiceManagementTaskState.LiveLogStartRequested:
                        return Resources.TaskState_LiveLogStartRequested;
                    case ServiceManagementTaskState.LiveLogStopRequested:
                        return Resources.TaskState_LiveLogStopRequested;
                    case ServiceManagementTaskState.LiveLogStopFinished:
                        return Resources.TaskState_LiveLogStopFinished;
                    case ServiceManagementTaskState.LiveLogRunning:
                        return Resources.TaskState_LiveLogRunning;
                    case ServiceManagementTaskState.LiveLogPause:
                        return Resources.TaskState_LiveLogPause;
                    case ServiceManagementTaskState.LiveLogInterrupted:
                        return Resources.TaskState_LiveLogInterrupted;
                    case ServiceManagementTaskState.ReadingServiceXMLFile:
                        return Resources.TaskState_ReadingServiceXMLFile;
                    case ServiceManagementTaskState.ReadingServiceXMLFileFinished:
                        return Resources.TaskState_ReadingServiceXMLFileFinished;
                    case ServiceManagementTaskState.ReadingServiceXMLFileNoFileFound:
                        return Resources.TaskState_ReadingServiceXMLFileNoFileFound;
                    case ServiceManagementTaskState.ReadingServiceXMLFileErroneous:
                        return Resources.TaskState_ReadingServiceXMLFileErroneous;
                    case ServiceManagementTaskState.GetLogFilesNoFileFound:
                        return Resources.TaskState_GetLogFilesNoFileFound;
                    default:
                        return "[Unknown task state: " + this.m_CurrentTask.TaskState + "]";
                }
            }
        }

        /// <summary>
        /// Gets the localized variant of the current task result.
        /// </summary>
        public string TaskResultLocalized
        {
            get
            {
                switch (this.m_CurrentTask.TaskResult)
                {
                    case ServiceManagementTaskResult.InProgress:
                        return Resources.TaskResult_InProgress;
                    case ServiceManagementTaskResult.Succeeded:
                        return Resources.TaskResult_Succeeded;
                    case ServiceManagementTaskResult.Error:
                        return Resources.TaskResult_Error;
                    default:
                        return string.Format("[Unknown task result: {0}]", this.m_CurrentTask.TaskResult);
                }
            }
        }

        /// <summary>
        /// Gets or sets the dental unit.
        /// </summary>
        public DentalUnitSDCardDevice DentalUnit
        {
            get
            {
                return this.m_DentalUnit;
            }

            private set
            {
                this.m_DentalUnit = value;
            }
        }

        /// <summary>
        /// Gets the localized variant of the connection state to the dental unit.
        /// </summary>
        public string ConnectionStateLocalized { get; private set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return this.DentalUnit.ToString();
        }

        /// <summary>
        /// Gets or sets a value indicating whether the current operation has been canceled.
        /// </summary>
        internal bool Cancel
        {
            get
            {
                return this.m_Cancel;
            }

            set
            {
                this.m_Cancel = value;
            }
        }
    }
}
