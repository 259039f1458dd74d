namespace Selbevex.Audio;

/// <summary>
/// Live readings from the graph a live audition runs (notes played from the keyboard, the piano roll or MIDI while
/// the song may be stopped): the module editor reads them first, and the song renderer's only when nothing is
/// auditioned on the channel.
/// </summary>
public static class LiveGraphProbe
{
    private static volatile ChannelModuleGraph? graph;

    /// <summary>The graph the audition runs; its owner sets it when it builds one, and null when it stops.</summary>
    public static ChannelModuleGraph? Graph
    {
        get => graph;
        set => graph = value;
    }

    /// <summary>The audition's graph when it plays <paramref name="channelId"/> and still sounds, else null.</summary>
    private static ChannelModuleGraph? Sounding(Guid channelId) =>
        graph is { } g && g.Context.ChannelId == channelId && g.IsActive ? g : null;

    /// <summary>A control component's value as the audition plays it now; null when no audition sounds on the channel.</summary>
    public static float? LiveControlValue(Guid channelId, Guid controlId) =>
        Sounding(channelId) is { } g && g.TryGetControlValue(controlId, out var value) ? value : null;

    /// <summary>
    /// The stage (1 attack … 4 release, 0 idle) and its progress 0..1 of an envelope on the audition's newest
    /// sounding voice; false, leaving both as they are, when no audition sounds on the channel.
    /// </summary>
    public static bool TryEnvelopeStage(Guid channelId, Guid envelopeId, ref int stageIndex, ref float stageProgress01)
    {
        if (Sounding(channelId) is not { } g || !g.TryGetEnvelopeStage(envelopeId, out var stage, out var progress)) return false;
        stageIndex = stage;
        stageProgress01 = progress;
        return true;
    }
}
