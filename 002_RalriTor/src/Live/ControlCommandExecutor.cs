/*
 * Builds the diagnostic JSON reports returned to control commands, and handles the loop-pack
 * import action. BuildStatsJson is the broad snapshot: it reads frame, playback, load and
 * pattern-render state inline, then embeds BuildMemoryJson and BuildAudioJson (which nests
 * LookaheadJson), and appends per-channel CPU and telemetry spans before serializing once.
 * BuildClipsJson lists clip placements, narrowed by the command's body arguments, which are read
 * through StringArg and IntArg. Every value is a reading of static counters and caches at call
 * time, so two fields in one report can come from slightly different moments. ActionImportLoopPack
 * installs a pack from a file path and completes the command with a 200 result or a 400 error.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Import;
using RalriTor.Scripting;
using GameAudio = RalriTor.Audio.SongAudioBridge;

namespace RalriTor.Data;

/// <summary>
/// Executes inbox commands on the game thread, one per Tick, so every action runs
/// against live, initialized state with the normal save-to-undo / mark-dirty /
/// repaint treatment.
/// </summary>
public static partial class ControlCommandExecutor
{
    // --- diagnostics ------------------------------------------------------

    /// <summary>
    /// Where the memory is going: every store's size and entry count, the bounce
    /// renderer state, audio compression counters and settle compaction events.
    /// </summary>
    private static JsonObject BuildMemoryJson()
    {
        // Local helper that builds one entry per PcmReadKind, keyed by the enum name. The per-kind
        // hit and warm-miss arrays are indexed by the enum's integer value, so they must be long
        // enough for every member.
        JsonObject ByKind()
        {
            JsonObject o = new();
            foreach (PcmReadKind kind in Enum.GetValues<PcmReadKind>()) o[kind.ToString()] = new JsonObject
            {
                ["hits"] = AudioMemoryCompression.Stats.HitsByKind[(int)kind],
                ["warmMisses"] = AudioMemoryCompression.Stats.WarmMissesByKind[(int)kind],
            };
            return o;
        }
        // Byte counts throughout are divided by 1048576 and rounded to one decimal, so 3,145,728
        // bytes reports as 3.0. GetTotalMemory(false) does not force a collection first, so the
        // managed figure can include garbage that has not been collected yet.
        JsonObject json = new() { ["managedMb"] = Math.Round(GC.GetTotalMemory(false) / 1048576.0, 1),
            ["outOfMemoryCount"] = MemoryDiagnostics.OutOfMemoryCount };
        JsonArray stores = [];
        // Running total of the stores that are added up for accountedMb: the renderer's own
        // stores, waveform peaks and wave-preview audio.
        long accounted = 0;
        // With no renderer, its stores are skipped and the compression totals below fall back to
        // zero.
        NaiveSongRenderer? audioRenderer = SongRepository.Renderer;
        if (audioRenderer != null)
            foreach ((string store, long bytes, int count) in audioRenderer.MemoryReport())
            {
                accounted += bytes;
                stores.Add(new JsonObject { ["store"] = store, ["mb"] = Math.Round(bytes / 1048576.0, 1), ["entries"] = count });
            }
        (long waveBytes, int waveEntries, int waveJobs) = SongRepository.PeaksCache.MemoryReport();
        accounted += waveBytes;
        stores.Add(new JsonObject { ["store"] = "waveformPeaks", ["mb"] = Math.Round(waveBytes / 1048576.0, 1), ["entries"] = waveEntries, ["jobs"] = waveJobs });
        (long xmlBytes, int xmlEntries, long tailBytes, int tailEntries, int xmlRenderInFlight) = SongRepository.CacheMemoryReport();
        // The two checksum caches are listed but not added to accounted. Their labels mark them as
        // aliases of patternBodies and patternTails, so adding them would count the same bytes
        // twice.
        stores.Add(new JsonObject { ["store"] = "repoBodyByChecksum (aliases patternBodies)", ["mb"] = Math.Round(xmlBytes / 1048576.0, 1), ["entries"] = xmlEntries });
        stores.Add(new JsonObject { ["store"] = "repoTailByChecksum (aliases patternTails)", ["mb"] = Math.Round(tailBytes / 1048576.0, 1), ["entries"] = tailEntries });
        (long clipBytes, int clipCount, int clipWaves) = WaveBrowser.CacheFootprint();
        accounted += clipBytes;
        stores.Add(new JsonObject { ["store"] = "wavePreviewAudio", ["mb"] = Math.Round(clipBytes / 1048576.0, 1), ["entries"] = clipCount, ["waveforms"] = clipWaves });
        json["stores"] = stores;
        json["accountedMb"] = Math.Round(accounted / 1048576.0, 1);
        // The graph bounce: how far it is valid, and whether it still holds its renderer.
        (bool hold, int builds, int releases) bounce = GameAudio.BounceRendererStatus;
        json["bounce"] = new JsonObject
        {
            ["validThroughBar"] = GameAudio.BounceValidThroughBar,
            ["holdsRenderer"] = bounce.hold,
            ["rendererBuilds"] = bounce.builds,
            ["rendererReleases"] = bounce.releases,
        };
        // Renders still in flight are the XML renders running plus loops not yet resolved either
        // way. For example, 2 XML renders with 10 loops needed, 6 decoded and 1 failed gives 2 +
        // (10 − 7) = 5.
        json["rendersInFlight"] = xmlRenderInFlight + (SongRepository.LoopsNeeded -
            (SongRepository.LoopsDecoded + SongRepository.LoopsFailed));
        // Held and raw come from two separate CompressionTotals calls. savedMb below is raw minus
        // held, so raw 80 MB and held 30 MB report 50 MB saved.
        long compHeld = audioRenderer?.CompressionTotals().Held ?? 0;
        long compRaw = audioRenderer?.CompressionTotals().Raw ?? 0;
        // warmMisses is not a stored counter: it is derived as all misses minus cold misses.
        json["audioCompression"] = new JsonObject
        {
            ["enabled"] = AudioMemoryCompression.PreferenceEnabled,
            ["heldMb"] = Math.Round(compHeld / 1048576.0, 1),
            ["rawMb"] = Math.Round(compRaw / 1048576.0, 1),
            ["savedMb"] = Math.Round((compRaw - compHeld) / 1048576.0, 1),
            ["hits"] = AudioMemoryCompression.Stats.Hits,
            ["misses"] = AudioMemoryCompression.Stats.Misses,
            ["coldMisses"] = AudioMemoryCompression.Stats.ColdMisses,
            ["warmMisses"] = AudioMemoryCompression.Stats.Misses - AudioMemoryCompression.Stats.ColdMisses,
            // Worst single inline decode this session, µs.
            ["maxInlineDecodeUs"] = AudioMemoryCompression.Stats.MaxInlineDecodeUs,
            ["prefetched"] = AudioMemoryCompression.Stats.Prefetched,
            ["blocksDecoded"] = AudioMemoryCompression.Stats.BlocksDecoded,
            ["offlineDecodes"] = AudioMemoryCompression.Stats.OfflineDecodes,
            ["budgetLimitedPasses"] = AudioMemoryCompression.Stats.BudgetLimitedPasses,
            ["decodedCacheBudgetMb"] = Math.Round(DecodedBlockCache.BudgetBytes / 1048576.0, 1),
            ["decodedCacheMb"] = Math.Round(DecodedBlockCache.AllocatedBytes / 1048576.0, 1),
            ["decodedCacheBlocks"] = DecodedBlockCache.Occupied,
            ["liveReaders"] = PcmPrefetcher.LiveReaders,
            ["materializedMb"] = Math.Round(MaterializedPcm.Bytes / 1048576.0, 1),
            // Hits and warm misses per read kind.
            ["byKind"] = ByKind(),
            ["prefetchPasses"] = PcmPrefetcher.Passes,
            ["prefetchMaxPassUs"] = PcmPrefetcher.MaxPassUs,
            ["prefetchLastWanted"] = PcmPrefetcher.LastWanted,
        };
        (int done, string reason, double pauseMs, double maxMs, double beforeMb, double afterMb, string armed) compact = SettleCompactor.Status;
        // Forced compaction events and their pauses.
        json["settleCompaction"] = new JsonObject { ["count"] = compact.done, ["lastReason"] = compact.reason,
            ["lastPauseMs"] = compact.pauseMs, ["maxPauseMs"] = compact.maxMs,
            ["lastBeforeMb"] = compact.beforeMb, ["lastAfterMb"] = compact.afterMb, ["armed"] = compact.armed };
        return json;
    }

    /// <summary>
    /// Returns a JSON string with the song's bpm and up to `limit` clips, walking channels in row
    /// order. With no song open it returns an error object instead.
    /// </summary>
    private static string BuildClipsJson(ControlCommand cmd)
    {
        Song? song = SongRepository.Song;
        if (song == null) return "{\"error\":\"no song open\"}";
        // A missing channel argument becomes an empty filter, which matches every channel.
        string channelFilter = StringArg(cmd, "channel") ?? "";
        // A bar of -1 means no bar filter. The limit defaults to 50 and is clamped to at least 1,
        // and unparsable values fall back to these defaults.
        int barFilter = IntArg(cmd, "bar", -1), limit = Math.Max(1, IntArg(cmd, "limit", 50));
        JsonArray clips = [];
        // The outer condition and the inner break both stop the walk as soon as `limit` clips have
        // been collected.
        for (int row = 0; row < song.Channels.Count && clips.Count < limit; row++)
        {
            Channel ch = song.Channels[row];
            // The channel filter is a case-insensitive substring match. A channel with a null name
            // is treated as empty, so it never matches a non-empty filter.
            if (channelFilter.Length > 0 && (ch.Name ?? "").IndexOf(channelFilter, StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            foreach (LoopClip clip in ch.Clips)
            {
                if (clips.Count >= limit) break;
                // Start and length come from ClipPlacementMath's effective values. The raw
                // StartTick and LengthTicks fields are still reported separately.
                int s = ClipPlacementMath.EffectiveStartTick(clip), len = ClipPlacementMath.EffectiveLengthTicks(clip);
                if (barFilter >= 0)
                {
                    // 192 ticks make one bar. A clip with s = 384 and len = 384 covers bars 2
                    // through 3; the −1 keeps a clip that ends exactly on a bar line from also
                    // matching the next bar.
                    int firstBar = s / 192, lastBar = (s + len - 1) / 192;
                    if (barFilter < firstBar || barFilter > lastBar) continue;
                }
                // The pattern is null when the clip has no PatternId or the id is not found. In
                // that case patternBars reports null rather than the 1.0 default.
                Pattern? pat = clip.PatternId is { } pid ? song.Patterns.Find(x => x.Id == pid) : null;
                double bars = pat?.LengthBars ?? 1.0;
                double ratio = ClipPlacementMath.TempoRatio(clip);
                // contentPasses divides the content span by the pattern length, using 192 when
                // there is no pattern and at least 1 to avoid dividing by zero. Content ending at
                // 576 with offset 0 and a 192-tick pattern gives 3 passes.
                double contentEnd = ClipPlacementMath.ContentEndTicks(clip);
                clips.Add(new JsonObject
                {
                    ["channel"] = ch.Name, ["row"] = row, ["clipId"] = clip.Id.ToString(),
                    ["bar"] = clip.Bar, ["lengthBars"] = clip.LengthBars,
                    ["startTick"] = clip.StartTick, ["lengthTicks"] = clip.LengthTicks,
                    ["startBars"] = s / 192.0,
                    ["lengthInBars"] = len / 192.0,
                    ["contentOffsetTicks"] = clip.ContentOffsetTicks, ["contentEndTicks"] = contentEnd,
                    ["contentPasses"] = (contentEnd - clip.ContentOffsetTicks) / Math.Max(1, pat?.LengthTicks ?? 192),
                    ["tempoRatio"] = ratio, ["speed"] = ratio,
                    ["patternId"] = pat?.Id.ToString(), ["patternName"] = pat?.Name,
                    ["patternBars"] = pat == null ? null : bars, ["patternTicks"] = pat?.LengthTicks, ["patternNotes"] = pat?.Notes.Count,
                    // Where the part's first note lands, in beats.
                    ["firstNoteStartBeats"] = pat != null && pat.Notes.Count > 0 ? pat.Notes[0].StartBeats : null,
                    ["firstNoteLengthBeats"] = pat != null && pat.Notes.Count > 0 ? pat.Notes[0].LengthBeats : null,
                    // The sample region and its processing.
                    ["sample"] = clip.Sample is { } smp ? new JsonObject
                    {
                        ["entryId"] = smp.EntryId.ToString(),
                        ["entryName"] = song.WaveBank.Entries.Find(e => e.Id == smp.EntryId)?.Name,
                        ["regionStart"] = smp.RegionStart, ["regionEnd"] = smp.RegionEnd,
                        ["regionTicks"] = smp.RegionTicks, ["pitchCents"] = smp.PitchCents,
                        ["pitchCorrection"] = smp.PitchCorrection, ["algorithm"] = smp.Algorithm,
                        ["preserveFormants"] = smp.PreserveFormants,
                        ["gainDb"] = smp.GainDb, ["pan"] = smp.Pan,
                        ["fadeInTicks"] = smp.FadeInTicks, ["fadeOutTicks"] = smp.FadeOutTicks,
                        ["fadeInShape"] = smp.FadeInShape.ToString(), ["fadeOutShape"] = smp.FadeOutShape.ToString(),
                        ["reverse"] = smp.Reverse,
                        ["definitionId"] = clip.SampleDefinitionId?.ToString(),
                        // How many clip instances share this sample definition.
                        ["sharedBy"] = SampleClipLinks.InstanceCount(song, clip),
                    } : null,
                });
            }
        }
        return new JsonObject { ["bpm"] = song.Bpm, ["clips"] = clips }.ToJsonString();
    }

    /// <summary>
    /// Returns null unless the body is a JSON object that has the property. Otherwise the element's
    /// text comes from ControlArgs.ArgText.
    /// </summary>
    private static string? StringArg(ControlCommand cmd, string name) =>
        cmd.Body.ValueKind == JsonValueKind.Object && cmd.Body.TryGetProperty(name, out JsonElement e) ? ControlArgs.ArgText(e) : null;

    /// <summary>
    /// Parses the argument's text, so both a missing argument and a non-integer value yield the
    /// fallback.
    /// </summary>
    private static int IntArg(ControlCommand cmd, string name, int fallback) =>
        int.TryParse(StringArg(cmd, name), out int n) ? n : fallback;
    /// <summary>
    /// Front-of-house audio: underruns and output starvation as event and frame/ms
    /// counts, plus the renderer's mix-ahead, cache and lookahead state.
    /// </summary>
    private static JsonObject BuildAudioJson()
    {
        (long underruns, long underrunFrames) = GameAudio.Underruns;
        (long outputStarved, long outputStarvedMs) = GameAudio.OutputStarved;
        // Every renderer field falls back to zero or false when no renderer exists.
        NaiveSongRenderer? renderer = SongRepository.Renderer;
        return new JsonObject
        {
            // underruns = callbacks that wrote short; outputStarved = the output ran dry,
            // its ms is the dropout time. Both are cumulative.
            ["underruns"] = underruns, ["underrunFrames"] = underrunFrames,
            ["outputStarvedEvents"] = outputStarved, ["outputStarvedMs"] = outputStarvedMs,
            ["midBarGraphSwaps"] = renderer?.MidBarSwaps ?? 0L,
            ["graphCompilesInFlight"] = renderer?.BackgroundCompilesInFlight ?? 0,
            ["mixAheadActive"] = renderer?.MixAheadActive ?? false,
            ["mixAheadLeadFrames"] = renderer?.MixAheadLead ?? 0L,
            ["mixAheadMaxLeadFrames"] = renderer?.MixAheadMaxLead ?? 0L,
            ["mixAheadBursts"] = renderer?.MixAheadBursts ?? 0,
            ["masterNrtUncoveredFrames"] = renderer?.MasterNrtUncoveredFrames ?? 0L,
            ["nrtLanesWaited"] = renderer?.NrtLanesWaited ?? 0,
            ["neededPatternPcm"] = renderer?.NeededPatternPcmCount ?? 0,
            ["sampleClipLaps"] = renderer?.SampleClipCache.Count ?? 0,
            ["sampleClipCacheBytes"] = renderer?.SampleClipCache.Bytes ?? 0L,
            ["sampleClipCachePending"] = renderer?.SampleClipCache.HasWork ?? false,
            ["lookahead"] = LookaheadJson(renderer),
            ["masterLookaheadFrames"] = renderer?.MasterLookaheadFrames ?? 0,
            ["lookaheadBarsAhead"] = renderer?.LookaheadBarsAhead ?? 0,
        };
    }

    /// <summary>
    /// LookaheadReports per channel: latency in frames and ms, whether it is
    /// compensated, the reason, and a readable description.
    /// </summary>
    private static JsonArray LookaheadJson(NaiveSongRenderer? renderer)
    {
        JsonArray arr = [];
        // With no renderer the array is empty rather than null.
        if (renderer == null) return arr;
        // Milliseconds are derived at a fixed 44100 Hz, so 441 latency frames report as 10 ms. The
        // same rate is passed to Describe for the text.
        foreach ((Guid chanId, string name, Selbevex.Audio.LookaheadReport rep) in renderer.LookaheadReports())
            arr.Add(new JsonObject { ["channel"] = chanId.ToString(), ["name"] = name,
                ["frames"] = rep.LatencyFrames,
                ["ms"] = Math.Round(rep.LatencyFrames * 1000.0 / 44100, 2),
                ["compensated"] = rep.Compensated, ["reason"] = rep.Reason,
                ["text"] = rep.Describe(44100) });
        return arr;
    }

    /// <summary>
    /// The song load progress as serialized facts: stage, fraction, text, whether
    /// the card is shown, and done/total counts.
    /// </summary>
    private static JsonObject SongLoadJson()
    {
        (string? stage, float? fraction, string? text, bool cardShown, long done, long total) =
            RalriTorGame.Current?.SongLoadStats()
            ?? ((string?)null, (float?)null, (string?)null, false, 0L, 0L);
        // When there is no current game, the tuple falls back to nulls, false and zeros. The
        // fraction is rounded to four decimals, or null when absent.
        return new JsonObject
        {
            ["stage"] = stage,
            ["fraction"] = fraction is { } f ? Math.Round(f, 4) : null,
            ["text"] = text, ["cardShown"] = cardShown,
            ["done"] = done, ["total"] = total,
        };
    }

    /// <summary>
    /// Performance profile: the frame's phase costs (JSON), per-channel audio
    /// cost, and the telemetry spans. One read, because load and perf grading
    /// both sample these together.
    /// </summary>
    private static string BuildStatsJson()
    {
        // positionBars is 0.0 without a song. Otherwise ControlTransport chooses between the audio
        // position and the game's playhead depending on whether playback is running.
        JsonObject json = new()
        {
            ["frameProfiler"] = GustUI.Managers.FrameProfiler.LastReport,
            ["playback"] = GameAudio.GetStatus(),
            ["isPlaying"] = GameAudio.IsPlaying,
            ["positionBars"] = GameAudio.HasSong ? ControlTransport.ReportedPosition(
                GameAudio.IsPlaying, GameAudio.PositionBars,
                RalriTorGame.Current?.SongPlayheadBarsForControl) : 0.0,
            ["songDirty"] = SongRepository.IsSongDirty,
            ["songLoad"] = SongLoadJson(),
            // The background re-render service's queue: queued vs done shows whether
            // it is still working.
            ["patternRenders"] = new JsonObject
            {
                ["queued"] = SongRepository.PatternRendersQueued,
                ["done"] = SongRepository.PatternRendersDone,
                ["finished"] = SongRepository.PatternRendersFinished,
                ["peaksPending"] = SongRepository.PeaksCache?.HasPendingWork ?? false,
                ["loopsDecoded"] = SongRepository.LoopsDecoded,
                ["loopsNeeded"] = SongRepository.LoopsNeeded,
                ["deferred"] = SongRepository.DeferredPatternFaceCount,
            },
            // Whether the real app window is focused.
            ["windowActive"] = WindowControlBridge.IsAppActive(RalriTorGame.Current?.IsActive ?? false),
            ["gameActive"] = RalriTorGame.Current?.IsActive ?? false,
            ["benchmarkMode"] = RalriTorGame.BenchmarkMode,
            ["segmentsThisFrame"] = GustUI.Rendering.GeometryBatch.SegmentsThisFrame,
            ["memory"] = BuildMemoryJson(),
            ["audio"] = BuildAudioJson(),
        };
        // One entry per song channel, in channel order. cpuPercent is null when no cost reading is
        // available for that channel id.
        JsonArray channels = [];
        Song? song = SongRepository.Song;
        if (song != null)
        {
            foreach (Channel ch in song.Channels)
            {
                bool has = GameAudio.TryGetChannelCostPercent(ch.Id, out float pct);
                channels.Add(new JsonObject
                {
                    ["name"] = ch.Name,
                    ["id"] = ch.Id.ToString(),
                    ["cpuPercent"] = has ? pct : null,
                });
            }
        }
        json["channels"] = channels;
        // Every telemetry tag is reported with its total time, call count and average.
        JsonArray spans = [];
        foreach (GustUI.Managers.Telemetry.TagStats t in GustUI.Managers.Telemetry.GetAllStats())
            spans.Add(new JsonObject
            {
                ["tag"] = t.Tag,
                ["totalMs"] = t.TotalMs,
                ["calls"] = t.Calls,
                ["avgMs"] = t.AvgMs,
            });
        json["telemetry"] = spans;
        return json.ToJsonString();
    }

    /// <summary>
    /// Import action: reads `path` from the body, installs the pack, shows a transient status
    /// message, and completes the command with the pack's id, name, loop count and bpm.
    /// </summary>
    private static void ActionImportLoopPack(ControlCommand cmd, RalriTorGame game, string name)
    {
        // A missing or null path becomes empty and is rejected with 400 before any install is
        // attempted.
        string path = cmd.Body.TryGetProperty("path", out JsonElement p) ? p.GetString() ?? "" : "";
        if (path.Length == 0) { Complete(cmd, ControlResult.Json("{\"error\":\"import_loop_pack requires path\"}", 400)); return; }
        try
        {
            // The pack is installed through the shared InstalledLoopPacks.Current instance, with
            // null as the second argument.
            InstalledLoopPack pack = InstalledLoopPacks.Current.InstallFile(path, null);
            StatusBar.ShowTransient($"Installed loop pack \"{pack.Name}\"");
            // The reply is assembled by concatenation: the name goes through JsonSerializer so
            // quotes and escapes stay valid, while the id, loop count and bpm are inserted as they
            // format.
            Complete(cmd, ControlResult.Json(
                "{\"ok\":true,\"id\":\"" + pack.Id + "\",\"name\":" +
                JsonSerializer.Serialize(pack.Name) + ",\"loops\":" + pack.LoopCount + ",\"bpm\":" + pack.Bpm + "}", 200));
        }
        catch (Exception ex)
        {
            // Any exception from the install becomes a 400 error object whose message is
            // JSON-escaped the same way.
            Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(ex.Message) + "}", 400));
        }
    }
}
