// Stand-in for the game: electric power, batteries and the power flow manager.
using System.Xml.Serialization;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using Core;

namespace KSA;

public readonly struct Watts(float value)
{
    private readonly float _value = value;

    public float Value() => _value;
}

/// <summary>A power value in a part file: <c>&lt;Name W="…"/&gt;</c>.</summary>
public class PowerReference
{
    public PowerReference() { }

    public PowerReference(double watts) => W = watts;

    [XmlAttribute] public double W;

    /// <summary>The stand-in's values are plain numbers, so there is nothing to resolve.</summary>
    public void OnDataLoad(Mod mod) { }

    public static implicit operator double(PowerReference power) => power.W;

    /// <summary>Writes the power in W, kW or MW, whichever reads best.</summary>
    public static void ToNearest(double watts, ref SpanBuilder builder)
    {
        (double value, string unit) = Math.Abs(watts) >= 1e6 ? (watts / 1e6, " MW")
            : Math.Abs(watts) >= 1e3 ? (watts / 1e3, " kW") : (watts, " W");
        builder.Append(value, "0.##".AsSpan());
        builder.Append(unit.AsSpan());
    }
}

public struct BatteryState
{
    /// <summary>Stored energy, in joules.</summary>
    public double Charge;
}

/// <summary>A battery module: it starts full.</summary>
public sealed class Battery(string templateId)
    : ModuleStateful<Battery, BatteryState, EmptyStruct, EmptyStruct>(templateId)
{
    /// <summary>Capacity, in joules.</summary>
    public required double Capacity { get; init; }

    public override void CreateStates(out BatteryState state, out EmptyStruct fxState)
    {
        state = new BatteryState { Charge = Capacity };
        fxState = default;
    }

    [XmlType(TypeName = "Battery")]
    public sealed class Template : TemplateDataBase
    {
        [XmlAttribute] public double Capacity;
    }
}

public interface IViewport;

public interface IFlowManagerHost
{
    void RecreateManager(PartTree tree);
    void OnDrawUi(IViewport inViewport, in double4x4 matrixVehicleAsmb2Ego);
}

/// <summary>A part's power flow: whether power is there, and its flow overlay.</summary>
public sealed class PowerManager(Part part) : IDisposable
{
    public bool ShowFlow;

    /// <summary>True while some battery holds charge.</summary>
    public bool ResourceAvailable(ReadOnlySpan<BatteryState> batteries)
    {
        foreach (BatteryState battery in batteries)
        {
            if (battery.Charge > 0d) return true;
        }
        return false;
    }

    public void OnDrawUi(IViewport viewport, in double4x4 matrixVehicleAsmb2Ego)
    {
        if (ShowFlow) ImGui.Text($"POWER FLOW - {part.DisplayName}");
    }

    public void Dispose() { }
}
