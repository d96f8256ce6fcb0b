/*
 * Holds one absorber module's flags, power draw and g-load figures as a value row, carried in the
 * module array that AbsorberTelemetry.Publish stores per vehicle.
 */
namespace AccelerationAbsorbers;

/// <summary>Per-module row of a published absorber telemetry snapshot.</summary>
internal struct AbsorberModuleRow
{
    public string Label;
    public bool Enabled;
    public bool Active;
    public bool PowerLimited;
    public bool CurrentlyPowerLimited;
    public double ConsumedWatts;
    public double CommandedG;
    public double AbsorbedG;
    public double MaxGLoad;
    public double MaxPowerW;
    public AccelerationAbsorber Module;
}
