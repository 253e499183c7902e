/*
 * Groups RigParam values into sets of alternatives (VFO, split, RIT, XIT, TX, mode), maps rig
 * statuses to short texts, and turns lists of RigParam values into an OR-ed RigParamBits mask. The
 * sets are read-only views of hash sets built once when the type initializes. ToBits is pure and
 * keeps no state.
 */
using System.Collections.Generic;

namespace HamBridge.Core;

/// <summary>Groups of <see cref="RigParam"/> values, their change bits and status texts.</summary>
public static class RigParamSets
{
    /// <summary>
    /// VfoUnknown is left out, so a membership test on this set rejects it.
    /// </summary>
    public static readonly IReadOnlySet<RigParam> Vfo = new HashSet<RigParam>
    {
        RigParam.VfoAA, RigParam.VfoAB, RigParam.VfoBA, RigParam.VfoBB, RigParam.VfoA, RigParam.VfoB,
    };

    public static readonly IReadOnlySet<RigParam> Split = new HashSet<RigParam> { RigParam.SplitOn, RigParam.SplitOff };

    public static readonly IReadOnlySet<RigParam> Rit = new HashSet<RigParam> { RigParam.RitOn, RigParam.RitOff };

    public static readonly IReadOnlySet<RigParam> Xit = new HashSet<RigParam> { RigParam.XitOn, RigParam.XitOff };

    public static readonly IReadOnlySet<RigParam> Tx = new HashSet<RigParam> { RigParam.TxOn, RigParam.TxOff };

    /// <summary>
    /// Holds the eight mode values; Unknown is not among them.
    /// </summary>
    public static readonly IReadOnlySet<RigParam> Mode = new HashSet<RigParam>
    {
        RigParam.ModeCw2Above, RigParam.ModeCw2Below, RigParam.ModeSsb2Above, RigParam.ModeSsb2Below,
        RigParam.ModeDig2Above, RigParam.ModeDig2Below, RigParam.ModeAm, RigParam.ModeFm,
    };

    /// <summary>Short text for the listener-status box.</summary>
    public static string StatusText(RigStatus status) => status switch
    {
        RigStatus.NotConfigured => "Not configured",
        RigStatus.Disabled => "Stopped",
        RigStatus.PortBusy => "Port busy",
        RigStatus.NotResponding => "Rig not responding",
        _ => "Online",
    };

    /// <summary>The <see cref="RigParamBits"/> of the given values, OR-ed; VfoUnknown has no bit.</summary>
    public static int ToBits(params RigParam[] parameters)
    {
        // Starting at zero means an empty argument list yields 0.
        var bits = 0;
        foreach (var parameter in parameters)
        {
            // Each value adds its own bit, and repeating a value changes nothing because OR is
            // idempotent. TxOn maps to Tx and TxOff to Rx. VfoUnknown, and any number outside the
            // enum, falls to the default arm and adds 0. Example: ToBits(FreqSet, ModeFm,
            // VfoUnknown) equals Freq | FM.
            bits |= (int)(parameter switch
            {
                RigParam.FreqSet => RigParamBits.Freq,
                RigParam.FreqSetA => RigParamBits.FreqA,
                RigParam.FreqSetB => RigParamBits.FreqB,
                RigParam.RitDelta => RigParamBits.RitOffset,
                RigParam.VfoAA => RigParamBits.VfoAA,
                RigParam.VfoAB => RigParamBits.VfoAB,
                RigParam.VfoBA => RigParamBits.VfoBA,
                RigParam.VfoBB => RigParamBits.VfoBB,
                RigParam.VfoA => RigParamBits.VfoA,
                RigParam.VfoB => RigParamBits.VfoB,
                RigParam.SplitOn => RigParamBits.SplitOn,
                RigParam.SplitOff => RigParamBits.SplitOff,
                RigParam.RitOn => RigParamBits.RitOn,
                RigParam.RitOff => RigParamBits.RitOff,
                RigParam.XitOn => RigParamBits.XitOn,
                RigParam.XitOff => RigParamBits.XitOff,
                RigParam.TxOn => RigParamBits.Tx,
                RigParam.TxOff => RigParamBits.Rx,
                RigParam.ModeCw2Above => RigParamBits.CW_U,
                RigParam.ModeCw2Below => RigParamBits.CW_L,
                RigParam.ModeSsb2Above => RigParamBits.SSB_U,
                RigParam.ModeSsb2Below => RigParamBits.SSB_L,
                RigParam.ModeDig2Above => RigParamBits.DIG_U,
                RigParam.ModeDig2Below => RigParamBits.DIG_L,
                RigParam.ModeAm => RigParamBits.AM,
                RigParam.ModeFm => RigParamBits.FM,
                RigParam.Unknown => RigParamBits.Unknown,
                _ => (RigParamBits)0,
            });
        }

        // The mask is returned as int, so callers cast it back to RigParamBits to read named
        // flags.
        return bits;
    }
}
