using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The look-ahead devices declare: a component with a "lookahead" time (a gate reading ahead of its input) delays
/// what passes through it by that time. Read from the settings alone, so a card can say it without the engine.
/// </summary>
public static class LookaheadModules
{
    /// <summary>The parameter holding a component's look-ahead, in seconds.</summary>
    public const string ParamId = "lookahead";

    /// <summary>The frames a component delays its input by at <paramref name="sampleRate"/>, modules it is built from included.</summary>
    public static int LatencyFrames(ModuleInstance component, IReadOnlyList<ModuleDefinition>? definitions, int sampleRate)
        => LatencyFrames(component, definitions, sampleRate, 0);

    /// <summary>The most frames any component of the device delays by, its sub-devices included.</summary>
    public static int LatencyFrames(ChainDevice device, IReadOnlyList<ModuleDefinition>? definitions, int sampleRate)
        => device.Components.Select(c => LatencyFrames(c, definitions, sampleRate, 0))
            .Concat(device.SubDevices.Select(d => LatencyFrames(d, definitions, sampleRate)))
            .DefaultIfEmpty(0).Max();

    /// <summary>Whether any device of the channel's chain declares a look-ahead.</summary>
    public static bool ChainDeclaresLatency(Channel? channel, IReadOnlyList<ModuleDefinition>? definitions, int sampleRate)
        => channel is not null && channel.Chain.Exists(d => d.BypassReason is null && LatencyFrames(d, definitions, sampleRate) > 0);

    private static int LatencyFrames(ModuleInstance component, IReadOnlyList<ModuleDefinition>? definitions, int sampleRate, int depth)
    {
        int own = component.Params.TryGetValue(ParamId, out var seconds) && seconds > 0 ? (int)Math.Round(seconds * sampleRate) : 0;
        if (depth < 8 && ModuleRegistry.FindDefinition(component.ModuleTypeId, definitions) is { } inner)
            foreach (var part in inner.Components) own = Math.Max(own, LatencyFrames(part, definitions, sampleRate, depth + 1));
        return own;
    }
}

/// <summary>A device card's look-ahead line, whether it warns, and what it means at more length.</summary>
/// <param name="Text">The line, e.g. "5 ms look-ahead, hidden".</param>
/// <param name="Warning">True when the channel's delay is not made up for, so it plays late.</param>
/// <param name="Tooltip">The line explained.</param>
public sealed record LookaheadCardLine(string Text, bool Warning, string Tooltip)
{
    /// <summary>
    /// The line for a device that declares a look-ahead, with what the engine reports for its channel (null while it
    /// has not reported); null for a device that declares none.
    /// </summary>
    public static LookaheadCardLine? For(ChainDevice device, IReadOnlyList<ModuleDefinition>? definitions, LookaheadReport? channel, int sampleRate)
    {
        int frames = LookaheadModules.LatencyFrames(device, definitions, sampleRate);
        if (frames <= 0) return null;
        var ms = frames * 1000.0 / Math.Max(1, sampleRate);
        var what = $"This device reads {ms:0.#} ms ahead of its input, so what passes through it comes out that much later.";
        if (channel is null) return new LookaheadCardLine($"{ms:0.#} ms look-ahead", false, what);
        return channel.Compensated
            ? new LookaheadCardLine($"{ms:0.#} ms look-ahead, hidden", false,
                what + $" The channel is started early to make up for it ({channel.Reason}), so it plays on time.")
            : new LookaheadCardLine($"{ms:0.#} ms look-ahead, plays late: {channel.Reason}", true,
                what + $" Nothing makes up for it ({channel.Reason}), so the channel plays late by that much.");
    }
}
