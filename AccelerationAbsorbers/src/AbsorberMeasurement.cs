/*
 * Removes the share of measured acceleration that active absorbers command, then records how the
 * absorption splits across modules. It finds the absorber updater and sums CommandedAbsorptionG
 * over active modules. That sum is capped at the measured G, the body acceleration is scaled down
 * by the absorbed fraction, and each module gets a share in proportion to its command. Results go
 * into the new module states and the global state, TotalDeliverableG is handed to ThrottleBonusG
 * for this flight computer, and a snapshot with one row per module is published. It exits without
 * writing anything when there is no updater, no module or a non-finite G.
 */
using System;
using Brutal.Numerics;
using KSA;

namespace AccelerationAbsorbers;

/// <summary>
/// Computes absorbed G and removes it from the vehicle's body-frame acceleration before the step's
/// kinematic measurements are ingested.
/// </summary>
internal static class AbsorberMeasurement
{
    private const double StandardGravity = 9.80665;

    public static void Apply(VehicleUpdateState vehicleState, ref KinematicMeasurements measurements,
        UniverseTime now)
    {
        ModuleStateUpdaters updaters = vehicleState.UpdateData.Updaters;
        if (!updaters.TryGetTypeStateUpdater<AccelerationAbsorber, AccelerationAbsorberState,
                AccelerationAbsorberGlobalState, EmptyStruct>(out var absorberUpdater))
            return;

        ReadOnlySpan<AccelerationAbsorber> modules = absorberUpdater.Modules;
        int count = modules.Length;
        if (count == 0) return;

        Span<AccelerationAbsorberState> newStates = absorberUpdater.GetNewStates();
        double3 acceleration = measurements.AccelerationBody;
        // Magnitude in units of standard gravity, e.g. 29.42 m/s² gives 3 g. NaN or infinity
        // aborts before any state or measurement is touched.
        double totalG = acceleration.Length() / StandardGravity;
        if (!double.IsFinite(totalG)) return;

        double commandedTotal = 0d;
        for (int i = 0; i < count; i++)
        {
            ref readonly AccelerationAbsorberState st = ref newStates[modules[i].StatesIdx];
            if (st.Active) commandedTotal += st.CommandedAbsorptionG;
        }

        // Absorption never exceeds measured G, so the remaining acceleration is never reversed.
        // Commanding 5 g against 3 g measured absorbs 3 g, fraction 1, leaving zero acceleration.
        double absorbedTotal = Math.Min(commandedTotal, totalG);
        // Below 1e-9 g the fraction is forced to 0 rather than dividing by a near-zero magnitude.
        double fraction = totalG > 1e-9 ? absorbedTotal / totalG : 0d;

        // Scaling keeps the direction and shrinks the length: 3 g with 1 g absorbed gives fraction
        // 1/3, so the vector is multiplied by 2/3.
        if (fraction > 0d)
            measurements.AccelerationBody = acceleration * (1d - fraction);

        var rows = new AbsorberModuleRow[count];
        double maxGLoadSum = 0d;
        double totalPowerW = 0d;
        int activeModuleCount = 0;

        for (int i = 0; i < count; i++)
        {
            ref AccelerationAbsorberState st = ref newStates[modules[i].StatesIdx];
            AccelerationAbsorber module = modules[i];

            double commanded = st.Active ? st.CommandedAbsorptionG : 0d;
            st.LastRawG = totalG;
            st.LastRawGSimSeconds = now;
            // Proportional split: modules commanding 2 g and 1 g with 1.5 g absorbed get 1 g and
            // 0.5 g. Inactive modules count as 0 and get nothing.
            st.AbsorbedGThisStep = commandedTotal > 0d ? absorbedTotal * commanded / commandedTotal : 0d;

            maxGLoadSum += module.GLoadLimit;
            totalPowerW += st.ConsumedWatts.Value();
            if (st.Active)
                ++activeModuleCount;

            // CurrentlyPowerLimited is set when the target exceeds the commanded G by more than a
            // 1e-6 g tolerance.
            rows[i] = new AbsorberModuleRow
            {
                Label = module.Parent.DisplayName,
                Enabled = module.Enabled,
                Active = st.Active,
                PowerLimited = st.PowerLimited,
                CurrentlyPowerLimited = st.TargetAbsorptionG > st.CommandedAbsorptionG + 1e-6,
                ConsumedWatts = st.ConsumedWatts.Value(),
                CommandedG = st.CommandedAbsorptionG,
                AbsorbedG = st.AbsorbedGThisStep,
                MaxGLoad = module.GLoadLimit,
                MaxPowerW = module.MaxPower.Value(),
                Module = module
            };
        }

        ref AccelerationAbsorberGlobalState global = ref absorberUpdater.GlobalState;
        // RawG uses the acceleration captured before scaling, and EffectiveG reads the scaled
        // value back, both converted to g.
        global.RawG = acceleration * (1d / StandardGravity);
        global.EffectiveG = measurements.AccelerationBody * (1d / StandardGravity);
        global.AbsorbedG = absorbedTotal;
        global.AbsorbedFraction = fraction;
        global.LastIngestSimSeconds = now;

        ThrottleBonusG.Set(vehicleState.FlightComputer, global.TotalDeliverableG);

        AbsorberTelemetry.Publish(vehicleState.ReadOnlyVehicle, now, global.RawG, global.EffectiveG,
            absorbedTotal, fraction, maxGLoadSum, global.TotalDeliverableG, totalPowerW,
            activeModuleCount, rows);
    }
}
