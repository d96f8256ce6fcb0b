// Stand-in for the game: its console-style widgets, alerts and globals, drawn through the
// stand-in ImGui as text.
using Brutal.ImGuiApi;
using Brutal.Numerics;
using Core;

namespace KSA;

public static class Program
{
    public static Vehicle? ControlledVehicle;
    public static bool AllowMultipleWindows;
}

public static class ImGuiHelper
{
    public static float InterfaceScale => 1f;
    public static void BeginColumns(int count) { }
    public static void EndColumns() { }
    public static bool DrawCheckbox(string label, ref bool value) => ImGui.Checkbox(label, ref value);
    public static void DrawTextWidget(string label, SpanBuilder value) => ImGui.Text($"{label} {value.ToString()}");
}

public static class ConsoleStyle
{
    public const uint DangerU32 = 0xFF3030E0u, PendingU32 = 0xFF30B0E0u, ActiveToolU32 = 0xFFE0B030u;
    public static readonly ImColor8 Danger = new(DangerU32), Pending = new(PendingU32);
    public static float FrameHeightPx => 20f;
    public static float FrameRoundingPx => 4f;

    public static void EnsureInitialized() { }
    public static float ContentAvailWidth() => 344f;
    public static uint ApplyAlpha(uint color) => color;
    public static void PushWidgetStyle() { }
    public static void PopWidgetStyle() { }
    public static void PushValueFont() { }
    public static void PopFont() { }

    /// <summary>Opens a titled window; the stand-in's windows are never collapsed.</summary>
    public static bool BeginWindow(string id, string title, string tag, ref bool open, float2 size,
        ImGuiWindowFlags flags, ImGuiCond sizeCond, bool singleInstance)
    {
        ImGui.Begin(id, title);
        return true;
    }

    public static void EndWindow() { }
}

public static class ConsoleWidgets
{
    public static void RegionHeader(string label) => ImGui.Text($"-- {label} --");
    public static void Readout(string label, string value) => ImGui.Text($"{label}: {value}");
    public static void BeginRow(string label) => ImGui.Text(label);
    public static void EndRow() { }
    public static void Rule() { }

    /// <summary>A disabled checkbox is drawn but takes no click.</summary>
    public static bool Checkbox(string label, ref bool value, bool disabled)
    {
        bool shown = value;
        return ImGui.Checkbox(label, ref disabled ? ref shown : ref value) && !disabled;
    }
}

/// <summary>A message drawn across the screen.</summary>
public abstract class Alert
{
    public abstract bool Draw(float cursorY, double dt);

    protected static void DrawCenteredAlertText(float cursorY, ReadOnlySpan<char> text, uint color) =>
        ImGui.Text("!! " + text.ToString());
}
