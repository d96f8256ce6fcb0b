/*
 * Try-pattern lookup: a bool result plus the snapshot as an out value.
 */
using KSA;

namespace AccelerationAbsorbers.Contracts;

public interface IGForceDataProvider
{
    bool TryGetSnapshot(Vehicle vehicle, out VehicleGForceSnapshot snapshot);
}
