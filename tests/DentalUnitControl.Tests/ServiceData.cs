/*
 * Builds test inputs on disk: new temp folders, service XML files with fixed firmware, nodes, logs
 * and unit memory, and SD card folders that hold such files together with CAN logs. Await
 * subscribes a handler that stores the event args and sets a wait handle, then starts the
 * operation and blocks until the event is raised or the time runs out.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// Builds SD cards and service XML files as a dental unit writes them.
/// </summary>
internal static class ServiceData
{
    public static string NewFolder()
    {
        // A new folder under the temp path, named by a GUID without hyphens, so tests never share
        // files; the folders are not removed afterwards.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    }

    public static XElement Message(int id, int itemNumber, DateTime time)
    {
        // SubSystemServiceCode is 300 plus the id, so messages with different ids differ in more
        // than the id. The time is written as one element per field, down to the millisecond.
        return new XElement("Message", new XElement("Id", id), new XElement("ItemNumber", itemNumber),
            new XElement("Node", 1), new XElement("SubSystem", "Suction"), new XElement("Class", 2), new XElement("SubSystemServiceCode", 300 + id),
            new XElement("DateTime", new XElement("Year", time.Year), new XElement("Month", time.Month), new XElement("Day", time.Day),
                new XElement("Hour", time.Hour), new XElement("Minute", time.Minute), new XElement("Second", time.Second), new XElement("Millisecond", time.Millisecond)));
    }

    private static XElement Node(int id, string serialNo, params int[] optionsInstalled)
    {
        // The PCB revision and the software minor version both come from the node id, and each
        // number in optionsInstalled becomes one Option with that Installed value.
        return new XElement("Node", new XElement("Id", id), new XElement("SerialNo", serialNo),
            new XElement("Hardware", new XElement("PcbRevision", id), new XElement("BoardDesignRevision", 1), new XElement("BoardLayoutRevision", 0)),
            new XElement("Software", new XElement("MajorVersion", 2), new XElement("MinorVersion", id)),
            new XElement("Options", optionsInstalled.Select(installed => new XElement("Option", new XElement("Installed", installed)))));
    }

    /// <summary>
    /// A service file: firmware 3.2.15 of serial number 412345, node 1 with options installed 1 and
    /// 0, node 2 with option 1, the given messages, three service protocols, maintenance logs and
    /// unit memory.
    /// </summary>
    public static XElement File(params XElement[] messages)
    {
        return new XElement("ServiceData",
            new XElement("Firmware", new XElement("DeviceModelID", 2), new XElement("MajorVersion", 3), new XElement("MinorVersion", 2),
                new XElement("Build", 15), new XElement("DeviceSerialNo", "412345")),
            new XElement("Nodes", Node(1, "1001", 1, 0), Node(2, "0", 1)),
            new XElement("MessageStack", new XAttribute("DeviceModelID", 2), messages),
            new XElement("ServiceTaskLogs",
                new XElement("AmalgamChangeLogItem", new XElement("TimeStamp", "2025-11-20T10:15:00")),
                new XElement("NodeChangeLogItem", new XElement("TimeStamp", "2025-12-01T08:00:00"), new XElement("NodeId", 2)),
                new XElement("CommonJobLogItem", new XElement("TimeStamp", "2025-12-15T16:45:00"))),
            new XElement("MaintenanceTaskLogs", new XElement("MaintenanceTaskLog", new XAttribute("Task", "Disinfection"))),
            new XElement("Unitmemory", new XElement("Value", new XAttribute("Name", "OperatingHours"), 1520)));
    }

    /// <summary>
    /// An SD card folder with the given service files (written one second apart, the last newest)
    /// and CAN log files.
    /// </summary>
    public static string Card(string[] canLogFiles, params object[] serviceFiles)
    {
        string folder = NewFolder();
        for (int i = 0; i < serviceFiles.Length; i++)
        {
            string path = Path.Combine(folder, "Service" + i + ".xml");
            System.IO.File.WriteAllText(path, serviceFiles[i].ToString());
            // Dated i minus the count in seconds before now: with two files, Service0 is two
            // seconds old and Service1 one second old, so the last file is the newest.
            System.IO.File.SetLastWriteTime(path, DateTime.Now.AddSeconds(i - serviceFiles.Length));
        }
        // The CanLog subfolder is always created, even for an empty list, and each log's content
        // names its file.
        Directory.CreateDirectory(Path.Combine(folder, "CanLog"));
        foreach (string name in canLogFiles)
            System.IO.File.WriteAllText(Path.Combine(folder, "CanLog", name), "CAN " + name);
        return folder;
    }

    /// <summary>
    /// Starts an operation and waits for the event its completion raises.
    /// </summary>
    public static T Await<T>(Action<EventHandler<T>> subscribe, Action start, int seconds = 60) where T : EventArgs
    {
        T result = null;
        var done = new ManualResetEvent(false);
        // Subscribed before start, so a completion raised while start is still running is not
        // missed; the handler is never removed.
        subscribe((sender, e) => { result = e; done.Set(); });
        start();
        // Fails with the args type's name if the event does not arrive within the timeout, 60
        // seconds by default.
        Assert.True(done.WaitOne(seconds * 1000), typeof(T).Name + " not raised in time");
        return result;
    }
}
