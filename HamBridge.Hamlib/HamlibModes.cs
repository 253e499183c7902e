using System;
using HamBridge.Core;

namespace HamBridge.Hamlib;

/// <summary>Translation between <see cref="RigParam"/> values and rigctld's mode and VFO names.</summary>
public static class HamlibModes
{
    /// <summary>The <see cref="RigParamBits"/> a Hamlib session reads and writes.</summary>
    public const int StandardParams = (int)(RigParamBits.Freq | RigParamBits.FreqA | RigParamBits.FreqB
        | RigParamBits.RitOffset | RigParamBits.VfoAA | RigParamBits.VfoAB | RigParamBits.VfoBA
        | RigParamBits.VfoBB | RigParamBits.VfoA | RigParamBits.VfoB | RigParamBits.SplitOn
        | RigParamBits.SplitOff | RigParamBits.RitOn | RigParamBits.RitOff | RigParamBits.XitOn
        | RigParamBits.XitOff | RigParamBits.Rx | RigParamBits.Tx | RigParamBits.CW_U | RigParamBits.CW_L
        | RigParamBits.SSB_U | RigParamBits.SSB_L | RigParamBits.DIG_U | RigParamBits.DIG_L
        | RigParamBits.AM | RigParamBits.FM);

    public static string ToHamlib(RigParam mode) => mode switch
    {
        RigParam.ModeCw2Above => "CW",
        RigParam.ModeCw2Below => "CWR",
        RigParam.ModeSsb2Above => "USB",
        RigParam.ModeSsb2Below => "LSB",
        RigParam.ModeDig2Above => "PKTUSB",
        RigParam.ModeDig2Below => "PKTLSB",
        RigParam.ModeAm => "AM",
        RigParam.ModeFm => "FM",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Not a mode"),
    };

    /// <summary>A mode name rigctld gave; anything unnamed here is Unknown.</summary>
    public static RigParam FromHamlib(string? text) => text?.Trim().ToUpperInvariant() switch
    {
        "CW" => RigParam.ModeCw2Above,
        "CWR" => RigParam.ModeCw2Below,
        "USB" => RigParam.ModeSsb2Above,
        "LSB" => RigParam.ModeSsb2Below,
        "PKTUSB" => RigParam.ModeDig2Above,
        "PKTLSB" => RigParam.ModeDig2Below,
        "AM" => RigParam.ModeAm,
        "FM" => RigParam.ModeFm,
        _ => RigParam.Unknown,
    };

    /// <summary>The receive VFO (first letter of VfoAB and the like).</summary>
    public static string ToHamlibVfo(RigParam vfo) =>
        vfo is RigParam.VfoB or RigParam.VfoBA or RigParam.VfoBB ? "VFOB" : "VFOA";
}
