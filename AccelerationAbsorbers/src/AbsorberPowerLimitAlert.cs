/*
 * Builds a one-line absorber alert from raw and deliverable g and draws it centered, in danger
 * style when danger is set and pending style otherwise. The wording is power-limit or capacity,
 * then a severity, then the raw-to-deliverable percentage and both g values.
 */
using Core;
using KSA;

namespace AccelerationAbsorbers;

/// <summary>Warning displayed while the next physics step is expected to exceed available or capped power.</summary>
internal sealed class AbsorberPowerLimitAlert : Alert
{
    /// <summary>
    /// Draws the capacity or power-limit alert centered at the given height.
    /// </summary>
    public static void DrawCentered(float cursorY,
        double rawG,
        double deliverableG,
        bool danger,
        bool powerLimited)
    {
        var builder = new SpanBuilder(stackalloc char[128]);
        // A deliverable value near zero would blow up the ratio, so fixed no-capacity wording is
        // used instead.
        if (deliverableG > 1e-9)
        {
            // Example: raw 12 g over deliverable 10 g gives 1.2, shown as 120%.
            double shortfall = rawG / deliverableG;
            // "Exceeded" needs danger and raw at or above deliverable; danger alone gives
            // "warning", otherwise "approaching".
            string label = powerLimited
                ? (danger && rawG >= deliverableG
                    ? "ABSORBER POWER LIMIT EXCEEDED ("
                    : danger
                        ? "ABSORBER POWER LIMIT WARNING ("
                        : "ABSORBER POWER LIMIT APPROACHING (")
                : danger && rawG >= deliverableG
                    ? "ABSORBER CAPACITY EXCEEDED ("
                    : danger
                        ? "ABSORBER CAPACITY WARNING ("
                        : "ABSORBER CAPACITY APPROACHING (";
            builder.Append(label.AsSpan());
            builder.Append(shortfall * 100.0, "F0".AsSpan());
            builder.Append("%) [".AsSpan());
        }
        else
        {
            builder.Append((powerLimited
                ? "ABSORBER POWER LIMIT EXCEEDED (NO CAPACITY) ["
                : "ABSORBER CAPACITY EXCEEDED (NO AVAILABLE CAPACITY) [").AsSpan());
        }

        builder.Append(rawG, "F1".AsSpan());
        builder.Append(" / ".AsSpan());
        builder.Append(deliverableG, "F1".AsSpan());
        builder.Append(" g]".AsSpan());

        DrawCenteredAlertText(cursorY, builder.Written, danger ? ConsoleStyle.DangerU32 : ConsoleStyle.PendingU32);
    }

    /// <summary>
    /// Always returns false.
    /// </summary>
    public override bool Draw(float cursorY, double dt) => false;
}
