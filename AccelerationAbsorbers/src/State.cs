using Brutal.Numerics;
using KSA;

namespace AccelerationAbsorbers;

/// <summary>
/// Per-vehicle aggregate of acceleration absorber state.
/// </summary>
public struct AccelerationAbsorberGlobalState
{
    /// <summary>Sim time of the last shared ingest pass.</summary>
    public UniverseTime LastIngestSimSeconds;

    /// <summary>Summed structural capacity across absorbers, in g.</summary>
    public double TotalCapacityG;

    /// <summary>Summed deliverable absorption across absorbers, in g.</summary>
    public double TotalDeliverableG;

    /// <summary>Summed commanded absorption across absorbers, in g.</summary>
    public double TotalCommandedG;

    /// <summary>Summed electrical draw across absorbers, in watts.</summary>
    public double TotalPowerW;

    /// <summary>Count of active absorbers.</summary>
    public int ActiveModuleCount;

    /// <summary>Raw acceleration vector measured before any absorption.</summary>
    public double3 RawG;

    /// <summary>Total delivered absorption magnitude.</summary>
    public double AbsorbedG;

    /// <summary>Fraction of the commanded absorption that was delivered.</summary>
    public double AbsorbedFraction;

    /// <summary>Net acceleration vector after absorption.</summary>
    public double3 EffectiveG;
}

/// <summary>
/// Per-vehicle state for a single <see cref="AccelerationAbsorber"/> module.
/// </summary>
public struct AccelerationAbsorberState
{
    /// <summary>True when the module is currently driven.</summary>
    public bool Active;

    /// <summary>True when the commanded target was limited by the power envelope.</summary>
    public bool PowerLimited;

    /// <summary>Instantaneous electrical draw, in watts.</summary>
    public Watts ConsumedWatts;

    /// <summary>Commanded absorption before power limiting, in g.</summary>
    public double CommandedAbsorptionG;

    /// <summary>Target absorption actually used, in g.</summary>
    public double TargetAbsorptionG;

    /// <summary>Absorption magnitude this module delivered on the last physics step, in g units.</summary>
    public double AbsorbedGThisStep;

    /// <summary>Raw acceleration recorded at the most recent ingest, in g.</summary>
    public double LastRawG;

    /// <summary>Sim time at which <see cref="LastRawG"/> was recorded.</summary>
    public UniverseTime LastRawGSimSeconds;
}
