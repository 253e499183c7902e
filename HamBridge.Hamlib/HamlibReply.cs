/*
 * Splits the text lines of one rigctld reply into a result code and body lines, then looks up
 * "Label: value" entries in that body. Parse builds the reply, and the indexer and GetInt64 search
 * the kept lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace HamBridge.Hamlib;

public sealed class HamlibReply
{
    public int Code { get; init; }

    public IReadOnlyList<string> Lines { get; init; } = Array.Empty<string>();

    public bool Ok => Code == 0;

    public string? this[string label]
    {
        get
        {
            // A label given with or without trailing colons builds the same key, so "Frequency"
            // and "Frequency:" both match "Frequency:".
            var key = label.TrimEnd(':') + ":";
            foreach (var line in Lines)
            {
                var trimmed = line.Trim();
                if (trimmed.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed[key.Length..].Trim();
                }
            }

            return null;
        }
    }

    public long? GetInt64(string label)
    {
        var raw = this[label];
        // NumberStyles.Float accepts "14074000.000000", but a nonzero fraction makes the parse
        // fail and gives null.
        return raw == null ? null : long.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    public static HamlibReply Parse(IEnumerable<string> lines)
    {
        var body = new List<string>();
        var code = 0;
        foreach (var line in lines)
        {
            if (line.StartsWith("RPRT ", StringComparison.Ordinal))
            {
                // If TryParse fails, code becomes 0. With several RPRT lines the last one wins,
                // and a reply with none keeps code 0, so Ok is true.
                int.TryParse(line.AsSpan(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out code);
                continue;
            }

            body.Add(line);
        }

        return new HamlibReply { Code = code, Lines = body };
    }
}
