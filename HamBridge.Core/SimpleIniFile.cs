/*
 * Parses INI text into named sections of key/value strings and writes them back out. Lookups of
 * both sections and keys ignore case. Typed reads parse the stored string and return the caller's
 * default on a missing or bad value. Writes create sections on demand. Save rebuilds the whole
 * file from memory, so comments, blank lines and key lines placed before the first section are not
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace HamBridge.Core;

/// <summary>
/// Minimal INI reader/writer: sections in [Brackets], "key=value",
/// ';' or '#' comment lines, booleans as 0/1.
/// </summary>
public sealed class SimpleIniFile
{
    private readonly Dictionary<string, Dictionary<string, string>> _sections =
        new(StringComparer.OrdinalIgnoreCase);

    public static SimpleIniFile Load(string path) => Parse(File.ReadAllText(path));

    public static SimpleIniFile Parse(string text)
    {
        var ini = new SimpleIniFile();
        Dictionary<string, string>? current = null;

        using var reader = new StringReader(text);
        // Comments are recognised only at the start of a trimmed line, so a ';' after a value
        // stays part of that value.
        while (reader.ReadLine() is { } raw)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';')
            {
                continue;
            }

            if (line[0] == '[' && line.Contains(']'))
            {
                // Text after ']' is ignored. A repeated header reuses the existing section, so a
                // later duplicate key overwrites the earlier one.
                var name = line[1..line.IndexOf(']')].Trim();
                if (!ini._sections.TryGetValue(name, out current))
                {
                    current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    ini._sections[name] = current;
                }
                continue;
            }

            // Key lines before the first section header are dropped.
            if (current == null)
            {
                continue;
            }

            var eq = line.IndexOf('=');
            // Lines starting with '=' or lacking one are skipped; only the first '=' splits, so
            // "a=b=c" gives key a with value "b=c".
            if (eq > 0)
            {
                current[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        return ini;
    }

    public IEnumerable<string> Sections => _sections.Keys;

    public IEnumerable<string> Keys(string section) =>
        _sections.TryGetValue(section, out var values) ? values.Keys : Array.Empty<string>();

    public string ReadString(string section, string key, string defaultValue = "") =>
        _sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value)
            ? value
            : defaultValue;

    /// <summary>
    /// Parses with the invariant culture; "0x10" or a missing key returns the default.
    /// </summary>
    public int ReadInteger(string section, string key, int defaultValue = 0) =>
        int.TryParse(ReadString(section, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v
            : defaultValue;

    /// <summary>Nonzero integers read as true; "true"/"false" are accepted as well.</summary>
    public bool ReadBool(string section, string key, bool defaultValue = false)
    {
        var raw = ReadString(section, key);
        if (string.IsNullOrEmpty(raw))
        {
            return defaultValue;
        }

        // Any nonzero integer is true, so "2" reads as true; text that is neither an integer nor a
        // boolean, such as "yes", returns the default.
        if (int.TryParse(raw, out var n))
        {
            return n != 0;
        }

        return bool.TryParse(raw, out var b) ? b : defaultValue;
    }

    public void WriteString(string section, string key, string value)
    {
        if (!_sections.TryGetValue(section, out var values))
        {
            values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _sections[section] = values;
        }

        values[key] = value;
    }

    public void WriteInteger(string section, string key, int value) =>
        WriteString(section, key, value.ToString(CultureInfo.InvariantCulture));

    public void WriteBool(string section, string key, bool value) =>
        WriteString(section, key, value ? "1" : "0");

    public void Save(string path)
    {
        var sb = new StringBuilder();
        // Each section ends with a blank line; keys are written as key=value with no spaces.
        foreach (var (name, values) in _sections)
        {
            sb.Append('[').Append(name).AppendLine("]");
            foreach (var (key, value) in values)
            {
                sb.Append(key).Append('=').AppendLine(value);
            }
            sb.AppendLine();
        }

        var directory = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so nothing is created.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        File.WriteAllText(path, sb.ToString());
    }
}
