/*
 * Read-only per-vehicle snapshot of absorber data for the HUD. It holds the raw and experienced G
 * vectors, absorbed G and fraction, capacity, deliverable and power totals, the active module
 * count and one row per module. Every value is set once in the constructor. The Modules array is
 * stored as given, so its contents can still be changed by whoever holds it.
 */
using Brutal.Numerics;

namespace AccelerationAbsorbers;

/// <summary>
/// Immutable per-vehicle snapshot of absorber state from the previous physics ingest, for HUD display.
/// </summary>
internal sealed class VehicleAbsorberTelemetry
{
    public VehicleAbsorberTelemetry(string vehicleId, double simTimeSeconds, double3 rawG, double3 effectiveG,
        double absorbedG, double absorbedFraction, double totalCapacityG, double totalDeliverableG,
        double totalPowerW, int activeModuleCount, AbsorberModuleRow[] modules)
    {
        VehicleId = vehicleId;
        SimTimeSeconds = simTimeSeconds;
        RawG = rawG;
        EffectiveG = effectiveG;
        AbsorbedG = absorbedG;
        AbsorbedFraction = absorbedFraction;
        TotalCapacityG = totalCapacityG;
        TotalDeliverableG = totalDeliverableG;
        TotalPowerW = totalPowerW;
        ActiveModuleCount = activeModuleCount;
        Modules = modules;
    }

    public string VehicleId { get; }
    public double SimTimeSeconds { get; }
    /// <summary>
    /// Vectors in units of g. The dashboard shows their lengths and the raw G axes.
    /// </summary>
    public double3 RawG { get; }
    public double3 EffectiveG { get; }
    public double AbsorbedG { get; }
    public double AbsorbedFraction { get; }
    public double TotalCapacityG { get; }
    public double TotalDeliverableG { get; }
    public double TotalPowerW { get; }
    public int ActiveModuleCount { get; }
    public AbsorberModuleRow[] Modules { get; }
}
