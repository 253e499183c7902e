namespace HamBridge.Hamlib;

/// <summary>One rig model as rigctld lists it; DisplayName is manufacturer and model, e.g. "Icom IC-7300".</summary>
public sealed record HamlibModel(int Id, string DisplayName);
