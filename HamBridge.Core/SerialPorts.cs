/*
 * Lists the serial port names the system reports, sorted by the number embedded in each name, and
 * maps a numeric port index to a platform device name. ListPreferring builds on List, and
 * ExtractComNumber provides List's sort key.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;

namespace HamBridge.Core;

/// <summary>Available serial/USB-serial port names for settings and validation.</summary>
public static class SerialPorts
{
    public static IReadOnlyList<string> List()
    {
        try
        {
            // Zero-padding the number makes COM2 sort before COM10.
            return SerialPort.GetPortNames()
                .OrderBy(NameOrder)
                .ToList();
        }
        catch
        {
            // Any enumeration failure yields an empty list instead of an exception.
            return Array.Empty<string>();
        }
    }

    /// <summary>Enumerated ports, plus the saved name if it is not currently enumerated.</summary>
    public static IReadOnlyList<string> ListPreferring(string? current)
    {
        var list = List().ToList();
        if (string.IsNullOrWhiteSpace(current))
        {
            return list;
        }
        if (list.Any(p => string.Equals(p, current, StringComparison.OrdinalIgnoreCase)))
        {
            return list;
        }
        // A saved port that is not present is placed first.
        list.Insert(0, current);
        return list;
    }

    /// <summary>Platform default: Windows -> COM{n}; otherwise /dev/ttyUSB{n-1}.</summary>
    public static string FromComNumber(int port)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return port > 0 ? $"COM{port}" : "COM1";
        }

        // Port n maps to ttyUSB n-1, so Port 1 gives /dev/ttyUSB0; zero or negative gives the
        // first device.
        return port > 0 ? $"/dev/ttyUSB{port - 1}" : "/dev/ttyUSB0";
    }

    public static int ExtractComNumber(string name)
    {
        // All digits are joined: "COM13" gives 13. No digits, or a number too large for an int,
        // gives 0.
        var digits = new string(name.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var value) ? value : 0;
    }

    private static string NameOrder(string name)
    {
        var number = ExtractComNumber(name);
        return number > 0 ? $"COM{number:D4}" : name;
    }
}
