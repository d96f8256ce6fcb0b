using System.Runtime.CompilerServices;
using KSA;

namespace AccelerationAbsorbers;

/// <summary>
/// Carries the absorbed G-load bonus for the next G-load throttle solve, per flight computer.
/// </summary>
internal static class ThrottleBonusG
{
    /// <summary>
    /// Weak keys, so an entry never keeps a flight computer alive and disappears with it.
    /// </summary>
    private static readonly ConditionalWeakTable<FlightComputer, BonusHolder> s_bonusG = new();

    public static void Set(FlightComputer flightComputer, double bonusG) =>
        s_bonusG.GetValue(flightComputer, static _ => new BonusHolder()).Value = bonusG;

    /// <summary>
    /// Returns false until the first measurement sets a bonus; the throttle patch then leaves
    /// MaxGLoad untouched.
    /// </summary>
    public static bool TryGet(FlightComputer flightComputer, out double bonusG)
    {
        if (s_bonusG.TryGetValue(flightComputer, out BonusHolder? holder))
        {
            bonusG = holder.Value;
            return true;
        }

        bonusG = 0d;
        return false;
    }

    /// <summary>
    /// A reference holder lets Set overwrite the value in place.
    /// </summary>
    private sealed class BonusHolder
    {
        public double Value;
    }
}
