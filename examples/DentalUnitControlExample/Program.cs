/*
 * Drives ServiceManagementController through its asynchronous operations one at a time. Each step
 * attaches a Completed handler, starts the operation, then blocks on the shared Done event until
 * the handler signals it. The SD card path reads the service XML files, saves the CAN logs into
 * the ssm file and loads that file back. The network path reads the unit configuration, then the
 * extended message stack, then a short live log, and finally saves the CAN logs.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading;
using Evvovik.DentalUnitControl.Device;
using Evvovik.DentalUnitControl.Service;

// Usage: DentalUnitControlExample.exe sdcard <ssm file> <SD card folder>...
//        DentalUnitControlExample.exe network <ssm file> <unit IP address>
class Program
{
    /// <summary>
    /// The event is auto-reset, so each Set releases exactly one WaitOne, and the next step again
    /// waits for its own completion.
    /// </summary>
    static readonly AutoResetEvent Done = new AutoResetEvent(false);

    static void Main(string[] args)
    {
        var controller = new ServiceManagementController();
        string ssmFile = args[1];
        // Any first argument other than "network" takes the SD card path.
        if (args[0] == "network")
        {
            Network(controller, new DentalUnitNetworkDevice(args[2]), ssmFile);
            return;
        }
        // Every argument after the ssm file is one SD card folder, and each folder gets its own
        // device.
        var cards = args.Skip(2).Select(folder => new DentalUnitSDCardDevice(folder)).ToList();
        // Handlers are attached before the call that raises them, so a completion that comes
        // quickly is not missed.
        controller.ReadServiceXMLFilesCompleted += (sender, e) =>
        {
            Print("ReadServiceXMLFiles", e.MessageStack);
            Done.Set();
        };
        controller.ReadServiceXMLFiles(cards);
        Done.WaitOne();

        // The progress handler only prints; the wait ends in the completed handler.
        controller.SaveCanLogFilesProgressChanged += (sender, e) =>
            Console.WriteLine("  progress {0}: {1}% (file {2}%)", e.FileName, e.ProgressPercentageTotal, e.ProgressPercentagePerFile);
        controller.SaveCanLogFilesFromSDCardCompleted += (sender, e) =>
        {
            Console.WriteLine("SaveCanLogFilesFromSdCard: {0}", e.Error == null ? "saved " + ssmFile : e.Error.Message);
            Done.Set();
        };
        controller.SaveCanLogFilesFromSdCardAsync(cards, ssmFile);
        Done.WaitOne();

        ExtendedMessageStack loaded = ExtendedMessageStack.Load(ssmFile);
        Print("Loaded " + ssmFile, loaded);
        PrintFiles(loaded);
    }

    static void Network(ServiceManagementController controller, DentalUnitNetworkDevice unit, string ssmFile)
    {
        var units = new[] { unit };
        controller.GetUnitConfigurationCompleted += (sender, e) =>
        {
            foreach (DataTable table in e.UnitConfiguration.Tables)
                Console.WriteLine("  {0}: {1} rows", table.TableName, table.Rows.Count);
            // Reads the first row of SystemConfiguration. If that table or row is absent, this
            // throws before Done.Set and Main keeps waiting.
            DataRow system = e.UnitConfiguration.Tables["SystemConfiguration"].Rows[0];
            Console.WriteLine("  firmware {0}, serial number {1}, {2} nodes, {3} options installed", system["FirmwareVersion_DUMC"],
                system["SerialNumber_DUMC"], system["NodesCount_DUMC"], system["OptionsCount_DUMC"]);
            Done.Set();
        };
        Console.WriteLine("GetUnitConfigurationAsync:");
        controller.GetUnitConfigurationAsync(units);
        Done.WaitOne();

        controller.GetExtendedMessageStackCompleted += (sender, e) => { Print("GetExtendedMessageStackAsync", e.MessageStack); PrintFiles(e.MessageStack); Done.Set(); };
        controller.GetExtendedMessageStackAsync(units);
        Done.WaitOne();

        // StartLiveLogCompleted does not signal Done; the wait below ends on
        // StopExtendedLiveLogCompleted. Any LiveLogUpdated events during the three-second sleep
        // are printed between start and stop.
        controller.StartLiveLogCompleted += (sender, e) => Console.WriteLine("StartLiveLogCompleted: {0}", e.Error == null ? "running" : "failed");
        controller.LiveLogUpdated += (sender, e) => Console.WriteLine("  LiveLogUpdated: {0} message(s)", e.ServiceMessages.Tables["Message"].Rows.Count);
        controller.StopExtendedLiveLogCompleted += (sender, e) => { Print("StopExtendedLiveLogAsync", e.MessageStack); Done.Set(); };
        controller.StartLiveLogAsync(units);
        Thread.Sleep(3000);
        controller.StopExtendedLiveLogAsync();
        Done.WaitOne();

        controller.SaveCanLogFilesProgressChanged += (sender, e) => Console.WriteLine("  progress {0}: {1}%", e.FileName, e.ProgressPercentageTotal);
        controller.SaveCanLogFilesCompleted += (sender, e) =>
        {
            Console.WriteLine("SaveCanLogFilesAsync: {0}", e.Error == null ? "saved " + ssmFile : e.Error.Message);
            PrintFiles(ExtendedMessageStack.Load(ssmFile));
            Done.Set();
        };
        controller.SaveCanLogFilesAsync(units, ssmFile);
        Done.WaitOne();
    }

    static void PrintFiles(ExtendedMessageStack stack)
    {
        // Cuts the result directory and one separator from each path to print relative names. For
        // example, FullName /tmp/r and file /tmp/r/can/1.log give can/1.log.
        Console.WriteLine("  files: " + string.Join(", ", stack.ResultDirectory.GetFiles("*", System.IO.SearchOption.AllDirectories)
            .Select(file => file.FullName.Substring(stack.ResultDirectory.FullName.Length + 1)).OrderBy(name => name)));
    }

    static void Print(string title, ExtendedMessageStack stack)
    {
        Console.WriteLine(title + ": file name proposal \"" + stack.GetFileNameProposal() + "\"");
        foreach (DataSet dataSet in new[] { stack.ServiceMessages, stack.UnitConfiguration, stack.ServiceProtocols })
        {
            // Any of the three data sets may be null, and a null one is skipped.
            if (dataSet == null)
                continue;
            foreach (DataTable table in dataSet.Tables)
                Console.WriteLine("  {0}: {1} rows", table.TableName, table.Rows.Count);
        }
    }
}
