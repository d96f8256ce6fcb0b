using AccelerationAbsorbers;
using Brutal.Numerics;
using KSA;
using StarMap.API;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AccelerationAbsorbers.Tests;

/// <summary>
/// The host, as the example plays it: the loader starts the mod once per process, since a second
/// BeforeMain would apply every patch twice. The stand-in renderer's lines are read back.
/// </summary>
internal static class Game
{
    public const string Window = "AccelerationAbsorbers";

    /// <summary>The window position file lives under the home folder: set before the mod starts.</summary>
    private static readonly string s_documents = UseTemporaryHome();
    public static readonly ModLoader Loader = new();
    public static readonly object Mod = StartMod();

    private static string UseTemporaryHome()
    {
        string home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        return Directory.CreateDirectory(Path.Combine(home, "Documents")).FullName;
    }

    public static string? PositionFile => Directory.EnumerateFiles(s_documents,
        "AccelerationAbsorbers.window-position", SearchOption.AllDirectories).SingleOrDefault();

    private static object StartMod()
    {
        object mod = Loader.Load(typeof(GForceDataProvider).Assembly).Single();
        ModLoader.Call<StarMapBeforeMainAttribute>(mod);
        return mod;
    }

    /// <summary>Another start of the mod, after the first one patched the game.</summary>
    public static object NewMod(out ModLoader loader)
    {
        _ = Mod;
        loader = new ModLoader();
        return loader.Load(typeof(GForceDataProvider).Assembly).Single();
    }

    public static string Draw(Action draw)
    {
        TextWriter console = Console.Out;
        var lines = new StringWriter();
        Console.SetOut(lines);
        try { draw(); }
        finally { Console.SetOut(console); }
        return lines.ToString();
    }

    public static string Frame(object mod, double dt = 0.1) =>
        Draw(() => ModLoader.Call<StarMapAfterGuiAttribute>(mod, dt));

    /// <summary>An absorber element for a part file, with fixed 100 ms delays.</summary>
    public static string Absorber(double maxG = 5d, double maxPower = 0d) =>
        $"<AccelerationAbsorber MaxGLoad=\"{maxG}\" MinDelayMs=\"100\" MaxDelayMs=\"100\"><BasePower W=\"100\"/>" +
        $"<PowerPerGLoad W=\"1000\"/><MaxPower W=\"{maxPower}\"/></AccelerationAbsorber>";

    public static string WritePart(string components)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, $"<Part Id=\"Test\"><Components>{components}</Components></Part>");
        return path;
    }
}

/// <summary>
/// A 10 t vehicle as the game builds it: a root part with a battery and two absorber parts from
/// the same part XML, linked as a symmetric pair, flown in 20 ms steps.
/// </summary>
internal sealed class Ship
{
    /// <summary>One sim clock for every ship, so no ship's telemetry is stale beside a later one's.</summary>
    private static double s_clock = 1d;
    private static int s_count;

    public Ship(string absorbers, double batteryJoules = 1e6)
    {
        _ = Game.Mod;
        PartTemplate template = PartTemplate.Load(Game.WritePart(absorbers), new Mod("Tests"));
        var root = new Part("Root");
        var rootTemplate = new PartTemplate { Components = { new Battery.Template { Capacity = batteryJoules } } };
        ModuleList.CreateModules(root, rootTemplate, default, null);
        ModuleList.CreateModules(Left, template, default, root);
        ModuleList.CreateModules(Right, template, default, root);
        Part.LinkSymmetric(Left, Right);
        Vehicle = new Vehicle($"Ship {++s_count}", 10_000d, root, Left, Right);
        State = new VehicleUpdateState(Vehicle) { FlightComputer = { MaxGLoad = 4f } };
    }

    public Part Left { get; } = new("Absorber L");
    public Part Right { get; } = new("Absorber R");
    public Vehicle Vehicle { get; }
    public VehicleUpdateState State { get; }

    public static void Advance(double seconds) => s_clock += seconds;

    public AccelerationAbsorber Module(Part part) => part.Modules.Get<AccelerationAbsorber>()[0];

    public AccelerationAbsorberState[] Absorbers => States.States.ToArray();

    public AccelerationAbsorberGlobalState Global => States.GlobalState;

    public double BatteryCharge
    {
        get
        {
            ModuleStateful.TryGetFrom<Battery, BatteryState, EmptyStruct, EmptyStruct>(Vehicle.Parts.States,
                out var batteries);
            return batteries.States[0].Charge;
        }
    }

    private ModuleTypeStates<AccelerationAbsorber, AccelerationAbsorberState, AccelerationAbsorberGlobalState,
        EmptyStruct> States
    {
        get
        {
            ModuleStateful.TryGetFrom<AccelerationAbsorber, AccelerationAbsorberState,
                AccelerationAbsorberGlobalState, EmptyStruct>(Vehicle.Parts.States, out var states);
            return states;
        }
    }

    /// <summary>One step in flight: the module update, then the step's measurement of g along Z.</summary>
    public KinematicMeasurements Step(double g)
    {
        var step = new SimStep(new UniverseTime(s_clock), new UniverseTime(s_clock += 0.02));
        State.UpdateModules(step);
        var measurement = new KinematicMeasurements
        {
            AccelerationBody = new double3(0d, 0d, g * PhysicsBubble.StandardGravity),
        };
        PhysicsBubble.IngestStepKinematicMeasurements(State, ref measurement);
        return measurement;
    }
}
