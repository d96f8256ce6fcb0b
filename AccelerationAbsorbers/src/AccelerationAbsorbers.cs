/*
 * Mod entry point. Construction registers a G-force data service and a menu item that toggles the
 * dashboard, and loads a saved window position. Before main it applies the Harmony patches and XML
 * overrides. Each GUI frame reads the controlled vehicle's telemetry, updates hysteresis warning
 * flags, draws a banner when needed, and draws the dashboard window. The window position is saved
 * as text under the user's Documents folder. A save happens after the window has been still for
 * half a second, when the window closes, or on unload.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using HarmonyLib;
using KSA;
using StarMap.API;
using StarMap.API.Registries;
using StarMap.API.Services;
using AccelerationAbsorbers.Contracts;

namespace AccelerationAbsorbers;

[StarMapMod]
public class AccelerationAbsorbers
{
    private readonly IDisposable _menuItem;
    private bool _showAbsorbers = true;

    /// <summary>
    /// Null when the file is missing, unreadable or malformed. It is applied once on the first
    /// draw.
    /// </summary>
    private readonly float2? _savedWindowPosition;
    /// <summary>
    /// Vehicle the current warning flags belong to. ResetPowerWarning clears the flags only when
    /// this changes.
    /// </summary>
    private Vehicle? _warningVehicle;
    private bool _isPowerWarning;
    private bool _isPowerDanger;
    private bool _windowPositionApplied;
    private float2? _lastObservedWindowPosition;
    /// <summary>
    /// Seconds left before a moved window's position is written. It counts down only while
    /// _positionDirty is set.
    /// </summary>
    private double _positionSaveCountdown;
    private bool _positionDirty;

    /// <summary>
    /// Holds "x,y" written with round-trip formatting in invariant culture.
    /// </summary>
    private static readonly string s_windowPositionPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "My Games", "Kitten Space Agency", "AccelerationAbsorbers.window-position");

    public AccelerationAbsorbers(IModServiceRegistry services, IModMenuService menu)
    {
        services.RegisterService<IGForceDataProvider>(new GForceDataProvider());
        _menuItem = menu.AddModMenuItem("Acceleration Absorbers", () => _showAbsorbers = !_showAbsorbers);
        _savedWindowPosition = LoadWindowPosition();
    }

    [StarMapBeforeMain]
    public void BeforeMain()
    {
        // PatchAll applies every HarmonyPatch class in this assembly, including module creation,
        // measurement and throttle patches.
        new Harmony("AccelerationAbsorbers").PatchAll();
        XmlRegistration.ApplyToStaticOverrides();
    }

    [StarMapUnload]
    public void Unload()
    {
        SaveWindowPosition();
        _menuItem.Dispose();
    }

    [StarMapAfterGui]
    public void AfterGui(double dt)
    {
        Vehicle? vehicle = Program.ControlledVehicle;
        // Passing null clears the flags only if a vehicle was being tracked, so a later vehicle
        // starts with no stale warning.
        if (vehicle == null || vehicle.IsDisposed || vehicle.Parts.Modules.Get<AccelerationAbsorber>().IsEmpty)
        {
            ResetPowerWarning(null);
            return;
        }

        // The flags are cleared explicitly here because ResetPowerWarning does nothing when the
        // vehicle is unchanged.
        if (!AbsorberTelemetry.TryGetEntry(vehicle, out VehicleAbsorberTelemetry? entry) ||
            entry == null ||
            entry.Modules.Length == 0)
        {
            ResetPowerWarning(vehicle);
            _isPowerWarning = false;
            _isPowerDanger = false;
            return;
        }

        ResetPowerWarning(vehicle);

        double rawG = entry.RawG.Length();
        UpdatePowerWarning(entry, rawG);

        if (_isPowerWarning || _isPowerDanger)
        {
            // The banner comes before the _showAbsorbers check, so it still shows while the
            // dashboard is hidden.
            float bannerY = 150f + ImGui.GetTextLineHeightWithSpacing() * 2.5f;
            AbsorberPowerLimitAlert.DrawCentered(bannerY, rawG, entry.TotalDeliverableG, _isPowerDanger,
                HasPowerLimitedModule(entry));
        }

        if (!_showAbsorbers) return;

        // The saved position is forced only for the first Begin. After that the user can move the
        // window freely.
        if (!_windowPositionApplied && _savedWindowPosition.HasValue)
            ImGui.SetNextWindowPos(_savedWindowPosition.Value, ImGuiCond.Always);

        // Width is fixed, and height is capped at the viewport work area minus a margin.
        // AlwaysAutoResize fits the height to the content.
        float windowWidth = 360f * ImGuiHelper.InterfaceScale;
        float availableHeight = MathF.Max(0f, ImGui.GetMainViewport().WorkSize.Y - 32f * ImGuiHelper.InterfaceScale);
        ImGui.SetNextWindowSizeConstraints(new float2(windowWidth, 0f), new float2(windowWidth, availableHeight));
        bool visible = ConsoleStyle.BeginWindow("AccelerationAbsorbers", "ACCELERATION ABSORBERS", "KSA-AA",
            ref _showAbsorbers, new float2(windowWidth, 900f * ImGuiHelper.InterfaceScale),
            ImGuiWindowFlags.AlwaysAutoResize, ImGuiCond.FirstUseEver, singleInstance: !Program.AllowMultipleWindows);
        _windowPositionApplied = true;
        if (!visible)
            return;

        // Only positions inside the main viewport are tracked, so a window in another viewport is
        // never saved.
        if (ImGui.GetWindowViewport().ID == ImGui.GetMainViewport().ID)
            TrackWindowPosition(ImGui.GetWindowPos(), dt);

        ConsoleStyle.PushWidgetStyle();
        DrawDashboard(vehicle, entry);
        ConsoleStyle.PopWidgetStyle();
        ConsoleStyle.EndWindow();

        // The close button clears _showAbsorbers through the ref above. Saving then writes any
        // pending move at once, without waiting for the countdown.
        if (!_showAbsorbers)
            SaveWindowPosition();
    }

    private void DrawDashboard(Vehicle vehicle, VehicleAbsorberTelemetry entry)
    {
        double rawG = entry.RawG.Length();
        double effectiveG = entry.EffectiveG.Length();
        // Both G meters share a scale of at least 1 g. With 3 g raw and 1 g experienced, raw fills
        // the bar and experienced fills a third.
        double meterMaximum = Math.Max(1.0, rawG);

        ConsoleWidgets.RegionHeader("VEHICLE LOAD");
        ConsoleWidgets.Readout("CONTROLLED VEHICLE", vehicle.Id);

        ConsoleWidgets.RegionHeader("G-FORCE");
        DrawMeter("RAW G", $"{rawG:F2} g", rawG, meterMaximum);
        ConsoleWidgets.Readout("RAW AXES", $"X {entry.RawG.X:F2}, Y {entry.RawG.Y:F2}, Z {entry.RawG.Z:F2}");
        DrawMeter("EXPERIENCED G", $"{effectiveG:F2} g", effectiveG, meterMaximum);
        DrawPowerWarning(entry, rawG);

        ConsoleWidgets.RegionHeader("ABSORPTION CAPACITY");
        DrawMeter("ABSORBED / RATED", $"{entry.AbsorbedG:F2} / {FormatGCapacity(entry.TotalCapacityG)}",
            entry.AbsorbedG, entry.TotalCapacityG, _isPowerWarning, _isPowerDanger);
        ConsoleWidgets.Readout("DELIVERABLE", FormatGCapacity(entry.TotalDeliverableG));
        DrawPowerSummary(entry);

        ImString header = $"ABSORBERS - {entry.Modules.Length} INSTALLED";
        if (ImGui.CollapsingHeader(header, ImGuiTreeNodeFlags.None))
        {
            for (int index = 0; index < entry.Modules.Length; index++)
            {
                AbsorberModuleRow row = entry.Modules[index];
                AccelerationAbsorber module = row.Module;
                // Index-based IDs keep widgets distinct when labels repeat; otherwise every row's
                // "##Enabled" checkbox would collide.
                ImGui.PushID(index);

                if (ImGui.CollapsingHeader(row.Label, ImGuiTreeNodeFlags.None))
                {
                    bool enabled = module.Enabled;
                    ConsoleWidgets.BeginRow("ENABLED");
                    if (ConsoleWidgets.Checkbox("##Enabled", ref enabled, false))
                        module.SetEnabledFromManagementUi(enabled);
                    ConsoleWidgets.EndRow();

                    // An enabled module that is not active reads as having no power.
                    string statusText = !module.Enabled ? "Disabled" : row.Active ? "Active" : "No power";
                    ConsoleWidgets.Readout(row.CurrentlyPowerLimited && module.Enabled
                        ? "STATUS - POWER LIMITED"
                        : "STATUS", statusText);
                    DrawMeter("ABSORBED / RATED", $"{row.AbsorbedG:F2} / {FormatGCapacity(row.MaxGLoad)}",
                        row.AbsorbedG, row.MaxGLoad, row.CurrentlyPowerLimited && module.Enabled);

                    if (row.MaxPowerW > 0d)
                    {
                        // The bar turns pending at 85% and danger at 95%. For example, 900 of 1000
                        // W is 0.9, which shows pending.
                        double powerRatio = row.ConsumedWatts / row.MaxPowerW;
                        DrawMeter("ELECTRICITY", $"{row.ConsumedWatts:F0} / {row.MaxPowerW:F0} W",
                            row.ConsumedWatts, row.MaxPowerW, powerRatio >= 0.85, powerRatio >= 0.95);
                    }
                    else
                    {
                        ConsoleWidgets.Readout("ELECTRICITY", $"{row.ConsumedWatts:F0} W / uncapped");
                    }

                    ConsoleWidgets.Rule();
                }

                ImGui.PopID();
            }
        }
    }

    /// <summary>
    /// Infinite capacity is shown as "unlimited" instead of formatting infinity.
    /// </summary>
    private static string FormatGCapacity(double capacityG) =>
        double.IsPositiveInfinity(capacityG) ? "unlimited" : $"{capacityG:F1} g";

    private static void DrawMeter(string label, string text, double value, double capacity,
        bool pending = false, bool danger = false)
    {
        ConsoleStyle.EnsureInitialized();
        float width = ConsoleStyle.ContentAvailWidth();
        // The bar is at least 24 px high, or 1.2 frame heights if that is larger.
        float height = MathF.Max(24f, ConsoleStyle.FrameHeightPx * 1.2f);
        float fraction = Fraction(value, capacity);
        float2 min = ImGui.GetCursorScreenPos();
        float2 max = min + new float2(width, height);
        var drawList = ImGui.GetWindowDrawList();
        // Rounding is capped at half the height so the corners never exceed a pill shape.
        float rounding = MathF.Min(ConsoleStyle.FrameRoundingPx, height * 0.5f);
        drawList.AddRectFilled(min, max, (ImColor8)0x99000000u, rounding);

        float fillWidth = width * fraction;
        if (fillWidth > 0f)
        {
            uint fillColor = danger
                ? ConsoleStyle.DangerU32
                : pending ? ConsoleStyle.PendingU32 : ConsoleStyle.ActiveToolU32;
            var fillMax = new float2(min.X + fillWidth, max.Y);
            // Narrow fills get smaller rounding so a thin sliver still draws correctly.
            float fillRounding = MathF.Min(rounding, fillWidth * 0.5f);
            drawList.AddRectFilled(min, fillMax, (ImColor8)ConsoleStyle.ApplyAlpha(fillColor),
                fillRounding, ImDrawFlags.RoundCornersLeft | ImDrawFlags.RoundCornersRight);
        }

        ConsoleStyle.PushValueFont();
        string displayed = label + "  " + text;
        float textH = ImGui.GetTextLineHeight();
        // The label chip fits the text plus padding, but is never wider than the bar minus 16 px.
        float chipWidth = MathF.Min(width - 16f, ImGui.CalcTextSize(displayed).X + 8f);
        float2 chipMin = min + new float2(4f, (height - textH) * 0.5f);
        float2 chipMax = chipMin + new float2(chipWidth, textH);
        drawList.AddRectFilled(chipMin, chipMax, (ImColor8)0x99000000u, MathF.Min(rounding, textH * 0.5f));
        ImGui.SetCursorScreenPos(chipMin + new float2(4f, 0f));
        ImGui.Text(displayed);

        // Moves the layout cursor below the bar plus item spacing so the next widget does not
        // overlap the shapes drawn through the draw list.
        ImGui.SetCursorScreenPos(min + new float2(0f, height + ImGui.GetStyle().ItemSpacing.Y));
        ConsoleStyle.PopFont();
    }

    private static void DrawPowerSummary(VehicleAbsorberTelemetry entry)
    {
        // Sums module power limits. Any module with MaxPowerW ≤ 0 marks the whole vehicle as
        // uncapped and stops the sum.
        double maxPower = 0d;
        bool unlimited = false;
        foreach (AbsorberModuleRow row in entry.Modules)
        {
            if (row.MaxPowerW <= 0d)
            {
                unlimited = true;
                break;
            }

            maxPower += row.MaxPowerW;
        }

        if (unlimited)
            ConsoleWidgets.Readout("ELECTRICITY", $"{entry.TotalPowerW:F0} W / uncapped");
        else
            DrawMeter("ELECTRICITY", $"{entry.TotalPowerW:F0} / {maxPower:F0} W",
                entry.TotalPowerW, maxPower);
    }

    private void DrawPowerWarning(VehicleAbsorberTelemetry entry, double rawG)
    {
        double deliverable = entry.TotalDeliverableG;
        bool powerLimitUsage = HasPowerLimitedModule(entry);

        if (_isPowerDanger)
        {
            // "Exceeded" when raw G meets the deliverable G, otherwise "warning". The power
            // wording is used when any enabled module is power limited, the capacity wording
            // otherwise.
            string headline = powerLimitUsage
                ? (rawG >= deliverable ? "POWER LIMIT EXCEEDED" : "POWER LIMIT WARNING")
                : (rawG >= deliverable ? "ABSORBER CAPACITY EXCEEDED" : "ABSORBER CAPACITY WARNING");
            ImGui.PushStyleColor(ImGuiCol.Text, ConsoleStyle.Danger);
            ImString warning = $"{headline} - {rawG:F2} g raw vs {deliverable:F1} g deliverable";
            ImGui.Text(warning);
            ImGui.PopStyleColor();
        }
        else if (_isPowerWarning)
        {
            ImGui.PushStyleColor(ImGuiCol.Text, ConsoleStyle.Pending);
            string approaching = powerLimitUsage
                ? "Absorber power limit approaching"
                : "Absorber capacity approaching";
            ImString warning = $"{approaching} - {rawG:F2} / {deliverable:F1} g";
            ImGui.Text(warning);
            ImGui.PopStyleColor();
        }
    }

    private void UpdatePowerWarning(VehicleAbsorberTelemetry entry, double rawG)
    {
        if (entry.ActiveModuleCount == 0)
        {
            _isPowerWarning = false;
            _isPowerDanger = false;
            return;
        }

        double deliverable = entry.TotalDeliverableG;
        // Usage is raw over deliverable. A deliverable near zero gives infinity if there is any G,
        // and 0 if there is none.
        double usage = deliverable > 1e-9 ? rawG / deliverable : (rawG > 1e-9 ? double.PositiveInfinity : 0d);
        // Hysteresis: the warning turns on at 70% and stays on until usage falls below 65%; danger
        // turns on at 85% and off below 80%. For example, 3 g against 4 g is 0.75, so warning is
        // on and danger off; falling to 0.67 keeps the warning on.
        _isPowerWarning = usage >= (_isPowerWarning ? 0.65d : 0.7d);
        _isPowerDanger = usage >= (_isPowerDanger ? 0.8d : 0.85d);
    }

    private static bool HasPowerLimitedModule(VehicleAbsorberTelemetry entry)
    {
        foreach (AbsorberModuleRow row in entry.Modules)
        {
            if (row.Enabled && row.PowerLimited)
                return true;
        }

        return false;
    }

    private void TrackWindowPosition(float2 position, double dt)
    {
        // Any movement restarts the 0.5 s countdown. Frames without movement reduce it by dt,
        // ignoring negative dt.
        if (!_lastObservedWindowPosition.HasValue ||
            _lastObservedWindowPosition.Value.X != position.X ||
            _lastObservedWindowPosition.Value.Y != position.Y)
        {
            _lastObservedWindowPosition = position;
            _positionDirty = true;
            _positionSaveCountdown = 0.5;
        }
        else if (_positionDirty)
        {
            _positionSaveCountdown -= Math.Max(0d, dt);
        }

        if (_positionDirty && _positionSaveCountdown <= 0d)
            SaveWindowPosition();
    }

    private void SaveWindowPosition()
    {
        // Writes only when the window has moved since the last successful save.
        if (!_positionDirty || !_lastObservedWindowPosition.HasValue)
            return;

        // IO and permission failures are ignored and _positionDirty stays set, so a later save
        // tries again.
        try
        {
            string? directory = Path.GetDirectoryName(s_windowPositionPath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            float2 position = _lastObservedWindowPosition.Value;
            File.WriteAllText(s_windowPositionPath, FormattableString.Invariant($"{position.X:R},{position.Y:R}"));
            _positionDirty = false;
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static float2? LoadWindowPosition()
    {
        try
        {
            // Needs exactly two comma-separated finite floats. A missing file raises an
            // IOException, which is caught, and any other content falls through to null.
            string[] values = File.ReadAllText(s_windowPositionPath).Split(',');
            if (values.Length == 2 &&
                float.TryParse(values[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float x) &&
                float.TryParse(values[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float y) &&
                float.IsFinite(x) && float.IsFinite(y))
                return new float2(x, y);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return null;
    }

    private void ResetPowerWarning(Vehicle? vehicle)
    {
        // The same vehicle keeps its flags so the hysteresis carries across frames.
        if (ReferenceEquals(_warningVehicle, vehicle))
            return;

        _warningVehicle = vehicle;
        _isPowerWarning = false;
        _isPowerDanger = false;
    }

    private static float Fraction(double value, double capacity)
    {
        // Zero, negative or NaN capacity, or a non-finite value, gives an empty bar. Otherwise the
        // ratio is clamped, e.g. 3 of 4 gives 0.75 and 5 of 4 gives 1.
        if (!(capacity > 0d) || !double.IsFinite(value))
            return 0f;

        return (float)Math.Clamp(value / capacity, 0d, 1d);
    }
}
