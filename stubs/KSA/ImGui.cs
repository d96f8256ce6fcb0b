// Stand-in for the game's renderer and its ImGui binding. It keeps no pixels: every text drawn goes
// as one line to standard output, collapsing headers are open, and the host clicks a checkbox by
// its label.
using Brutal.Numerics;
using Core;

namespace Brutal.ImGuiApi;

public enum ImGuiCond { None, Always, Once, FirstUseEver }

[Flags] public enum ImGuiWindowFlags { None = 0, AlwaysAutoResize = 1 }

[Flags] public enum ImGuiTreeNodeFlags { None = 0, SpanAllColumns = 1 }

[Flags] public enum ImDrawFlags { None = 0, RoundCornersLeft = 1, RoundCornersRight = 2 }

public enum ImGuiCol { Text }

public readonly struct ImString(string text)
{
    public readonly string Text = text;

    public static implicit operator ImString(string text) => new(text);

    public static explicit operator ImString(SpanBuilder builder) => new(builder.ToString());
}

public readonly struct ImColor8(uint rgba)
{
    public readonly uint Rgba = rgba;

    public static explicit operator ImColor8(uint rgba) => new(rgba);
}

/// <summary>Shapes go nowhere: the stand-in renderer keeps no pixels.</summary>
public sealed class ImDrawList
{
    public void AddRectFilled(float2 min, float2 max, ImColor8 color, float rounding,
        ImDrawFlags flags = ImDrawFlags.None) { }
}

public sealed class ImGuiViewport
{
    public uint ID;
    public float2 WorkSize;
}

public sealed class ImGuiStyle
{
    public float2 ItemSpacing = new(8f, 4f);
}

public static class ImGui
{
    private static readonly ImGuiViewport s_mainViewport = new() { ID = 1, WorkSize = new(1920f, 1080f) };
    private static readonly ImGuiStyle s_style = new();
    private static readonly ImDrawList s_drawList = new();
    private static readonly Dictionary<string, float2> s_windowPositions = [];
    private static readonly List<string> s_pendingClicks = [];
    private static float2? s_nextWindowPos;
    private static string s_window = "";
    private static float2 s_cursor;

    public static float GetTextLineHeight() => 16f;
    public static float GetTextLineHeightWithSpacing() => 20f;
    public static float2 CalcTextSize(string text) => new(text.Length * 7f, 16f);
    public static ImGuiStyle GetStyle() => s_style;
    public static ImGuiViewport GetMainViewport() => s_mainViewport;
    public static ImGuiViewport GetWindowViewport() => s_mainViewport;
    public static ImDrawList GetWindowDrawList() => s_drawList;
    public static float2 GetCursorScreenPos() => s_cursor;
    public static void SetCursorScreenPos(float2 position) => s_cursor = position;
    public static void SetNextWindowSizeConstraints(float2 min, float2 max) { }
    public static void SetNextWindowPos(float2 position, ImGuiCond cond) => s_nextWindowPos = position;

    /// <summary>Moves a window, as the user dragging it does.</summary>
    public static void SetWindowPos(string name, float2 position) => s_windowPositions[name] = position;

    public static float2 GetWindowPos() => s_windowPositions[s_window];

    /// <summary>Opens a window: a new one at the default spot, or where SetNextWindowPos put it.</summary>
    public static void Begin(string name, string title)
    {
        s_window = name;
        if (s_nextWindowPos is { } position)
            s_windowPositions[name] = position;
        else
            s_windowPositions.TryAdd(name, new float2(60f, 60f));
        s_nextWindowPos = null;
        Text($"== {title} ==");
    }

    public static void Text(ImString text) => Console.WriteLine(text.Text);

    public static bool CollapsingHeader(ImString label, ImGuiTreeNodeFlags flags)
    {
        Text("> " + Visible(label.Text));
        return true;
    }

    /// <summary>Queues a click on the next checkbox drawn with this label.</summary>
    public static void Click(string label) => s_pendingClicks.Add(label);

    public static bool Checkbox(string label, ref bool value)
    {
        bool clicked = s_pendingClicks.Remove(label);
        if (clicked) value = !value;
        Text($"[{(value ? 'x' : ' ')}] {Visible(label)}");
        return clicked;
    }

    public static void PushID(int id) { }
    public static void PopID() { }
    public static void PushStyleColor(ImGuiCol col, ImColor8 color) { }
    public static void PopStyleColor() { }

    /// <summary>The shown part of a label: ImGui hides everything from "##" on.</summary>
    private static string Visible(string label) => label.Split("##")[0];
}
