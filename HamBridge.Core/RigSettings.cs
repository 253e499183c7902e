/*
 * Holds one rig's settings and moves them to and from a SimpleIniFile section under fixed key
 * names. Serial options are stored as small indices, and derived properties turn them into baud,
 * data bits, parity and stop bits, falling back to defaults on out-of-range input.
 * ResolvedPortName, ResolvedListenPort, ResolvedListenAddress and ConnectHost fill blank or
 * wildcard values, so callers get a usable port name, TCP port and host. FromIni resets almost
 * every field to its default when a key is missing, so it should be called on a fresh or reset
 * instance.
 */
using System;

namespace HamBridge.Core;

/// <summary>
/// Persisted settings of one rig: serial port, listen endpoint and timing.
/// "Port 1" = COM1.
/// </summary>
public sealed class RigSettings
{
    /// <summary>Catalog rig type name; "NONE" when unset.</summary>
    public string RigTypeName { get; set; } = "NONE";

    /// <summary>
    /// A positive model id alone makes IsConfigured true, even when RigTypeName is still "NONE".
    /// </summary>
    public int HamlibModelId { get; set; }

    /// <summary>TCP port of the built-in server (default 4532).</summary>
    public int ListenPort { get; set; }

    /// <summary>
    /// Listen address: loopback by default. Values "0.0.0.0" / "::" / "*"
    /// (or <see cref="BindAllInterfaces"/>) bind all interfaces.
    /// </summary>
    public string ListenAddress { get; set; } = "127.0.0.1";

    public int CivAddress { get; set; }

    /// <summary>COM/serial "port number" index as the UI sees it (Port 1 = COM1).</summary>
    public int Port { get; set; } = 1;

    /// <summary>
    /// Full platform name chosen in Settings (e.g. COM13 or /dev/ttyUSB0).
    /// When empty, derived from <see cref="Port"/> (COM number or /dev/ttyUSBn).
    /// </summary>
    public string? PortName { get; set; }

    public int BaudRateIndex { get; set; } = 6; // 9600
    public int DataBitsIndex { get; set; } = 3; // 8
    public int ParityIndex { get; set; }        // None
    public int StopBitsIndex { get; set; }      // One

    public int RtsMode { get; set; } = 1;
    public int DtrMode { get; set; } = 1;

    public string PttType { get; set; } = "RIG";

    public int Retry { get; set; }
    public int WriteDelayMs { get; set; }
    public int PostWriteDelayMs { get; set; }

    public bool AutoPowerOn { get; set; }

    /// <summary>Start with Windows.</summary>
    public bool StartWithWindows { get; set; }

    public bool BindAllInterfaces { get; set; }

    public int PollMs { get; set; } = 500;
    public int TimeoutMs { get; set; } = 4000;

    /// <summary>
    /// The position in this array is what BaudRateIndex stores in the ini, so reordering or
    /// inserting entries changes the meaning of saved files.
    /// </summary>
    public static readonly int[] BaudRates =
    {
        110, 300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 38400,
        56000, 57600, 115200, 128000, 256000,
    };

    // ---- derived helpers ----

    public int BaudRate => IndexToBaud(BaudRateIndex);
    /// <summary>
    /// Index 0 gives 5 data bits and index 3 gives 8; the index is not range-checked.
    /// </summary>
    public int DataBits => DataBitsIndex + 5;
    /// <summary>
    /// The clamp keeps any stored value inside the five Parity members, None through Space; for
    /// example, 7 becomes Space and -1 becomes None.
    /// </summary>
    public System.IO.Ports.Parity Parity =>
        (System.IO.Ports.Parity)Math.Clamp(ParityIndex, 0, 4);

    /// <summary>
    /// Only 1 and 2 are special; every other index, including out-of-range ones, falls back to One.
    /// </summary>
    public System.IO.Ports.StopBits StopBits => StopBitsIndex switch
    {
        1 => System.IO.Ports.StopBits.OnePointFive,
        2 => System.IO.Ports.StopBits.Two,
        _ => System.IO.Ports.StopBits.One,
    };

    /// <summary>Explicit platform path; otherwise COM{n} or /dev/ttyUSB{n-1} from Port.</summary>
    public string ResolvedPortName
    {
        get
        {
            // A whitespace-only PortName counts as unset, so the name is derived from Port; for
            // example, Port 3 gives COM3 on Windows and /dev/ttyUSB2 elsewhere.
            if (!string.IsNullOrWhiteSpace(PortName))
            {
                return PortName;
            }

            return SerialPorts.FromComNumber(Port);
        }
    }

    /// <summary>Default listen port: 4532.</summary>
    public int ResolvedListenPort() => ListenPort <= 0 ? 4532 : ListenPort;

    /// <summary>TCP bind address: ListenAddress, or 0.0.0.0 when BindAllInterfaces or a wildcard; loopback by default.</summary>
    public string ResolvedListenAddress => BindAllInterfaces || IsWildcard(ListenAddress)
        ? "0.0.0.0"
        : string.IsNullOrWhiteSpace(ListenAddress) ? "127.0.0.1" : ListenAddress.Trim();

    /// <summary>Address a client connected to (wildcard bind -> 127.0.0.1).</summary>
    public string ConnectHost => IsWildcard(ResolvedListenAddress) ? "127.0.0.1" : ResolvedListenAddress;

    /// <summary>
    /// The "NONE" check ignores case, and a blank name also counts as unset.
    /// </summary>
    public bool IsConfigured => HamlibModelId > 0
        || (!string.IsNullOrWhiteSpace(RigTypeName)
            && !RigTypeName.Equals("NONE", StringComparison.OrdinalIgnoreCase));

    // ---- settings.ini ----

    public void FromIni(SimpleIniFile ini, string section)
    {
        // Each missing or unparsable key resets its field to the hard default instead of keeping
        // the current value.
        RigTypeName = ini.ReadString(section, "RigType", "NONE");
        HamlibModelId = ini.ReadInteger(section, "HamlibModel", 0);
        // ListenPort and Port keep their current values when the key is missing; a stored 0 stays
        // 0 and is turned into 4532 only by ResolvedListenPort.
        ListenPort = ini.ReadInteger(section, "ListenPort", ListenPort);
        ListenAddress = ini.ReadString(section, "ListenAddress", "127.0.0.1");
        // An empty ListenAddress in the file would otherwise survive, so it is replaced with
        // loopback here.
        if (string.IsNullOrWhiteSpace(ListenAddress))
        {
            ListenAddress = "127.0.0.1";
        }
        CivAddress = ini.ReadInteger(section, "CivAddress", 0);
        Port = ini.ReadInteger(section, "Port", Port);
        PortName = ini.ReadString(section, "PortName", "");
        // A blank PortName is stored as null, so ResolvedPortName derives the name from Port and
        // ToIni leaves the key out.
        if (string.IsNullOrWhiteSpace(PortName))
        {
            PortName = null;
        }
        BaudRateIndex = ini.ReadInteger(section, "BaudRate", 6);
        DataBitsIndex = ini.ReadInteger(section, "DataBits", 3);
        ParityIndex = ini.ReadInteger(section, "Parity", 0);
        StopBitsIndex = ini.ReadInteger(section, "StopBits", 0);
        RtsMode = ini.ReadInteger(section, "RtsMode", 1);
        DtrMode = ini.ReadInteger(section, "DtrMode", 1);
        PttType = ini.ReadString(section, "PttType", "RIG");
        if (string.IsNullOrWhiteSpace(PttType))
        {
            PttType = "RIG";
        }
        Retry = ini.ReadInteger(section, "Retry", 0);
        WriteDelayMs = ini.ReadInteger(section, "WriteDelayMs", 0);
        PostWriteDelayMs = ini.ReadInteger(section, "PostWriteDelayMs", 0);
        AutoPowerOn = ini.ReadBool(section, "AutoPowerOn");
        StartWithWindows = ini.ReadBool(section, "StartWithWindows");
        // A wildcard ListenAddress forces BindAllInterfaces on even when BindAll is 0, so the next
        // ToIni writes BindAll=1.
        BindAllInterfaces = ini.ReadBool(section, "BindAll") || IsWildcard(ListenAddress);
        PollMs = ini.ReadInteger(section, "PollMs", 500);
        TimeoutMs = ini.ReadInteger(section, "TimeoutMs", 4000);
    }

    /// <summary>
    /// Only exact text matches; surrounding spaces are not trimmed here.
    /// </summary>
    private static bool IsWildcard(string address) =>
        address == "0.0.0.0" || address == "::" || address == "*";

    /// <summary>
    /// Uses the same key names FromIni reads and writes the raw stored values, not the resolved
    /// ones.
    /// </summary>
    public void ToIni(SimpleIniFile ini, string section)
    {
        ini.WriteString(section, "RigType", RigTypeName);
        ini.WriteInteger(section, "HamlibModel", HamlibModelId);
        // The raw value is written, so an unset port is saved as 0 rather than 4532.
        ini.WriteInteger(section, "ListenPort", ListenPort);
        ini.WriteString(section, "ListenAddress", ListenAddress);
        ini.WriteInteger(section, "CivAddress", CivAddress);
        ini.WriteInteger(section, "Port", Port);
        if (!string.IsNullOrWhiteSpace(PortName))
        {
            ini.WriteString(section, "PortName", PortName);
        }
        ini.WriteInteger(section, "BaudRate", BaudRateIndex);
        ini.WriteInteger(section, "DataBits", DataBitsIndex);
        ini.WriteInteger(section, "Parity", ParityIndex);
        ini.WriteInteger(section, "StopBits", StopBitsIndex);
        ini.WriteInteger(section, "RtsMode", RtsMode);
        ini.WriteInteger(section, "DtrMode", DtrMode);
        ini.WriteString(section, "PttType", PttType);
        ini.WriteInteger(section, "Retry", Retry);
        ini.WriteInteger(section, "WriteDelayMs", WriteDelayMs);
        ini.WriteInteger(section, "PostWriteDelayMs", PostWriteDelayMs);
        ini.WriteBool(section, "AutoPowerOn", AutoPowerOn);
        ini.WriteBool(section, "StartWithWindows", StartWithWindows);
        ini.WriteBool(section, "BindAll", BindAllInterfaces);
        ini.WriteInteger(section, "PollMs", PollMs);
        ini.WriteInteger(section, "TimeoutMs", TimeoutMs);
    }

    /// <summary>
    /// A rate missing from the table maps to index 6 (9600); for example, 4800 gives 5 and 31250
    /// gives 6.
    /// </summary>
    public static int BaudToIndex(int baud)
    {
        var index = Array.IndexOf(BaudRates, baud);
        return index < 0 ? 6 : index;
    }

    /// <summary>
    /// An index outside the table gives 9600; for example, 14 gives 256000 and 15 gives 9600.
    /// </summary>
    public static int IndexToBaud(int index) =>
        index >= 0 && index < BaudRates.Length ? BaudRates[index] : 9600;
}
