namespace Selbevex.Reaper;

using System.Collections.Generic;
using Selbevex.Core;
using Selbevex.Legacy.Expression;

/// <summary>The result of a conversion into a track's FX chain: the device list to lay down, plus the
/// account of what carried across and what didn't.</summary>
public sealed class KiloheartsHostConversion
{
    /// <summary>The ordered device list to add to the track's FX chain.</summary>
    public List<ChainDevice> Devices { get; } = new();

    /// <summary>A short label for what was carried, for the report.</summary>
    public List<string> Carried { get; } = new();

    /// <summary>What the chain could not carry, each as a sentence.</summary>
    public List<string> LeftOut { get; } = new();

    /// <summary>The preset's name.</summary>
    public string PresetName { get; init; } = "";

    /// <summary>Who made the preset.</summary>
    public string Author { get; init; } = "";

    /// <summary>Where automation comes from - <see cref="ReaperAutomation.None"/> when none is wired.</summary>
    public ReaperAutomationResolver Automation { get; set; } = _ => ReaperAutomation.None;

    /// <summary>Voice features that were left out.</summary>
    public List<string> VoiceLeftOut { get; } = new();
}
