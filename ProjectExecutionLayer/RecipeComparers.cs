using System.Runtime.CompilerServices;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin;

/// <summary>
/// A recipe's device types are the same when they are the same record (RecipeDeviceTypeId).
/// </summary>
public class RecipeDeviceTypeComparer : IEqualityComparer<RecipeDeviceType>
{
    public bool Equals(RecipeDeviceType x, RecipeDeviceType y) =>
        ReferenceEquals(x, y) || (x != null && y != null && x.RecipeDeviceTypeId == y.RecipeDeviceTypeId);

    public int GetHashCode(RecipeDeviceType obj) => obj?.RecipeDeviceTypeId ?? 0;
}

/// <summary>
/// Step values are the same recipe variable when they name the same variable (letter case aside),
/// so each variable is set once for all the steps that use it.
/// </summary>
public class RecipeStepPropertyComparer : IEqualityComparer<RecipeStepPropertyValue>
{
    public bool Equals(RecipeStepPropertyValue x, RecipeStepPropertyValue y) =>
        ReferenceEquals(x, y) || (x != null && y != null && string.Equals(x.Variable, y.Variable, StringComparison.OrdinalIgnoreCase));

    public int GetHashCode(RecipeStepPropertyValue obj) => obj?.Variable == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Variable);
}

/// <summary>
/// Devices are the same when they are the same object or carry the same database DeviceId.
/// </summary>
public class RecipeDeviceComparer : IEqualityComparer<IDeviceBase>
{
    public bool Equals(IDeviceBase x, IDeviceBase y) =>
        ReferenceEquals(x, y) || (x?.DeviceId != null && x.DeviceId == y?.DeviceId);

    public int GetHashCode(IDeviceBase obj) => obj == null ? 0 : obj.DeviceId ?? RuntimeHelpers.GetHashCode(obj);
}
