using AccelerationAbsorbers.Contracts;
using KSA;

namespace AccelerationAbsorbers;

/// <summary>
/// Cross-assembly G-force data provider implementing <see cref="IGForceDataProvider"/>.
/// </summary>
public sealed class GForceDataProvider : IGForceDataProvider
{
    /// <summary>
    /// Reads the vehicle's latest published telemetry; false when there is none or it went stale.
    /// </summary>
    public bool TryGetSnapshot(Vehicle vehicle, out VehicleGForceSnapshot snapshot)
    {
        if (!AbsorberTelemetry.TryGetEntry(vehicle, out VehicleAbsorberTelemetry entry))
        {
            snapshot = default;
            return false;
        }

        snapshot = new VehicleGForceSnapshot(entry.VehicleId, entry.RawG, entry.EffectiveG, entry.AbsorbedFraction,
            entry.TotalCapacityG, entry.TotalPowerW, entry.ActiveModuleCount);
        return true;
    }
}
