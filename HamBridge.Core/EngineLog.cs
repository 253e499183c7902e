using System;
using System.Globalization;
using System.IO;

namespace HamBridge.Core;

/// <summary>Per-rig log file; each entry is one time-stamped line. Safe to use from several threads.</summary>
public sealed class EngineLog
{
    private readonly object _lock = new();
    private readonly string _path;

    public EngineLog(string path)
    {
        _path = path;
    }

    public void Write(string format, params object?[] args)
    {
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ", CultureInfo.InvariantCulture)
            + string.Format(CultureInfo.InvariantCulture, format, args)
            + Environment.NewLine;
        lock (_lock)
        {
            File.AppendAllText(_path, line);
        }
    }
}
