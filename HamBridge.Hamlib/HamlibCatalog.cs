using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HamBridge.Core;

namespace HamBridge.Hamlib;

/// <summary>The rig models that rigctld knows, and the choice of one from the saved settings.</summary>
public static class HamlibCatalog
{
    /// <summary>Runs "rigctld -l" and reads its table.</summary>
    public static IReadOnlyList<HamlibModel> Load(HamlibInstall install)
    {
        using var process = Process.Start(RigctldHost.StartInfo(install, new[] { "-l" }))!;
        process.BeginErrorReadLine();
        var listing = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return Parse(listing);
    }

    /// <summary>
    /// HamlibModelId when positive, else RigTypeName by display name (any case). With an empty list
    /// (no Hamlib) a positive id still gives a model, named by the saved RigTypeName.
    /// </summary>
    public static HamlibModel? Resolve(IReadOnlyList<HamlibModel> models, RigSettings settings)
    {
        if (settings.HamlibModelId > 0)
        {
            var byId = models.FirstOrDefault(m => m.Id == settings.HamlibModelId);
            if (byId != null)
            {
                return byId;
            }

            if (models.Count == 0)
            {
                return new HamlibModel(settings.HamlibModelId, settings.RigTypeName);
            }
        }

        return models.FirstOrDefault(m => m.DisplayName.Equals(settings.RigTypeName.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Hamlib's own dummy and network models (ids below 1000) need no serial port.</summary>
    public static bool NeedsSerialPort(HamlibModel model) => model.Id >= 1000;

    /// <summary>Column positions come from the header line, since names hold spaces.</summary>
    private static IReadOnlyList<HamlibModel> Parse(string listing)
    {
        var models = new List<HamlibModel>();
        int mfg = -1, model = -1, version = -1;
        foreach (var line in listing.Split('\n'))
        {
            if (mfg < 0)
            {
                if (line.Contains("Mfg") && line.Contains("Model") && line.Contains("Version"))
                {
                    mfg = line.IndexOf("Mfg", StringComparison.Ordinal);
                    model = line.IndexOf("Model", StringComparison.Ordinal);
                    version = line.IndexOf("Version", StringComparison.Ordinal);
                }

                continue;
            }

            if (line.Length > version && int.TryParse(line[..mfg], out var id))
            {
                models.Add(new HamlibModel(id, line[mfg..model].Trim() + " " + line[model..version].Trim()));
            }
        }

        return models;
    }
}
