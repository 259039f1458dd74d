/*
 * Drives the sample clip editor both from the panel and from a text command interface, and reports
 * its state as hand-built JSON. ControlOp checks that a clip is open and its audio is loaded, lets
 * the melody and chop handlers claim an op first, then applies the edit and answers with StateJson
 * or an error. Drum chop mode runs two background stages, both polled from UpdateChop: an analysis
 * of the loop region that yields a DrumChopSession, then a delayed grouping of its chops into
 * pads. PushChopToView copies their results onto the waveform view. Small helpers format seconds,
 * bars, beats, cents, semitones and pan for labels.
 */
using GustUI;
using GustUI.Elements;
using GustUI.Elements.Containers;
using GustUI.Input;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System.Globalization;
using System.Text.Json;
using Selbevex.Core;
using Selbevex.Audio;
using System.Linq;

namespace RalriTor;

/// <summary>The clip page while a loop-backed channel's clip is selected.</summary>
public sealed partial class SampleClipEditorPanel
{
    /// <summary>
    /// Builds a single-line label in the small font, with its colour read through the given
    /// function, a fixed width and a height of 20.
    /// </summary>
    private GustUI.Elements.TextElement MakeText(string text, Func<Color> color, float width)
    {
        var t = new GustUI.Elements.TextElement { WordWrap = false };
        t.ElementTrait<TextTrait>().Set(new TVText(text));
        t.ElementTrait<FontTrait>().Set(fontSmall);
        t.ElementTrait<ForegroundColorTrait>().Set(new TVColor(color));
        t.ElementTrait<SizeTrait>().Set(new TVVector(width, 20));
        return t;
    }

    /// <summary>
    /// Runs one named op against the open clip and returns the state JSON, or returns null with
    /// error set. Every handled case ends by jumping to "state", which turns a non-null result into
    /// the error, so an op that fails reports only the error and not the new state.
    /// </summary>
    internal string ControlOp(string op, JsonElement body, out string error)
    {
        // Reads a numeric property rounded to the nearest whole number, so 12.6 becomes 13; a
        // non-object body, a missing property or a non-number all give the fallback.
        long Long(string name, long fallback)
        {
            if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty(name, out var p)
                || !p.TryGetDouble(out var d)) return fallback;
            return (long)Math.Round(d);
        }

        error = null;
        // Cleared on each call so that sample data only appears in the answer to the samples op
        // that produced it.
        lastSamples = null;
        // The state op is exempt so it can be asked for at any time; StateJson returns "null" when
        // no clip resolves.
        if (op != "state" && (!IsOpen || Resolve(model.Song) is null))
        {
            error = "the Clip editor is not open on a sample clip (use op edit first)";
            return null;
        }
        if (op != "state" && shownAudio is null) { error = "the sample is still loading"; return null; }

        // The melody handler, then the chop handler, may claim the op; a claimed op never reaches
        // the switch below.
        var melodyError = MelodyControlOp(op, body, out var melodyAnswered);
        if (melodyAnswered)
        {
            if (melodyError is not null) { error = melodyError; return null; }
            lastValues = "";
            return StateJson();
        }

        var chopError = ChopControlOp(op, body, out var chopAnswered);
        if (chopAnswered)
        {
            if (chopError is not null) { error = chopError; return null; }
            lastValues = "";
            return StateJson();
        }

        string result = null;
        switch (op)
        {
            case "select":
            {
                // The ends may come in either order: start 500 and end 100 on a 300-frame sample
                // give a selection from 100 to 300, and the cursor moves to its start.
                long a = Long("start", 0), b = Long("end", wave.Frames);
                wave.SelectionStart = Math.Clamp(Math.Min(a, b), 0, wave.Frames);
                wave.SelectionEnd = Math.Clamp(Math.Max(a, b), 0, wave.Frames);
                wave.Cursor = wave.SelectionStart;
                goto case "state";
            }
            case "cursor":
                wave.Cursor = Math.Clamp(Long("frame", 0), 0, wave.Frames);
                // Setting the cursor collapses the selection onto it.
                wave.SelectionStart = wave.SelectionEnd = wave.Cursor;
                goto case "state";
            case "cut": if (!wave.HasSelection) { result = "select some audio first"; goto case "state"; }
                // Cut copies the selection to the clipboard before deleting it.
                Copy(); result = Run(SampleEditOp.Delete); goto case "state";
            case "copy": if (!wave.HasSelection) { result = "select some audio first"; goto case "state"; }
                Copy(); goto case "state";
            case "paste": result = Run(SampleEditOp.Paste); goto case "state";
            case "paste_over": result = Run(SampleEditOp.PasteOver); goto case "state";
            case "paste_over_repeating": result = Run(SampleEditOp.PasteOverRepeating); goto case "state";
            case "delete": result = Run(SampleEditOp.Delete); goto case "state";
            case "trim": result = Run(SampleEditOp.Trim); goto case "state";
            case "reverse": result = Run(SampleEditOp.Reverse); goto case "state";
            case "gain":
            {
                double db = body.ValueKind == JsonValueKind.Object
                    && body.TryGetProperty("db", out var p) && p.TryGetDouble(out var d) ? d : 0;
                // A missing or non-numeric db reads as 0 and is refused rather than run as an edit
                // that changes nothing.
                result = db == 0 ? "gain needs \"db\", not 0" : Run(SampleEditOp.Gain, db);
                goto case "state";
            }
            case "normalize": result = Run(SampleEditOp.Normalize); goto case "state";
            case "fade_in": result = Run(SampleEditOp.FadeInSelection); goto case "state";
            case "fade_out": result = Run(SampleEditOp.FadeOutSelection); goto case "state";
            case "clear":
            case "silence": result = Run(SampleEditOp.Clear); goto case "state";
            case "samples":
            {
                // Binds the audio again before reading, so the frames returned match the resolved
                // clip.
                BindAudio(Resolve(model.Song));
                if (shownAudio is null) { result = "the sample is still loading"; goto case "state"; }
                long start = Math.Clamp(Long("start", 0), 0, shownAudio.Frames);
                // Returns at most 4096 frames, 64 by default, and never reads past the end: with
                // 100 frames and a start of 80, a default request returns 20.
                long count = Math.Clamp(Long("count", 64), 0, Math.Min(4096, shownAudio.Frames - start));
                // The JSON is stored here and spliced into the state answer by StateJson rather
                // than returned directly.
                lastSamples = "{\"start\":" + start.ToString(CultureInfo.InvariantCulture)
                    + ",\"left\":[" + string.Join(",", shownAudio.Left.Skip((int)start).Take((int)count)) + "]"
                    + ",\"right\":[" + string.Join(",", shownAudio.Right.Skip((int)start).Take((int)count)) + "]}";
                goto case "state";
            }
            case "loop": if (!wave.HasSelection) { result = "select some audio first"; goto case "state"; }
                LoopSelection(); goto case "state";
            case "loop_all": LoopWholeSample(); goto case "state";
            case "cue_add":
                // With no frame given, the cue goes at the cursor.
                AddCueAt(Math.Clamp(Long("frame", wave.Cursor), 0, wave.Frames)); goto case "state";
            case "cue_remove": RemoveCue((int)Long("index", -1)); goto case "state";
            case "cue_move":
            {
                int index = (int)Long("index", -1);
                long frame = Math.Clamp(Long("frame", 0), 0, wave.Frames);
                // The index is checked against the live cue list because the lambda below indexes
                // it directly.
                if (index < 0 || index >= (Resolve(model.Song)?.Item2.Sample.Cues?.Count ?? 0))
                { result = "no cue at that index"; goto case "state"; }
                // A move removes the cue and appends a new one at the new frame under the same
                // name.
                ChangeCues("move cue", cues => { var name = cues[index].Name; cues.RemoveAt(index); cues.Add(new SampleCue(frame, name)); });
                goto case "state";
            }
            case "start_at_cue": StartClipAtCue((int)Long("index", 0)); goto case "state";
            case "cue_name":
            {
                int index = (int)Long("index", -1);
                if (index < 0 || index >= (Resolve(model.Song)?.Item2.Sample.Cues?.Count ?? 0))
                { result = "no cue at that index"; goto case "state"; }
                string text = body.ValueKind == JsonValueKind.Object
                    && body.TryGetProperty("text", out var tp) && tp.ValueKind == JsonValueKind.String ? tp.GetString() : null;
                RenameCue(index, text);
                goto case "state";
            }
            case "intro":
            {
                long frame = Long("frame", -1);
                // A missing or negative frame removes the intro; any other value sets it.
                result = SetIntro(frame < 0 ? null : frame, frame < 0 ? "remove intro" : "set intro");
                goto case "state";
            }
            case "slice":
            {
                string sliceResult = SliceEdited();
                // SliceEdited reports success with a message that starts with "Sliced"; any other
                // text is treated as an error.
                if (sliceResult.StartsWith("Sliced", StringComparison.Ordinal)) goto case "state";
                result = sliceResult;
                goto case "state";
            }
            // The prune summary is kept and echoed as lastPrune in later state answers.
            case "prune_waves": lastPrune = RemoveUnusedWaves(); goto case "state";
            case "preview": TogglePreview(); goto case "state";
            case "follow":
            {
                long from = Long("from", -1), to = Long("to", -1);
                FollowPreview(from, to); goto case "state";
            }
            case "zoom_fit": wave.ZoomToFit(); goto case "state";
            case "view":
            {
                long vs = Long("start", 0), ve = Long("end", wave.Frames);
                wave.SetView(vs, ve); goto case "state";
            }
            // Snapping turns on unless "on" is given as JSON false; a missing property or any
            // other value also turns it on.
            case "snap": wave.SnapToZero = body.ValueKind != JsonValueKind.Object
                || !body.TryGetProperty("on", out var snap) || snap.ValueKind != JsonValueKind.False;
                goto case "state";
            case "state":
            {
                if (result is not null) { error = result; return null; }
                lastValues = "";
                return StateJson();
            }
            default:
                error = "unknown op; try open, close, edit, state, select, cursor, cut, copy, paste, paste_over, paste_over_repeating, delete, trim, reverse, gain, normalize, fade_in, fade_out, silence (or clear), samples, loop, loop_all, cue_add, cue_remove, cue_move, cue_name, start_at_cue, intro, slice, prune_waves, preview, follow, zoom_fit, view, snap, the Drum chop's chop and chop_* ops, or the Sequence melody's melody and melody_* ops";
                return null;
        }
    }

    /// <summary>
    /// Resolves the clip, binds its audio and serialises the editor's state, ending with the chop
    /// and melody sub-states. While the audio is loading, frames is 0, so the peak, the loop region
    /// and the intro check are all worked out against an empty sample.
    /// </summary>
    internal string StateJson()
    {
        var edit = Resolve(model.Song);
        if (edit is null) return "null";
        var (_, loopClip) = edit.Value;
        BindAudio(edit);
        var source = loopClip.Sample;
        // The bank entry may be missing, in which case the name, the parent and the sample rate
        // fall back.
        var entry = model.Song.WaveBank.Entries.Find(e => e.Id == source.EntryId);
        long frames = shownAudio?.Frames ?? 0;
        var j = new System.Text.StringBuilder("{");
        j.Append("\"entry\":\"").Append(source.EntryId).Append('"');
        j.Append(",\"entryName\":").Append(JsonSerializer.Serialize(entry?.Name ?? ""));
        j.Append(",\"derivedFrom\":").Append(entry?.DerivedFrom is { } up ? "\"" + up + "\"" : "null");
        j.Append(",\"bankEntries\":").Append(model.Song.WaveBank.Entries.Count);
        j.Append(",\"loading\":").Append(shownAudio is null ? "true" : "false");
        j.Append(",\"frames\":").Append(frames);
        // The sample rate comes from the loaded audio first, then from the bank entry, and is
        // otherwise 0.
        j.Append(",\"sampleRate\":").Append(shownAudio?.SampleRate ?? entry?.SampleRate ?? 0);
        j.Append(",\"peak\":").Append(shownAudio is null ? 0 : SampleEditOps.PeakOf(shownAudio, 0, frames));
        j.Append(",\"shared\":").Append(SampleClipLinks.InstanceCount(model.Song, loopClip));
        j.Append(",\"selection\":[").Append(wave?.SelectionStart ?? 0).Append(',').Append(wave?.SelectionEnd ?? 0).Append(']');
        j.Append(",\"cursor\":").Append(wave?.Cursor ?? 0);
        j.Append(",\"loop\":[").Append(SampleClipMath.ResolvedRegionStart(source, frames)).Append(',')
            .Append(SampleClipMath.ResolvedRegionEnd(source, frames)).Append(']');
        j.Append(",\"regionTicks\":")
            .Append(source.RegionTicks.ToString("0.###", CultureInfo.InvariantCulture));
        j.Append(",\"contentOffsetTicks\":").Append(loopClip.ContentOffsetTicks);
        // Cue frames and cue names go out as two parallel arrays in the same order.
        j.Append(",\"cues\":[")
            .Append(string.Join(",", source.Cues?.Select(c => c.Frame) ?? Enumerable.Empty<long>()))
            .Append(']');
        j.Append(",\"cueNames\":").Append(JsonSerializer.Serialize(source.Cues?.Select(c => c.Name).ToList() ?? new List<string>()));
        j.Append(",\"intro\":").Append(source.IntroStart?.ToString(CultureInfo.InvariantCulture) ?? "null");
        j.Append(",\"introPlays\":").Append(SampleClipMath.HasIntro(source, frames) ? "true" : "false");
        j.Append(",\"unusedWaves\":").Append(WaveBankPruning.Find(model.Song).Removable.Count);
        j.Append(",\"lastPrune\":").Append(JsonSerializer.Serialize(lastPrune));
        j.Append(",\"previewFrame\":").Append(wave?.PreviewFrame ?? -1);
        j.Append(",\"clipboardFrames\":").Append(clipboard?.Frames ?? 0);
        // Present only straight after a samples op, because ControlOp clears lastSamples on every
        // call.
        if (lastSamples is not null) j.Append(",\"samples\":").Append(lastSamples);
        j.Append(",\"snapToZero\":").Append(wave?.SnapToZero ?? false ? "true" : "false");
        j.Append(",\"view\":[").Append(wave?.ViewStart ?? 0).Append(',').Append(wave?.ViewEnd ?? 0).Append(']');
        j.Append(",\"chop\":").Append(ChopStateJson());
        j.Append(",\"melody\":").Append(MelodyStateJson());
        j.Append('}');
        return j.ToString();
    }
    /// <summary>
    /// Turns the clip into its own copy through the undo history. Coalescing is broken before and
    /// after the edit so the change stands as one undo step and is not merged into neighbouring
    /// edits.
    /// </summary>
    private void MakeUnique()
    {
        var e = Resolve(model.Song);
        if (e is null || history is null) return;
        history.BreakCoalescing();
        history.Do(new MakeSampleClipUniqueEdit(e.Value.Item1.Id, e.Value.Item2.Id, Guid.NewGuid()));
        history.BreakCoalescing();
        lastStructure = "";
    }
    /// <summary>
    /// Gives the length of the loop region in song ticks at the song's tempo, at 192 ticks per bar.
    /// At 120 bpm in 4/4, an 88200-frame region at 44100 Hz lasts 2 s; at 96 ticks per second that
    /// gives 192, one bar. Missing song values fall back to 120 bpm, 4 beats and 44100 Hz, and the
    /// result is at least 1.
    /// </summary>
    private double NaturalTicks(SampleClipSource c)
    {
        var song = model.Song;
        var entry = song?.WaveBank.Entries.Find(e => e.Id == c.EntryId);
        long frames = shownAudio?.Frames ?? 0;
        long region = SampleClipMath.RegionFrames(c, frames);
        int rate = entry?.SampleRate > 0 ? entry.SampleRate : 44100;
        double secs = (double)region / rate;
        double ticks = (song?.Bpm ?? 120) / 60.0 / Math.Max(1, song?.BeatsPerBar ?? 4) * 192;
        return Math.Max(1, secs * ticks);
    }
    /// <summary>
    /// Any shape not listed, including the linear one, is named "Linear".
    /// </summary>
    private static string FadeShapeName(SampleFadeShape shape) => shape switch
    {
        SampleFadeShape.FastStart => "Fast start",
        SampleFadeShape.FastEnd => "Fast end",
        SampleFadeShape.FastStartSteep => "Fast start (steep)",
        SampleFadeShape.FastEndSteep => "Fast end (steep)",
        SampleFadeShape.SlowStartEnd => "Slow start/end",
        SampleFadeShape.SlowStartEndSteep => "Slow start/end (steep)",
        _ => "Linear",
    };
    /// <summary>
    /// The rate is held to at least 1 so the division can never be by zero.
    /// </summary>
    private static string Seconds(long frame, int rate)
        => ((double)frame / Math.Max(1, rate)).ToString("0.000", CultureInfo.CurrentCulture) + " s";
    private static string Bars(double ticks)
    {
        // 192 ticks make a bar, so 288 ticks read "1.5 bars"; only a value of exactly 1 takes the
        // singular.
        double bars = ticks / 192.0;
        return bars.ToString("0.###", CultureInfo.CurrentCulture)
            + (Math.Abs(bars - 1) < 1e-9 ? " bar" : " bars");
    }
    private static string Beats(int ticks)
    {
        // 48 ticks make a beat, so 96 ticks read "2 beats".
        double beats = ticks / 48.0;
        return beats.ToString("0.##", CultureInfo.CurrentCulture)
            + (Math.Abs(beats - 1) < 1e-9 ? " beat" : " beats");
    }
    /// <summary>
    /// Keeps the part left over after the nearest whole semitone: 130 gives 30 and 170 gives -30,
    /// so the result stays within ±50.
    /// </summary>
    private static float FineCents(float cents) =>
        cents - (float)Math.Round(cents / 100f) * 100;
    /// <summary>
    /// The format always shows a sign on non-zero values: 3 reads "+3 st", -2 reads "-2 st" and
    /// zero reads "0 st".
    /// </summary>
    private static string SemitonesLabel(float semis) =>
        semis.ToString("+0;-0;0", CultureInfo.CurrentCulture) + " st";
    /// <summary>
    /// Values within 0.005 of zero read "Centre"; -0.25 reads "L 25%".
    /// </summary>
    private static string PanLabel(float pan) =>
        Math.Abs(pan) < 0.005f ? "Centre" : (pan < 0 ? "L " : "R ") + Math.Round(Math.Abs(pan) * 100) + "%";

    /// <summary>
    /// Supplied from outside. It takes the channel, the clip, the cues and a function mapping each
    /// slicing piece to an optional pad assignment, and completes with a message and a
    /// SampleCuePads.Result.
    /// </summary>
    internal Func<Channel, LoopClip, IReadOnlyList<SampleCue>,
        Func<SampleClipSlicing.Piece, SampleCuePads.PadAssignment?>,
        Task<(string, SampleCuePads.Result)>> MakeChopKit { get; set; }

    public bool ChopMode => chopWanted;

    /// <summary>
    /// Does nothing if chop mode is already wanted. It leaves melody mode first, so melody mode is
    /// off when chop mode starts, and it empties the cached structure and value strings.
    /// </summary>
    public void EnterChop()
    {
        if (chopWanted) return;
        LeaveMelody();
        chopWanted = true;
        chopLastMake = null;
        lastStructure = "";
        lastValues = "";
    }

    /// <summary>
    /// Cancels any background work, empties the chop markers and pads on the view, and stops this
    /// panel's preview.
    /// </summary>
    public void LeaveChop()
    {
        if (!chopWanted) return;
        chopWanted = false;
        ResetChopSession();
        if (wave is not null)
        {
            wave.ChopMode = false;
            wave.ChopMarkers = Array.Empty<SampleWaveView.ChopMarkerView>();
            wave.ChopSlicePads = Array.Empty<int>();
        }
        StopPreview();
        lastStructure = "";
        lastValues = "";
    }

    private void ToggleChop()
    {
        if (chopWanted) { LeaveChop(); return; }
        EnterChop();
    }

    /// <summary>
    /// Cancels both background stages and forgets the session, its key, its grouping and any drag,
    /// so the next UpdateChop starts the analysis afresh. chopSettings is not cleared, so the
    /// settings outlive the reset.
    /// </summary>
    private void ResetChopSession()
    {
        chopAnalyseCancel?.Cancel();
        chopGroupCancel?.Cancel();
        chopAnalysing = null;
        chopAnalysingKey = null;
        chopGrouper = null;
        chopGrouping = null;
        chop = null;
        chopKey = null;
        chopSeenVersion = -1;
        chopDragIndex = -1;
    }

    private void StopPreview()
    {
        // Stops the shared preview only when it is playing this panel's source, so playback
        // started elsewhere keeps going.
        if (previewSource != Guid.Empty && RalriTor.Audio.LoopPreview.PlayingSource == previewSource)
            RalriTor.Audio.LoopPreview.Stop();
        previewSource = Guid.Empty;
    }

    /// <summary>
    /// Called with the resolved clip to keep the chop state in step with it. Without a clip, or
    /// while the audio loads, it only sets the view's chop mode, which is on when a clip exists.
    /// </summary>
    private void UpdateChop((Channel, LoopClip)? edited)
    {
        if (!chopWanted || wave is null) return;
        if (edited is not { } e || shownAudio is null || e.Item2.Sample is null)
        {
            wave.ChopMode = edited.HasValue;
            return;
        }
        wave.ChopMode = true;
        var source = e.Item2.Sample;
        long frames = shownAudio.Frames;
        long start = SampleClipMath.ResolvedRegionStart(source, frames);
        long end = SampleClipMath.ResolvedRegionEnd(source, frames);
        double bpm = DrumChopSession.LoopBpm(SampleClipMath.RegionTicks(source), end - start, shownAudio.SampleRate,
            model.Song is null ? 4 : SongTiming.BeatsPerBar(model.Song));
        (Guid, long, long, short[], double) key = (source.EntryId, start, end, shownAudio.Left, bpm);
        if (chop is not null && !SameChopKey(chopKey, key))
        {
            // The settings carry over to the rebuilt session, and the user is told only if the old
            // session had undoable edits.
            chopSettings = chop.Settings;
            bool hadEdits = chop.CanUndo;
            ResetChopSession();
            if (hadEdits) Report("The loop changed, so the chop markers were worked out again");
        }
        if (chop is null) PollChopAnalysis(key, source);
        if (chop is not null) PollChopGrouping();
        PushChopToView();
    }

    private static bool SameChopKey((Guid, long, long, short[], double)? a, (Guid, long, long, short[], double) b)
        => a is { } k && k.Item1 == b.Item1 && k.Item2 == b.Item2 && k.Item3 == b.Item3 && k.Item4 == b.Item4
            && Math.Abs(k.Item5 - b.Item5) < 1e-9;

    private void PollChopAnalysis((Guid, long, long, short[], double) key, SampleClipSource s)
    {
        // Starts the analysis when none is running for this key, cancelling any earlier run; later
        // calls only check whether it has finished.
        if (chopAnalysing is null || !SameChopKey(chopAnalysingKey, key))
        {
            chopAnalyseCancel?.Cancel();
            chopAnalyseCancel = new CancellationTokenSource();
            var token = chopAnalyseCancel.Token;
            // The audio is captured now, so a later change to shownAudio does not affect the copy.
            // The region from start to end is copied out, and a reversed region gives zero length.
            var audio = shownAudio;
            int from = (int)key.Item2;
            int length = (int)Math.Max(0, key.Item3 - key.Item2);
            chopAnalysingKey = key;
            chopAnalysing = Task.Run(() =>
            {
                var left = new short[length];
                var right = new short[length];
                Array.Copy(audio.Left, from, left, 0, length);
                Array.Copy(audio.Right, from, right, 0, length);
                return DrumLoopDecomposer.Analyse(left, right, audio.SampleRate, token);
            }, token);
            return;
        }
        if (!chopAnalysing.IsCompleted) return;
        if (chopAnalysing.IsCompletedSuccessfully)
        {
            var cueFrames = s.Cues?.Select(c => c.Frame) ?? Enumerable.Empty<long>();
            chop = new DrumChopSession(chopAnalysing.Result, key.Item2, key.Item5, cueFrames, chopSettings);
            chopKey = key;
            // Backdating the change time by the grouping delay lets grouping begin on the next
            // poll without waiting.
            chopChangedAt = DateTime.UtcNow.AddSeconds(-ChopGroupDelaySeconds);
            lastStructure = "";
        }
        // On failure or cancellation no session is made; because the task is cleared, the next
        // call starts the analysis again.
        chopAnalysing = null;
        chopAnalysingKey = null;
    }

    /// <summary>
    /// Groups the session's chops in the background, with a delay after each change. Each new
    /// session version cancels the running grouping and restarts the delay, and a result is kept
    /// only if it matches the current version.
    /// </summary>
    private void PollChopGrouping()
    {
        var session = chop;
        if (session.Version != chopSeenVersion)
        {
            chopSeenVersion = session.Version;
            chopChangedAt = DateTime.UtcNow;
            chopGroupCancel?.Cancel();
            chopGrouper = null;
            lastValues = "";
        }
        if (chopGrouper is not null && chopGrouper.IsCompleted)
        {
            if (chopGrouper.IsCompletedSuccessfully && chopGrouper.Result.Version == session.Version)
            {
                chopGrouping = chopGrouper.Result;
                // The time from the start of the grouping to its result is kept as
                // chopLastGroupSeconds.
                chopLastGroupSeconds = (DateTime.UtcNow - chopGroupStartedAt).TotalSeconds;
                lastValues = "";
            }
            chopGrouper = null;
        }
        // A new grouping starts only when the current one is stale, none is running, and
        // ChopGroupDelaySeconds have passed since the last change.
        if (chopGrouping?.Version != session.Version && chopGrouper is null
            && (DateTime.UtcNow - chopChangedAt).TotalSeconds >= ChopGroupDelaySeconds)
        {
            chopGroupCancel = new CancellationTokenSource();
            var token = chopGroupCancel.Token;
            // The input is captured on the calling thread before the task starts.
            var input = session.CaptureGroupingInput();
            chopGroupStartedAt = DateTime.UtcNow;
            chopGrouper = Task.Run(() => session.Group(input, token), token);
        }
    }

    /// <summary>
    /// Null whenever no session exists or the grouping was made for an older version.
    /// </summary>
    private DrumChopSession.Grouping CurrentGrouping =>
        chop is null || chopGrouping is null || chopGrouping.Version != chop.Version ? null : chopGrouping;

    private void PushChopToView()
    {
        if (wave is null) return;
        if (chop is null)
        {
            wave.ChopMarkers = Array.Empty<SampleWaveView.ChopMarkerView>();
            wave.ChopSlicePads = Array.Empty<int>();
            return;
        }
        // Each marker is flagged as manual or not for drawing.
        var markers = chop.Markers
            .Select(m => new SampleWaveView.ChopMarkerView(m.Frame, m.Kind == DrumChopSession.MarkerKind.Manual))
            .ToList();
        // During a drag, the dragged marker is drawn at the drag frame instead of its stored
        // frame.
        if (chopDragIndex >= 0 && chopDragIndex < markers.Count)
        {
            var dragged = markers[chopDragIndex];
            dragged.Frame = chopDragFrame;
            markers[chopDragIndex] = dragged;
        }
        wave.ChopMarkers = markers;
        var grouping = CurrentGrouping;
        // There is one pad slot more than there are markers, because n markers cut the region into
        // n+1 slices.
        var pads = new int[markers.Count + 1];
        for (int i = 0; i < pads.Length; i++)
        {
            // A slot gets int.MinValue while the grouping is missing, has no entry for it, or a
            // drag is in progress.
            if (grouping is null || i >= grouping.PadOfChop.Length || chopDragIndex >= 0)
            {
                pads[i] = int.MinValue;
            }
            else
            {
                int pad = grouping.PadOfChop[i];
                // A pad is kept as it is when it is non-negative or -1; any other negative value
                // becomes -2.
                pads[i] = pad >= 0 ? pad : pad == -1 ? -1 : -2;
            }
        }
        wave.ChopSlicePads = pads;
    }
}
