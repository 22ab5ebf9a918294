/*
 * Tests ApplicationConfiguration, which reads appSettings from the .config file beside the given
 * executable path and falls back on defaults from AddDefaultValue. A key without a default throws
 * even when the file has it, and a repeated default throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Evvovik.Configuration;
using Xunit;

public class ApplicationConfigurationTests
{
    /// <summary>
    /// Creates a unique folder with an empty App.exe. Unless appSettings is null, it also writes an
    /// App.exe.config holding those entries.
    /// </summary>
    private static string ExePathWithConfig(string appSettings)
    {
        string exePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "App.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exePath));
        File.WriteAllText(exePath, "");
        if (appSettings != null)
            File.WriteAllText(exePath + ".config",
                "<?xml version=\"1.0\"?><configuration><appSettings>" + appSettings + "</appSettings></configuration>");
        return exePath;
    }

    [Fact]
    public void FileValueOverridesDefault_OtherKeyKeepsDefault()
    {
        var configuration = new ApplicationConfiguration(ExePathWithConfig("<add key=\"Port\" value=\"5000\" />"));
        // The defaults are added after construction, yet the file's Port still wins.
        // GetDefaultValue keeps reporting the default.
        configuration.AddDefaultValue("Port", "4000");
        configuration.AddDefaultValue("Host", "localhost");

        Assert.Equal("5000", configuration.GetValue("Port"));
        Assert.Equal("4000", configuration.GetDefaultValue("Port"));
        Assert.Equal("localhost", configuration.GetValue("Host"));
    }

    [Fact]
    public void MissingFile_GivesDefaults()
    {
        var configuration = new ApplicationConfiguration(ExePathWithConfig(null));
        configuration.AddDefaultValue("Port", "4000");

        Assert.Equal("4000", configuration.GetValue("Port"));
    }

    [Fact]
    public void KeyWithoutDefault_Throws()
    {
        var configuration = new ApplicationConfiguration(ExePathWithConfig("<add key=\"Port\" value=\"5000\" />"));

        Assert.Throws<KeyNotFoundException>(() => configuration.GetValue("Port"));
    }

    [Fact]
    public void DefaultAddedTwice_Throws()
    {
        var configuration = new ApplicationConfiguration(ExePathWithConfig(null));
        configuration.AddDefaultValue("Port", "4000");

        Assert.Throws<ArgumentException>(() => configuration.AddDefaultValue("Port", "4001"));
    }
}
