// Stand-in for the game: part modules, their per-vehicle state lists and the per-type state
// updaters. The stand-in keeps one set of states per vehicle, so the states a step writes are the
// ones every reader sees.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace KSA;

/// <summary>A loaded mod, handed to its content as that content loads.</summary>
public sealed class Mod(string id)
{
    public string Id { get; } = id;
}

public struct EmptyStruct;

public abstract class ModuleBase : IDisposable
{
    private static uint s_nextInstanceId;

    protected ModuleBase(string templateId)
    {
        TemplateId = templateId;
        InstanceId = ++s_nextInstanceId;
    }

    public string TemplateId { get; }
    public uint InstanceId { get; }
    public required Part Parent { get; init; }

    public virtual SaveDataBase? GetSaveData(ref uint localRunningId, ModuleStateList states) => null;

    public virtual void Dispose() { }

    /// <summary>Adds this module's states to its vehicle's list; a stateless module adds none.</summary>
    internal virtual void AddStates(ModuleStateList states) { }

    /// <summary>A module's settings as a part file gives them.</summary>
    public abstract class TemplateDataBase
    {
        private string? _key;

        /// <summary>The template id; defaults to the XML type name.</summary>
        [XmlAttribute]
        public string Key
        {
            get => _key ?? GetType().GetCustomAttribute<XmlTypeAttribute>()?.TypeName ?? GetType().Name;
            set => _key = value;
        }

        public virtual void OnDataLoad(Mod mod) { }
    }

    /// <summary>A module's saved data in a part instance.</summary>
    public abstract class SaveDataBase
    {
        [XmlAttribute] public string InstanceOf = "";
        [XmlAttribute] public uint LocalInstanceId;

        public abstract void OnDataLoad(Mod mod);
    }
}

public abstract class ModuleStateful<TModule, TState, TGlobalState, TFxState> : ModuleBase
    where TModule : ModuleStateful<TModule, TState, TGlobalState, TFxState>
{
    protected ModuleStateful(string templateId) : base(templateId) { }

    /// <summary>This module's index in its type's state list.</summary>
    public int StatesIdx { get; private set; }

    public abstract void CreateStates(out TState state, out TFxState fxState);

    public static bool TryGetFrom(ModuleStateList states,
        out ModuleTypeStates<TModule, TState, TGlobalState, TFxState> list) => states.TryGet(out list);

    internal override void AddStates(ModuleStateList states)
    {
        CreateStates(out TState state, out _);
        StatesIdx = states.GetOrAdd<TModule, TState, TGlobalState, TFxState>().Add((TModule)this, state);
    }
}

public static class ModuleStateful
{
    public static bool TryGetFrom<TModule, TState, TGlobalState, TFxState>(ModuleStateList states,
        out ModuleTypeStates<TModule, TState, TGlobalState, TFxState> list) => states.TryGet(out list);
}

/// <summary>One module type's modules and states on a vehicle, and the type's shared global state.</summary>
public sealed class ModuleTypeStates<TModule, TState, TGlobalState, TFxState>
{
    private readonly List<TModule> _modules = [];
    private readonly List<TState> _states = [];

    public TGlobalState GlobalState = default!;

    public ReadOnlySpan<TModule> Modules => CollectionsMarshal.AsSpan(_modules);
    public Span<TState> States => CollectionsMarshal.AsSpan(_states);

    /// <summary>The states this step writes: with one set of states, the same as <see cref="States"/>.</summary>
    public Span<TState> GetNewStates() => States;

    internal int Add(TModule module, TState state)
    {
        _modules.Add(module);
        _states.Add(state);
        return _states.Count - 1;
    }
}

/// <summary>A vehicle's module states, one list per module type.</summary>
public sealed class ModuleStateList
{
    private readonly Dictionary<Type, object> _types = [];

    /// <summary>The vehicle's total mass, in kg.</summary>
    public double TotalMass;

    internal ModuleTypeStates<TModule, TState, TGlobalState, TFxState> GetOrAdd<TModule, TState, TGlobalState, TFxState>()
    {
        if (!TryGet(out ModuleTypeStates<TModule, TState, TGlobalState, TFxState> list))
        {
            list = new();
            _types[list.GetType()] = list;
        }
        return list;
    }

    internal bool TryGet<TModule, TState, TGlobalState, TFxState>(
        out ModuleTypeStates<TModule, TState, TGlobalState, TFxState> list)
    {
        _types.TryGetValue(typeof(ModuleTypeStates<TModule, TState, TGlobalState, TFxState>), out object? found);
        list = (found as ModuleTypeStates<TModule, TState, TGlobalState, TFxState>)!;
        return found != null;
    }
}

public sealed class ModuleStateUpdaters(ModuleStateList states)
{
    public bool TryGetTypeStateUpdater<TModule, TState, TGlobalState, TFxState>(
        out ModuleTypeStates<TModule, TState, TGlobalState, TFxState> updater) => states.TryGet(out updater);
}

public sealed class ModuleList
{
    private readonly List<ModuleBase> _modules = [];

    public void Add(ModuleBase module) => _modules.Add(module);

    public Span<T> Get<T>() => _modules.OfType<T>().ToArray();

    /// <summary>Builds the game's own modules of a part from its template.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CreateModules(Part part, PartTemplate template,
        TransformDataReference<SubPartTemplate> instance, Part? parent)
    {
        foreach (ModuleBase.TemplateDataBase component in template.Components)
        {
            if (component is Battery.Template battery)
                part.Modules.Add(new Battery(battery.Key) { Parent = part, Capacity = battery.Capacity });
        }
    }
}
