namespace HamBridge.Core;

/// <summary>
/// One rig connection. The engine depends only on this contract and a factory.
/// </summary>
public interface IRigControl : System.IDisposable
{
    /// <summary>Zero-based instance index.</summary>
    int Number { get; }

    /// <summary>Catalog rig type name.</summary>
    string RigType { get; }

    RigStatus Status { get; }

    /// <summary>Text for the listener-status box.</summary>
    string StatusText { get; }

    /// <summary>Actual TCP listen port.</summary>
    int ListenPort { get; }

    /// <summary>Connected client endpoint.</summary>
    string ClientEndpoint { get; }

    /// <summary>
    /// A plain int. This contract does not tie it to RigParamBits.
    /// </summary>
    int ReadableParams { get; }

    int WriteableParams { get; }

    bool SetBothModes { get; set; }

    bool SettingsVisible { get; set; }

    long Freq { get; set; }
    long FreqA { get; set; }
    long FreqB { get; set; }
    int RitOffset { get; set; }

    RigParam Vfo { get; set; }
    RigParam Split { get; set; }
    RigParam Rit { get; set; }
    RigParam Xit { get; set; }
    RigParam Tx { get; set; }
    RigParam Mode { get; set; }

    // ---- lifecycle ----

    /// <summary>Apply persisted settings.</summary>
    void Apply(RigSettings settings);

    /// <summary>Probe the connection and return the result.</summary>
    ConnectionProbe Probe();

    /// <summary>Stop the connection.</summary>
    void Stop();

    /// <summary>
    /// Raised after a change in state; Status and StatusText should be re-read then.
    /// </summary>
    event System.EventHandler? StatusChanged;
    /// <summary>Cached parameters changed.</summary>
    event System.EventHandler<int>? ParamsChanged;
    /// <summary>RigType changed.</summary>
    event System.EventHandler? RigTypeChanged;
}
