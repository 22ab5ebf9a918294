/*
 * Tests ClientConfiguration: the XML save and load, the defaults it falls back to, the port check,
 * cloning and CopyTo with change notification, and when the settings block is written. HOME and
 * XDG_DATA_HOME point at a fresh temporary folder before any test runs. This keeps Save, Load and
 * ConfigurationFile inside that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Evvovik.SivisionConnect.Configuration;
using Evvovik.SivisionConnect.ReferenceClient;
using Xunit;

public class ClientConfigurationTests
{
    /// <summary>
    /// The name comes from a new GUID, so each run starts without a configuration file.
    /// </summary>
    private static readonly string Home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    static ClientConfigurationTests()
    {
        // The configuration file lives under the user's local application data; Mono takes that
        // folder from XDG_DATA_HOME, else from HOME as the process started.
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
    }

    private static string ConfigurationFile
    {
        get { return Path.Combine(ClientConfiguration.GetApplicationDataPath(), "Configuration.xml"); }
    }

    [Fact]
    public void SaveThenLoad_KeepsTheValues()
    {
        // Guards the redirection: otherwise Save below would write into the real user's data
        // folder.
        Assert.StartsWith(Home, ConfigurationFile);
        var configuration = new ClientConfiguration { SivisionConnectPortNumber = 50000 };
        configuration.DeviceKey.Name = "Other camera";
        configuration.ClientConfigurationSettings.IsQuickshotClient = true;
        configuration.Save();

        ClientConfiguration loaded = ClientConfiguration.Load();
        Assert.Equal(50000, loaded.SivisionConnectPortNumber);
        Assert.Equal("Other camera", loaded.DeviceKey.Name);
        // The Id is never set by the test, yet it must survive the round trip. ActivateOnPickup,
        // also never set, must come back false.
        Assert.Equal(configuration.DeviceKey.Id, loaded.DeviceKey.Id);
        Assert.True(loaded.ClientConfigurationSettings.IsQuickshotClient);
        Assert.False(loaded.ClientConfigurationSettings.ActivateOnPickup);

        // A broken file gives the defaults; so does a missing one.
        File.WriteAllText(ConfigurationFile, "<ClientConfiguration><broken");
        AssertDefaults(ClientConfiguration.Load());
        File.Delete(ConfigurationFile);
        AssertDefaults(ClientConfiguration.Load());
    }

    /// <summary>
    /// The defaults are: no port, a fixed device Id and name, and settings equal to their defaults,
    /// which are therefore not serialized.
    /// </summary>
    private static void AssertDefaults(ClientConfiguration configuration)
    {
        Assert.Null(configuration.SivisionConnectPortNumber);
        Assert.Equal(new Guid("DF405ADC-ABAD-4864-BB56-A231CA35BF10"), configuration.DeviceKey.Id);
        Assert.Equal("SiroCam AF", configuration.DeviceKey.Name);
        Assert.False(configuration.ShouldSerializeClientConfigurationSettings());
    }

    [Fact]
    public void Port_OutsideTheDynamicRangeThrows_NullIsAccepted()
    {
        // 53249 is accepted. Setting 80 throws and keeps 53249, while null clears the port.
        var configuration = new ClientConfiguration { SivisionConnectPortNumber = 53249 };
        Assert.Throws<ArgumentOutOfRangeException>(() => configuration.SivisionConnectPortNumber = 80);
        Assert.Equal(53249, configuration.SivisionConnectPortNumber);
        configuration.SivisionConnectPortNumber = null;
        Assert.Null(configuration.SivisionConnectPortNumber);
    }

    [Fact]
    public void CopyTo_CopiesIntoNewObjectsAndNotifies()
    {
        var source = new ClientConfiguration { SivisionConnectPortNumber = 50001 };
        source.ClientConfigurationSettings.DeactivateOnPutDown = true;
        // Clone must copy deeply. The values are equal, but the settings and device key are new
        // objects, and the key's Id stays the same.
        var copy = (ClientConfiguration)source.Clone();
        Assert.Equal(50001, copy.SivisionConnectPortNumber);
        Assert.True(copy.ClientConfigurationSettings.DeactivateOnPutDown);
        Assert.NotSame(source.ClientConfigurationSettings, copy.ClientConfigurationSettings);
        Assert.NotSame(source.DeviceKey, copy.DeviceKey);
        Assert.Equal(source.DeviceKey.Id, copy.DeviceKey.Id);

        var target = new ClientConfiguration();
        var changed = new List<string>();
        // CopyTo raises PropertyChanged once per property, in the order asserted below. A null
        // target throws.
        target.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
        source.CopyTo(target);
        Assert.Equal(new[] { "SivisionConnectPortNumber", "DeviceKey", "ClientConfigurationSettings" }, changed);
        Assert.Throws<ArgumentNullException>(() => source.CopyTo(null));
    }

    [Fact]
    public void SettingsDifferingFromDefault_AreSerializedUntilReset()
    {
        // Settings are serialized only while they differ from the defaults. The reset restores
        // them, and null settings are not serialized either.
        var configuration = new ClientConfiguration();
        Assert.False(configuration.ShouldSerializeClientConfigurationSettings());
        configuration.ClientConfigurationSettings.ActivateOnPickup = true;
        Assert.True(configuration.ShouldSerializeClientConfigurationSettings());

        configuration.ResetClientConfigurationSettings();
        Assert.False(configuration.ClientConfigurationSettings.ActivateOnPickup);
        Assert.False(configuration.ShouldSerializeClientConfigurationSettings());
        configuration.ClientConfigurationSettings = null;
        Assert.False(configuration.ShouldSerializeClientConfigurationSettings());
    }
}
