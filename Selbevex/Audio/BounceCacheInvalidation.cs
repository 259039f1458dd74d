using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>From which bar an edit can change what the song sounds like, so a bounce cache drops only what it must.</summary>
public static class BounceCacheInvalidation
{
    /// <summary>Edits that change nothing heard: names, colours, folders, layout.</summary>
    private static readonly HashSet<Type> Silent =
    [
        typeof(SetChannelCollapsedEdit), typeof(SetChannelColorEdit), typeof(SetChannelCustomNameEdit), typeof(RenamePatternEdit),
        typeof(RenameChainDeviceEdit), typeof(RenameComponentEdit), typeof(MoveComponentEdit), typeof(SetMarkersEdit),
        typeof(RenameWaveBankEntryEdit), typeof(MoveBankEdit), typeof(AddPatternFolderEdit), typeof(RenamePatternFolderEdit),
        typeof(MovePatternFolderEdit), typeof(DeletePatternFolderEdit), typeof(MovePatternToFolderEdit), typeof(SetComponentInPanelEdit),
        typeof(SetSoundFontCreditEdit), typeof(SetDevicePatternEditorEdit), typeof(SetModulePinPolicyEdit), typeof(RenameCustomPortEdit),
        typeof(AddContentRefEdit), typeof(AddWaveBankEntryEdit), typeof(AddSoundFontEntryEdit), typeof(AddModuleDefinitionEdit),
        typeof(AddCueEdit), typeof(RemoveCueEdit),
    ];

    /// <summary>
    /// The first bar the edit can change: a clip edit's earliest bar (where the clip was and is), none for an edit
    /// nothing hears, bar 0 for anything else (a device, a mix or a pattern plays everywhere).
    /// </summary>
    public static int? AffectedBarFor(IEdit edit, Song song)
    {
        switch (edit)
        {
            case CompositeEdit composite:
                return composite.Edits.Select(e => AffectedBarFor(e, song)).Where(b => b is not null).Min();
            case ForkedEdit forked:
                return Min(AffectedBarFor(forked.Fork, song), AffectedBarFor(forked.Edit, song));
            case MoveClipEdit move:
                return Math.Max(0, Math.Min(BarOf(move.FromBar, move.FromTick), BarOf(move.ToBar, move.ToTick)));
            case AddClipEdit add:
                return add.Clip.EffectiveStartTick / LoopClip.TicksPerBar;
            case AddPatternClipEdit addPattern:
                return addPattern.Clip.EffectiveStartTick / LoopClip.TicksPerBar;
            case ResizeClipStartEdit resize:
                return Math.Max(0, Math.Min(resize.OldBar, resize.NewBar));
        }
        if (Silent.Contains(edit.GetType())) return null;
        // An edit of one clip: from where that clip starts (a clip edited at its end still starts the change there).
        if (edit.GetType().GetProperty("ClipId")?.GetValue(edit) is Guid clipId
            && song.Channels.SelectMany(c => c.Clips).FirstOrDefault(c => c.Id == clipId) is { } clip)
            return clip.EffectiveStartTick / LoopClip.TicksPerBar;
        return 0;
    }

    /// <summary>The bar moved earlier by the bars the renderer reads ahead, so lookahead channels are dropped in time.</summary>
    public static int? WithLookahead(int? bar, int lookaheadBars) => bar is { } b ? Math.Max(0, b - Math.Max(0, lookaheadBars)) : null;

    private static int BarOf(int bar, int tick) => tick >= 0 ? tick / LoopClip.TicksPerBar : bar;

    private static int? Min(int? a, int? b) => a is null ? b : b is null ? a : Math.Min(a.Value, b.Value);
}

/// <summary>An external plug-in the host found: its id, name and maker, and whether it plays notes.</summary>
public sealed record ExternalModuleInfo(string Id, string Name, string Vendor, bool IsInstrument);

/// <summary>The host of external plug-ins (VST3), loaded from its own assembly when the build has one.</summary>
public interface IExternalModuleHost
{
    /// <summary>The plug-ins the host found.</summary>
    IReadOnlyList<ExternalModuleInfo> Available();
}

/// <summary>The external plug-in host, when one is registered.</summary>
public static class ExternalModules
{
    public static IExternalModuleHost? Host { get; set; }
}
