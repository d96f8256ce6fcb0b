using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;
using Brutal.ImGuiApi;
using Brutal.Localization;
using Brutal.Numerics;
using Core;
using KSA;

namespace AccelerationAbsorbers;

/// <summary>
/// Acceleration absorber part module.
/// </summary>
public class AccelerationAbsorber
    : ModuleStateful<AccelerationAbsorber, AccelerationAbsorberState, AccelerationAbsorberGlobalState, EmptyStruct>,
        IFlowManagerHost
{
    /// <summary>Ignore non-physical remainders that can appear after repeated delayed-command updates.</summary>
    private const double ResidualEpsilonG = 1e-4;

    /// <summary>Absolute raw-acceleration error used to detect a real gear/control change rather than delay lag.</summary>
    private const double DriftEpsilonG = 1e-3;

    /// <summary>
    /// Maximum number of independently delayed acceleration changes retained per absorber.
    /// This is far above the observed delay/update cadence and prevents extreme time warp
    /// from presenting the queue with an unbounded number of elements. If the cap is reached,
    /// the absorber conservatively commits to the current raw value.
    /// </summary>
    private const int MaxDelayQueueSize = 1024;

    /// <summary>Maximum age of the readback signal before it is considered stale for UI display.</summary>
    private const double RawGStaleSeconds = 2.0;

    /// <summary>Time constant used to smooth derived deliverable capacity before entering thrust control.</summary>
    private const double EffectiveDeliverableTauSeconds = 0.2;

    [XmlType(TypeName = "AccelerationAbsorber")]
    public class Template : TemplateDataBase
    {
        [XmlElement] public PowerReference BasePower = new(0);
        [XmlElement] public PowerReference PowerPerGLoad = new(0);
        [XmlElement] public PowerReference PowerPerTonne = new(0);
        [XmlElement] public PowerReference MaxPower = new(0);
        /// <summary>
        /// Zero here means unlimited, not a zero limit; see CreateComponents.
        /// </summary>
        [XmlAttribute] public double MaxGLoad = 20.0;
        [XmlAttribute] public double MinDelayMs = 50.0;
        [XmlAttribute] public double MaxDelayMs = 200.0;
        
        public override void OnDataLoad(Mod mod)
        {
            BasePower.OnDataLoad(mod);
            PowerPerGLoad.OnDataLoad(mod);
            PowerPerTonne.OnDataLoad(mod);
            MaxPower.OnDataLoad(mod);
        }
    }

    // Values defined in XML
    public required Watts BasePower, PowerPerGLoad, PowerPerTonne, MaxPower;
    public double MaxGLoad, MinDelayMs, MaxDelayMs;
    public bool IsGLoadUnlimited { get; private set; } = false;

    // Effective limit exposed for code that doesn't care about the un-limited distinction
    public double GLoadLimit => IsGLoadUnlimited ? double.PositiveInfinity : MaxGLoad;

    // Power-ramp slew state
    private double _commandedG;   // Delayed target after applying due queue events
    private double _smoothedG;    // Output that slews toward _commandedG
    private readonly List<DelayEvent> _delayQueue = new(256);

    // Delay-queue state. We track the last raw value we saw and a residual
    // accumulator that captures changes too small to emit as events. We
    // also keep an incrementally maintained pending-delta sum so physics
    // can read the effective absorbed G in constant time.
    private double _lastSignalG;
    private double _residualG;
    private double _pendingDeltaSum;
    private double _effectiveDeliverableG = -1.0;

    /// <summary>Boost, in g.</summary>
    private double _boostG;

    private static readonly LString s_enabledSetting =
        LStrings.Create("AccelerationAbsorberEnabled", "Absorber Enabled");

    /// <summary>
    /// Resolved once in the static initializer, so a missing method fails when the type is first
    /// initialized rather than on each call.
    /// </summary>
    private static readonly MethodInfo s_recordsHistoryFor =
        typeof(VehicleEditor).GetMethod("RecordsHistoryFor",
            BindingFlags.Static | BindingFlags.NonPublic)
        ?? throw new InvalidOperationException("VehicleEditor.RecordsHistoryFor not found");

    /// <summary>
    /// Starts true so the first tick seeds state from the current reading instead of queueing a
    /// jump from zero.
    /// </summary>
    private bool _needsSeed = true;

    protected AccelerationAbsorber(string templateId) : base(templateId) { }

    public required PowerManager PowerManager { get; set; }

    public void RecreateManager(PartTree tree)
    {
        // The old manager is disposed before replacement; only ShowFlow carries over.
        bool prev = PowerManager.ShowFlow;
        PowerManager.Dispose();
        PowerManager = new PowerManager(Parent);
        PowerManager.ShowFlow = prev;
    }

    public void OnDrawUi(IViewport inViewport, in double4x4 matrixVehicleAsmb2Ego)
        => PowerManager.OnDrawUi(inViewport, in matrixVehicleAsmb2Ego);

    public bool Enabled = true;

    /// <summary>
    /// One scheduled change in commanded acceleration target. Created only on physics
    /// steps where the raw acceleration has changed and we want to delay that step.
    /// </summary>
    private struct DelayEvent
    {
        public UniverseTime Ready;
        public double DeltaG;
    }

    public static void CreateComponents(Part part, PartTemplate template,
        TransformDataReference<SubPartTemplate> _instance)
    {
        foreach (ModuleBase.TemplateDataBase templateComponent in template.Components)
        {
            if (templateComponent is not Template templateData) continue;

            var component = new AccelerationAbsorber(templateData.Key)
            {
                Parent      = part,
                BasePower   = new Watts((float)templateData.BasePower),
                PowerPerGLoad = new Watts((float)templateData.PowerPerGLoad),
                PowerPerTonne = new Watts((float)templateData.PowerPerTonne),
                MaxPower    = new Watts((float)templateData.MaxPower),

                MaxGLoad    = double.IsFinite(templateData.MaxGLoad) && templateData.MaxGLoad > 0
                                   ? templateData.MaxGLoad : 0.0,
                IsGLoadUnlimited = double.IsFinite(templateData.MaxGLoad) && templateData.MaxGLoad == 0.0,
                MinDelayMs  = double.IsFinite(templateData.MinDelayMs) ? Math.Max(0.0, templateData.MinDelayMs) : 0.0,
                MaxDelayMs  = double.IsFinite(templateData.MaxDelayMs) ? Math.Max(0.0, templateData.MaxDelayMs) : 0.0,

                PowerManager = new PowerManager(part),
            };

            part.Modules.Add(component);
        }
    }

    public override void CreateStates(out AccelerationAbsorberState state, out EmptyStruct fxState)
    {
        state = new();
        fxState = new();
    }

    // ── Per-step update ──────────────────────────────────────────────────────

    /// <summary>
    /// Runs each absorber's delayed command against its power envelope, draws the power from the
    /// vehicle's batteries and sums the vehicle totals into the global state.
    /// </summary>
    public static void UpdateModules(in ModuleUpdateContext ctx)
    {
        if (!ctx.Updaters.TryGetTypeStateUpdater<AccelerationAbsorber, AccelerationAbsorberState,
                AccelerationAbsorberGlobalState, EmptyStruct>(out var absorberUpdater))
            return;

        // A vehicle without batteries has no power.
        Span<BatteryState> batteries =
            ctx.Updaters.TryGetTypeStateUpdater<Battery, BatteryState, EmptyStruct, EmptyStruct>(out var batteryUpdater)
                ? batteryUpdater.GetNewStates()
                : Span<BatteryState>.Empty;
        double tonnes = ctx.States.TotalMass * 0.001;
        Span<AccelerationAbsorberState> newStates = absorberUpdater.GetNewStates();
        ref AccelerationAbsorberGlobalState global = ref absorberUpdater.GlobalState;
        global.TotalCapacityG = 0d;
        global.TotalDeliverableG = 0d;
        global.TotalCommandedG = 0d;
        global.TotalPowerW = 0d;
        global.ActiveModuleCount = 0;

        foreach (AccelerationAbsorber module in absorberUpdater.Modules)
        {
            ref AccelerationAbsorberState state = ref newStates[module.StatesIdx];
            global.TotalCapacityG += module.GLoadLimit;

            state.Active = module.Enabled && module.PowerManager.ResourceAvailable(batteries);
            // A disabled module's delay queue is not ticked.
            state.TargetAbsorptionG = module.Enabled
                ? Math.Min(module.TickDelayQueue(ctx.Step, state.LastRawG), module.GLoadLimit)
                : 0d;

            // Power drawn is BasePower + g × wattsPerG. A non-positive MaxPower is uncapped, and a
            // zero divisor leaves the power-capped g unbounded.
            double wattsPerG = module.PowerPerGLoad.Value() + module.PowerPerTonne.Value() * tonnes;
            double powerCappedG = module.MaxPower.Value() <= 0f || wattsPerG == 0d
                ? double.PositiveInfinity
                : Math.Max(0d, (module.MaxPower.Value() - module.BasePower.Value()) / wattsPerG);

            state.CommandedAbsorptionG = state.Active ? Math.Min(state.TargetAbsorptionG, powerCappedG) : 0d;
            state.PowerLimited = state.Active && powerCappedG < module.GLoadLimit;
            double watts = state.Active ? module.BasePower.Value() + state.CommandedAbsorptionG * wattsPerG : 0d;
            state.ConsumedWatts = new Watts((float)watts);
            DrawEnergy(batteries, watts * ctx.Step.DeltaTime);

            double deliverableG = state.Active ? Math.Min(module.GLoadLimit, powerCappedG) : 0d;
            if (module._effectiveDeliverableG < 0d || double.IsInfinity(deliverableG) ||
                double.IsInfinity(module._effectiveDeliverableG))
                module._effectiveDeliverableG = deliverableG;
            else
                module._effectiveDeliverableG += (deliverableG - module._effectiveDeliverableG)
                    * (1d - Math.Exp(-ctx.Step.DeltaTime / EffectiveDeliverableTauSeconds));

            if (!state.Active) continue;
            global.TotalDeliverableG += module._effectiveDeliverableG;
            global.TotalCommandedG += state.CommandedAbsorptionG;
            global.TotalPowerW += watts;
            global.ActiveModuleCount++;
        }
    }

    /// <summary>Takes energy, in joules, from the batteries in order until it is covered.</summary>
    private static void DrawEnergy(Span<BatteryState> batteries, double joules)
    {
        for (int i = 0; i < batteries.Length && joules > 0d; i++)
        {
            double taken = Math.Min(batteries[i].Charge, joules);
            batteries[i].Charge -= taken;
            joules -= taken;
        }
    }

    // ── Delay queue logic ────────────────────────────────────────────────────

    /// <summary>
    /// Advance the delayed command queue and return the smoothed acceleration command.
    /// </summary>
    private double TickDelayQueue(SimStep step, double rawG)
    {
        if (_needsSeed)
        {
            _needsSeed = false;
            // Negative raw readings are treated as 0 g throughout the queue.
            double seed = Math.Max(0.0, rawG);
            _commandedG = seed;
            _smoothedG = seed;
            _lastSignalG = seed;
            _residualG = 0.0;
            _pendingDeltaSum = 0.0;
            _delayQueue.Clear();
            // The seeding step returns without slewing or queueing.
            return _smoothedG;
        }

        double input = Math.Max(0.0, rawG);
        double targetChange = input - _lastSignalG;
        // Sub-threshold changes accumulate here, e.g. three steps of 0.00005 g emit one 0.00015 g
        // event.
        _residualG += targetChange;
        _lastSignalG = input;

        // Emit a new delay event when the residual is large enough to be
        // meaningful. Using a threshold rather than emitting at every
        // physics step drastically reduces queue traffic.
        if (Math.Abs(_residualG) > ResidualEpsilonG)
        {
            // The delay is uniform in [MinDelayMs, MaxDelayMs], e.g. 50..200 ms. If Max is below
            // Min, every delay is exactly MinDelayMs.
            double delayMs = MinDelayMs + Random.Shared.NextDouble()
                * Math.Max(0.0, MaxDelayMs - MinDelayMs);
            // Milliseconds are converted to seconds and measured from the end of this step.
            var ready = step.NextTime + delayMs * 0.001;
            Enqueue(ready, _residualG);
            _residualG = 0.0;
        }

        // Flushing after enqueueing lets a zero delay apply on this same step.
        FlushDue(step.NextTime);

        // Strict queue-invariant repair. If the delayed total does not agree
        // with the raw target within a non-physical tolerance, or the queue
        // has hit its fixed cap, drop queued mutations and adopt the current
        // raw request immediately.
        double queuedTarget = _commandedG + _pendingDeltaSum + _residualG;
        bool divergedBeyondTolerance =
            _delayQueue.Count >= MaxDelayQueueSize ||
            !double.IsFinite(queuedTarget) ||
            Math.Abs(input - queuedTarget) > DriftEpsilonG;

        if (divergedBeyondTolerance)
        {
            // Snapping both values skips the delay and the slew for this step.
            _commandedG = input;
            _smoothedG = input;
            _residualG = 0.0;
            _pendingDeltaSum = 0.0;
            _delayQueue.Clear();
        }

        // Exponential slew toward _commandedG with a time constant, in seconds,
        // derived from the configured delay window.
        double tauSeconds = Math.Clamp(
            (MaxDelayMs - MinDelayMs) * 0.00025,
            0.0,
            0.25);
        if (tauSeconds > 0.0 && step.DeltaTime > 0.0)
        {
            // This blend is frame-rate independent, e.g. dt 0.02 s with tau 0.0375 s gives alpha ≈
            // 0.41.
            double alpha = 1.0 - Math.Exp(-step.DeltaTime / tauSeconds);
            _smoothedG += (_commandedG - _smoothedG) * alpha;
        }
        else
        {
            _smoothedG = _commandedG;
        }

        // The clamp keeps the returned command non-negative.
        return Math.Max(0.0, _smoothedG);
    }

    /// <summary>
    /// Add a new delayed-target mutation to the queue, ordered by ready time. It will be
    /// removed and added into <see cref="_commandedG"/> on the physics step whose
    /// <see cref="DelayEvent.Ready"/> time is first reached.
    /// </summary>
    private void Enqueue(UniverseTime ready, double deltaG)
    {
        // The sum rises here and falls in FlushDue, so it always equals the total of the queued
        // deltas.
        _pendingDeltaSum += deltaG;

        // A lower-bound search keeps the queue sorted by Ready, which FlushDue relies on. Equal
        // times land before existing entries, which does not matter because due deltas are summed.
        int index = 0;
        int hi = _delayQueue.Count;
        while (index < hi)
        {
            int mid = (index + hi) >> 1;
            if (_delayQueue[mid].Ready < ready)
                index = mid + 1;
            else
                hi = mid;
        }

        _delayQueue.Insert(index, new DelayEvent { Ready = ready, DeltaG = deltaG });
    }

    /// <summary>
    /// Apply all queued mutations whose ready time has arrived. Keeps relative
    /// ordering, drops the entries from the queue.
    /// </summary>
    private void FlushDue(UniverseTime now)
    {
        int keep = 0;
        while (keep < _delayQueue.Count && _delayQueue[keep].Ready <= now) keep++;
        if (keep == 0) return;

        for (int i = 0; i < keep; i++)
        {
            _commandedG += _delayQueue[i].DeltaG;
            _pendingDeltaSum -= _delayQueue[i].DeltaG;
        }

        // Due entries are removed in one call after summing.
        _delayQueue.RemoveRange(0, keep);
    }

    // ── External API ─────────────────────────────────────────────────────────

    public void SetEnabled(bool enabled)
    {
        Enabled = enabled;
        // Any toggle, on or off, clears the boost.
        _boostG = 0;

        // Apply the same toggle to the matching absorber on every symmetry
        // counterpart of this part.
        Part part = Parent.FullPart;
        if (part.SymmetryLink is not { } link)
            return;

        // Counterparts are matched by this absorber's position among its part's absorbers,
        // assuming the same ordering on each symmetric part.
        var allAbsorbers = part.SubtreeModules.Get<AccelerationAbsorber>();
        int index = -1;
        for (int i = 0; i < allAbsorbers.Length; i++)
        {
            if (ReferenceEquals(allAbsorbers[i], this))
            {
                index = i;
                break;
            }
        }
        // If this absorber is not in its own part's list, no counterparts are changed.
        if (index < 0)
            return;

        foreach (Part.SymmetryData symmetryData in link.Symmetries)
        {
            foreach (Part symPart in symmetryData.Parts)
            {
                var symAbsorbers = symPart.SubtreeModules.Get<AccelerationAbsorber>();
                // A counterpart with fewer absorbers is skipped rather than indexed out of range.
                if (index >= symAbsorbers.Length)
                    continue;
                // Only the field is set, so counterpart boosts are untouched and their symmetry
                // links are not walked again.
                symAbsorbers[index].Enabled = enabled;
            }
        }
    }

    /// <summary>
    /// Management UI path for the same logical checkbox. Applies the toggle only
    /// when it changes and the editor records it in its history.
    /// </summary>
    public void SetEnabledFromManagementUi(bool enabled)
    {
        // Short-circuiting means history is only consulted for a real change, and the toggle is
        // dropped if the editor declines to record it.
        if (enabled == Enabled || !RecordsHistoryFor(Parent.FullPart.Tree, s_enabledSetting, true))
            return;

        SetEnabled(enabled);
    }

    private static bool RecordsHistoryFor(PartTree tree, LString setting, bool changed)
        => (bool)(s_recordsHistoryFor.Invoke(null, [tree, setting, changed]) ?? false);

    /// <summary>Draws the module's state information.</summary>
    public void DrawStateInfo(in AccelerationAbsorberState state)
    {
        Span<char> scratch = stackalloc char[128];

        ImGuiHelper.BeginColumns(2);
        // The checkbox's changed flag goes to the history check, so SetEnabled runs only when the
        // editor records the click.
        var enabled = Enabled; if (RecordsHistoryFor(Parent.FullPart.Tree, s_enabledSetting, ImGuiHelper.DrawCheckbox("Absorber Enabled", ref enabled))) SetEnabled(enabled);
        ImGuiHelper.EndColumns();

        var consumedBuilder = new SpanBuilder(scratch);
        PowerReference.ToNearest(state.ConsumedWatts.Value(), ref consumedBuilder);
        ImGuiHelper.DrawTextWidget("Consuming:", consumedBuilder);

        if (MaxPower.Value() > 0)
        {
            var maxPowerBuilder = new SpanBuilder(scratch);
            PowerReference.ToNearest(MaxPower.Value(), ref maxPowerBuilder);
            ImGuiHelper.DrawTextWidget("Power cap:", maxPowerBuilder);
        }

        var limitBuilder = new SpanBuilder(scratch);
        // The unlimited case shows text instead of the stored 0.
        string limitView = IsGLoadUnlimited ? "unlimited" : $"{MaxGLoad:F1} g";
        limitBuilder.Append(state.CommandedAbsorptionG, "F1".AsSpan());
        limitBuilder.Append(" / ".AsSpan());
        limitBuilder.Append(limitView.AsSpan());
        ImGuiHelper.DrawTextWidget("Absorbing:", limitBuilder);

        var tree = Parent.FullPart.Tree;
        if (tree is not null &&
            ModuleStateful.TryGetFrom<AccelerationAbsorber, AccelerationAbsorberState,
                AccelerationAbsorberGlobalState, EmptyStruct>(tree.States, out var globals))
        {
            var rawG = globals.GlobalState.RawG;
            var rawBuilder = new SpanBuilder(scratch);
            rawBuilder.Append(rawG.Length(), "F2".AsSpan());
            rawBuilder.Append(" g (".AsSpan());
            rawBuilder.Append(rawG.X, "F1".AsSpan());
            rawBuilder.Append(", ".AsSpan());
            rawBuilder.Append(rawG.Y, "F1".AsSpan());
            rawBuilder.Append(", ".AsSpan());
            rawBuilder.Append(rawG.Z, "F1".AsSpan());
            rawBuilder.Append(")".AsSpan());
            ImGuiHelper.DrawTextWidget("Raw G:", rawBuilder);
        }
    }

    public override SaveDataBase GetSaveData(ref uint localRunningId, ModuleStateList states)
    {
        // Without this module's state in the list, no save entry is written.
        if (!ModuleStateful.TryGetFrom<AccelerationAbsorber, AccelerationAbsorberState,
                AccelerationAbsorberGlobalState, EmptyStruct>(states, out _))
            return null;

        // Only the enabled flag is persisted; queue and slew state are rebuilt after load.
        return new SaveData
        {
            LocalInstanceId = localRunningId++,
            InstanceOf      = TemplateId,
            Active          = Enabled,
        };
    }

    [XmlType(TypeName = "AccelerationAbsorberData")]
    public class SaveData : SaveDataBase
    {
        [XmlAttribute("Active")]
        public bool Active;

        public override void OnDataLoad(Mod mod) { }
    }

    public override void Dispose()
    {
        _delayQueue.Clear();
        PowerManager.Dispose();
        base.Dispose();
    }

    void IFlowManagerHost.OnDrawUi(IViewport inViewport, in double4x4 matrixVehicleAsmb2Ego)
        => OnDrawUi(inViewport, in matrixVehicleAsmb2Ego);
}
