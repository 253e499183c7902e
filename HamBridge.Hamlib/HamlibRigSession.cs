/*
 * Runs one rigctld daemon for a configured rig and exposes its frequency, VFO, split, RIT/XIT, PTT
 * and mode as locked, cached properties. Apply stops any earlier daemon, resolves the model and
 * checks the install, serial port and listen port. StartHamlib then launches the daemon, waits for
 * it to listen and probes the frequency before going Online. A poll timer, armed only while
 * running is wanted and settings are visible, refreshes frequency and mode, and the watchdog
 * restarts an exited daemon with a doubling backoff. Every TCP exchange goes through WithTcp, and
 * each write updates its cache only after an Ok reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HamBridge.Core;

namespace HamBridge.Hamlib;

public sealed class HamlibRigSession : IRigControl, IDisposable
{
    private readonly EngineLog _log;
    private readonly HamlibInstall? _install;
    private readonly RigctldHost _host;
    private readonly System.Threading.Timer _poll;
    private readonly System.Threading.Timer _watchdog;
    /// <summary>
    /// _gate guards the cached rig values, status and type, and _ctl guards the run, apply,
    /// visibility and backoff state. _io serialises use of the single TCP client, so one command
    /// sequence never interleaves with another.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _ctl = new();
    private readonly object _io = new();
    private readonly HamlibTcpClient _tcp = new();

    private IReadOnlyList<HamlibModel> _models;
    private HamlibModel? _model;
    private RigSettings _settings = new();

    private bool _wantRunning;
    private bool _applying;
    private bool _settingsVisible;
    private int _failures;
    /// <summary>
    /// These are 0/1 flags swapped with Interlocked, so a timer callback that overlaps a
    /// still-running one returns at once.
    /// </summary>
    private int _pollBusy;
    private int _watchBusy;
    /// <summary>
    /// Current restart delay. ResetBackoff sets it back to 2000 ms, and each ScheduleRestart
    /// doubles it up to 30 s.
    /// </summary>
    private int _backoffMs = 2000;
    private DateTime _nextRestart = DateTime.MinValue;

    private string _type = "NONE";
    private RigStatus _status;
    private string _detail = RigParamSets.StatusText(RigStatus.NotConfigured);
    private long _freq;
    private long _freqA;
    private long _freqB;
    private int _ritOffset;
    private RigParam _vfo = RigParam.VfoA;
    private RigParam _split = RigParam.SplitOff;
    private RigParam _rit = RigParam.RitOff;
    private RigParam _xit = RigParam.XitOff;
    private RigParam _tx = RigParam.TxOff;
    private RigParam _mode = RigParam.ModeSsb2Above;

    public HamlibRigSession(int number, EngineLog log, HamlibInstall? install, IReadOnlyList<HamlibModel>? models = null)
    {
        Number = number;
        _log = log;
        _install = install;
        _models = models ?? Array.Empty<HamlibModel>();
        _host = new RigctldHost(log);
        // The timer is created stopped, and only ArmPoll gives it a period. Exceptions that escape
        // Poll are logged so the timer keeps firing.
        _poll = new System.Threading.Timer(_ =>
        {
            try
            {
                Poll();
            }
            catch (Exception ex)
            {
                _log.Write("RIG{0} poll: {1}", Number, ex.Message);
            }
        }, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        // The watchdog ticks every 2 s for the object's whole life and does nothing unless running
        // is wanted, Apply is not in progress and the daemon has exited. A restart can outlast a
        // tick, so a tick that finds the last one still running does nothing.
        _watchdog = new System.Threading.Timer(_ =>
        {
            if (System.Threading.Interlocked.CompareExchange(ref _watchBusy, 1, 0) != 0)
            {
                return;
            }

            try
            {
                Watch();
            }
            catch (Exception ex)
            {
                _log.Write("RIG{0} watchdog: {1}", Number, ex.Message);
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _watchBusy, 0);
            }
        }, null, 2000, 2000);
    }

    public int Number { get; }

    public string RigType
    {
        get
        {
            lock (_gate)
            {
                return _type;
            }
        }
    }

    public RigStatus Status
    {
        get
        {
            lock (_gate)
            {
                return _status;
            }
        }
    }

    public string StatusText
    {
        get
        {
            lock (_gate)
            {
                return _detail;
            }
        }
    }

    public int ListenPort { get; private set; }

    /// <summary>
    /// The endpoint is empty while ListenPort is 0 or negative, which is the case before Apply
    /// resolves a port.
    /// </summary>
    public string ClientEndpoint => ListenPort <= 0 ? "" : $"{_settings.ConnectHost}:{ListenPort}";

    /// <summary>
    /// Nothing is readable or writable unless the daemon is in Online state; this mirrors the
    /// Ready guard on every write.
    /// </summary>
    public int ReadableParams => Status == RigStatus.Online ? HamlibModes.StandardParams : 0;

    /// <summary>
    /// Writes are allowed for exactly the same set as reads, so both drop to 0 whenever the rig is
    /// not Online.
    /// </summary>
    public int WriteableParams => ReadableParams;

    public bool SetBothModes { get; set; }

    public bool SettingsVisible
    {
        get
        {
            lock (_ctl)
            {
                return _settingsVisible;
            }
        }
        set
        {
            lock (_ctl)
            {
                _settingsVisible = value;
            }
            // Arming after the change starts or stops polling at once instead of waiting for a
            // tick.
            ArmPoll();
        }
    }

    public long Freq
    {
        get
        {
            lock (_gate)
            {
                return _freq;
            }
        }
        set => WriteFreq(value, RigParam.FreqSet);
    }

    public long FreqA
    {
        get
        {
            lock (_gate)
            {
                // _freqA stays 0 until a probe or a VFO A write fills it, and until then FreqA
                // reports the current frequency.
                return _freqA != 0 ? _freqA : _freq;
            }
        }
        set => WriteFreqA(value);
    }

    public long FreqB
    {
        get
        {
            lock (_gate)
            {
                return _freqB;
            }
        }
        set => WriteFreqB(value);
    }

    public int RitOffset
    {
        get
        {
            lock (_gate)
            {
                return _ritOffset;
            }
        }
        set => WriteRitOffset(value);
    }

    public RigParam Vfo
    {
        get
        {
            lock (_gate)
            {
                return _vfo;
            }
        }
        set => WriteVfo(value);
    }

    public RigParam Split
    {
        get
        {
            lock (_gate)
            {
                return _split;
            }
        }
        set => WriteSplit(value);
    }

    public RigParam Rit
    {
        get
        {
            lock (_gate)
            {
                return _rit;
            }
        }
        set => WriteRit(value);
    }

    public RigParam Xit
    {
        get
        {
            lock (_gate)
            {
                return _xit;
            }
        }
        set => WriteXit(value);
    }

    public RigParam Tx
    {
        get
        {
            lock (_gate)
            {
                return _tx;
            }
        }
        set => WriteTx(value);
    }

    public RigParam Mode
    {
        get
        {
            lock (_gate)
            {
                return _mode;
            }
        }
        set => WriteMode(value);
    }

    public event EventHandler? StatusChanged;

    public event EventHandler<int>? ParamsChanged;

    public event EventHandler? RigTypeChanged;

    /// <summary>
    /// Runs on the caller's thread and can block for several seconds through sleeps and an 8 s
    /// listen wait. Applying stays set for the whole call, so Poll and Watch skip their ticks while
    /// the daemon and settings change. The resolved model id and display name are written back into
    /// the passed settings object.
    /// </summary>
    public void Apply(RigSettings settings)
    {
        SetApplying(true);
        try
        {
            // Stopping first clears the wish to run, so the watchdog cannot restart the old daemon
            // while new settings are going in.
            StopInternal(keepWanted: false);
            _settings = settings;
            ListenPort = settings.ResolvedListenPort();
            SweepOwnedDaemons();

            // The catalog is loaded on demand when the model list is empty and Hamlib is
            // installed.
            if (_models.Count == 0 && _install != null)
            {
                _models = HamlibCatalog.Load(_install);
            }

            _model = HamlibCatalog.Resolve(_models, settings);
            if (_model != null)
            {
                settings.HamlibModelId = _model.Id;
                settings.RigTypeName = _model.DisplayName;
            }

            lock (_gate)
            {
                // Without a resolved model, a configured rig still shows its saved type name;
                // otherwise the type shows "NONE".
                _type = _model?.DisplayName ?? (settings.IsConfigured ? settings.RigTypeName : "NONE");
            }

            RigTypeChanged?.Invoke(this, EventArgs.Empty);

            if (_model == null)
            {
                SetStatus(RigStatus.NotConfigured, RigParamSets.StatusText(RigStatus.NotConfigured));
                return;
            }

            if (_install == null)
            {
                SetStatus(RigStatus.NotResponding, "Hamlib not found. Install Hamlib 4.7+ or add it to PATH.");
                return;
            }

            // A model needing a serial port is accepted if it has either a port name or a port
            // number above 0.
            if (HamlibCatalog.NeedsSerialPort(_model) && string.IsNullOrWhiteSpace(settings.PortName) && settings.Port <= 0)
            {
                SetStatus(RigStatus.NotConfigured, "Serial port not configured");
                return;
            }

            // If the port is taken, one more sweep and a 250 ms pause are tried before PortBusy is
            // reported.
            if (!RigctldHost.ListenPortIsFree(ListenPort))
            {
                SweepOwnedDaemons();
                System.Threading.Thread.Sleep(250);
            }

            if (!RigctldHost.ListenPortIsFree(ListenPort))
            {
                SetStatus(RigStatus.PortBusy, RigParamSets.StatusText(RigStatus.PortBusy));
                return;
            }

            // From here on, a failed start is retried by the watchdog once the backoff delay
            // passes.
            SetWantRunning(true);
            ResetBackoff();
            if (!StartHamlib())
            {
                ScheduleRestart();
            }
        }
        finally
        {
            SetApplying(false);
        }
    }

    /// <summary>
    /// Unless the rig is Online, this returns the stored status text as a failure without touching
    /// the network. Otherwise it sends "f" and "m", refreshes the caches and builds text such as
    /// "&lt;type&gt;  14.074000 MHz  &lt;mode&gt;  ·  host:port", where 14074000 Hz / 1,000,000
    /// gives 14.074000.
    /// </summary>
    public ConnectionProbe Probe()
    {
        if (Status != RigStatus.Online)
        {
            return ConnectionProbe.Fail(string.IsNullOrWhiteSpace(StatusText)
                ? RigParamSets.StatusText(RigStatus.NotResponding)
                : StatusText);
        }

        try
        {
            // WithTcp returns null when it cannot connect, and the ?? turns that into a
            // NotResponding failure.
            return WithTcp(tcp =>
            {
                var freq = tcp.Execute("f", _settings.TimeoutMs);
                if (!freq.Ok)
                {
                    return ConnectionProbe.Fail(RigParamSets.StatusText(RigStatus.NotResponding));
                }

                ApplyProbe(freq);
                var mode = tcp.Execute("m", _settings.TimeoutMs);
                ApplyMode(mode);

                // The frequency falls back from the labelled "Frequency:" line to the first bare
                // number, then to the cached Freq.
                var hz = freq.GetInt64("Frequency") ?? ParseFirstNumber(freq) ?? Freq;
                var modeText = mode is { Ok: true }
                    ? mode["Mode"] ?? FirstNonHeader(mode) ?? ""
                    : "";
                // An empty or failed mode reply falls back to the name of the cached Mode value.
                if (string.IsNullOrWhiteSpace(modeText))
                {
                    modeText = Mode.ToString();
                }

                var mhz = hz / 1_000_000.0;
                return ConnectionProbe.Pass($"{_type}  {mhz:0.000000} MHz  {modeText}  ·  {ClientEndpoint}", hz, modeText);
            }) ?? ConnectionProbe.Fail(RigParamSets.StatusText(RigStatus.NotResponding));
        }
        catch (Exception ex)
        {
            _log.Write("RIG{0} {{!}} probe: {1}", Number, ex.Message);
            return ConnectionProbe.Fail(RigParamSets.StatusText(RigStatus.NotResponding));
        }
    }

    public void Stop() => StopInternal(keepWanted: false);

    /// <summary>
    /// The wish to run is cleared and both timers are disposed before stopping, so no further ticks
    /// are scheduled to restart or poll the daemon during teardown.
    /// </summary>
    public void Dispose()
    {
        SetWantRunning(false);
        _poll.Dispose();
        _watchdog.Dispose();
        StopInternal(keepWanted: false);
        _tcp.Dispose();
        _host.Dispose();
    }

    /// <summary>
    /// Drops the TCP link and stops this session's daemon, then calls DaemonShutdown.StopOwned with
    /// the install directory and the listen port. Before Apply has set ListenPort, the port is
    /// resolved from the current settings instead.
    /// </summary>
    private void SweepOwnedDaemons()
    {
        lock (_io)
        {
            _tcp.Disconnect();
        }

        _host.Stop();
        DaemonShutdown.StopOwned(
            _install?.Directory,
            ListenPort > 0 ? ListenPort : _settings.ResolvedListenPort());
    }

    /// <summary>
    /// Returns true only after rigctld accepts a connection and answers "f" with an Ok reply.
    /// Failures and backoff are then reset, status goes Online and polling is armed. Every false
    /// return except the missing install or model case sets a status first.
    /// </summary>
    private bool StartHamlib()
    {
        if (_install == null || _model == null)
        {
            return false;
        }

        try
        {
            SweepOwnedDaemons();
            var args = RigctldArgs.Build(_settings, _model, ListenPort);
            _log.Write("Starting Hamlib model {0} on {1} (bind {2})",
                _model.Id, ClientEndpoint, _settings.ResolvedListenAddress);
            if (_settings.BindAllInterfaces)
            {
                foreach (var nic in NetworkListen.ListIPv4Endpoints())
                {
                    _log.Write("RIG{0} NET {1}:{2}  {3}", Number, nic.Address, ListenPort, nic.Label);
                }
            }

            _host.Start(_install, args);
            System.Threading.Thread.Sleep(400);

            // If the port never opens and the process has exited, the last four startup lines are
            // logged and the result is PortBusy. A process that is still running but not listening
            // gives NotResponding.
            if (!_host.WaitUntilListening(_settings.ConnectHost, ListenPort, TimeSpan.FromSeconds(8)))
            {
                var detail = string.Join(" | ", _host.StartupLines.TakeLast(4));
                if (!_host.IsRunning)
                {
                    if (!string.IsNullOrEmpty(detail))
                    {
                        _log.Write("RIG{0} {{!}} rigctld: {1}", Number, detail);
                    }

                    SetStatus(RigStatus.PortBusy, RigParamSets.StatusText(RigStatus.PortBusy));
                    return false;
                }

                SetStatus(RigStatus.NotResponding, RigParamSets.StatusText(RigStatus.NotResponding));
                return false;
            }

            var probeOk = WithTcp<bool>(tcp =>
            {
                var freq = tcp.Execute("f", _settings.TimeoutMs);
                if (!freq.Ok)
                {
                    return false;
                }

                ApplyProbe(freq);
                return true;
            });

            if (!probeOk)
            {
                SetStatus(RigStatus.NotResponding, RigParamSets.StatusText(RigStatus.NotResponding));
                return false;
            }

            _failures = 0;
            ResetBackoff();
            SetStatus(RigStatus.Online, RigParamSets.StatusText(RigStatus.Online));
            ArmPoll();
            return true;
        }
        catch (Exception ex)
        {
            _log.Write("RIG{0} {{!}} {1}", Number, ex.Message);
            // The exception text is mapped by keyword: "busy", "in use", "access" or "permission"
            // give PortBusy, and anything else gives NotResponding.
            SetStatus(MapStartError(ex.Message), RigParamSets.StatusText(MapStartError(ex.Message)));
            return false;
        }
    }

    private void StopInternal(bool keepWanted)
    {
        // keepWanted true leaves the wish to run set, so the watchdog may restart; false also sets
        // status to Disabled or NotConfigured.
        SetWantRunning(keepWanted);
        try
        {
            // Change throws once the timer is disposed, which is the state on the Dispose path, so
            // the error is ignored and stopping continues.
            _poll.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }
        catch
        {
        }

        lock (_io)
        {
            _tcp.Disconnect();
        }

        _host.Stop();

        if (!keepWanted)
        {
            SetStatus(
                _model == null ? RigStatus.NotConfigured : RigStatus.Disabled,
                RigParamSets.StatusText(_model == null ? RigStatus.NotConfigured : RigStatus.Disabled));
        }

        System.Threading.Thread.Sleep(300);
    }

    /// <summary>
    /// Ticks are skipped while applying, while running is not wanted, while settings are hidden, or
    /// after the process has exited, because the watchdog handles an exited process.
    /// </summary>
    private void Poll()
    {
        if (Applying || !WantRunning || !SettingsVisible)
        {
            return;
        }

        if (!_host.IsRunning)
        {
            return;
        }

        // A tick that finds the previous poll still inside its TCP exchange returns without
        // queuing.
        if (System.Threading.Interlocked.CompareExchange(ref _pollBusy, 1, 0) != 0)
        {
            return;
        }

        try
        {
            var connected = WithTcp<bool>(tcp =>
            {
                var freq = tcp.Execute("f", _settings.TimeoutMs);
                if (!freq.Ok)
                {
                    // A non-Ok frequency reply counts as a failure, the same as a refused
                    // connection.
                    throw new IOException("get_freq failed");
                }

                ApplyProbe(freq);
                // Mode is read through Try, so a mode error is only logged and ApplyMode ignores
                // the null, leaving the cached mode and the poll's success unchanged.
                var mode = Try(tcp, "m");
                ApplyMode(mode);
                return true;
            });
            if (!connected)
            {
                throw new IOException("rigctld refused the connection");
            }

            // Any good poll resets the count and moves a status left at error back to Online.
            _failures = 0;
            if (Status != RigStatus.Online)
            {
                SetStatus(RigStatus.Online, RigParamSets.StatusText(RigStatus.Online));
            }
        }
        catch (Exception ex)
        {
            _failures++;
            _log.Write("RIG{0} {{!}} poll failed: {1}", Number, ex.Message);
            // Status drops to NotResponding only on the third failure in a row. With PollMs at
            // 1000, that is about three seconds of failed ticks.
            if (_failures >= 3)
            {
                SetStatus(RigStatus.NotResponding, RigParamSets.StatusText(RigStatus.NotResponding));
            }
        }
        finally
        {
            System.Threading.Interlocked.Exchange(ref _pollBusy, 0);
        }
    }

    private void Watch()
    {
        if (Applying || !WantRunning)
        {
            return;
        }

        if (_host.IsRunning)
        {
            return;
        }

        // NextRestart is MinValue after ResetBackoff, so the first exit after a good start is
        // handled on the next watchdog tick.
        if (DateTime.UtcNow < NextRestart)
        {
            return;
        }

        _log.Write("RIG{0} restarting rigctld", Number);
        lock (_io)
        {
            _tcp.Disconnect();
        }

        SetStatus(RigStatus.NotResponding, RigParamSets.StatusText(RigStatus.NotResponding));
        if (StartHamlib())
        {
            return;
        }

        ScheduleRestart();
    }

    /// <summary>
    /// As in every writer, nothing happens unless Ready. The cache and ParamsChanged change only on
    /// an Ok reply, and a failed connect yields null, which is ignored without a status change.
    /// </summary>
    private void WriteFreq(long value, RigParam param)
    {
        if (!Ready)
        {
            return;
        }

        var reply = WithTcp(tcp => tcp.Execute("F " + value.ToString(CultureInfo.InvariantCulture), _settings.TimeoutMs));
        if (reply is { Ok: true })
        {
            lock (_gate)
            {
                _freq = value;
            }

            Notify(param);
        }
    }

    private void WriteFreqA(long value)
    {
        if (!Ready)
        {
            return;
        }

        // The reply to "V VFOA" is not checked, and on an Ok frequency reply both the current
        // frequency and the VFO A cache take the value.
        WithTcp(tcp =>
        {
            tcp.Execute("V VFOA", _settings.TimeoutMs);
            var reply = tcp.Execute("F " + value.ToString(CultureInfo.InvariantCulture), _settings.TimeoutMs);
            if (reply.Ok)
            {
                lock (_gate)
                {
                    _freq = value;
                    _freqA = value;
                }

                Notify(RigParam.FreqSetA);
            }

            return reply;
        });
    }

    private void WriteFreqB(long value)
    {
        if (!Ready)
        {
            return;
        }

        // VFO B is written with the split-frequency command "I" rather than by switching VFOs.
        var reply = WithTcp(tcp => tcp.Execute("I " + value.ToString(CultureInfo.InvariantCulture), _settings.TimeoutMs));
        if (reply is { Ok: true })
        {
            lock (_gate)
            {
                _freqB = value;
            }

            Notify(RigParam.FreqSetB);
        }
    }

    private void WriteRitOffset(int value)
    {
        if (!Ready)
        {
            return;
        }

        var reply = WithTcp(tcp => tcp.Execute("J " + value.ToString(CultureInfo.InvariantCulture), _settings.TimeoutMs));
        if (reply is { Ok: true })
        {
            lock (_gate)
            {
                _ritOffset = value;
            }

            Notify(RigParam.RitDelta);
        }
    }

    private void WriteVfo(RigParam value)
    {
        if (!Ready || !RigParamSets.Vfo.Contains(value))
        {
            return;
        }

        var reply = WithTcp(tcp => tcp.Execute($"V {HamlibModes.ToHamlibVfo(value)}", _settings.TimeoutMs));
        if (reply is { Ok: true })
        {
            lock (_gate)
            {
                _vfo = value;
            }

            Notify(value);
        }
    }

    private void WriteSplit(RigParam value)
    {
        if (!Ready || !RigParamSets.Split.Contains(value))
        {
            return;
        }

        var on = value == RigParam.SplitOn;
        // Turning split on names VFO B as the transmit VFO, and turning it off names VFO A.
        var reply = WithTcp(tcp => tcp.Execute(on ? "S 1 VFOB" : "S 0 VFOA", _settings.TimeoutMs));
        if (reply is { Ok: true })
        {
            lock (_gate)
            {
                _split = value;
            }

            Notify(value);
        }
    }

    private void WriteRit(RigParam value)
    {
        if (!Ready || !RigParamSets.Rit.Contains(value))
        {
            return;
        }

        var reply = WithTcp(tcp => tcp.Execute(value == RigParam.RitOn ? "U RIT 1" : "U RIT 0", _settings.TimeoutMs));
        if (reply is { Ok: true })
        {
            lock (_gate)
            {
                _rit = value;
            }

            Notify(value);
        }
    }

    private void WriteXit(RigParam value)
    {
        if (!Ready || !RigParamSets.Xit.Contains(value))
        {
            return;
        }

        var reply = WithTcp(tcp => tcp.Execute(value == RigParam.XitOn ? "U XIT 1" : "U XIT 0", _settings.TimeoutMs));
        if (reply is { Ok: true })
        {
            lock (_gate)
            {
                _xit = value;
            }

            Notify(value);
        }
    }

    private void WriteTx(RigParam value)
    {
        if (!Ready || !RigParamSets.Tx.Contains(value))
        {
            return;
        }

        var reply = WithTcp(tcp => tcp.Execute(value == RigParam.TxOn ? "T 1" : "T 0", _settings.TimeoutMs));
        if (reply is { Ok: true })
        {
            lock (_gate)
            {
                _tx = value;
            }

            Notify(value);
        }
    }

    private void WriteMode(RigParam value)
    {
        if (!Ready || !RigParamSets.Mode.Contains(value))
        {
            return;
        }

        var hamlibMode = HamlibModes.ToHamlib(value);
        var modeSet = WithTcp(tcp =>
        {
            // Passband 0 asks rigctld for the mode's default width. With SetBothModes, the mode is
            // also set on VFO B and VFO A is then reselected, but those three replies are ignored,
            // so only the first set decides success.
            var set = tcp.Execute($"M {hamlibMode} 0", _settings.TimeoutMs);
            if (set is not { Ok: true })
            {
                return false;
            }

            if (SetBothModes)
            {
                tcp.Execute("V VFOB", _settings.TimeoutMs);
                tcp.Execute($"M {hamlibMode} 0", _settings.TimeoutMs);
                tcp.Execute("V VFOA", _settings.TimeoutMs);
            }

            return true;
        });

        // This is false both for a rejected set and for a failed connect, where WithTcp returns
        // default(bool).
        if (!modeSet)
        {
            return;
        }

        lock (_gate)
        {
            _mode = value;
        }

        Notify(value);
    }

    /// <summary>
    /// Both Online status and a live process are required, so a daemon that has just exited blocks
    /// writes before the status catches up.
    /// </summary>
    private bool Ready => Status == RigStatus.Online && _host.IsRunning;

    /// <summary>
    /// Each call connects, runs body and always disconnects, all under _io, so the poll timer,
    /// watchdog, Probe and setters take turns. A failed connect returns default(T), which is null
    /// or false. The connect timeout is TimeoutMs with a floor of 1000 ms, so 500 becomes 1000.
    /// </summary>
    private T? WithTcp<T>(Func<HamlibTcpClient, T> body)
    {
        lock (_io)
        {
            if (!_tcp.TryConnect(_settings.ConnectHost, ListenPort, Math.Max(1000, _settings.TimeoutMs)))
            {
                return default;
            }

            try
            {
                return body(_tcp);
            }
            finally
            {
                _tcp.Disconnect();
            }
        }
    }

    /// <summary>
    /// Turns an exception from one command into a logged null, so optional reads can fail without
    /// aborting the caller's sequence.
    /// </summary>
    private HamlibReply? Try(HamlibTcpClient tcp, string command)
    {
        try
        {
            return tcp.Execute(command, _settings.TimeoutMs);
        }
        catch (Exception ex)
        {
            _log.Write("RIG{0} {{!}} {1}: {2}", Number, command, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Negative readings are stored as 0. _freqA follows only while the cached VFO is unknown or
    /// one of the A-side values. ParamsChanged fires only when the value changes, so steady polling
    /// raises no events.
    /// </summary>
    private void ApplyProbe(HamlibReply reply)
    {
        var hz = reply.GetInt64("Frequency") ?? ParseFirstNumber(reply);
        if (hz is not { } freq)
        {
            return;
        }

        var safe = ClampHz(freq);
        long previous;
        lock (_gate)
        {
            previous = _freq;
            _freq = safe;
            if (_vfo is RigParam.VfoUnknown or RigParam.VfoAA or RigParam.VfoAB or RigParam.VfoA)
            {
                _freqA = safe;
            }
        }

        if (previous != safe)
        {
            Notify(RigParam.FreqSet);
        }
    }

    private void ApplyMode(HamlibReply? reply)
    {
        if (reply is not { Ok: true })
        {
            return;
        }

        // An unlabelled reply uses its first non-empty line that does not end in ':'.
        var mode = HamlibModes.FromHamlib(reply["Mode"] ?? FirstNonHeader(reply));
        RigParam previous;
        lock (_gate)
        {
            previous = _mode;
            _mode = mode;
        }

        if (previous != mode)
        {
            Notify(mode);
        }
    }

    /// <summary>
    /// StatusChanged is raised outside the lock, and only when the status or detail text actually
    /// differs.
    /// </summary>
    private void SetStatus(RigStatus status, string detail)
    {
        var changed = false;
        lock (_gate)
        {
            if (_status != status || _detail != detail)
            {
                _status = status;
                _detail = detail;
                changed = true;
            }
        }

        if (changed)
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The parameters are folded into a bitmask, and an empty mask raises nothing.
    /// </summary>
    private void Notify(params RigParam[] parameters)
    {
        var bits = RigParamSets.ToBits(parameters);
        if (bits != 0)
        {
            ParamsChanged?.Invoke(this, bits);
        }
    }

    private void ArmPoll()
    {
        try
        {
            if (!WantRunning || !SettingsVisible)
            {
                _poll.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                return;
            }

            // PollMs is clamped to 750–10000 ms, so 200 becomes 750 and 60000 becomes 10000.
            var interval = Math.Clamp(_settings.PollMs, 750, 10_000);
            _poll.Change(interval, interval);
        }
        catch
        {
        }
    }

    private bool Applying
    {
        get
        {
            lock (_ctl)
            {
                return _applying;
            }
        }
    }

    private bool WantRunning
    {
        get
        {
            lock (_ctl)
            {
                return _wantRunning;
            }
        }
    }

    private DateTime NextRestart
    {
        get
        {
            lock (_ctl)
            {
                return _nextRestart;
            }
        }
    }

    private void SetApplying(bool value)
    {
        lock (_ctl)
        {
            _applying = value;
        }
    }

    private void SetWantRunning(bool value)
    {
        lock (_ctl)
        {
            _wantRunning = value;
        }
    }

    private void ResetBackoff()
    {
        lock (_ctl)
        {
            _backoffMs = 2000;
            _nextRestart = DateTime.MinValue;
        }
    }

    /// <summary>
    /// This also sets the wish to run, so a start that failed inside Apply is still retried. It
    /// uses the current delay and then doubles it: 2000, 4000, 8000, 16000, then capped at 30000
    /// ms.
    /// </summary>
    private void ScheduleRestart()
    {
        lock (_ctl)
        {
            _wantRunning = true;
            _nextRestart = DateTime.UtcNow.AddMilliseconds(_backoffMs);
            _backoffMs = Math.Min(30_000, Math.Max(2000, _backoffMs) * 2);
        }
    }

    private static long ClampHz(long hz) => hz < 0 ? 0 : hz;

    /// <summary>
    /// Lines containing ':' are skipped, so only bare values such as "14074000" are considered.
    /// </summary>
    private static long? ParseFirstNumber(HamlibReply reply)
    {
        foreach (var line in reply.Lines)
        {
            var trimmed = line.Trim();
            if (trimmed.Contains(':'))
            {
                continue;
            }

            if (long.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
            {
                return n;
            }
        }

        return null;
    }

    private static string? FirstNonHeader(HamlibReply reply) =>
        reply.Lines.Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.EndsWith(':'));

    /// <summary>
    /// The match ignores case and checks four keywords against the exception message.
    /// </summary>
    private static RigStatus MapStartError(string message)
    {
        if (message.Contains("busy", StringComparison.OrdinalIgnoreCase)
            || message.Contains("in use", StringComparison.OrdinalIgnoreCase)
            || message.Contains("access", StringComparison.OrdinalIgnoreCase)
            || message.Contains("permission", StringComparison.OrdinalIgnoreCase))
        {
            return RigStatus.PortBusy;
        }

        return RigStatus.NotResponding;
    }
}
