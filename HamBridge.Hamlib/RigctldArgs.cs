/*
 * Builds rigctld's argument list from one rig's settings. Model, listen port, listen address and
 * PTT type are always added. Serial options follow only for models that need a port, then the
 * timing options and an optional power-on flag.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using HamBridge.Core;

namespace HamBridge.Hamlib;

/// <summary>rigctld's command line for one rig.</summary>
public static class RigctldArgs
{
    public static IReadOnlyList<string> Build(RigSettings settings, HamlibModel model, int port)
    {
        var args = new List<string>
        {
            "-m", Number(model.Id),
            "-t", Number(port),
            "-T", settings.ResolvedListenAddress,
            "-P", settings.PttType,
        };
        // Models below id 1000 skip this whole block, so they get no -r, -s, serial -C or -c.
        if (HamlibCatalog.NeedsSerialPort(model))
        {
            args.AddRange(new[] { "-r", settings.ResolvedPortName, "-s", Number(settings.BaudRate) });
            args.Add("-C");
            // Only StopBits.One gives 1; every other StopBits value gives 2.
            args.Add($"data_bits={Number(settings.DataBits)},stop_bits={(settings.StopBits == StopBits.One ? 1 : 2)},"
                + $"serial_parity={settings.Parity},rts_state={LineState(settings.RtsMode)},dtr_state={LineState(settings.DtrMode)}");
            // A CI-V address of 0 or less adds no -c option.
            if (settings.CivAddress > 0)
            {
                args.Add("-c");
                args.Add(Number(settings.CivAddress));
            }
        }

        args.Add("-C");
        args.Add($"retry={Number(settings.Retry)},write_delay={Number(settings.WriteDelayMs)},"
            + $"post_write_delay={Number(settings.PostWriteDelayMs)},timeout={Number(settings.TimeoutMs)}");
        if (settings.AutoPowerOn)
        {
            args.Add("-C");
            args.Add("auto_power_on=1");
        }

        return args;
    }

    /// <summary>
    /// Invariant culture keeps numbers as plain ASCII digits whatever the machine's locale.
    /// </summary>
    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>RTS/DTR mode: 0 off, 1 on, anything else left to the rig's default.</summary>
    private static string LineState(int mode) => mode switch
    {
        0 => "OFF",
        1 => "ON",
        _ => "Unset",
    };
}
