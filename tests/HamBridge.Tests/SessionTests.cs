/*
 * Drives HamlibRigSession against a real rigctld, using the dummy model (id 1) on free loopback
 * ports. The tests cover reads, writes, polling, restart after a killed daemon, a frozen daemon
 * and the error statuses. Each test gets its own temporary folder for the session log, and Dispose
 * ends every session the test made and deletes that folder. Values are checked through Ask on
 * separate connections, so they reflect the daemon's state and not the session's cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HamBridge.Core;
using HamBridge.Hamlib;
using Xunit;

namespace HamBridge.Tests;

/// <summary>HamlibRigSession against the real rigctld, with model 1 (Hamlib Dummy) on free loopback ports.</summary>
public sealed class SessionTests : IDisposable
{
    /// <summary>
    /// A throw in this static initializer fails every test in the class when rigctld is not on
    /// PATH.
    /// </summary>
    private static readonly HamlibInstall Install = HamlibInstall.Find()
        ?? throw new InvalidOperationException("rigctld is not on PATH (Debian package libhamlib-utils)");

    /// <summary>
    /// xUnit builds a new instance per test, so each test writes its own rig.log.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("hambridge-").FullName;
    private readonly List<HamlibRigSession> _sessions = new();

    public void Dispose()
    {
        // Sessions are disposed before the folder is deleted, so their daemons and log writes end
        // first.
        _sessions.ForEach(s => s.Dispose());
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Apply_GoesOnline_AndProbeReadsTheDummy()
    {
        var settings = Dummy(out _);
        var session = Session();
        session.Apply(settings);

        Assert.Equal(RigStatus.Online, session.Status);
        // Apply fills RigTypeName from the catalog when given only the model id.
        Assert.Equal("Hamlib Dummy", settings.RigTypeName);
        Assert.Equal(HamlibModes.StandardParams, session.ReadableParams);
        var probe = session.Probe();
        Assert.True(probe.Ok, probe.Text);
        // 145 MHz and FM are the dummy's starting state.
        Assert.Equal(145_000_000, probe.Hz);
        Assert.Equal("FM", probe.Mode);
        Assert.Equal(RigParam.ModeFm, session.Mode);
    }

    [Fact]
    public void Writes_AreReadBackFromTheDaemon()
    {
        var session = Session();
        session.Apply(Dummy(out var port));
        var bits = 0;
        // Bits from every write are collected so the final check covers all of them.
        session.ParamsChanged += (_, b) => bits |= b;

        session.Freq = 14_074_000;
        Assert.Equal("14074000", Ask(port, "f")["Frequency"]);
        session.FreqB = 14_080_000;
        Assert.Equal("14080000", Ask(port, "i")["TX Frequency"]);
        session.RitOffset = 150;
        Assert.Equal("150", Ask(port, "j")["RIT"]);
        session.Split = RigParam.SplitOn;
        Assert.Equal("1", Ask(port, "s")["Split"]);
        // With split on, the daemon reports VFOB as the transmit VFO.
        Assert.Equal("VFOB", Ask(port, "s")["TX VFO"]);
        session.Rit = RigParam.RitOn;
        Assert.Equal("1", Ask(port, "u RIT").Lines.Last());
        session.Xit = RigParam.XitOn;
        Assert.Equal("1", Ask(port, "u XIT").Lines.Last());
        session.SetBothModes = true;
        session.Mode = RigParam.ModeCw2Below;
        Assert.Equal("CWR", Ask(port, "m")["Mode"]);
        session.Vfo = RigParam.VfoB;
        // Either name is accepted, since the daemon may report the VFO as VFOB or Sub.
        Assert.Contains(Ask(port, "v")["VFO"], new[] { "VFOB", "Sub" });
        // With SetBothModes on, the mode is still CWR after switching to VFO B.
        Assert.Equal("CWR", Ask(port, "m")["Mode"]);
        session.FreqA = 7_100_000;
        Assert.Contains(Ask(port, "v")["VFO"], new[] { "VFOA", "Main" });
        Assert.Equal("7100000", Ask(port, "f")["Frequency"]);
        session.Tx = RigParam.TxOn;
        Assert.Equal("1", Ask(port, "t")["PTT"]);

        Assert.Equal(RigParam.ModeCw2Below, session.Mode);
        Assert.Equal(7_100_000, session.Freq);
        // The assertion requires exactly this set: one bit per value written, with VfoB for the
        // VFO change and CW_L for CWR.
        var expected = RigParamBits.Freq | RigParamBits.FreqA | RigParamBits.FreqB | RigParamBits.RitOffset
            | RigParamBits.SplitOn | RigParamBits.RitOn | RigParamBits.XitOn | RigParamBits.Tx
            | RigParamBits.CW_L | RigParamBits.VfoB;
        Assert.Equal(expected, (RigParamBits)bits);
    }

    [Fact]
    public void Writes_OutsideTheirSet_SendNothing()
    {
        var session = Session();
        session.Apply(Dummy(out var port));

        // Unknown is not a mode, RitOn is not a split value and VfoUnknown is not a VFO, so each
        // write must leave the daemon as it was.
        session.Mode = RigParam.Unknown;
        session.Split = RigParam.RitOn;
        session.Vfo = RigParam.VfoUnknown;

        Assert.Equal("FM", Ask(port, "m")["Mode"]);
        Assert.Equal("0", Ask(port, "s")["Split"]);
        Assert.Equal(RigParam.SplitOff, session.Split);
    }

    [Fact]
    public void Polling_FollowsAnotherClient_OnlyWhileSettingsAreVisible()
    {
        var session = Session();
        session.Apply(Dummy(out var port));
        var bits = 0;
        session.ParamsChanged += (_, b) => bits |= b;

        // Another client retunes the daemon; while settings are hidden, the session still reports
        // 145 MHz after 1.5 s.
        Ask(port, "F 7074000");
        Thread.Sleep(1500);
        Assert.Equal(145_000_000, session.Freq);

        // Showing settings turns polling on, and the new frequency must arrive within WaitFor's 15
        // seconds.
        session.SettingsVisible = true;
        Assert.True(WaitFor(() => session.Freq == 7_074_000), "poll did not read the new frequency");
        Assert.Equal(RigParamBits.Freq, (RigParamBits)bits & RigParamBits.Freq);
    }

    [Fact]
    public void KilledDaemon_IsRestarted()
    {
        var session = Session();
        session.Apply(Dummy(out var port));
        var seen = new List<RigStatus>();
        session.StatusChanged += (_, _) =>
        {
            lock (seen)
            {
                seen.Add(session.Status);
            }
        };

        // Ends only the daemon whose command line names this port, leaving other tests' daemons
        // running.
        DaemonShutdown.StopOwned(Install.Directory, port);

        // Online must appear after a NotResponding, not just before it.
        Assert.True(WaitFor(() => { lock (seen) { return seen.SkipWhile(s => s != RigStatus.NotResponding).Contains(RigStatus.Online); } }),
            "the watchdog did not restart rigctld");
        Assert.True(session.Probe().Ok);
    }

    [Fact]
    public void StoppedDaemon_ThatTakesNoConnections_StaysNotResponding()
    {
        var session = Session();
        var settings = Dummy(out var port);
        // A short timeout lets polls fail quickly once the daemon is frozen.
        settings.TimeoutMs = 500;
        session.Apply(settings);
        session.SettingsVisible = true;
        // Single requires exactly one rigctld whose command line holds this port.
        var pid = Process.GetProcessesByName("rigctld")
            .Single(p => File.ReadAllText($"/proc/{p.Id}/cmdline").Split('\0').Contains(port.ToString())).Id;
        // SIGSTOP freezes the daemon without ending it, so its socket stays open.
        Process.Start("kill", new[] { "-STOP", pid.ToString() })!.WaitForExit();

        // The polls that time out fill rigctld's accept queue; after that no link can be opened.
        Assert.True(WaitFor(() =>
        {
            using var client = new HamlibTcpClient();
            return !client.TryConnect("127.0.0.1", port, 500);
        }), "rigctld still takes connections");
        Assert.True(WaitFor(() => session.Status == RigStatus.NotResponding));
        // The status must still be NotResponding after four more seconds.
        Thread.Sleep(4000);
        Assert.Equal(RigStatus.NotResponding, session.Status);
    }

    [Fact]
    public void ErrorPaths_GiveTheirStatus()
    {
        var none = Session();
        // Settings with only a listen port give NotConfigured, and probing fails.
        none.Apply(new RigSettings { ListenPort = FreePort() });
        Assert.Equal(RigStatus.NotConfigured, none.Status);
        Assert.False(none.Probe().Ok);

        // Without an install, the dummy settings give NotResponding with a message naming the
        // missing Hamlib.
        var noHamlib = Session(withHamlib: false);
        noHamlib.Apply(Dummy(out _));
        Assert.Equal(RigStatus.NotResponding, noHamlib.Status);
        Assert.StartsWith("Hamlib not found", noHamlib.StatusText);

        var noSerial = Session();
        // The lower-case name resolves to the catalog's display name of a model that needs a
        // serial port; with Port = 0 the status is NotConfigured.
        noSerial.Apply(new RigSettings { RigTypeName = "icom ic-7300", Port = 0, ListenPort = FreePort() });
        Assert.Equal("Icom IC-7300", noSerial.RigType);
        Assert.Equal(RigStatus.NotConfigured, noSerial.Status);
        Assert.Equal("Serial port not configured", noSerial.StatusText);

        // Port 0 lets the system pick a port; holding it open makes the session's listen port
        // busy.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        try
        {
            var busy = Session();
            busy.Apply(new RigSettings { HamlibModelId = 1, ListenPort = ((IPEndPoint)taken.LocalEndpoint).Port });
            Assert.Equal(RigStatus.PortBusy, busy.Status);
        }
        finally
        {
            taken.Stop();
        }
    }

    [Fact]
    public void SerialModel_WithAMissingDevice_DoesNotGoOnline()
    {
        var session = Session();
        // 3073 is the model the catalog test resolves by name; the device path does not exist, so
        // rigctld cannot open it.
        session.Apply(new RigSettings { HamlibModelId = 3073, PortName = "/dev/ttyHamBridgeMissing", CivAddress = 148, ListenPort = FreePort() });

        Assert.Equal(RigStatus.NotResponding, session.Status);
        Assert.False(session.Probe().Ok);
        var log = File.ReadAllText(Path.Combine(_dir, "rig.log"));
        // The log shows the serial arguments RigctldArgs built, with the speed, framing and line
        // states that unset settings give.
        Assert.Contains("-r /dev/ttyHamBridgeMissing -s 9600 -C data_bits=8,stop_bits=1,serial_parity=None,rts_state=ON,dtr_state=ON -c 148", log);
    }

    [Fact]
    public void Catalog_ListsRigctldModels_AndResolvesIdBeforeName()
    {
        var models = HamlibCatalog.Load(Install);

        Assert.Contains(new HamlibModel(1, "Hamlib Dummy"), models);
        // A name alone resolves in any case; with an id as well, the id wins even when the name
        // points at another model.
        Assert.Equal(3073, HamlibCatalog.Resolve(models, new RigSettings { RigTypeName = "ICOM IC-7300" })?.Id);
        Assert.Equal(1, HamlibCatalog.Resolve(models, new RigSettings { HamlibModelId = 1, RigTypeName = "Icom IC-7300" })?.Id);
        Assert.Null(HamlibCatalog.Resolve(models, new RigSettings { RigTypeName = "No Such Rig" }));
        Assert.Equal(new HamlibModel(3073, "Saved Name"),
            HamlibCatalog.Resolve(Array.Empty<HamlibModel>(), new RigSettings { HamlibModelId = 3073, RigTypeName = "Saved Name" }));
        Assert.False(HamlibCatalog.NeedsSerialPort(models.First(m => m.Id == 1)));
        Assert.True(HamlibCatalog.NeedsSerialPort(models.First(m => m.Id == 3073)));
    }

    internal static int FreePort()
    {
        // Port 0 lets the system choose; the listener is stopped before returning so a daemon can
        // bind the port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static RigSettings Dummy(out int port)
    {
        port = FreePort();
        return new RigSettings { HamlibModelId = 1, ListenPort = port };
    }

    private static HamlibReply Ask(int port, string command)
    {
        // A new connection per command keeps these reads apart from the session's own link.
        using var client = new HamlibTcpClient();
        Assert.True(client.TryConnect("127.0.0.1", port, 2000));
        var reply = client.Execute(command, 4000);
        // A reply that is not Ok fails the test with the command and its RPRT code.
        Assert.True(reply.Ok, $"{command}: RPRT {reply.Code}");
        return reply;
    }

    private static bool WaitFor(Func<bool> condition)
    {
        // The condition is checked every 100 ms for up to 15 seconds, and the wait returns true on
        // the first success.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                return false;
            }

            Thread.Sleep(100);
        }

        return true;
    }

    private HamlibRigSession Session(bool withHamlib = true)
    {
        // Every session here has number 0 and shares the test's rig.log; withHamlib false passes
        // no install.
        var session = new HamlibRigSession(0, new EngineLog(Path.Combine(_dir, "rig.log")), withHamlib ? Install : null);
        _sessions.Add(session);
        return session;
    }
}
