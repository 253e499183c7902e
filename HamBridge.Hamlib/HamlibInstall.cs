using System;
using System.IO;

namespace HamBridge.Hamlib;

/// <summary>Where Hamlib's rigctld lives.</summary>
public sealed class HamlibInstall
{
    public HamlibInstall(string rigctldPath)
    {
        RigctldPath = rigctldPath;
        Directory = Path.GetDirectoryName(rigctldPath) ?? "";
    }

    /// <summary>Folder that holds rigctld.</summary>
    public string Directory { get; }

    public string RigctldPath { get; }

    /// <summary>The first rigctld (rigctld.exe on Windows) on PATH, or null when there is none.</summary>
    public static HamlibInstall? Find()
    {
        var name = OperatingSystem.IsWindows() ? "rigctld.exe" : "rigctld";
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        foreach (var folder in folders)
        {
            var path = Path.Combine(folder.Trim('"'), name);
            if (File.Exists(path))
            {
                return new HamlibInstall(path);
            }
        }

        return null;
    }
}
