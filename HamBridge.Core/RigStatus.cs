namespace HamBridge.Core;

/// <summary>Connection state of a rig.</summary>
public enum RigStatus
{
    /// <summary>
    /// First member (0), so a default RigStatus reads as NotConfigured.
    /// </summary>
    NotConfigured,
    Disabled,
    PortBusy,
    NotResponding,
    Online,
}
