namespace HamBridge.Core;

/// <summary>Outcome of one connection probe.</summary>
public sealed class ConnectionProbe
{
    private ConnectionProbe(bool ok, string text, long hz, string mode)
    {
        Ok = ok;
        Text = text;
        Hz = hz;
        Mode = mode;
    }

    public bool Ok { get; }

    public string Text { get; }

    /// <summary>Frequency read, in Hz; 0 when the probe failed.</summary>
    public long Hz { get; }

    /// <summary>Mode as the rig named it; empty when the probe failed.</summary>
    public string Mode { get; }

    public static ConnectionProbe Pass(string text, long hz, string mode) => new(true, text, hz, mode);

    public static ConnectionProbe Fail(string text) => new(false, text, 0, "");
}
