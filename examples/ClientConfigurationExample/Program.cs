/*
 * Loads the client configuration and prints it together with the application data path. It then
 * stores the port given as the first argument, saves, and loads again, so the second printout
 * shows what was actually persisted.
 */
using System;
using Evvovik.SivisionConnect.ReferenceClient;

// Usage: ClientConfigurationExample.exe <port>; the configuration lives under GetApplicationDataPath().
class Program
{
    static void Main(string[] args)
    {
        ClientConfiguration configuration = ClientConfiguration.Load();
        Print("Loaded", configuration);
        Console.WriteLine("Application data path: " + ClientConfiguration.GetApplicationDataPath());

        configuration.SivisionConnectPortNumber = int.Parse(args[0]);
        configuration.Save();
        Print("Saved and loaded again", ClientConfiguration.Load());
    }

    static void Print(string title, ClientConfiguration configuration)
    {
        // Dereferences DeviceKey and ClientConfigurationSettings, so this relies on Load giving
        // non-null ones.
        Console.WriteLine("{0}: port {1}, device {2} ({3}), ActivateOnPickup {4}, DeactivateOnPutDown {5}, IsQuickshotClient {6}",
            title, configuration.SivisionConnectPortNumber, configuration.DeviceKey.Name, configuration.DeviceKey.Id,
            configuration.ClientConfigurationSettings.ActivateOnPickup, configuration.ClientConfigurationSettings.DeactivateOnPutDown,
            configuration.ClientConfigurationSettings.IsQuickshotClient);
    }
}
