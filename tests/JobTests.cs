using System.Xml.Serialization;
using AccelerationAbsorbers.Contracts;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using StarMap.API;
using static AccelerationAbsorbers.Tests.Game;

namespace AccelerationAbsorbers.Tests;

/// <summary>One test per job the mod offers, through the patched stand-in game.</summary>
public class JobTests
{
    private const double G = PhysicsBubble.StandardGravity;

    [Fact]
    public void StartRegistersAndPatches_UnloadSavesPendingPositionAndRemovesMenuItem()
    {
        // The service, the menu item and the save-data XML override must already be in place from
        // startup, before this test creates any mod instance of its own.
        Assert.IsType<GForceDataProvider>(Loader.Services.Get<IGForceDataProvider>());
        Assert.Contains("Acceleration Absorbers", Loader.Menu.Labels);
        Assert.Contains(XmlHelper.AttributeOverrides[typeof(PartInstance), "Components"]!.XmlElements
            .Cast<XmlElementAttribute>(), element => element.Type == typeof(AccelerationAbsorber.SaveData));
        var ship = new Ship(Absorber());
        Assert.Equal(1, ship.Left.Modules.Get<AccelerationAbsorber>().Length);

        object mod = NewMod(out ModLoader loader);
        ship.Step(1d);
        KSA.Program.ControlledVehicle = ship.Vehicle;
        Frame(mod);
        // The window is moved, but the test unloads before the window could have stayed still long
        // enough to save. The "11,22" check therefore shows that unloading writes a position that
        // is still pending.
        ImGui.SetWindowPos(Window, new float2(11f, 22f));
        Frame(mod);
        ModLoader.Call<StarMapUnloadAttribute>(mod);
        Assert.Equal("11,22", File.ReadAllText(PositionFile!));
        Assert.Empty(loader.Menu.Labels);
    }

    [Fact]
    public void PartXmlBecomesTemplateBesideTheGamesOwn_RegistrationNotRepeated()
    {
        // The Battery element comes before the absorber, so the asserts below also check that the
        // absorber template is added after the game's own component and in XML order. Each child
        // element's W attribute sets one power figure.
        PartTemplate template = PartTemplate.Load(WritePart("<Battery Capacity=\"5\"/><AccelerationAbsorber " +
            "MaxGLoad=\"7.5\" MinDelayMs=\"10\" MaxDelayMs=\"20\"><BasePower W=\"1\"/><PowerPerGLoad W=\"2\"/>" +
            "<PowerPerTonne W=\"3\"/><MaxPower W=\"4\"/></AccelerationAbsorber>"), new Mod("Tests"));

        Assert.IsType<Battery.Template>(template.Components[0]);
        var absorber = Assert.IsType<AccelerationAbsorber.Template>(template.Components[1]);
        Assert.Equal("AccelerationAbsorber", absorber.Key);
        Assert.Equal((7.5, 10d, 20d), (absorber.MaxGLoad, absorber.MinDelayMs, absorber.MaxDelayMs));
        Assert.Equal([1d, 2d, 3d, 4d], new double[]
            { absorber.BasePower, absorber.PowerPerGLoad, absorber.PowerPerTonne, absorber.MaxPower });

        XmlAttributeOverrides overrides = XmlHelper.BuildAttributeOverrides();
        // BuildAttributeOverrides is called a second time, and the Assert.Single checks below
        // would fail if that second call had added the absorber types again.
        XmlHelper.BuildAttributeOverrides();
        Assert.Single(overrides[typeof(PartTemplate), "Components"]!.XmlArrayItems.Cast<XmlArrayItemAttribute>(),
            item => item.Type == typeof(AccelerationAbsorber.Template));
        Assert.Single(overrides[typeof(PartInstance), "Components"]!.XmlElements.Cast<XmlElementAttribute>(),
            element => element.Type == typeof(AccelerationAbsorber.SaveData));
    }

    [Fact]
    public void OneAbsorberPerTemplate_ZeroMaxGLoadUnlimited_NegativeIsZero_BadDelaysZero()
    {
        // MaxGLoad 0 gives an unlimited limit (PositiveInfinity). A delay of -5 or NaN becomes 0.
        // MaxGLoad -3 becomes a limit of 0, which still counts as limited.
        var ship = new Ship("<AccelerationAbsorber MaxGLoad=\"0\" MinDelayMs=\"-5\" MaxDelayMs=\"NaN\"/>" +
            "<AccelerationAbsorber MaxGLoad=\"-3\"/>");
        AccelerationAbsorber[] modules = ship.Left.Modules.Get<AccelerationAbsorber>().ToArray();

        Assert.Equal(2, modules.Length);
        Assert.Same(ship.Left, modules[0].Parent);
        Assert.Equal(double.PositiveInfinity, modules[0].GLoadLimit);
        Assert.Equal((0d, 0d), (modules[0].MinDelayMs, modules[0].MaxDelayMs));
        Assert.False(modules[1].IsGLoadUnlimited);
        Assert.Equal(0d, modules[1].GLoadLimit);
    }

    [Fact]
    public void CommandFollowsGAfterTheDelay_PowerIsDrawnFromTheBattery()
    {
        var ship = new Ship(Absorber());
        // The first five 2 g steps fall within the delay, so the command is still 0. After ten
        // steps it has reached 2 g on each of the two modules, 4 g in total.
        for (int i = 0; i < 5; i++) ship.Step(2d);
        Assert.Equal(0d, ship.Absorbers[0].CommandedAbsorptionG);

        for (int i = 0; i < 5; i++) ship.Step(2d);
        AccelerationAbsorberState state = ship.Absorbers[0];
        Assert.True(state.Active);
        Assert.False(state.PowerLimited);
        Assert.Equal(2d, state.CommandedAbsorptionG, 6);
        Assert.Equal(2100f, state.ConsumedWatts.Value(), 2);
        AccelerationAbsorberGlobalState global = ship.Global;
        // The two parts are rated 5 g each, so capacity and deliverable are both 10 g, and both
        // modules are active.
        Assert.Equal((10d, 10d, 2), (global.TotalCapacityG, global.TotalDeliverableG, global.ActiveModuleCount));
        Assert.Equal((4d, 4200d), (Math.Round(global.TotalCommandedG, 6), Math.Round(global.TotalPowerW, 2)));

        double charge = ship.BatteryCharge;
        ship.Step(0d);
        // A step at 0 g must take 4200 W × 0.02 from the battery, with the power still set by the
        // last command.
        Assert.Equal(charge - 4200d * 0.02, ship.BatteryCharge, 2);
        // At 0 g the command follows down to 0 after the same delay.
        for (int i = 0; i < 7; i++) ship.Step(0d);
        Assert.Equal(0d, ship.Absorbers[0].CommandedAbsorptionG, 6);
    }

    [Fact]
    public void BodyAccelerationIsCutByTheAbsorbedShare_SplitByCommand_InFlightAndOnTheGround()
    {
        // Rated 1 g and 2 g on each part: 6 g commanded against 12 g.
        var ship = new Ship(Absorber(maxG: 1d) + Absorber(maxG: 2d));
        for (int i = 0; i < 10; i++) ship.Step(12d);
        KinematicMeasurements measurement = ship.Step(12d);

        // 12 g raw less 6 g absorbed leaves 6 g in both the measured and the felt Z acceleration,
        // so AbsorbedFraction is 6 / 12 = 0.5.
        Assert.Equal(6d, measurement.AccelerationBody.Z / G, 6);
        Assert.Equal(6d, ship.State.FeltAcceleration.Z / G, 6);
        // Each part's 1 g and 2 g modules are each fully commanded. The order is Left's two
        // modules, then Right's.
        Assert.Equal([1d, 2d, 1d, 2d], ship.Absorbers.Select(state => Math.Round(state.AbsorbedGThisStep, 6)));
        Assert.Equal((6d, 0.5), (ship.Global.AbsorbedG, ship.Global.AbsorbedFraction));

        var ground = new KinematicMeasurements();
        // The surface-motion path must also give zero body acceleration, while the global RawG
        // still reports 1 g.
        PhysicsBubble.ApplySingleSurfaceMotion(ship.State.Origin.Time, ship.State, ref ground);
        Assert.Equal(0d, ground.AccelerationBody.Length(), 6);
        Assert.Equal(1d, ship.Global.RawG.Length(), 6);
    }

    [Fact]
    public void ThrottleSolveIsRaisedByTheDeliverableG_OnlyDuringTheSolve()
    {
        var ship = new Ship(Absorber());
        FlightComputer computer = ship.State.FlightComputer;
        // Before any step the cap is 3.6. After one step it is 10 higher, the deliverable g of two
        // 5 g parts, while MaxGLoad reads 4 again once the solve is over.
        Assert.Equal(3.6f, computer.SolveGLoadThrottleCap(), 3);
        ship.Step(1d);
        Assert.Equal(3.6f + 10f, computer.SolveGLoadThrottleCap(), 3);
        Assert.Equal(4f, computer.MaxGLoad);

        var unlimited = new Ship(Absorber(maxG: 0d));
        unlimited.Step(1d);
        // An unlimited absorber pushes the cap to 0.9 × float.MaxValue and not to infinity.
        Assert.Equal(0.9f * float.MaxValue, unlimited.State.FlightComputer.SolveGLoadThrottleCap());
        Assert.Equal(4f, unlimited.State.FlightComputer.MaxGLoad);
    }

    [Fact]
    public void DashboardRows_MenuToggle_WarningHysteresis_BannerWhileHidden()
    {
        var ship = new Ship(Absorber());
        object mod = NewMod(out ModLoader loader);
        KSA.Program.ControlledVehicle = ship.Vehicle;
        ship.Step(2d);
        string frame = Frame(mod);
        foreach (string line in new[] { "== ACCELERATION ABSORBERS ==", $"CONTROLLED VEHICLE: {ship.Vehicle.Id}",
                     "RAW G  2.00 g", "DELIVERABLE: 10.0 g", "ELECTRICITY: 200 W / uncapped",
                     "> ABSORBERS - 2 INSTALLED", "> Absorber L", "> Absorber R", "[x] ", "STATUS: Active" })
            Assert.Contains(line, frame);

        // Warning from 70% of the deliverable g down to 65%; danger from 85% down to 80%.
        foreach ((double g, bool warning, bool danger) in new[] { (6.8, false, false), (7.2, true, false),
                     (6.6, true, false), (6.4, false, false), (8.6, true, true), (8.2, true, true), (7.9, true, false) })
        {
            ship.Step(g);
            frame = Frame(mod);
            Assert.Equal(warning && !danger, frame.Contains("Absorber capacity approaching"));
            Assert.Equal(danger, frame.Contains("ABSORBER CAPACITY WARNING"));
        }

        // Clicking the menu item hides the dashboard. The alert is still drawn as a banner, and a
        // second click shows the dashboard again.
        loader.Menu.Click("Acceleration Absorbers");
        frame = Frame(mod);
        Assert.DoesNotContain("== ACCELERATION ABSORBERS ==", frame);
        Assert.Contains("!! ABSORBER CAPACITY APPROACHING (79%) [7.9 / 10.0 g]", frame);
        loader.Menu.Click("Acceleration Absorbers");
        Assert.Contains("== ACCELERATION ABSORBERS ==", Frame(mod));
    }

    [Fact]
    public void WindowPositionSavedAfterHalfASecondStill_RestoredOnNextStart_BadFileIgnored()
    {
        var ship = new Ship(Absorber());
        ship.Step(1d);
        KSA.Program.ControlledVehicle = ship.Vehicle;
        object mod = NewMod(out _);
        Frame(mod);
        ImGui.SetWindowPos(Window, new float2(321f, 123f));
        // Three 0.2 s frames after the move are not enough to write the file. The fourth frame
        // writes it.
        for (int i = 0; i < 3; i++) Frame(mod, 0.2);
        Assert.NotEqual("321,123", PositionFile is { } file ? File.ReadAllText(file) : null);
        Frame(mod, 0.2);
        Assert.Equal("321,123", File.ReadAllText(PositionFile!));

        ImGui.SetWindowPos(Window, new float2(5f, 5f));
        // A new mod instance reads the saved file and moves the window from 5,5 back to 321,123.
        Frame(NewMod(out _));
        Assert.Equal((321f, 123f), (ImGui.GetWindowPos().X, ImGui.GetWindowPos().Y));

        // A file that does not parse as two numbers is ignored, so the window stays where it was
        // put.
        File.WriteAllText(PositionFile!, "321;oops");
        ImGui.SetWindowPos(Window, new float2(5f, 5f));
        Frame(NewMod(out _));
        Assert.Equal((5f, 5f), (ImGui.GetWindowPos().X, ImGui.GetWindowPos().Y));
    }

    [Fact]
    public void PartInfoShowsOneHeaderPerAbsorberWithItsState()
    {
        // Under 2 g, the 1100 W cap holds the first module to 1 g at 1.1 kW, while the unlimited
        // one takes the full 2 g at 2.1 kW. Only the capped module shows a power-cap line.
        var ship = new Ship(Absorber(maxPower: 1100d) + Absorber(maxG: 0d));
        for (int i = 0; i < 10; i++) ship.Step(2d);
        string info = Draw(ship.Left.DrawPartInfo);

        // Split gives one more piece than the number of matches, so subtracting 1 counts the
        // headers.
        Assert.Equal(2, info.Split("> Absorber 'AccelerationAbsorber'").Length - 1);
        Assert.Equal(1, info.Split("Power cap: 1.1 kW").Length - 1);
        foreach (string line in new[] { "[x] Absorber Enabled", "Consuming: 1.1 kW", "Absorbing: 1.0 / 5.0 g",
                     "Consuming: 2.1 kW", "Absorbing: 2.0 / unlimited", "Raw G: 2.00 g (0.0, 0.0, 2.0)" })
            Assert.Contains(line, info);
    }

    [Fact]
    public void EnabledCheckboxesToggleTheAbsorberOnEverySymmetryCounterpart()
    {
        var ship = new Ship(Absorber());
        ship.Step(1d);
        KSA.Program.ControlledVehicle = ship.Vehicle;
        // The click is set before the dashboard frame. Unchecking one row disables both the Left
        // and the Right module.
        ImGui.Click("##Enabled");
        Frame(NewMod(out _));
        Assert.False(ship.Module(ship.Left).Enabled);
        Assert.False(ship.Module(ship.Right).Enabled);

        // Checking the box in Right's part info enables Left as well.
        ImGui.Click("Absorber Enabled");
        Draw(ship.Right.DrawPartInfo);
        Assert.True(ship.Module(ship.Left).Enabled);
        Assert.True(ship.Module(ship.Right).Enabled);
    }

    [Fact]
    public void SaveDataWritesEachAbsorbersActiveFlag()
    {
        var ship = new Ship(Absorber() + Absorber());
        ship.Module(ship.Left).SetEnabled(false);
        // Both absorbers sit on the Left part and get LocalInstanceId 0 and 1. Only the first was
        // disabled.
        string xml = XmlHelper.Write(ship.Left.GetSaveData());

        Assert.Contains("<AccelerationAbsorberData InstanceOf=\"AccelerationAbsorber\" LocalInstanceId=\"0\" " +
            "Active=\"false\" />", xml);
        Assert.Contains("<AccelerationAbsorberData InstanceOf=\"AccelerationAbsorber\" LocalInstanceId=\"1\" " +
            "Active=\"true\" />", xml);
    }

    [Fact]
    public void ProviderGivesTheLatestSnapshot_NoneBeforeAPublishOrWhenStale()
    {
        var provider = Loader.Services.Get<IGForceDataProvider>();
        var ship = new Ship(Absorber());
        // Before the vehicle has published anything, there is no snapshot.
        Assert.False(provider.TryGetSnapshot(ship.Vehicle, out _));

        ship.Step(3d);
        Assert.True(provider.TryGetSnapshot(ship.Vehicle, out VehicleGForceSnapshot snapshot));
        Assert.Equal(ship.Vehicle.Id, snapshot.VehicleId);
        // After one step the command is still inside its delay, so EffectiveG equals RawG and
        // AbsorbedFraction is 0.
        Assert.Equal((3d, 3d), (Math.Round(snapshot.RawG.Z, 6), Math.Round(snapshot.EffectiveG.Z, 6)));
        Assert.Equal((0d, 10d, 200d, 2), (snapshot.AbsorbedFraction, snapshot.TotalCapacityG,
            Math.Round(snapshot.TotalPowerW, 2), snapshot.ActiveModuleCount));

        // After 31 s of advanced time, and a step of a different ship, the first vehicle's
        // snapshot counts as stale.
        Ship.Advance(31d);
        new Ship(Absorber()).Step(1d);
        Assert.False(provider.TryGetSnapshot(ship.Vehicle, out _));
    }

    [Fact]
    public void FlowUiDrawsThroughThePowerManager_RecreationKeepsShowFlow()
    {
        var ship = new Ship(Absorber());
        AccelerationAbsorber module = ship.Module(ship.Left);
        IFlowManagerHost host = module;
        PowerManager first = module.PowerManager;
        first.ShowFlow = true;
        Assert.Contains("POWER FLOW - Absorber L", Draw(() => host.OnDrawUi(new Viewport(), default)));

        // The recreated manager is a new object, yet the flow panel is still drawn, so ShowFlow
        // carries over from the old manager.
        host.RecreateManager(ship.Vehicle.Parts);
        Assert.NotSame(first, module.PowerManager);
        Assert.Contains("POWER FLOW - Absorber L", Draw(() => host.OnDrawUi(new Viewport(), default)));
    }

    /// <summary>
    /// An empty viewport is enough for OnDrawUi in these tests.
    /// </summary>
    private sealed class Viewport : IViewport;
}
