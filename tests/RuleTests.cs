/*
 * Checks the rules behind the jobs on small ships stepped at fixed g: the power cap, status when
 * power is missing or disabled, and the random command delay. It uses the same shared game helpers
 * and the same ControlledVehicle static as JobTests.
 */
using KSA;
using static AccelerationAbsorbers.Tests.Game;

namespace AccelerationAbsorbers.Tests;

/// <summary>The rules that the jobs rest on: the power envelope, module status and the delay queue.</summary>
public class RuleTests
{
    [Fact]
    public void PowerCapLimitsTheCommand_NoChargeOrDisabledMakesAModuleInactive()
    {
        object mod = NewMod(out _);
        var capped = new Ship(Absorber(maxPower: 1100d));
        KSA.Program.ControlledVehicle = capped.Vehicle;
        for (int i = 0; i < 10; i++) capped.Step(3d);
        AccelerationAbsorberState state = capped.Absorbers[0];
        Assert.True(state.PowerLimited);
        // The 1100 W cap allows 1 g of the 3 g target. With two parts that gives 2 g deliverable,
        // so 3 / 2 is reported as 150%.
        Assert.Equal((3d, 1d), (Math.Round(state.TargetAbsorptionG, 6), Math.Round(state.CommandedAbsorptionG, 6)));
        string frame = Frame(mod);
        Assert.Contains("STATUS - POWER LIMITED: Active", frame);
        Assert.Contains("!! ABSORBER POWER LIMIT EXCEEDED (150%) [3.0 / 2.0 g]", frame);

        var empty = new Ship(Absorber(), batteryJoules: 0d);
        KSA.Program.ControlledVehicle = empty.Vehicle;
        empty.Step(2d);
        // With an empty battery no module is active or draws power, even at 2 g.
        Assert.DoesNotContain(empty.Absorbers, s => s.Active || s.ConsumedWatts.Value() != 0f);
        Assert.Contains("STATUS: No power", Frame(mod));

        // Disabling only Right leaves every absorber inactive, Left included, with no target and
        // no draw, and the battery charge stays unchanged.
        capped.Module(capped.Right).SetEnabled(false);
        double charge = capped.BatteryCharge;
        KSA.Program.ControlledVehicle = capped.Vehicle;
        capped.Step(3d);
        Assert.DoesNotContain(capped.Absorbers,
            s => s.Active || s.PowerLimited || s.TargetAbsorptionG != 0d || s.ConsumedWatts.Value() != 0f);
        Assert.Equal(charge, capped.BatteryCharge);
        Assert.Contains("STATUS: Disabled", Frame(mod));
    }

    [Fact]
    public void RandomDelayStaysInItsWindow_CommandSlews_NonFiniteReadingIsSkipped()
    {
        var ship = new Ship("<AccelerationAbsorber MinDelayMs=\"50\" MaxDelayMs=\"200\"/>");
        ship.Step(4d);
        ship.Step(4d);
        ship.Step(4d);
        Assert.Equal(0d, ship.Absorbers[0].CommandedAbsorptionG);

        var commands = new List<double>();
        for (int i = 0; i < 40; i++)
        {
            ship.Step(4d);
            commands.Add(ship.Absorbers[0].CommandedAbsorptionG);
        }
        // A value strictly between 0 and 4 shows that the command slews toward the target instead
        // of jumping to it. The last value has reached 4.
        Assert.Contains(commands, g => g is > 0.01 and < 3.99);
        Assert.Equal(4d, commands[^1], 2);

        // A NaN reading passes through to the measurement, but RawG keeps the last finite 4 g.
        KinematicMeasurements measurement = ship.Step(double.NaN);
        Assert.True(double.IsNaN(measurement.AccelerationBody.Z));
        Assert.Equal(4d, ship.Global.RawG.Z, 6);
    }
}
