using System.Collections.Concurrent;
using System.Collections.Generic;
using Brutal.Numerics;
using KSA;

namespace AccelerationAbsorbers;

/// <summary>
/// Process-wide snapshot store used by HUD/telemetry readers to read live absorber state per vehicle.
/// </summary>
/// <remarks>
/// Stale entries are pruned after <see cref="StaleSeconds"/> of sim time has passed since the last publish
/// anywhere, using the freshest <see cref="VehicleAbsorberTelemetry.SimTimeSeconds"/> in the store as the clock.
/// </remarks>
internal static class AbsorberTelemetry
{
    /// <summary>
    /// Window is in sim seconds. With the freshest entry at 100 s, an entry at 65 s lags 35 s and
    /// is dropped, while one at 70 s lags exactly 30 s and is kept.
    /// </summary>
    private const double StaleSeconds = 30.0;

    /// <summary>
    /// Keyed by the Vehicle instance. Publish overwrites the vehicle's entry, so each vehicle has
    /// at most one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<Vehicle, VehicleAbsorberTelemetry> s_entries =
        new ConcurrentDictionary<Vehicle, VehicleAbsorberTelemetry>();

    /// <summary>
    /// Publishes a snapshot for <paramref name="vehicle"/>, replacing any earlier one.
    /// </summary>
    public static void Publish(
        Vehicle vehicle,
        UniverseTime simTime,
        double3 rawG,
        double3 effectiveG,
        double absorbedG,
        double absorbedFraction,
        double totalCapacityG,
        double totalDeliverableG,
        double totalPowerW,
        int activeModuleCount,
        AbsorberModuleRow[] modules) =>
        s_entries[vehicle] = new VehicleAbsorberTelemetry(
            vehicle.Id,
            simTime.Seconds(),
            rawG,
            effectiveG,
            absorbedG,
            absorbedFraction,
            totalCapacityG,
            totalDeliverableG,
            totalPowerW,
            activeModuleCount,
            modules);

    /// <summary>
    /// Looks up the latest snapshot for <paramref name="vehicle"/>. Returns <c>false</c> if the vehicle has no
    /// published snapshot or it fell outside the stale window.
    /// </summary>
    public static bool TryGetEntry(Vehicle vehicle, out VehicleAbsorberTelemetry entry)
    {
        // Pruning runs only on reads. Publishing never drops entries, so the store can grow until
        // something reads it.
        PruneStaleEntries();
        return s_entries.TryGetValue(vehicle, out entry);
    }

    /// <summary>Drops entries whose sim-time stamp lags the latest publish by more than <see cref="StaleSeconds"/>.</summary>
    private static void PruneStaleEntries()
    {
        // An empty store leaves this at MinValue, but then there are no entries left to compare.
        double latest = double.MinValue;
        foreach (VehicleAbsorberTelemetry entry in s_entries.Values)
        {
            if (entry.SimTimeSeconds > latest)
            {
                latest = entry.SimTimeSeconds;
            }
        }

        // ConcurrentDictionary allows removal while it is being enumerated, so TryRemove inside
        // this loop does not throw.
        foreach (KeyValuePair<Vehicle, VehicleAbsorberTelemetry> pair in s_entries)
        {
            // The clock is the newest stamp in the store, not the current sim time. If no vehicle
            // publishes, nothing ages out.
            if (latest - pair.Value.SimTimeSeconds > StaleSeconds)
            {
                s_entries.TryRemove(pair.Key, out _);
            }
        }
    }
}
