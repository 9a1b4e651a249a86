// BooleansModule — a stand-in for the solid boolean library (the native CSG engine the desktop host
// hands in), which is not in this repository: a module that serves ISolidBooleans to the jobs that
// cut openings, trims and holes (see SolidBooleans.cs).

using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Booleans;

/// <summary>The boolean library's stand-in as a module: it registers one service.</summary>
public sealed class BooleansModule : IZensarenModule
{
    public string Id => "booleans";
    public string Name => "Booleans";

    public void Register(IModuleRegistry r) => r.Service<ISolidBooleans>(new SolidBooleans());
}
