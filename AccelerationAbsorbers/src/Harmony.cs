/*
 * Harmony patches that hook absorbers into the game. Module creation adds absorber components, and
 * the vehicle module update runs absorber updates with a context built from the update state. Both
 * kinematic measurement paths pass through AbsorberMeasurement.Apply. The G-load throttle solve
 * raises MaxGLoad by the stored bonus for its duration and restores it afterwards. The part info
 * panel gets one collapsible header per absorber in the part's subtree.
 */
using System;
using System.Runtime.CompilerServices;
using Brutal.ImGuiApi;
using HarmonyLib;
using KSA;
using CoreSpanBuilder = Core.SpanBuilder;

namespace AccelerationAbsorbers;

[HarmonyPatch]
public static class ModuleCreationPatch
{
    [HarmonyPatch(typeof(ModuleList), nameof(ModuleList.CreateModules))]
    [HarmonyPostfix]
    public static void CreateModulesPostfix(Part part, PartTemplate template,
        TransformDataReference<SubPartTemplate> instance, Part parent) =>
        AccelerationAbsorber.CreateComponents(part, template, instance);
}

[HarmonyPatch]
public static class VehicleModuleUpdatePatch
{
    [HarmonyPatch(typeof(VehicleUpdateState), nameof(VehicleUpdateState.UpdateModules))]
    [HarmonyPostfix]
    public static void UpdateModulesPostfix(VehicleUpdateState __instance, SimStep step)
    {
        // The control-to-body transform comes from the flight computer's Ctrl2Asmb.
        var ctx = new ModuleUpdateContext
        {
            Step = step,
            States = __instance.GetReadOnlyStates(),
            Modules = __instance.ReadOnlyVehicle.Parts.Modules,
            Updaters = __instance.UpdateData.Updaters,
            Ctrl2Body = __instance.FlightComputer.Ctrl2Asmb
        };
        AccelerationAbsorber.UpdateModules(in ctx);
    }
}

[HarmonyPatch]
public static class MeasurementPatch
{
    /// <summary>
    /// A prefix, so ingestion sees the already scaled acceleration. It is stamped with the
    /// vehicle's origin time.
    /// </summary>
    [HarmonyPatch(typeof(PhysicsBubble), nameof(PhysicsBubble.IngestStepKinematicMeasurements))]
    [HarmonyPrefix]
    public static void IngestStepKinematicMeasurementsPrefix(VehicleUpdateState vehicleState,
        ref KinematicMeasurements stepKinematicMeasurements) =>
        AbsorberMeasurement.Apply(vehicleState, ref stepKinematicMeasurements, vehicleState.Origin.Time);

    /// <summary>
    /// On the surface-motion path the scaling runs after the method returns, using nextTime as the
    /// timestamp.
    /// </summary>
    [HarmonyPatch(typeof(PhysicsBubble), nameof(PhysicsBubble.ApplySingleSurfaceMotion))]
    [HarmonyPostfix]
    public static void ApplySingleSurfaceMotionPostfix(UniverseTime nextTime, VehicleUpdateState vehicleState,
        ref KinematicMeasurements kinematicMeasurements) =>
        AbsorberMeasurement.Apply(vehicleState, ref kinematicMeasurements, nextTime);
}

[HarmonyPatch]
public static class ThrottleCapPatch
{
    // 10% safety cushion
    private const float GLoadSafetyFactor = 0.9f;

    [HarmonyPatch(typeof(FlightComputer), nameof(FlightComputer.SolveGLoadThrottleCap))]
    [HarmonyPrefix]
    public static void SolveGLoadThrottleCapPrefix(FlightComputer __instance, out float __state)
    {
        // The original limit is kept in __state so the postfix can restore it. Without the
        // restore, the bonus would pile up on every solve.
        __state = __instance.MaxGLoad;
        if (ThrottleBonusG.TryGet(__instance, out double bonusG))
        {
            // An infinite bonus lifts the cap to float.MaxValue, which effectively removes the
            // G-load limit.
            if (double.IsPositiveInfinity(bonusG))
                __instance.MaxGLoad = float.MaxValue;
            else if (bonusG > 0d)
            {
                // bonusG is the deliverable absorption; convert it to the equivalent addition on the
                // throttle solver's computed limit (which is 90% of MaxGLoad)
                double extended = __instance.MaxGLoad + bonusG / GLoadSafetyFactor;
                // Example: MaxGLoad 5 and bonus 1.8 give 5 + 2 = 7, and 90% of 7 is 6.3, which is
                // 4.5 + 1.8. The Min keeps the float cast from overflowing.
                __instance.MaxGLoad = (float)Math.Min(extended, float.MaxValue);
            }
        }
    }

    [HarmonyPatch(typeof(FlightComputer), nameof(FlightComputer.SolveGLoadThrottleCap))]
    [HarmonyPostfix]
    public static void SolveGLoadThrottleCapPostfix(FlightComputer __instance, float __state) =>
        __instance.MaxGLoad = __state;
}

[HarmonyPatch]
public static class PartInfoPatch
{
    [HarmonyPatch(typeof(Part), nameof(Part.DrawPartInfo))]
    [HarmonyPostfix]
    public static void DrawPartInfoPostfix(Part __instance)
    {
        PartTree? tree = __instance.Tree;
        if (tree == null ||
            !ModuleStateful<AccelerationAbsorber, AccelerationAbsorberState, AccelerationAbsorberGlobalState,
                EmptyStruct>.TryGetFrom(tree.States, out var stateList))
            return;

        Span<AccelerationAbsorber> modules = __instance.SubtreeModules.Get<AccelerationAbsorber>();
        if (modules.IsEmpty) return;

        const ImGuiTreeNodeFlags flags = ImGuiTreeNodeFlags.SpanAllColumns;
        // A 128-char stack buffer is reused for each module. The text after ### is the ImGui ID,
        // so the ID is unique per instance while the header shows the template.
        Span<char> idBuffer = stackalloc char[128];
        for (int i = 0; i < modules.Length; i++)
        {
            AccelerationAbsorber module = modules[i];
            var idBuilder = new CoreSpanBuilder(idBuffer);
            idBuilder.Append("Absorber '".AsSpan());
            idBuilder.Append(module.TemplateId.AsSpan());
            idBuilder.Append("'###".AsSpan());
            idBuilder.Append(module.InstanceId);
            if (ImGui.CollapsingHeader((ImString)idBuilder, flags))
            {
                // The state is read by value from the tree's state list at the module's StatesIdx.
                AccelerationAbsorberState state = stateList.States[module.StatesIdx];
                module.DrawStateInfo(in state);
            }
        }
    }
}
