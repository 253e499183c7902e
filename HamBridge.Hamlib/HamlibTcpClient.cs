using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HamBridge.Hamlib;

/// <summary>
/// One TCP link to rigctld. Commands go in the extended-response form ("+" prefix), so every
/// answer ends with an "RPRT n" line and values come labelled ("Frequency: ...").
/// </summary>
public sealed class HamlibTcpClient : IDisposable
{
    /// <summary>
    /// rigctld 4.5 closes a finished connection's descriptor more than once, which can drop a
    /// connection accepted right after it; links therefore open at least this long after the last
    /// one closed.
    /// </summary>
    private const int GapMs = 100;

    private static long _lastClosed;

    private TcpClient? _client;
    private StreamReader? _reader;

    public bool TryConnect(string host, int port, int timeoutMs)
    {
        Disconnect();
        var wait = GapMs - (Environment.TickCount64 - Interlocked.Read(ref _lastClosed));
        if (wait > 0)
        {
            Thread.Sleep((int)wait);
        }

        var client = new TcpClient { NoDelay = true };
        try
        {
            if (!client.ConnectAsync(host, port).Wait(timeoutMs))
            {
                client.Dispose();
                return false;
            }
        }
        catch (AggregateException)
        {
            client.Dispose();
            return false;
        }

        _client = client;
        _reader = new StreamReader(client.GetStream(), Encoding.ASCII);
        return true;
    }

    /// <summary>Sends one command and reads up to its RPRT line; IOException when time runs out or the link closes.</summary>
    public HamlibReply Execute(string command, int timeoutMs)
    {
        if (_client == null || _reader == null)
        {
            throw new IOException("Not connected to rigctld");
        }

        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        _client.SendTimeout = timeoutMs;
        _client.GetStream().Write(Encoding.ASCII.GetBytes("+" + command + "\n"));
        var lines = new List<string>();
        while (true)
        {
            var left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            if (left <= 0)
            {
                throw new IOException($"rigctld did not answer '{command}' in time");
            }

            _client.ReceiveTimeout = left;
            var line = _reader.ReadLine() ?? throw new IOException("rigctld closed the connection");
            lines.Add(line);
            if (line.StartsWith("RPRT ", StringComparison.Ordinal))
            {
                return HamlibReply.Parse(lines);
            }
        }
    }

    public void Disconnect()
    {
        if (_client != null)
        {
            Interlocked.Exchange(ref _lastClosed, Environment.TickCount64);
        }

        _reader?.Dispose();
        _client?.Dispose();
        _reader = null;
        _client = null;
    }

    public void Dispose() => Disconnect();
}
