using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading;
using Evvovik.DentalUnitControl.Device;
using Evvovik.DentalUnitControl.Service;

// Usage: DentalUnitControlExample.exe sdcard <ssm file> <SD card folder>...
class Program
{
    static readonly AutoResetEvent Done = new AutoResetEvent(false);

    static void Main(string[] args)
    {
        var controller = new ServiceManagementController();
        string ssmFile = args[1];
        var cards = args.Skip(2).Select(folder => new DentalUnitSDCardDevice(folder)).ToList();

        controller.ReadServiceXMLFilesCompleted += (sender, e) =>
        {
            Print("ReadServiceXMLFiles", e.MessageStack);
            Done.Set();
        };
        controller.ReadServiceXMLFiles(cards);
        Done.WaitOne();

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
        Console.WriteLine("  files: " + string.Join(", ", loaded.ResultDirectory.GetFiles("*", System.IO.SearchOption.AllDirectories)
            .Select(file => file.FullName.Substring(loaded.ResultDirectory.FullName.Length + 1)).OrderBy(name => name)));
    }

    static void Print(string title, ExtendedMessageStack stack)
    {
        Console.WriteLine(title + ": file name proposal \"" + stack.GetFileNameProposal() + "\"");
        foreach (DataSet dataSet in new[] { stack.ServiceMessages, stack.UnitConfiguration, stack.ServiceProtocols })
        {
            if (dataSet == null)
                continue;
            foreach (DataTable table in dataSet.Tables)
                Console.WriteLine("  {0}: {1} rows", table.TableName, table.Rows.Count);
        }
    }
}
