/*
 * Builds an ApplicationConfiguration for the given exe path, or for an empty path when no argument
 * is given, registers two defaults, and prints each key's value beside its default.
 */
using System;
using Evvovik.Configuration;

// Usage: ConfigurationExample.exe <exe path>; the settings are read from "<exe path>.config".
class Program
{
    static void Main(string[] args)
    {
        var configuration = new ApplicationConfiguration(args.Length > 0 ? args[0] : "");
        configuration.AddDefaultValue("ServerPort", "4000");
        configuration.AddDefaultValue("ServerName", "localhost");
        foreach (string key in new[] { "ServerPort", "ServerName" })
            Console.WriteLine("{0}: value={1} default={2}", key, configuration.GetValue(key), configuration.GetDefaultValue(key));
    }
}
