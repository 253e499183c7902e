/*
 * Loads the settings file and starts one Hamlib rig session per [RigN] section, printing status
 * and parameter changes to the console. On Enter or Ctrl+C it disposes every session and writes
 * their settings back to the same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using HamBridge.Core;
using HamBridge.Hamlib;

// HamBridge: runs every [RigN] section of the settings file as one rig behind its own rigctld.
// Usage: HamBridge [path to settings.ini] [--hidden]
var hidden = args.Contains("--hidden");
// The first argument that is not --hidden is the settings path; without one, settings.ini in the
// working folder is used.
var path = Path.GetFullPath(args.FirstOrDefault(a => a != "--hidden") ?? "settings.ini");
if (!File.Exists(path))
{
    Console.Error.WriteLine($"Settings file not found: {path}");
    return 1;
}

var ini = SimpleIniFile.Load(path);
var folder = Path.GetDirectoryName(path)!;
var factory = new HamlibRigControlFactory();
var rigs = new List<(IRigControl Rig, RigSettings Settings, string Section)>();
// At most nine digits keep int.Parse within range, Rig0 is dropped, and sorting is numeric, so
// Rig2 comes before Rig10.
var sections = ini.Sections
    .Select(s => (Section: s, Match: Regex.Match(s, @"^Rig(\d{1,9})$", RegexOptions.IgnoreCase)))
    .Where(s => s.Match.Success)
    .Select(s => (s.Section, Number: int.Parse(s.Match.Groups[1].Value)))
    .Where(s => s.Number > 0)
    .OrderBy(s => s.Number)
    .ToList();
foreach (var (section, n) in sections)
{
    var settings = new RigSettings();
    settings.FromIni(ini, section);
    // Session numbers are zero-based, so section Rig3 gets number 2 and writes rig3.log beside the
    // settings file.
    var rig = factory.Create(n - 1, new EngineLog(Path.Combine(folder, $"rig{n}.log")));
    rig.SettingsVisible = SettingsWindowPolicy.ShowSettingsAtLaunch(hidden);
    rig.StatusChanged += (_, _) =>
    {
        Console.WriteLine($"RIG{n} status: {rig.Status} - {rig.StatusText}");
        if (rig.Status == RigStatus.Online)
        {
            Console.WriteLine($"RIG{n} probe: {rig.Probe().Text} (client {rig.ClientEndpoint})");
        }
    };
    rig.ParamsChanged += (_, bits) =>
        Console.WriteLine($"RIG{n} changed: {(RigParamBits)bits}  freq {rig.Freq}  mode {rig.Mode}");
    rigs.Add((rig, settings, section));
    // Handlers are attached before Apply, so status changes raised while applying are printed too.
    rig.Apply(settings);
}

Console.WriteLine($"{rigs.Count} rig(s) running. Press Enter or Ctrl+C to stop.");
using var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    // Cancelling keeps the process alive so the shutdown below still runs.
    e.Cancel = true;
    done.Set();
};
new Thread(() =>
{
    Console.In.ReadLine();
    done.Set();
}) { IsBackground = true }.Start();
done.Wait();

foreach (var (rig, settings, section) in rigs)
{
    rig.Dispose();
    settings.ToIni(ini, section);
}

ini.Save(path);
Console.WriteLine("Stopped; settings saved.");
return 0;
