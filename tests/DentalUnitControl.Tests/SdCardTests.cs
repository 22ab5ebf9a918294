/*
 * Tests reading SD card folders built by ServiceData, both through ServiceManagementController and
 * directly through ServiceFileReaderClient. The checks cover messages, unit configuration, service
 * protocols, maintenance logs and unit memory in the resulting ExtendedMessageStack, and the
 * merging of several cards. They also cover malformed or missing service files ending in StandBy
 * or an error flag, and Save and Load round trips, including an older plain XML format. The CAN
 * log tests take dates from file names that carry a time after the date and check range bounds,
 * progress reports and an inverted range.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Evvovik.DentalUnitControl.Device;
using Evvovik.DentalUnitControl.Service;
using Xunit;

public class SdCardTests
{
    /// <summary>
    /// Carries milliseconds, so the timestamp check below shows that times survive down to the
    /// millisecond.
    /// </summary>
    private static readonly DateTime Day = new DateTime(2026, 1, 5, 9, 30, 12, 250);
    /// <summary>
    /// The first three names carry a date and a time after the first underscore; NoDate.log has no
    /// date, and none of the tests expect it to be saved.
    /// </summary>
    private static readonly string[] CanLogs = { "CanLog_260104_0800.log", "CanLog_260105_0930.log", "CanLog_260106_1402.log", "NoDate.log" };

    /// <summary>
    /// Wraps each folder in an SD card device, reads them all in one call and returns the merged
    /// stack from ReadServiceXMLFilesCompleted.
    /// </summary>
    private static ExtendedMessageStack Read(ServiceManagementController controller, params string[] cards)
    {
        return ServiceData.Await<ReadServiceXMLFileCompletedEventArgs>(h => controller.ReadServiceXMLFilesCompleted += h,
            () => controller.ReadServiceXMLFiles(cards.Select(card => new DentalUnitSDCardDevice(card)).ToList())).MessageStack;
    }

    [Fact]
    public void ReadServiceXMLFiles_OneAndTwoCards()
    {
        var controller = new ServiceManagementController();
        // One service file holding two messages on consecutive days.
        string card = ServiceData.Card(CanLogs, ServiceData.File(ServiceData.Message(1, 1, Day), ServiceData.Message(2, 2, Day.AddDays(1))));
        ExtendedMessageStack stack = Read(controller, card);
        Assert.Equal(ServiceManagementTaskState.StandBy, controller.TaskState);
        Assert.Equal(2, stack.ServiceMessages.Tables["Message"].Rows.Count);
        Assert.Equal(Day, stack.ServiceMessages.Tables["Message"].Rows[0]["TimeStamp_DUMC"]);
        DataRow system = stack.UnitConfiguration.Tables["SystemConfiguration"].Rows.Cast<DataRow>().Single();
        Assert.Equal("3.2.15", system["FirmwareVersion_DUMC"]);
        Assert.Equal(2u, system["NodesCount_DUMC"]);
        // Three service protocol rows, matching the three entries under ServiceTaskLogs in
        // ServiceData.File.
        Assert.Equal(3, stack.ServiceProtocols.Tables["ServiceProtocols"].Rows.Count);
        Assert.Equal("Disinfection", stack.MaintenanceTaskLogs.Descendants("MaintenanceTaskLog").Single().Attribute("Task").Value);

        string second = ServiceData.Card(CanLogs, ServiceData.File(ServiceData.Message(3, 1, Day)));
        // Reading both cards adds the messages up to three and doubles every configuration and
        // protocol table.
        stack = Read(controller, card, second);
        Assert.Equal(ServiceManagementTaskState.StandBy, controller.TaskState);
        Assert.Equal(3, stack.ServiceMessages.Tables["Message"].Rows.Count);
        Assert.Equal(2, stack.UnitConfiguration.Tables["SystemConfiguration"].Rows.Count);
        Assert.Equal(4, stack.UnitConfiguration.Tables["SystemConfigurationNodes"].Rows.Count);
        Assert.Equal(6, stack.UnitConfiguration.Tables["SystemConfigurationNodesOptions"].Rows.Count);
        Assert.Equal(6, stack.ServiceProtocols.Tables["ServiceProtocols"].Rows.Count);
    }

    private static ExtendedMessageStack Read(ServiceFileReaderClient client)
    {
        // Reads into a new result folder on every call.
        return ServiceData.Await<ReadServiceXMLFileCompletedEventArgs>(h => client.GetServiceDataCompleted += h, () => client.GetServiceDataAsync(new DirectoryInfo(ServiceData.NewFolder()))).MessageStack;
    }

    [Fact]
    public void Client_ReadsAgainOnTheSameInstance()
    {
        // The only service file is an unclosed root element, so the first read fails and sets
        // Error.
        string card = ServiceData.Card(CanLogs, "<ServiceData>");
        var client = new ServiceFileReaderClient(new DentalUnitSDCardDevice(card));
        Read(client);
        Assert.True(client.Error);

        // Overwrites the same Service0.xml with valid data; both following reads on the same
        // client must succeed, so an earlier error is not kept.
        File.WriteAllText(Path.Combine(card, "Service0.xml"), ServiceData.File(ServiceData.Message(1, 1, Day)).ToString());
        foreach (int read in new[] { 1, 2 })
        {
            ExtendedMessageStack stack = Read(client);
            Assert.False(client.Error);
            Assert.Equal(1, stack.ServiceMessages.Tables["Message"].Rows.Count);
            Assert.Equal(2, stack.UnitConfiguration.Tables["SystemConfigurationNodes"].Rows.Count);
            Assert.Equal(3, stack.ServiceProtocols.Tables["ServiceProtocols"].Rows.Count);
        }

        // A second request before the first has started is refused.
        ServiceData.Await<ReadServiceXMLFileCompletedEventArgs>(h => client.GetServiceDataCompleted += h, () =>
        {
            // The first call is left pending.
            client.GetServiceDataAsync(new DirectoryInfo(ServiceData.NewFolder()));
            // The second call, made straight after, must throw; Await then waits for the first
            // call to complete, so no read is still running when the test ends.
            Assert.Throws<InvalidOperationException>(() => client.GetServiceDataAsync(new DirectoryInfo(ServiceData.NewFolder())));
        });
    }

    [Fact]
    public void Client_WithoutFilesToRead_ReturnsToStandBy()
    {
        // A card with CAN logs but no service file.
        var client = new ServiceFileReaderClient(new DentalUnitSDCardDevice(ServiceData.Card(CanLogs)));
        // No service file gives a null stack, twice in a row on the same client.
        Assert.Null(Read(client));
        Assert.Null(Read(client));

        // No CAN log file in the range.
        var done = new System.Threading.ManualResetEvent(false);
        EventHandler<GetCanLogFilesCompletedEventArgs> completed = (sender, e) => done.Set();
        // The completion event is not public, so its handler is added through reflection.
        typeof(ServiceFileReaderClient).GetEvent("GetCanLogAndServiceDataFilesCompleted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .GetAddMethod(true).Invoke(client, new object[] { completed });
        // A range before the dates of all CAN logs leaves nothing to copy, yet the call must still
        // complete.
        client.GetCanLogAndServiceDataFilesAsync(new DirectoryInfo(ServiceData.NewFolder()), new DateTime(2020, 1, 1), new DateTime(2020, 1, 2));
        Assert.True(done.WaitOne(10000));
        // The client can still be used after that call.
        Assert.Null(Read(client));
    }

    [Fact]
    public void Nodes_VersionsAndOptionsMappedAndCounted()
    {
        // ServiceData.File with no messages still carries the two nodes and their options.
        ExtendedMessageStack stack = Read(new ServiceManagementController(), ServiceData.Card(CanLogs, ServiceData.File()));
        DataTable nodes = stack.UnitConfiguration.Tables["SystemConfigurationNodes"];
        DataRow node1 = nodes.Select("Id = '1'").Single(), node2 = nodes.Select("Id = '2'").Single();
        Assert.Equal("1.1.0", node1["NodeHardwareVersion_DUMC"]);
        // Hardware version joins PcbRevision, BoardDesignRevision and BoardLayoutRevision, and
        // firmware joins major and minor. Node 1 has revisions 1, 1 and 0 and software 2 and 1, so
        // it reads 1.1.0 and 2.1.
        Assert.Equal("2.1", node1["NodeFirmwareVersion_DUMC"]);
        Assert.Equal("1001", node1["SerialNo"]);
        // Node 2's serial number "0" becomes DBNull, while node 1's "1001" is kept.
        Assert.Equal(DBNull.Value, node2["SerialNo"]);

        DataTable options = stack.UnitConfiguration.Tables["SystemConfigurationNodesOptions"];
        // Each option row records its node: two rows for node 1 and one for node 2.
        Assert.Equal(new[] { "1", "1", "2" }, options.Rows.Cast<DataRow>().Select(row => (string)row["NodeId_DUMC"]).OrderBy(id => id));
        // Two of the three options have Installed set to 1.
        Assert.Equal(2, options.Rows.Cast<DataRow>().Count(row => (bool)row["OptionInstalled_DUMC"]));
        // Only options installed with exactly 1 count.
        Assert.Equal(2u, stack.UnitConfiguration.Tables["SystemConfiguration"].Rows[0]["OptionsCount_DUMC"]);
        // Options are reached from their node through the Nodes_Options relation.
        Assert.Equal(2, node1.GetChildRows("Nodes_Options").Length);
    }

    [Fact]
    public void DuplicateMessages_AreRemoved_MalformedFileMarksErroneousAndNextFileIsRead()
    {
        var controller = new ServiceManagementController();
        var states = new List<ServiceManagementTaskState>();
        // Locked because state changes may be raised on worker threads.
        controller.TaskStateChanged += (sender, e) => { lock (states) states.Add(e.TaskState); };
        // The older file is truncated XML; the newer one holds message 1 twice with item number 1
        // and once more with item number 2.
        string card = ServiceData.Card(CanLogs,
            "<ServiceData><MessageStack><Message><Id>9</Id>",
            ServiceData.File(ServiceData.Message(1, 1, Day), ServiceData.Message(1, 1, Day), ServiceData.Message(1, 2, Day)));
        ExtendedMessageStack stack = Read(controller, card);
        // The malformed file is reported through ReadingServiceXMLFileErroneous, and reading goes
        // on to the next file.
        Assert.Contains(ServiceManagementTaskState.ReadingServiceXMLFileErroneous, states);
        // The exact duplicate is dropped, while the message with the same Id but another item
        // number stays, which leaves item numbers 1 and 2.
        Assert.Equal(new[] { 1, 2 }, stack.ServiceMessages.Tables["Message"].Rows.Cast<DataRow>().Select(row => (int)row["ItemNumber"]));
    }

    [Fact]
    public void SaveThenLoad_KeepsEveryPart_GetFileNameProposalNamesTheSerialNumber()
    {
        string card = ServiceData.Card(CanLogs, ServiceData.File(ServiceData.Message(1, 1, Day)));
        // The proposal takes the serial number set on the device.
        var device = new DentalUnitSDCardDevice(card) { Serialnumber = "412345" };
        var controller = new ServiceManagementController();
        ExtendedMessageStack stack = ServiceData.Await<ReadServiceXMLFileCompletedEventArgs>(h => controller.ReadServiceXMLFilesCompleted += h,
            () => controller.ReadServiceXMLFiles(new[] { device })).MessageStack;
        Assert.Equal("SDCard (412345)", stack.GetFileNameProposal());

        string ssm = Path.Combine(ServiceData.NewFolder(), "unit.ssm");
        stack.Save(ssm);
        ExtendedMessageStack loaded = ExtendedMessageStack.Load(ssm);
        // Load records the path the stack was read from.
        Assert.Equal(ssm, loaded.SourceFile);
        Assert.Equal(1, loaded.ServiceMessages.Tables["Message"].Rows.Count);
        Assert.Equal(2, loaded.UnitConfiguration.Tables["SystemConfigurationNodes"].Rows.Count);
        Assert.Equal(3, loaded.ServiceProtocols.Tables["ServiceProtocols"].Rows.Count);
        Assert.Equal(stack.MaintenanceTaskLogs.ToString(), loaded.MaintenanceTaskLogs.ToString());
        // The single unit memory value, 1520 from ServiceData.File, survives the round trip.
        Assert.Equal("1520", loaded.UnitMemory.Descendants("Value").Single().Value);
        Assert.Equal("SDCard (412345)", loaded.GetFileNameProposal());

        // Without maintenance logs, the unit memory is still loaded.
        XElement file = ServiceData.File(ServiceData.Message(1, 1, Day));
        // Without MaintenanceTaskLogs the file goes straight from ServiceTaskLogs to Unitmemory.
        file.Element("MaintenanceTaskLogs").Remove();
        Read(controller, ServiceData.Card(CanLogs, file)).Save(ssm);
        Assert.Equal("1520", ExtendedMessageStack.Load(ssm).UnitMemory.Descendants("Value").Single().Value);
    }

    [Fact]
    public void Load_OldPlainXmlFormat()
    {
        string ssm = Path.Combine(ServiceData.NewFolder(), "old.ssm");
        // An old .ssm that is one plain DataSet XML, with two Message rows and a Firmware element.
        File.WriteAllText(ssm, "<NewDataSet><Message><Id>5</Id><ItemNumber>1</ItemNumber></Message>"
            + "<Message><Id>6</Id><ItemNumber>2</ItemNumber></Message>"
            + "<Firmware><MajorVersion>1</MajorVersion></Firmware></NewDataSet>");
        ExtendedMessageStack loaded = ExtendedMessageStack.Load(ssm);
        DataTable messages = loaded.ServiceMessages.Tables["Message"];
        Assert.Equal(2, messages.Rows.Count);
        // Messages from the old format, which name no model, get DentalUnitType_DUMC "0".
        Assert.Equal("0", messages.Rows[0]["DentalUnitType_DUMC"]);
        // The Firmware element becomes a table of its own in UnitConfiguration.
        Assert.NotNull(loaded.UnitConfiguration.Tables["Firmware"]);
        // A path that does not exist makes Load throw FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => ExtendedMessageStack.Load(ssm + ".missing"));
    }

    /// <summary>
    /// Builds a new card with one message, saves its CAN logs within the range through the SD card
    /// path, loads the .ssm back and returns the sorted CAN log names. Progress events from every
    /// call are appended, under a lock, to the list the caller passes in.
    /// </summary>
    private static string[] SaveCanLogs(DateTime? from, DateTime? until, List<GetCanLogFilesProgressChangedEventArgs> progress)
    {
        string card = ServiceData.Card(CanLogs, ServiceData.File(ServiceData.Message(1, 1, Day)));
        string ssm = Path.Combine(ServiceData.NewFolder(), "canlog.ssm");
        var controller = new ServiceManagementController();
        controller.SaveCanLogFilesProgressChanged += (sender, e) => { lock (progress) progress.Add(e); };
        GetAllLogFilesCompletedEventArgs completed = ServiceData.Await<GetAllLogFilesCompletedEventArgs>(h => controller.SaveCanLogFilesFromSDCardCompleted += h,
            () => controller.SaveCanLogFilesFromSdCardAsync(new[] { new DentalUnitSDCardDevice(card) }, ssm, from, until));
        Assert.Null(completed.Error);
        Assert.Equal(ServiceManagementTaskState.StandBy, controller.TaskState);

        ExtendedMessageStack loaded = ExtendedMessageStack.Load(ssm);
        Assert.Equal(1, loaded.ServiceMessages.Tables["Message"].Rows.Count);
        return loaded.ResultDirectory.GetFiles("CanLog_*", SearchOption.AllDirectories).Select(file => file.Name).OrderBy(name => name).ToArray();
    }

    [Fact]
    public void SaveCanLogFilesFromSdCard_AllFiles_WithProgress()
    {
        var progress = new List<GetCanLogFilesProgressChangedEventArgs>();
        // The first three, dated logs are saved; NoDate.log is skipped.
        Assert.Equal(CanLogs.Take(3), SaveCanLogs(null, null, progress));
        // The same sequence of percentages as on the network path, and the last report names the
        // last file saved.
        Assert.Equal(new[] { 0, 33, 33, 67, 67, 100 }, progress.Select(e => e.ProgressPercentageTotal));
        Assert.Equal("CanLog_260106_1402.log", progress.Last().FileName);
    }

    [Fact]
    public void SaveCanLogFilesFromSdCard_DateRangeBounds()
    {
        var progress = new List<GetCanLogFilesProgressChangedEventArgs>();
        // Both bounds are inclusive at midnight; an until time of day still includes its day.
        Assert.Equal(new[] { "CanLog_260105_0930.log", "CanLog_260106_1402.log" },
            SaveCanLogs(new DateTime(2026, 1, 5), new DateTime(2026, 1, 6, 12, 0, 0), progress));
        // A from time of day excludes its own day; a single bound leaves the other side open.
        Assert.Equal(new[] { "CanLog_260106_1402.log" }, SaveCanLogs(new DateTime(2026, 1, 5, 8, 0, 0), new DateTime(2026, 1, 6), progress));
        // From the last log's day with no until bound, only the last log is kept.
        Assert.Equal(new[] { "CanLog_260106_1402.log" }, SaveCanLogs(new DateTime(2026, 1, 6), null, progress));
        // A from bound after the until bound is rejected with ArgumentException when the call is
        // made, even with no devices.
        Assert.Throws<ArgumentException>(() => new ServiceManagementController().SaveCanLogFilesFromSdCardAsync(new DentalUnitSDCardDevice[0], "x.ssm", new DateTime(2026, 1, 6), new DateTime(2026, 1, 5)));
    }
}
