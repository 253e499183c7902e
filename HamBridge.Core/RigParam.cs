namespace HamBridge.Core;

/// <summary>
/// Values of the rig properties (VFO, split, RIT, XIT, TX, mode) and the change markers that are
/// reported through <see cref="RigParamSets.ToBits"/>.
/// </summary>
public enum RigParam
{
    Unknown,
    FreqSet,
    FreqSetA,
    FreqSetB,
    RitDelta,
    VfoUnknown,
    VfoAA,
    VfoAB,
    VfoBA,
    VfoBB,
    VfoA,
    VfoB,
    SplitOn,
    SplitOff,
    RitOn,
    RitOff,
    XitOn,
    XitOff,
    TxOn,
    TxOff,
    ModeCw2Above,
    ModeCw2Below,
    ModeSsb2Above,
    ModeSsb2Below,
    ModeDig2Above,
    ModeDig2Below,
    ModeAm,
    ModeFm,
}
