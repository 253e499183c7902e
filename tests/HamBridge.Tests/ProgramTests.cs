/*
 * Runs the built HamBridge program as a child process through dotnet. One test feeds it a one-rig
 * settings file with the dummy model, then checks its output, its shutdown on Enter and the files
 * it saves. The other checks the exit code when the settings file is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using HamBridge.Hamlib;
using Xunit;

namespace HamBridge.Tests;

/// <summary>The HamBridge program, run as a user would, on a settings file of its own.</summary>
public sealed class ProgramTests
{
    [Fact]
    public void Program_RunsTheRigUntilEnter_ThenSavesTheSettings()
    {
        var port = SessionTests.FreePort();
        var dir = Directory.CreateTempSubdirectory("hambridge-").FullName;
        var ini = Path.Combine(dir, "settings.ini");
        File.WriteAllText(ini, $"[Rig1]\nHamlibModel=1\nListenPort={port}\nListenAddress=0.0.0.0\n");

        using var program = Run(ini);
        var output = "";
        // Output is read until the probe line appears, or until the program closes stdout.
        while (!output.Contains("probe:") && program.StandardOutput.ReadLine() is { } line)
        {
            output += line + "\n";
        }

        Assert.Contains("RIG1 status: Online", output);
        Assert.Contains($"RIG1 probe: Hamlib Dummy  145.000000 MHz  FM  ·  127.0.0.1:{port} (client 127.0.0.1:{port})", output);
        Assert.False(RigctldHost.ListenPortIsFree(port));
        program.StandardInput.WriteLine();
        Assert.True(program.WaitForExit(20_000));
        Assert.Equal(0, program.ExitCode);
        // A free port after exit shows the rigctld child was stopped rather than left running.
        Assert.True(RigctldHost.ListenPortIsFree(port));
        Assert.Contains("RigType=Hamlib Dummy", File.ReadAllText(ini));
        Assert.Contains($"NET 127.0.0.1:{port}  Loopback (lo)", File.ReadAllText(Path.Combine(dir, "rig1.log")));
    }

    [Fact]
    public void Program_WithoutItsSettingsFile_ExitsNonZero()
    {
        using var program = Run(Path.Combine(Path.GetTempPath(), "hambridge-missing.ini"));
        // Standard error is read to its end before waiting, so the whole message is captured.
        Assert.Contains("Settings file not found", program.StandardError.ReadToEnd());
        Assert.True(program.WaitForExit(20_000));
        Assert.NotEqual(0, program.ExitCode);
    }

    private static Process Run(string ini)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // HamBridge.dll is expected beside the test assembly; no --hidden flag is passed.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HamBridge.dll"));
        info.ArgumentList.Add(ini);
        return Process.Start(info)!;
    }
}
