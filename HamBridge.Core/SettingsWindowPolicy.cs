namespace HamBridge.Core;

/// <summary>Launch visibility for the Settings window.</summary>
public static class SettingsWindowPolicy
{
    /// <summary>True when the Settings window should be shown at startup.</summary>
    public static bool ShowSettingsAtLaunch(bool startHidden) => !startHidden;
}
