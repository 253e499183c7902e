/*
 * Checks that RigSettings survives being saved to and reloaded from INI text, which rules FromIni
 * applies to odd or bad values, and how SerialPorts maps COM numbers to port names on each
 * platform.
 */
using System.IO;
using System.Linq;
using HamBridge.Core;
using Xunit;

namespace HamBridge.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void Settings_SurviveAnIniRoundTrip()
    {
        var saved = new RigSettings
        {
            RigTypeName = "Icom IC-7300", HamlibModelId = 3073, ListenPort = 4600, ListenAddress = "192.0.2.10",
            CivAddress = 148, Port = 3, PortName = "/dev/ttyACM0", BaudRateIndex = 12, DataBitsIndex = 2,
            ParityIndex = 2, StopBitsIndex = 2, RtsMode = 0, DtrMode = 2, PttType = "DTR", Retry = 2,
            WriteDelayMs = 5, PostWriteDelayMs = 7, AutoPowerOn = true, StartWithWindows = true,
            BindAllInterfaces = true, PollMs = 900, TimeoutMs = 2500,
        };
        // The "sub" folder does not exist yet, so Save must create missing directories for this
        // test to pass.
        var path = Path.Combine(Directory.CreateTempSubdirectory("hambridge-").FullName, "sub", "settings.ini");
        var ini = new SimpleIniFile();
        saved.ToIni(ini, "Rig1");
        ini.Save(path);

        var loaded = new RigSettings();
        // The section was saved as "Rig1", so section lookup must ignore case.
        loaded.FromIni(SimpleIniFile.Load(path), "rig1");

        // Every settable property is compared, so any new settable property must round-trip too.
        foreach (var property in typeof(RigSettings).GetProperties().Where(p => p.CanWrite))
        {
            Assert.Equal(property.GetValue(saved), property.GetValue(loaded));
        }
    }

    [Fact]
    public void FromIni_AppliesItsRules()
    {
        // Each line tests one edge case: a key placed before any section, "*" as the address, a
        // blank port name, an out-of-range baud value, a non-numeric timeout, and a value that
        // contains '='.
        var ini = SimpleIniFile.Parse("; comment\nPollMs=1\n[Rig1]\nListenAddress=*\nPortName=  \nBaudRate=99\nParity=7\nAutoPowerOn=true\nTimeoutMs=x\nRigType=a=b\n");
        // These values are set up front because the INI omits both keys, so they must stay
        // unchanged.
        var settings = new RigSettings { ListenPort = 4700, Port = 4 };
        settings.FromIni(ini, "Rig1");

        Assert.True(settings.BindAllInterfaces);
        Assert.Equal("0.0.0.0", settings.ResolvedListenAddress);
        Assert.Equal("127.0.0.1", settings.ConnectHost);
        Assert.Equal(4700, settings.ListenPort);
        Assert.Null(settings.PortName);
        // A whitespace-only PortName becomes null, so the name falls back to COM number 4.
        Assert.Equal(SerialPorts.FromComNumber(4), settings.ResolvedPortName);
        Assert.Equal(9600, settings.BaudRate);
        Assert.Equal(System.IO.Ports.Parity.Space, settings.Parity);
        Assert.True(settings.AutoPowerOn);
        Assert.Equal(4000, settings.TimeoutMs);
        // The PollMs=1 line sits outside any section and must not become the value.
        Assert.Equal(500, settings.PollMs);
        Assert.Equal("a=b", settings.RigTypeName);
        Assert.True(settings.IsConfigured);
        Assert.False(new RigSettings { RigTypeName = "none" }.IsConfigured);
    }

    [Fact]
    public void SerialPorts_FollowTheirNamingRules()
    {
        // On other platforms, n maps to ttyUSB(n-1) and 0 maps like 1: for example, 3 gives
        // ttyUSB2 and 0 gives ttyUSB0.
        var expected = System.OperatingSystem.IsWindows() ? new[] { "COM3", "COM1" } : new[] { "/dev/ttyUSB2", "/dev/ttyUSB0" };
        Assert.Equal(expected[0], SerialPorts.FromComNumber(3));
        Assert.Equal(expected[1], SerialPorts.FromComNumber(0));
        Assert.Equal(13, SerialPorts.ExtractComNumber("COM13"));
        Assert.Equal(0, SerialPorts.ExtractComNumber("/dev/ttyS"));
        // A name without digits, or a number too large to fit, gives 0.
        Assert.Equal(0, SerialPorts.ExtractComNumber("COM99999999999"));
        // A preferred name comes first even when no such device exists, and a blank preference
        // leaves the list as it is.
        Assert.Equal("/dev/ttyHamBridgeSaved", SerialPorts.ListPreferring("/dev/ttyHamBridgeSaved")[0]);
        Assert.Equal(SerialPorts.List(), SerialPorts.ListPreferring(" "));
    }
}
