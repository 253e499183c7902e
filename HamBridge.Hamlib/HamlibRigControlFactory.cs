using System;
using System.Collections.Generic;
using HamBridge.Core;

namespace HamBridge.Hamlib;

/// <summary>Creates Hamlib sessions; the install is found and the model catalog loaded once.</summary>
public sealed class HamlibRigControlFactory : IRigControlFactory
{
    private readonly HamlibInstall? _install = HamlibInstall.Find();
    private readonly IReadOnlyList<HamlibModel> _models;

    public HamlibRigControlFactory()
    {
        _models = _install == null ? Array.Empty<HamlibModel>() : HamlibCatalog.Load(_install);
    }

    public IRigControl Create(int number, EngineLog log) => new HamlibRigSession(number, log, _install, _models);
}
