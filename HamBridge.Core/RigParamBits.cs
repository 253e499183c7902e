/*
 * Flag enum giving each changed rig parameter its own bit, so several changes combine into one
 * value with bitwise OR and are tested with AND.
 */
using System;

namespace HamBridge.Core;

/// <summary>Bits of rig parameters that changed.</summary>
[Flags]
public enum RigParamBits
{
    Unknown = 1,
    Freq = 2,
    FreqA = 4,
    FreqB = 8,
    Pitch = 0x10,
    RitOffset = 0x20,
    Rit0 = 0x40,
    VfoAA = 0x80,
    VfoAB = 0x100,
    VfoBA = 0x200,
    VfoBB = 0x400,
    VfoA = 0x800,
    VfoB = 0x1000,
    VfoEqual = 0x2000,
    VfoSwap = 0x4000,
    SplitOn = 0x8000,
    SplitOff = 0x10000,
    RitOn = 0x20000,
    RitOff = 0x40000,
    XitOn = 0x80000,
    XitOff = 0x100000,
    Rx = 0x200000,
    Tx = 0x400000,
    CW_U = 0x800000,
    CW_L = 0x1000000,
    SSB_U = 0x2000000,
    SSB_L = 0x4000000,
    DIG_U = 0x8000000,
    DIG_L = 0x10000000,
    AM = 0x20000000,
    /// <summary>
    /// Bit 30 is the highest one below the int sign bit.
    /// </summary>
    FM = 0x40000000,
}
