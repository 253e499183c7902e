using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace HamBridge.Hamlib;

/// <summary>Ends rigctld processes left over from an earlier run.</summary>
public static class DaemonShutdown
{
    /// <summary>
    /// Ends the rigctld processes run from <paramref name="directory"/> whose command line names
    /// <paramref name="port"/> as listen port; no other process is touched. Command lines are read
    /// from /proc, so elsewhere nothing is ended.
    /// </summary>
    public static void StopOwned(string? directory, int port)
    {
        if (string.IsNullOrEmpty(directory))
        {
            return;
        }

        var folders = new[] { directory, Directory.ResolveLinkTarget(directory, true)?.FullName ?? directory }
            .Select(Path.TrimEndingDirectorySeparator)
            .ToArray();
        var text = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        foreach (var process in Process.GetProcessesByName("rigctld"))
        {
            using (process)
            {
                try
                {
                    var args = File.ReadAllText($"/proc/{process.Id}/cmdline").Split('\0');
                    var folder = Path.GetDirectoryName(process.MainModule?.FileName);
                    var namesPort = args.Where((a, i) =>
                        a == "-t" + text || a == "--port=" + text
                        || (a is "-t" or "--port" && i + 1 < args.Length && args[i + 1] == text)).Any();
                    if (namesPort && folders.Contains(folder))
                    {
                        process.Kill();
                        process.WaitForExit(3000);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // Gone meanwhile, or not ours to read.
                }
            }
        }
    }
}
