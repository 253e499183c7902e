namespace HamBridge.Core;

/// <summary>
/// Produces rig controls. Platform-specific handling lives in the concrete implementation.
/// </summary>
public interface IRigControlFactory
{
    /// <param name="number">Zero-based instance index.</param>
    /// <param name="log">Per-rig log.</param>
    IRigControl Create(int number, EngineLog log);
}
