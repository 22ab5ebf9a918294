/*
 * Tests the controller's and client's network operations against simulated dental units listening
 * over TCP on local loopback addresses, and against a Python pyftpdlib FTP server that serves log
 * files. Through IClassFixture, xUnit builds UnitsFixture once for the test class. The fixture
 * writes a shared service data file, starts two units and the FTP server, and waits until the FTP
 * port accepts connections; its Dispose shuts them down after the last test. ScriptedUnit and
 * VanishingUnit override the unit's Answer hook, so a single test can rewrite, drop or break
 * replies on an extra address and close that unit at the end of a using block. Each test starts an
 * asynchronous operation through ServiceData.Await, which blocks until the completion event, then
 * checks the result and that the controller is back in StandBy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DentalUnitStandIn;
using Evvovik.DentalUnitControl.Device;
using Evvovik.DentalUnitControl.Service;
using Evvovik.DentalUnitControl.Service.Serialization;
using Xunit;

/// <summary>
/// Two stand-in units on 127.0.0.1 and 127.0.0.2, and an FTP server (Debian's python3-pyftpdlib)
/// with the first unit's log files on 127.0.0.1.
/// </summary>
public sealed class UnitsFixture : IDisposable
{
    /// <summary>
    /// Every unit in the class serves this one file, including the scripted and vanishing units
    /// that tests create from it, so each reports the same two messages.
    /// </summary>
    public readonly string DataFile = Path.Combine(ServiceData.NewFolder(), "unit.xml");
    /// <summary>
    /// Kept only as IDisposable so that Dispose can shut every unit down; nothing else reaches the
    /// units.
    /// </summary>
    private readonly List<IDisposable> m_Units = new List<IDisposable>();
    /// <summary>
    /// The FTP server child process, which Dispose kills.
    /// </summary>
    private readonly Process m_Ftp;

    public UnitsFixture()
    {
        // Two messages with item numbers 1 and 2 on consecutive days; the network tests expect
        // exactly these two message rows from a unit.
        ServiceData.File(ServiceData.Message(1, 1, new DateTime(2026, 1, 5)), ServiceData.Message(2, 2, new DateTime(2026, 1, 6))).Save(DataFile);
        // Only the first unit gets a LiveLogInterval of 100; every live log test uses this unit.
        m_Units.Add(new DentalUnit(IPAddress.Parse("127.0.0.1"), DataFile) { LiveLogInterval = 100 });
        m_Units.Add(new DentalUnit(IPAddress.Parse("127.0.0.2"), DataFile));

        // Inside its CanLog subfolder the FTP root holds three CAN logs with a date after the
        // first underscore, one of them with two extra digits after the date, and one log without
        // a date. The dated three are what the CAN log tests expect to be saved.
        string ftpFolder = ServiceData.Card(new[] { "CanLog_260104.log", "CanLog_26010501.log", "CanLog_260106.log", "NoDate.log" });
        // Two logs that are not CAN logs sit at the FTP root; the message stack test expects
        // exactly these two.
        File.WriteAllText(Path.Combine(ftpFolder, "EasyTouch_260105.log"), "log");
        File.WriteAllText(Path.Combine(ftpFolder, "System.log"), "log");
        // With UseShellExecute false the interpreter is started directly, so the Process object
        // owns the child that Dispose kills; the folder is quoted because the temp path may
        // contain spaces.
        m_Ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p 49412 -d \"" + ftpFolder + "\"") { UseShellExecute = false });
        // Polls at most 100 times, 100 ms apart (about ten seconds), until a TCP connect to the
        // FTP port succeeds; the using closes each probe connection at once.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using (new TcpClient("127.0.0.1", 49412))
                    return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        // Reached only when every probe was refused; the constructor throws, so the fixture is not
        // created and the tests in the class fail.
        throw new InvalidOperationException("The FTP server did not start.");
    }

    public void Dispose()
    {
        // Runs once after the class's last test, because xUnit shares a class fixture among all
        // tests of the class.
        m_Units.ForEach(unit => unit.Dispose());
        m_Ftp.Kill();
    }
}

/// <summary>
/// A unit that answers commands as the test says, given the command and the unit's own reply:
/// null keeps it silent.
/// </summary>
internal class ScriptedUnit : DentalUnit
{
    /// <summary>
    /// Receives the incoming command and the reply the unit itself would send; whatever it returns
    /// is sent instead, and null means no reply.
    /// </summary>
    private readonly Func<DUCP, DUCP, DUCP> m_Answer;

    public ScriptedUnit(string address, string dataFile, Func<DUCP, DUCP, DUCP> answer) : base(IPAddress.Parse(address), dataFile)
    {
        m_Answer = answer;
    }

    protected override DUCP Answer(DUCP command, Connection connection)
    {
        // The base reply is built first so that a script can edit it in place (as the no-nodes and
        // protocol version tests do) or ignore it and return its own.
        return m_Answer(command, base.Answer(command, connection));
    }
}

/// <summary>
/// A unit that is switched off when the first command reaches it.
/// </summary>
internal class VanishingUnit : DentalUnit
{
    public VanishingUnit(string address, string dataFile) : base(IPAddress.Parse(address), dataFile)
    {
    }

    /// <summary>
    /// Shuts the unit down and closes the requester's stream as soon as the first command arrives,
    /// without a reply, so the request loses its connection while it waits for an answer.
    /// </summary>
    protected override DUCP Answer(DUCP command, Connection connection)
    {
        Dispose();
        connection.Stream.Close();
        return null;
    }
}

/// <summary>
/// Extra units for single tests listen on addresses other than the fixture's two and are disposed
/// at the end of each test; the silent and vanishing units reuse one address one after the other.
/// </summary>
public class NetworkTests : IClassFixture<UnitsFixture>
{
    private static readonly DentalUnitNetworkDevice Unit1 = new DentalUnitNetworkDevice("127.0.0.1");
    private static readonly DentalUnitNetworkDevice Unit2 = new DentalUnitNetworkDevice("127.0.0.2");
    /// <summary>
    /// Nothing listens on this loopback address, so every connection attempt to it fails.
    /// </summary>
    private static readonly DentalUnitNetworkDevice Absent = new DentalUnitNetworkDevice("127.0.0.3");
    private readonly UnitsFixture m_Units;

    public NetworkTests(UnitsFixture units)
    {
        m_Units = units;
    }

    /// <summary>
    /// Forwards to the sequence overload; the cast to IEnumerable selects that overload, so the
    /// method does not call itself.
    /// </summary>
    private static DataSet UnitConfiguration(ServiceManagementController controller, params DentalUnitNetworkDevice[] units)
    {
        return UnitConfiguration(controller, (IEnumerable<DentalUnitNetworkDevice>)units);
    }

    private static DataSet UnitConfiguration(ServiceManagementController controller, IEnumerable<DentalUnitNetworkDevice> units)
    {
        // Subscribes to GetUnitConfigurationCompleted, starts the request and returns the merged
        // DataSet carried by the completion event.
        return ServiceData.Await<GetUnitConfigurationCompletedEventArgs>(h => controller.GetUnitConfigurationCompleted += h,
            () => controller.GetUnitConfigurationAsync(units)).UnitConfiguration;
    }

    private static string[] Files(ExtendedMessageStack stack, string pattern)
    {
        // Names of all files under the stack's result folder, subfolders included, sorted so that
        // tests can compare them with fixed arrays whatever the directory listing order.
        return stack.ResultDirectory.GetFiles(pattern, SearchOption.AllDirectories).Select(file => file.Name).OrderBy(name => name).ToArray();
    }

    [Fact]
    public void GetUnitConfiguration_OneAndTwoUnits()
    {
        var controller = new ServiceManagementController();
        // One unit gives one SystemConfiguration row, two node rows and three option rows, as in
        // ServiceData.File: node 1 has two options and node 2 has one.
        DataSet configuration = UnitConfiguration(controller, Unit1);
        Assert.Equal(ServiceManagementTaskState.StandBy, controller.TaskState);
        DataRow system = configuration.Tables["SystemConfiguration"].Rows.Cast<DataRow>().Single();
        Assert.Equal("3.2.15", system["FirmwareVersion_DUMC"]);
        Assert.Equal("412345", system["SerialNumber_DUMC"]);
        // Both counts are unsigned. OptionsCount is 2 because only two of the three options have
        // Installed set to 1.
        Assert.Equal(2u, system["NodesCount_DUMC"]);
        Assert.Equal(2u, system["OptionsCount_DUMC"]);
        DataRow node1 = configuration.Tables["SystemConfigurationNodes"].Select("Id = '1'").Single();
        Assert.Equal("1.1.0", node1["NodeHardwareVersion_DUMC"]);
        Assert.Equal("2.1", node1["NodeFirmwareVersion_DUMC"]);
        Assert.Equal(3, configuration.Tables["SystemConfigurationNodesOptions"].Rows.Count);

        // With two units the rows of both are merged into the same tables, so the node rows double
        // to four.
        configuration = UnitConfiguration(controller, Unit1, Unit2);
        Assert.Equal(ServiceManagementTaskState.StandBy, controller.TaskState);
        // Sorted before comparing because the two units may complete in either order; each row
        // names its unit with the address in brackets.
        Assert.Equal(new[] { "DentalUnit (127.0.0.1)", "DentalUnit (127.0.0.2)" },
            configuration.Tables["SystemConfiguration"].Rows.Cast<DataRow>().Select(row => (string)row["DentalUnit_DUMC"]).OrderBy(name => name));
        Assert.Equal(4, configuration.Tables["SystemConfigurationNodes"].Rows.Count);

        // The first unit completes before the second is handed in; the one completion waits for it.
        int completions = 0;
        // Added after the first two requests, this counter sees only the completion of the third
        // request.
        controller.GetUnitConfigurationCompleted += (sender, e) => Interlocked.Increment(ref completions);
        // The Await helper's own handlers from the first two requests stay subscribed, but their
        // events have already fired.
        configuration = UnitConfiguration(controller, Slowly(Unit1, Unit2));
        Assert.Equal(2, configuration.Tables["SystemConfiguration"].Rows.Count);
        // Exactly one completion for both units, although the second unit is handed in a second
        // after the first.
        Assert.Equal(1, completions);
    }

    /// <summary>
    /// As an iterator, the sleeps happen while the controller enumerates the sequence, not when
    /// Slowly is called; the sleep after the last unit also delays the end of the enumeration.
    /// </summary>
    private static IEnumerable<DentalUnitNetworkDevice> Slowly(params DentalUnitNetworkDevice[] units)
    {
        foreach (DentalUnitNetworkDevice unit in units)
        {
            yield return unit;
            Thread.Sleep(1000);
        }
    }

    [Fact]
    public void GetExtendedMessageStack_MessagesConfigurationAndLogFiles()
    {
        var controller = new ServiceManagementController();
        ExtendedMessageStack stack = ServiceData.Await<GetExtendedMessageStackCompletedEventArgs>(h => controller.GetExtendedMessageStackCompleted += h,
            () => controller.GetExtendedMessageStackAsync(new[] { Unit1 })).MessageStack;
        Assert.Equal(ServiceManagementTaskState.StandBy, controller.TaskState);
        // Both messages from the shared data file, each tagged with the unit's display name.
        Assert.Equal(2, stack.ServiceMessages.Tables["Message"].Rows.Count);
        Assert.Equal("DentalUnit (127.0.0.1)", stack.ServiceMessages.Tables["Message"].Rows[0]["DentalUnit_DUMC"]);
        Assert.Equal(1, stack.UnitConfiguration.Tables["SystemConfiguration"].Rows.Count);
        // Only the two non-CAN logs at the FTP root are collected; none of the CAN logs in the
        // CanLog folder appear.
        Assert.Equal(new[] { "EasyTouch_260105.log", "System.log" }, Files(stack, "*.log"));
        // The proposal names the serial number from the firmware data, not the address used in the
        // message rows.
        Assert.Equal("DentalUnit (412345)", stack.GetFileNameProposal());
    }

    [Fact]
    public void LiveLog_StartPauseResumeStop()
    {
        var controller = new ServiceManagementController();
        int updates = 0;
        // Interlocked because LiveLogUpdated can be raised on a thread other than the test's.
        controller.LiveLogUpdated += (sender, e) => Interlocked.Increment(ref updates);
        AsyncCompletedEventArgs started = ServiceData.Await<AsyncCompletedEventArgs>(h => controller.StartLiveLogCompleted += h,
            () => controller.StartLiveLogAsync(new[] { Unit1 }));
        Assert.Null(started.Error);
        // The controller enters LiveLogRunning just after raising StartLiveLogCompleted.
        SpinWait.SpinUntil(() => controller.TaskState == ServiceManagementTaskState.LiveLogRunning, 2000);
        Assert.Equal(ServiceManagementTaskState.LiveLogRunning, controller.TaskState);
        // The test expects at least one live log update within 700 ms from the first unit.
        Thread.Sleep(700);
        Assert.True(updates > 0);

        controller.PauseLiveLog();
        Assert.Equal(ServiceManagementTaskState.LiveLogPause, controller.TaskState);
        // The 200 ms wait lets an update already under way arrive before the count is taken; the
        // following 500 ms must add none.
        Thread.Sleep(200);
        int paused = updates;
        Thread.Sleep(500);
        Assert.Equal(paused, updates);
        controller.ResumeLiveLog();
        Assert.Equal(ServiceManagementTaskState.LiveLogRunning, controller.TaskState);
        Thread.Sleep(700);
        Assert.True(updates > paused);

        // Stopping completes with a full extended stack: messages collected during the run, the
        // unit configuration and the log files.
        ExtendedMessageStack stack = ServiceData.Await<GetExtendedMessageStackCompletedEventArgs>(h => controller.StopExtendedLiveLogCompleted += h,
            () => controller.StopExtendedLiveLogAsync()).MessageStack;
        Assert.Equal(ServiceManagementTaskState.StandBy, controller.TaskState);
        // The check allows more message rows than counted updates, so one update may bring several
        // messages.
        Assert.True(stack.ServiceMessages.Tables["Message"].Rows.Count >= updates);
        Assert.Equal("3.2.15", stack.UnitConfiguration.Tables["SystemConfiguration"].Rows[0]["FirmwareVersion_DUMC"]);
        // Contains rather than equality, so other log files may be present too.
        Assert.Contains("System.log", Files(stack, "*.log"));
    }

    /// <summary>
    /// Saves the first unit's CAN logs within the range to a new .ssm file, loads it back and
    /// returns the sorted CAN log names. The optional progress list collects
    /// ProgressPercentageTotal under a lock because the events may come from another thread.
    /// </summary>
    private static string[] SaveCanLogs(DateTime? from, DateTime? until, List<int> progress = null)
    {
        var controller = new ServiceManagementController();
        if (progress != null)
            controller.SaveCanLogFilesProgressChanged += (sender, e) => { lock (progress) progress.Add(e.ProgressPercentageTotal); };
        string ssm = Path.Combine(ServiceData.NewFolder(), "canlog.ssm");
        GetAllLogFilesCompletedEventArgs completed = ServiceData.Await<GetAllLogFilesCompletedEventArgs>(h => controller.SaveCanLogFilesCompleted += h,
            () => controller.SaveCanLogFilesAsync(new[] { Unit1 }, ssm, from, until));
        Assert.Null(completed.Error);
        Assert.Equal(ServiceManagementTaskState.StandBy, controller.TaskState);
        ExtendedMessageStack saved = ExtendedMessageStack.Load(ssm);
        // The saved file holds the unit's two service messages besides the CAN logs.
        Assert.Equal(2, saved.ServiceMessages.Tables["Message"].Rows.Count);
        return Files(saved, "CanLog_*");
    }

    [Fact]
    public void SaveCanLogFiles_AllDatedFiles_WithProgress()
    {
        var progress = new List<int>();
        // The three dated logs are saved and NoDate.log is left out.
        Assert.Equal(new[] { "CanLog_260104.log", "CanLog_26010501.log", "CanLog_260106.log" }, SaveCanLogs(null, null, progress));
        // Six reports for three files: 0, then 1/3 and 2/3 of the files, each rounded (33 and 67)
        // and each given twice, then 100.
        Assert.Equal(new[] { 0, 33, 33, 67, 67, 100 }, progress);
    }

    [Fact]
    public void SaveCanLogFiles_DateRange()
    {
        // The date is the six characters after the first '_'; a from time of day excludes its own day.
        Assert.Equal(new[] { "CanLog_26010501.log", "CanLog_260106.log" }, SaveCanLogs(new DateTime(2026, 1, 5), new DateTime(2026, 1, 6, 23, 0, 0)));
        // From the morning of that day onward, its own logs are excluded and only the last one
        // stays; an until bound at midnight still includes that day.
        Assert.Equal(new[] { "CanLog_260106.log" }, SaveCanLogs(new DateTime(2026, 1, 5, 8, 0, 0), new DateTime(2026, 1, 6)));
    }

    [Fact]
    public void CancelSaveCanLog_DuringTransfer_StopsWithoutSaving()
    {
        var controller = new ServiceManagementController();
        string ssm = Path.Combine(ServiceData.NewFolder(), "cancelled.ssm");
        // Cancels on the first progress event; the handler stays subscribed and may cancel again
        // on later events.
        controller.SaveCanLogFilesProgressChanged += (sender, e) => controller.CancelSaveCanLog();
        ServiceData.Await<GetAllLogFilesCompletedEventArgs>(h => controller.SaveCanLogFilesCompleted += h,
            () => controller.SaveCanLogFilesAsync(new[] { Unit1 }, ssm));
        // A cancelled save writes no .ssm file, and the controller still returns to StandBy.
        Assert.False(File.Exists(ssm));
        Assert.Equal(ServiceManagementTaskState.StandBy, controller.TaskState);
    }

    [Fact]
    public void Client_GetMessageStack_SyncAndAsync()
    {
        var client = new ServiceManagementClient(Unit1);
        // The synchronous call blocks until the unit answers or the request ends.
        DataSet messages = client.GetMessageStack();
        // Item numbers come back in the file's order, 1 then 2.
        Assert.Equal(new[] { 1, 2 }, messages.Tables["Message"].Rows.Cast<DataRow>().Select(row => (int)row["ItemNumber"]));
        // The value 2 matches the DeviceModelID that ServiceData.File sets on the message stack.
        Assert.Equal("2", messages.Tables["Message"].Rows[0]["DentalUnitType_DUMC"]);
        Assert.Equal(ServiceManagementTaskState.StandBy, client.TaskState);

        GetMessageStackCompletedEventArgs completed = ServiceData.Await<GetMessageStackCompletedEventArgs>(h => client.GetMessageStackCompleted += h,
            () => client.GetMessageStackAsync());
        Assert.Equal(2, completed.MessageStack.Tables["Message"].Rows.Count);
        // TaskResult reports the outcome of the client's last operation.
        Assert.Equal(ServiceManagementTaskResult.Succeeded, client.TaskResult);
    }

    [Fact]
    public void AbsentUnit_EveryJobCompletes()
    {
        var controller = new ServiceManagementController();
        var watch = Stopwatch.StartNew();
        // An unreachable unit gives a DataSet with no tables at all.
        Assert.Empty(UnitConfiguration(controller, Absent).Tables);
        // When nothing was read, the stack's ServiceMessages is null.
        Assert.Null(ServiceData.Await<GetExtendedMessageStackCompletedEventArgs>(h => controller.GetExtendedMessageStackCompleted += h,
            () => controller.GetExtendedMessageStackAsync(new[] { Absent })).MessageStack.ServiceMessages);
        // Starting a live log on an unreachable unit reports the failure through Error instead of
        // throwing.
        Assert.NotNull(ServiceData.Await<AsyncCompletedEventArgs>(h => controller.StartLiveLogCompleted += h,
            () => controller.StartLiveLogAsync(new[] { Absent })).Error);
        // The controller returns to StandBy just after raising StartLiveLogCompleted.
        SpinWait.SpinUntil(() => controller.TaskState == ServiceManagementTaskState.StandBy, 2000);
        // Only the completion is awaited; whatever result the save reports is accepted.
        ServiceData.Await<GetAllLogFilesCompletedEventArgs>(h => controller.SaveCanLogFilesCompleted += h,
            () => controller.SaveCanLogFilesAsync(new[] { Absent }, Path.Combine(ServiceData.NewFolder(), "absent.ssm")));
        Assert.Equal(ServiceManagementTaskState.StandBy, controller.TaskState);
        // All four jobs together must give up on the absent unit within 30 seconds; the elapsed
        // time becomes the failure message.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), watch.Elapsed.ToString());
    }

    [Fact]
    public void SilentUnit_EndsInResponseTimeout()
    {
        // Answers no command, so every request can only end through its response timeout.
        using (new ScriptedUnit("127.0.0.4", m_Units.DataFile, (command, reply) => null))
        {
            var client = new ServiceManagementClient(new DentalUnitNetworkDevice("127.0.0.4"));
            var states = new List<ServiceManagementTaskState>();
            EventHandler<TaskStateChangedEventArgs> record = (sender, e) => states.Add(e.TaskState);
            // TaskStateChanged is not public on the client, so its add accessor is called through
            // reflection to record every state.
            typeof(ServiceManagementClient).GetEvent("TaskStateChanged", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetAddMethod(true).Invoke(client, new object[] { record });
            // Returns null once the request times out, after passing through ResponseTimeout.
            Assert.Null(client.GetMessageStack());
            Assert.Contains(ServiceManagementTaskState.ResponseTimeout, states);
            Assert.Equal(ServiceManagementTaskResult.Error, client.TaskResult);
            Assert.Equal(ServiceManagementTaskState.StandBy, client.TaskState);
        }
    }

    [Fact]
    public void ReplyWithErrorResult_GivesNoConfiguration()
    {
        // The reply carries CommandFailed with an empty body of the kind the command asked for: a
        // firmware response for GetFirmware, a nodes response for anything else. Only the error
        // result tells it apart from a usable reply.
        Func<DUCP, DUCP, DUCP> failing = (command, reply) => new DUCP { Item = new DUCPUnitConfiguration { Item = new DUCPUnitConfigurationResponse {
            Error = new DUCPUnitConfigurationResponseError { CommandResult = DUCPServiceUnitConfigurationResponseErrorCommandResult.CommandFailed },
            Item = ((DUCPUnitConfigurationCommand)((DUCPUnitConfiguration)command.Item).Item).ItemElementName == ItemChoiceType1.GetFirmware
                ? (object)new DUCPUnitConfigurationResponseFirmware() : new DUCPUnitConfigurationResponseNodes() } } };
        using (new ScriptedUnit("127.0.0.5", m_Units.DataFile, failing))
        {
            var client = new ServiceManagementClient(new DentalUnitNetworkDevice("127.0.0.5"));
            // A reply marked as failed yields no configuration, and the client still returns to
            // StandBy.
            Assert.Null(client.GetUnitConfiguration());
            Assert.Equal(ServiceManagementTaskState.StandBy, client.TaskState);
        }
    }

    private static void EndsWithError(ServiceManagementClient client, Action request)
    {
        // Runs the request on the thread pool and fails if it has not ended within 30 seconds, so
        // a request that hangs fails the test rather than blocking it.
        Assert.True(Task.Run(request).Wait(30000), "The request did not end.");
        Assert.Equal(ServiceManagementTaskResult.Error, client.TaskResult);
        Assert.Equal(ServiceManagementTaskState.StandBy, client.TaskState);
    }

    [Fact]
    public void ReplyWithoutNodes_OrUnitGoneDuringRequest_EndsWithError()
    {
        // Keeps the unit's own reply but replaces a nodes response with an empty one, leaving
        // firmware replies as they are.
        Func<DUCP, DUCP, DUCP> noNodes = (command, reply) =>
        {
            var response = (DUCPUnitConfigurationResponse)((DUCPUnitConfiguration)reply.Item).Item;
            if (response.Item is DUCPUnitConfigurationResponseNodes)
                response.Item = new DUCPUnitConfigurationResponseNodes();
            return reply;
        };
        using (new ScriptedUnit("127.0.0.5", m_Units.DataFile, noNodes))
        {
            var client = new ServiceManagementClient(new DentalUnitNetworkDevice("127.0.0.5"));
            EndsWithError(client, () => client.GetUnitConfiguration());
        }
        // One fresh vanishing unit for each request type, because a vanishing unit shuts itself
        // down on its first command.
        foreach (bool configuration in new[] { false, true })
        {
            using (new VanishingUnit("127.0.0.4", m_Units.DataFile))
            {
                var client = new ServiceManagementClient(new DentalUnitNetworkDevice("127.0.0.4"));
                EndsWithError(client, () => { if (configuration) client.GetUnitConfiguration(); else client.GetMessageStack(); });
            }
        }
    }

    [Fact]
    public void ProtocolError_IsReportedForItsOperationOnly()
    {
        // Sets the major version of every configuration reply to 9, which the test expects the
        // controller to report as a protocol error.
        Func<DUCP, DUCP, DUCP> newerProtocol = (command, reply) => { ((DUCPUnitConfiguration)reply.Item).MajorVersion = 9; return reply; };
        using (new ScriptedUnit("127.0.0.5", m_Units.DataFile, newerProtocol))
        {
            var controller = new ServiceManagementController();
            int errors = 0;
            controller.ProtocolErrorOccurred += (sender, e) => Interlocked.Increment(ref errors);
            UnitConfiguration(controller, new DentalUnitNetworkDevice("127.0.0.5"));
            // The error event is polled for up to two seconds because it may arrive after the
            // completion event.
            Assert.True(SpinWait.SpinUntil(() => errors == 1, 2000));
            UnitConfiguration(controller, Unit1);
            // Waits half a second for a stray event; the request to the unaltered unit must not
            // raise a second error.
            Thread.Sleep(500);
            Assert.Equal(1, errors);
        }
    }

    [Fact]
    public void StopCurrentAction_ClosesTheConnections()
    {
        var controller = new ServiceManagementController();
        ServiceData.Await<AsyncCompletedEventArgs>(h => controller.StartLiveLogCompleted += h, () => controller.StartLiveLogAsync(new[] { Unit1 }));
        // Live logging has to be running so that an open connection exists to be closed.
        SpinWait.SpinUntil(() => controller.TaskState == ServiceManagementTaskState.LiveLogRunning, 2000);
        var closed = new ManualResetEvent(false);
        controller.ConnectionStateChanged += (sender, e) =>
        {
            // Only a client reaching Closed signals; other connection state changes are ignored.
            if (((ServiceManagementClient)sender).ConnectionState == Evvovik.Net.TcpIp.EndpointConnectionState.Closed)
                closed.Set();
        };
        // Stopping the running live log must close its connection within five seconds.
        controller.StopCurrentAction();
        Assert.True(closed.WaitOne(5000));
    }
}
