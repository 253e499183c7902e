/*
 * Starts, watches and stops one rigctld child process, and captures its stdout and stderr into a
 * bounded queue of recent lines. Start replaces any running process, WaitUntilListening polls its
 * TCP port until a connection succeeds or the process dies, and Stop kills the whole process tree.
 * One lock guards both the process reference and the line queue, because output events arrive on
 * other threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HamBridge.Core;

namespace HamBridge.Hamlib;

/// <summary>Runs one rigctld process and keeps its last output lines.</summary>
public sealed class RigctldHost : IDisposable
{
    /// <summary>
    /// Only the newest 20 lines are kept; older ones are dropped as new ones arrive.
    /// </summary>
    private const int KeptLines = 20;

    private readonly EngineLog _log;
    private readonly object _lock = new();
    private readonly Queue<string> _lines = new();
    private Process? _process;

    public RigctldHost(EngineLog log)
    {
        _log = log;
    }

    /// <summary>The last lines rigctld wrote to stdout or stderr.</summary>
    public IReadOnlyList<string> StartupLines
    {
        get
        {
            lock (_lock)
            {
                return _lines.ToArray();
            }
        }
    }

    public bool IsRunning
    {
        get
        {
            lock (_lock)
            {
                return _process is { HasExited: false };
            }
        }
    }

    public void Start(HamlibInstall install, IReadOnlyList<string> args)
    {
        // Stopping first means at most one process belongs to this host at a time.
        Stop();
        var process = new Process { StartInfo = StartInfo(install, args) };
        process.OutputDataReceived += (_, e) => Keep(e.Data);
        process.ErrorDataReceived += (_, e) => Keep(e.Data);
        lock (_lock)
        {
            // Clearing before the new process starts means StartupLines shows output from this run
            // only.
            _lines.Clear();
        }

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        lock (_lock)
        {
            // The reference is published only after both output readers are running, so IsRunning
            // stays false until then.
            _process = process;
        }

        _log.Write("rigctld pid {0}: {1} {2}", process.Id, install.RigctldPath, string.Join(" ", args));
    }

    /// <summary>False once the process has exited or the time is up.</summary>
    public bool WaitUntilListening(string host, int port, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        using var client = new HamlibTcpClient();
        while (IsRunning && DateTime.UtcNow < deadline)
        {
            // Each attempt may take up to 500 ms, then 200 ms pass before the next one. The loop
            // ends early as soon as the process has exited.
            if (client.TryConnect(host, port, 500))
            {
                return true;
            }

            Thread.Sleep(200);
        }

        return false;
    }

    public void Stop()
    {
        Process? process;
        lock (_lock)
        {
            process = _process;
            // Taking the reference out under the lock lets the kill and the wait of up to 3
            // seconds happen without holding it, so output events and IsRunning are not blocked.
            _process = null;
        }

        if (process == null)
        {
            return;
        }

        try
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit(3000);
        }
        catch (InvalidOperationException)
        {
            // Already exited.
        }

        process.Dispose();
    }

    public void Dispose() => Stop();

    /// <summary>True when nothing listens on the TCP port, on any interface.</summary>
    public static bool ListenPortIsFree(int port)
    {
        try
        {
            // Binding to IPAddress.Any fails while any interface has the port bound, and any
            // SocketException is read as busy.
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>rigctld with these arguments, its output redirected and no window.</summary>
    internal static ProcessStartInfo StartInfo(HamlibInstall install, IEnumerable<string> args)
    {
        var info = new ProcessStartInfo(install.RigctldPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args)
        {
            // ArgumentList passes each argument as a separate item, so values with spaces need no
            // quoting here.
            info.ArgumentList.Add(arg);
        }

        return info;
    }

    private void Keep(string? line)
    {
        // A null line marks the end of that stream.
        if (line == null)
        {
            return;
        }

        lock (_lock)
        {
            _lines.Enqueue(line);
            while (_lines.Count > KeptLines)
            {
                _lines.Dequeue();
            }
        }
    }
}
