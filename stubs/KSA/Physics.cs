// Stand-in for the game: sim time, steps, the flight computer and the physics bubble's
// measurement of what a vehicle feels.
using System.Runtime.CompilerServices;
using Brutal.Numerics;

namespace KSA;

public readonly struct UniverseTime(double seconds)
{
    private readonly double _seconds = seconds;

    public double Seconds() => _seconds;

    public static UniverseTime operator +(UniverseTime time, double seconds) => new(time._seconds + seconds);
    public static bool operator <(UniverseTime a, UniverseTime b) => a._seconds < b._seconds;
    public static bool operator >(UniverseTime a, UniverseTime b) => a._seconds > b._seconds;
    public static bool operator <=(UniverseTime a, UniverseTime b) => a._seconds <= b._seconds;
    public static bool operator >=(UniverseTime a, UniverseTime b) => a._seconds >= b._seconds;
}

public readonly struct SimStep(UniverseTime previousTime, UniverseTime nextTime)
{
    public UniverseTime PreviousTime { get; } = previousTime;
    public UniverseTime NextTime { get; } = nextTime;
    public double DeltaTime => NextTime.Seconds() - PreviousTime.Seconds();
}

public struct KinematicMeasurements
{
    /// <summary>Acceleration in the body frame, in m/s².</summary>
    public double3 AccelerationBody;
}

public struct ModuleUpdateContext
{
    public SimStep Step;
    public ModuleStateList States;
    public ModuleList Modules;
    public ModuleStateUpdaters Updaters;
    public double4x4 Ctrl2Body;
}

public sealed class FlightComputer
{
    /// <summary>The g load the throttle may reach.</summary>
    public float MaxGLoad;
    public double4x4 Ctrl2Asmb;

    /// <summary>The g limit that the throttle solve allows: 90% of <see cref="MaxGLoad"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float SolveGLoadThrottleCap() => 0.9f * MaxGLoad;
}

public struct VehicleOrigin
{
    public UniverseTime Time;
}

public sealed class VehicleUpdateData(ModuleStateUpdaters updaters)
{
    public ModuleStateUpdaters Updaters { get; } = updaters;
}

public sealed class VehicleUpdateState(Vehicle vehicle)
{
    public Vehicle ReadOnlyVehicle { get; } = vehicle;
    public FlightComputer FlightComputer { get; } = new();
    public VehicleUpdateData UpdateData { get; } = new(new ModuleStateUpdaters(vehicle.Parts.States));
    public VehicleOrigin Origin;

    /// <summary>The body acceleration the vehicle felt on the last ingested step, in m/s².</summary>
    public double3 FeltAcceleration;

    public ModuleStateList GetReadOnlyStates() => ReadOnlyVehicle.Parts.States;

    /// <summary>The game's own module update: the vehicle's state moves to the step's end.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateModules(SimStep step) => Origin.Time = step.NextTime;
}

public static class PhysicsBubble
{
    public const double StandardGravity = 9.80665;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void IngestStepKinematicMeasurements(VehicleUpdateState vehicleState,
        ref KinematicMeasurements stepKinematicMeasurements) =>
        vehicleState.FeltAcceleration = stepKinematicMeasurements.AccelerationBody;

    /// <summary>Measures a vehicle resting on the ground: it feels 1 g upwards.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplySingleSurfaceMotion(UniverseTime nextTime, VehicleUpdateState vehicleState,
        ref KinematicMeasurements kinematicMeasurements) =>
        kinematicMeasurements.AccelerationBody = new double3(0d, 0d, StandardGravity);
}
