// Stand-in for the game: parts, part trees, vehicles, part files and the part editor.
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Brutal.ImGuiApi;
using Brutal.Localization;

namespace KSA;

public class SubPartTemplate;

/// <summary>Where a sub-part sits; the stand-in's parts have no sub-parts.</summary>
public readonly struct TransformDataReference<T>;

[XmlRoot("Part")]
public class PartTemplate
{
    [XmlAttribute] public string Id = "";
    [XmlArray] public List<ModuleBase.TemplateDataBase> Components = [];

    /// <summary>Reads a part file with the game's content tags, then lets each component finish loading.</summary>
    public static PartTemplate Load(string path, Mod mod)
    {
        using FileStream stream = File.OpenRead(path);
        var template = (PartTemplate)new XmlSerializer(typeof(PartTemplate), GameContentTags.Build().Overrides)
            .Deserialize(stream)!;
        foreach (ModuleBase.TemplateDataBase component in template.Components)
            component.OnDataLoad(mod);
        return template;
    }
}

/// <summary>A part as a save file holds it.</summary>
public class PartInstance
{
    [XmlAttribute] public string Id = "";
    public List<ModuleBase.SaveDataBase> Components = [];
}

public class Part(string displayName)
{
    public string DisplayName { get; } = displayName;

    /// <summary>The whole part this one belongs to: without sub-parts, the part itself.</summary>
    public Part FullPart => this;

    public PartTree? Tree { get; internal set; }
    public ModuleList Modules { get; } = new();
    public ModuleList SubtreeModules => Modules;
    public SymmetryLink? SymmetryLink { get; private set; }

    /// <summary>Makes the parts symmetry counterparts of each other.</summary>
    public static void LinkSymmetric(params Part[] parts)
    {
        foreach (Part part in parts)
            part.SymmetryLink = new SymmetryLink { Symmetries = { new SymmetryData(parts.Where(p => p != part).ToList()) } };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawPartInfo() => ImGui.Text($"== {DisplayName} ==");

    /// <summary>Collects the save data of this part's modules, as the game does when it saves.</summary>
    public PartInstance GetSaveData()
    {
        var instance = new PartInstance { Id = DisplayName };
        uint localRunningId = 0;
        foreach (ModuleBase module in Modules.Get<ModuleBase>())
        {
            if (module.GetSaveData(ref localRunningId, Tree!.States) is { } data)
                instance.Components.Add(data);
        }
        return instance;
    }

    public sealed class SymmetryData(List<Part> parts)
    {
        public List<Part> Parts { get; } = parts;
    }
}

public sealed class SymmetryLink
{
    public List<Part.SymmetryData> Symmetries { get; } = [];
}

/// <summary>A vehicle's parts, their modules and the modules' states.</summary>
public sealed class PartTree
{
    public PartTree(IEnumerable<Part> parts)
    {
        foreach (Part part in parts)
        {
            part.Tree = this;
            foreach (ModuleBase module in part.Modules.Get<ModuleBase>())
            {
                Modules.Add(module);
                module.AddStates(States);
            }
        }
    }

    public ModuleList Modules { get; } = new();
    public ModuleStateList States { get; } = new();
}

public sealed class Vehicle
{
    public Vehicle(string id, double totalMass, params Part[] parts)
    {
        Id = id;
        Parts = new PartTree(parts);
        Parts.States.TotalMass = totalMass;
    }

    public string Id { get; }
    public PartTree Parts { get; }
    public bool IsDisposed { get; private set; }

    public void Dispose() => IsDisposed = true;
}

/// <summary>The part editor; the stand-in records every change in its history.</summary>
public static class VehicleEditor
{
    private static bool RecordsHistoryFor(PartTree tree, LString setting, bool changed) => changed;
}
