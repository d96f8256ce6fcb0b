// The host: plays the StarMap loader's and the game's part with the stand-ins in stubs/.
// Usage: dotnet run --project example -- [g …] [--part FILE] [--battery JOULES]
using System.Globalization;
using AccelerationAbsorbers;
using AccelerationAbsorbers.Contracts;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using StarMap.API;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
var accelerations = new List<double>();
string partFile = Path.Combine(AppContext.BaseDirectory, "Parts", "AccelerationAbsorber.xml");
double batteryJoules = 250_000d;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--part") partFile = args[++i];
    else if (args[i] == "--battery") batteryJoules = double.Parse(args[++i], CultureInfo.InvariantCulture);
    else accelerations.Add(double.Parse(args[i], CultureInfo.InvariantCulture));
}
if (accelerations.Count == 0) accelerations = [0d, 3d, 8d, 15d];

// 1. The loader creates the mod and calls its BeforeMain: the Harmony patches go in.
var loader = new ModLoader();
object mod = loader.Load(typeof(GForceDataProvider).Assembly).Single();
ModLoader.Call<StarMapBeforeMainAttribute>(mod);

// 2. The game reads the part and builds a 10 t vehicle: a root part with a battery and two
// absorber parts, a symmetric pair.
PartTemplate absorberTemplate = PartTemplate.Load(partFile, new Mod("AccelerationAbsorbers"));
var rootTemplate = new PartTemplate { Id = "Root", Components = { new Battery.Template { Capacity = batteryJoules } } };
Part root = new("Root"), left = new("Absorber L"), right = new("Absorber R");
ModuleList.CreateModules(root, rootTemplate, default, null);
ModuleList.CreateModules(left, absorberTemplate, default, root);
ModuleList.CreateModules(right, absorberTemplate, default, root);
Part.LinkSymmetric(left, right);
var vehicle = new Vehicle("Example", 10_000d, root, left, right);
var vehicleState = new VehicleUpdateState(vehicle);
vehicleState.FlightComputer.MaxGLoad = 4f;

// 3. Each acceleration is held 2 s at 50 steps a second; the first phase rests on the ground.
const double dt = 0.02;
double time = 0d;
for (int phase = 0; phase < accelerations.Count; phase++)
{
    for (int n = 1; n <= 100; n++)
    {
        var step = new SimStep(new UniverseTime(time), new UniverseTime(time + dt));
        time += dt;
        vehicleState.UpdateModules(step);
        float limitG = vehicleState.FlightComputer.SolveGLoadThrottleCap();
        var measurement = new KinematicMeasurements();
        if (phase == 0)
        {
            PhysicsBubble.ApplySingleSurfaceMotion(step.NextTime, vehicleState, ref measurement);
        }
        else
        {
            double g = Math.Min(accelerations[phase], limitG);
            measurement.AccelerationBody = new double3(0d, 0d, g * PhysicsBubble.StandardGravity);
            PhysicsBubble.IngestStepKinematicMeasurements(vehicleState, ref measurement);
        }

        if (n % 50 != 0) continue;
        ModuleStateful.TryGetFrom<AccelerationAbsorber, AccelerationAbsorberState, AccelerationAbsorberGlobalState,
            EmptyStruct>(vehicle.Parts.States, out var absorbers);
        ModuleStateful.TryGetFrom<Battery, BatteryState, EmptyStruct, EmptyStruct>(vehicle.Parts.States, out var batteries);
        AccelerationAbsorberGlobalState global = absorbers.GlobalState;
        Console.WriteLine($"t {time:F1} s{(phase == 0 ? " (ground)" : "")}: raw {global.RawG.Length():F2} g, " +
            $"experienced {global.EffectiveG.Length():F2} g, absorbed {global.AbsorbedG:F2} g, " +
            $"deliverable {global.TotalDeliverableG:F2} g, power {global.TotalPowerW:F0} W, " +
            $"battery {batteries.States[0].Charge:F0} J, solve limit {limitG:F2} g");
    }
}

// 4. Another mod reads the g-force data through the service registry.
if (loader.Services.Get<IGForceDataProvider>().TryGetSnapshot(vehicle, out VehicleGForceSnapshot snapshot))
    Console.WriteLine($"snapshot of {snapshot.VehicleId}: raw {snapshot.RawG.Length():F2} g, effective " +
        $"{snapshot.EffectiveG.Length():F2} g, absorbed {snapshot.AbsorbedFraction:P0}, capacity " +
        $"{snapshot.TotalCapacityG:F1} g, power {snapshot.TotalPowerW:F0} W, {snapshot.ActiveModuleCount} active");

// 5. Frames: the dashboard, hidden and shown by the menu item, and one absorber unticked.
KSA.Program.ControlledVehicle = vehicle;
void Frame(string caption, double frameSeconds = 0.1)
{
    Console.WriteLine($"--- frame: {caption} ---");
    ModLoader.Call<StarMapAfterGuiAttribute>(mod, frameSeconds);
}
Frame("dashboard");
Console.WriteLine($"dashboard window at {ImGui.GetWindowPos().X}, {ImGui.GetWindowPos().Y}");
loader.Menu.Click("Acceleration Absorbers");
Frame("dashboard hidden by the menu item; the banner stays");
loader.Menu.Click("Acceleration Absorbers");
ImGui.Click("##Enabled");
Frame("dashboard shown again; the first absorber's ENABLED unticked");
foreach (Part part in new[] { left, right })
    Console.WriteLine($"{part.DisplayName} enabled: {part.Modules.Get<AccelerationAbsorber>()[0].Enabled}");
Console.WriteLine("--- part info ---");
left.DrawPartInfo();

// 6. The user moves the dashboard and leaves it still; the next run opens it there.
ImGui.SetWindowPos("AccelerationAbsorbers", new float2(400f, 250f));
TextWriter console = Console.Out;
Console.SetOut(TextWriter.Null);
for (int frame = 0; frame < 4; frame++) ModLoader.Call<StarMapAfterGuiAttribute>(mod, 0.2);
Console.SetOut(console);
string positionFile = Directory.EnumerateFiles(Path.Combine(Environment.GetFolderPath(
    Environment.SpecialFolder.MyDocuments), "My Games"), "AccelerationAbsorbers.window-position",
    SearchOption.AllDirectories).First();
Console.WriteLine($"dashboard moved; position saved to {Path.GetFullPath(positionFile)}: {File.ReadAllText(positionFile)}");

// 7. The game saves the absorber part.
Console.WriteLine(XmlHelper.Write(left.GetSaveData()));

// 8. The loader unloads the mod.
ModLoader.Call<StarMapUnloadAttribute>(mod);
Console.WriteLine($"menu items after unload: {loader.Menu.Labels.Count()}");
