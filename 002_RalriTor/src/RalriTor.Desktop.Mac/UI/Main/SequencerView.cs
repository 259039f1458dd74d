using Selbevex.Audio;
using Selbevex.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace RalriTor;

public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost {

    /// <summary>Control surface: build a pad kit from a sample clip's cues. Returns an error message, or the result as JSON.</summary>
    internal async Task<(string? Error, string? Json)> CuesToPadsForControlAsync(string? clipId) {
        if (model.Song == null) return ("no song is open", null);
        // A null id becomes empty, so it fails parsing and returns the usage hint instead of
        // throwing.
        if (!Guid.TryParse(clipId ?? "", out Guid id)) return ("clip: a sample clip id from GET /clips", null);
        var channel = model.Song.Channels.FirstOrDefault(c => c.Clips.Any(x => x.Id == id));
        // The clip is known to exist in this channel because the channel was chosen by the same
        // id. If several channels hold that id, the first channel in order wins.
        var clip = channel != null ? channel.Clips.First(x => x.Id == id) : null;
        if (clip?.Sample == null) return ("no sample clip with that id", null);
        // The channel is non-null here because a clip was found. The control path passes no undo
        // reminder and no cuts or assignment.
        var (error, result) = await RunCuesToPadsAsync(channel!, clip, "", null, null);
        if (error != null) return (error, null);
        var json = new JsonObject {
            ["pads"] = result.Pads,
            ["hits"] = result.Hits,
            ["leftoverSlices"] = result.LeftoverSlices,
            ["leftoverClips"] = result.LeftoverClips,
            ["kitChannel"] = result.KitChannelId.ToString(),
            ["patternClip"] = result.PatternClipId.ToString(),
            ["summary"] = result.Summary,
        };
        return (null, json.ToJsonString());
    }

    /// <summary>Control surface: glue the given clips. Returns an error message, or the selected clips as JSON.</summary>
    internal async Task<(string? Error, string? Json)> GlueForControlAsync(string op, string clipIds, bool asSample) {
        string? error = await GlueForControlCore(op, clipIds, asSample);
        // Selected clips are serialized only when the glue succeeded.
        return (error, error == null ? SelectedClipsJsonForControl() : null);
    }

    /// <summary>Interactive cue-to-pad build; the status line reminds that the edit can be undone.</summary>
    async Task<(string? Error, SampleCuePads.Result? Result)> CuesToPadsAsync(Channel channel, LoopClip clip,
            IReadOnlyList<SampleCue>? cuts, Func<SampleClipSlicing.Piece, SampleCuePads.PadAssignment?>? assign) {
        return await RunCuesToPadsAsync(channel, clip, " — Ctrl+Z undoes", cuts, assign);
    }
}
