using System;
using System.Text.Json;

namespace RalriTor;

public sealed partial class SampleClipEditorPanel
{
    // The option readers of the control ops: a value named on the op's JSON body, or the fallback
    // when the body is no object, lacks the name or holds another kind of value there.

    /// <summary>A number on the op's body, or <paramref name="fallback"/>.</summary>
    private static double OpDouble(JsonElement body, string name, double fallback) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)
            ? number
            : fallback;

    /// <summary>A whole number on the op's body (a frame position), rounded, or <paramref name="fallback"/>.</summary>
    private static long OpLong(JsonElement body, string name, long fallback)
    {
        double number = OpDouble(body, name, double.NaN);
        return double.IsNaN(number) || number < long.MinValue || number > long.MaxValue
            ? fallback
            : (long)Math.Round(number, MidpointRounding.AwayFromZero);
    }

    /// <summary>A whole number on the op's body (an index), rounded, or <paramref name="fallback"/>.</summary>
    private static int OpInt(JsonElement body, string name, int fallback)
    {
        long number = OpLong(body, name, long.MinValue);
        return number == long.MinValue || number < int.MinValue || number > int.MaxValue ? fallback : (int)number;
    }

    /// <summary>A JSON <c>true</c> or <c>false</c> on the op's body, or <paramref name="fallback"/>.</summary>
    private static bool OpBool(JsonElement body, string name, bool fallback) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => fallback,
            }
            : fallback;
}
