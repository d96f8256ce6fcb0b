/*
 * Immutable value that bundles one vehicle's g-force vectors and absorber totals, all set once
 * through the constructor.
 */
using Brutal.Numerics;

namespace AccelerationAbsorbers.Contracts;

public readonly struct VehicleGForceSnapshot
{
    /// <summary>
    /// Stores every argument unchanged with no validation, so a null id or an out-of-range fraction
    /// is kept as given.
    /// </summary>
    public VehicleGForceSnapshot(
        string vehicleId,
        double3 rawG,
        double3 effectiveG,
        double absorbedFraction,
        double totalCapacityG,
        double totalPowerW,
        int activeModuleCount)
    {
        VehicleId = vehicleId;
        RawG = rawG;
        EffectiveG = effectiveG;
        AbsorbedFraction = absorbedFraction;
        TotalCapacityG = totalCapacityG;
        TotalPowerW = totalPowerW;
        ActiveModuleCount = activeModuleCount;
    }

    public string VehicleId { get; }
    /// <summary>
    /// double3 holds three components, so both g readings are vectors while the remaining figures
    /// are scalars.
    /// </summary>
    public double3 RawG { get; }
    public double3 EffectiveG { get; }
    public double AbsorbedFraction { get; }
    public double TotalCapacityG { get; }
    public double TotalPowerW { get; }
    public int ActiveModuleCount { get; }
}
