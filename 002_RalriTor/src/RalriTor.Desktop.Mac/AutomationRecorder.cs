using System;
using System.Collections.Generic;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Audio;

namespace RalriTor;

/// <summary>
/// Records what the knobs do during playback into automation lanes — one undo entry, not a
/// thousand. Every parameter edit goes through <see cref="EditHistory"/>, so the history's own
/// Changed event is the capture source: no control needs to know anything about automation. The
/// shell ticks this once a frame while a song plays; the pass rules themselves live in
/// <see cref="AutomationPass"/>.
///
/// While the take runs the recorder re-draws every affected lane and tells the bounce cache what
/// changed. The committed lanes are saved first and put back when the take ends, so whatever
/// survives the commit is one undo entry.
/// </summary>
internal sealed class AutomationRecorder
{
    /// <summary>How often the take's lanes are re-drawn while it runs.</summary>
    private const long PreviewIntervalMs = 120;

    private Song? song;
    private EditHistory? history;
    private AutomationPass? pass;
    private bool wasPlaying;
    private bool committing;
    private double lastBeat;
    private long lastPreviewMs;

    /// <summary>The earliest beat any preview of this take has changed.</summary>
    private double? earliestPreviewBeat;

    /// <summary>The last take's result, for the status bar. Null before the first take.</summary>
    public string? LastSummary { get; private set; }

    public bool IsRecording => pass is not null && !pass.IsEmpty;

    /// <summary>Points the recorder at the open song and its history, or at nothing.</summary>
    public void Attach(Song? song, EditHistory? history)
    {
        // Detaching first means a second Attach never subscribes twice, and the old song's
        // previewed lanes are put back before its references are dropped.
        Detach();
        this.song = song;
        this.history = history;
        if (history is not null) history.Changed += OnHistoryChanged;
        Engine.Recording = () => IsRecording;
        Engine.GestureEnded = () => pass?.Release(HeardBeat());
    }

    public void Detach()
    {
        if (history is not null) history.Changed -= OnHistoryChanged;
        // This must run before the pass is cleared. Otherwise the points drawn by previews stay in
        // the lanes without any history entry behind them.
        RestorePreviews();
        pass = null;
        wasPlaying = false;
        history = null;
        song = null;
    }

    private void OnHistoryChanged(EditHistoryChangeKind kind, IEdit edit)
    {
        if (committing || pass is null || song is null) return;               // not playing, or our own edit
        // An undo is not a knob move, so only fresh edits and redos are recorded.
        if (kind is not (EditHistoryChangeKind.Edit or EditHistoryChangeKind.Redo)) return;

        long now = Environment.TickCount64;
        if (edit is SetModuleParamEdit param)
        {
            TouchParam(param, now);
            // Companion edits are recorded as takes of their own, with the same timestamp.
            foreach (var companion in param.Companions) TouchParam(companion, now);
        }
        else if (edit is SetChainDeviceMixEdit mix)
            Touch(new AutomationTarget(mix.ChannelId, mix.DeviceId, "device.mix"), mix.OldMix, mix.NewMix, now);
        else if (edit is SetSendLevelEdit send)
            Touch(new AutomationTarget(send.ChannelId, send.SendId, "send.level"), send.OldLevel, send.NewLevel, now);
    }

    private void TouchParam(SetModuleParamEdit param, long now)
        => Touch(new AutomationTarget(param.ChannelId, param.ModuleId, param.ParamId),
                 param.FromValue ?? CurrentValue(new AutomationTarget(param.ChannelId, param.ModuleId, param.ParamId)) ?? param.ToValue,
                 param.ToValue, now);

    private void Touch(AutomationTarget target, float from, float to, long now)
    {
        var channel = song!.Channels.Find(c => c.Id == target.ChannelId);
        // Channels set to None are never recorded. The lane may be missing, in which case the pass
        // gets null points.
        if (channel is null || channel.AutomationMode == AutomationMode.None) return;
        var lane = AutomationPass.FindLane(channel, target);
        pass!.Touch(target, channel.AutomationMode, from, to, HeardBeat(), now, lane?.Points);
    }

    /// <summary>Called once per shell frame. Starts and ends the take at playback's edges, feeds the
    /// pass where you are, and re-draws the preview at most every <see cref="PreviewIntervalMs"/>.</summary>
    public void Tick()
    {
        if (song is null || history is null) return;

        bool playing = SongAudioBridge.IsPlaying;
        if (playing && !wasPlaying) Begin();
        else if (!playing && wasPlaying) End();
        // This is updated after Begin or End, so each playback edge starts or ends a take exactly
        // once.
        wasPlaying = playing;
        if (!playing || pass is null) return;

        lastBeat = HeardBeat();
        var input = GustUI.Resources.StaticResources.InputManager;
        bool mouseDown = input is not null && input.CurrentMouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed;
        long now = Environment.TickCount64;
        foreach (var take in pass.Takes)
            if (CurrentValue(take.Target) is { } value) pass.SetValue(take.Target, value);
        pass.Tick(lastBeat, mouseDown, now);

        // lastPreviewMs is not reset per take, so a take's first preview runs on its first tick
        // unless a preview ran within the last 120 ms.
        if (now - lastPreviewMs >= PreviewIntervalMs)
        {
            lastPreviewMs = now;
            Preview();
        }
    }

    private void Begin()
    {
        pass = new AutomationPass();
        LastSummary = null;
        earliestPreviewBeat = null;
        double beat = HeardBeat();
        lastBeat = beat;
        foreach (var channel in song!.Channels)
        {
            // Only Touch channels are armed before any knob moves. Lanes with no module or with a
            // transform are skipped.
            if (channel.AutomationMode != AutomationMode.Touch) continue;
            foreach (var lane in channel.AutomationLanes)
            {
                if (lane.ModuleInstanceId is not { } moduleId || lane.Transform != LaneTransform.None) continue;
                var target = new AutomationTarget(channel.Id, moduleId, lane.ParamId);
                if (CurrentValue(target) is { } value) pass.Arm(target, value, beat, lane.Points);
            }
        }
    }

    private void End()
    {
        var finished = pass;
        // Clearing the pass first makes IsRecording false and stops OnHistoryChanged from
        // capturing anything while the take is being committed.
        pass = null;
        if (finished is null || finished.IsEmpty || song is null || history is null) return;
        finished.Finish(lastBeat);
        var edit = finished.BuildEdit(song, target => Tolerance(target));
        // Lanes are restored after BuildEdit has read the song and before history.Do applies the
        // edit. That way the edit lands on the original points, and undo returns to the state from
        // before the take. A take that builds no edit still has its lanes put back.
        foreach (var take in finished.Takes) Restore(take);      // the committed lanes are the record's to replace; put the old ones back
        if (edit is null) return;
        // history.Do raises Changed. While this flag is set, OnHistoryChanged ignores the
        // recorder's own commit, and finally clears the flag even when Do throws.
        committing = true;
        try { history.Do(edit); }
        finally { committing = false; }

        var lanesTouched = new List<string>();
        foreach (var take in finished.Takes)
            if (take.Runs.Count > 0) lanesTouched.Add(Label(take.Target));
        LastSummary = $"Recorded automation: {lanesTouched.Count} {(lanesTouched.Count == 1 ? "lane" : "lanes")} ({string.Join(", ", lanesTouched)}) — Ctrl+Z undoes";
        StatusBar.ShowTransient(LastSummary);
    }

    /// <summary>Re-draws every lane the take has written into, and tells the bounce cache the
    /// earliest bar that changed.</summary>
    private void Preview()
    {
        if (pass is null || song is null) return;
        double? earliest = null;
        foreach (var take in pass.Takes)
        {
            if (!take.LaneExisted) continue; // created at commit; until then the knob's own value is what sounds
            if (take.Current is null && take.Runs.Count == 0) continue;
            var channel = song.Channels.Find(c => c.Id == take.Target.ChannelId);
            if ((channel is null ? null : AutomationPass.FindLane(channel, take.Target)) is not { } lane) continue;
            lane.Points = AutomationPass.Result(take, Tolerance(take.Target), thinWrittenRuns: true);
            // When there are no runs, the check above guarantees Current is non-null.
            double from = take.Runs.Count > 0 ? take.Runs[0][0].Beats : take.Current![0].Beats;
            earliest = earliest is { } e ? Math.Min(e, from) : from;
        }
        if (earliest is not null)
        {
            // The minimum is kept across every preview of the take, and reset in Begin. For
            // example, at 4 beats per bar an earliest beat of 9.5 gives floor(2.375) = bar 2. The
            // Max(1, ...) keeps the divisor at least 1.
            earliestPreviewBeat = earliestPreviewBeat is { } p ? Math.Min(p, earliest.Value) : earliest.Value;
            int earliestBar = (int)Math.Floor(earliestPreviewBeat.Value / Math.Max(1, SongTiming.BeatsPerBar(song)));
            SongAudioBridge.NotifyBounceCacheEdit(earliestBar);
        }
    }

    /// <summary>Puts every lane the take previewed into back to its original points. Idempotent: an
    /// already restored take is a no-op.</summary>
    private void RestorePreviews()
    {
        if (pass is null) return;
        foreach (var take in pass.Takes) Restore(take);
    }

    private void Restore(AutomationPass.Take take)
    {
        if (!take.LaneExisted || song is null) return;
        var channel = song.Channels.Find(c => c.Id == take.Target.ChannelId);
        if ((channel is null ? null : AutomationPass.FindLane(channel, take.Target)) is { } lane)
            lane.Points = new List<AutomationPoint>(take.OriginalPoints);
    }

    /// <summary>Where the transport's audio is, in beats.</summary>
    private double HeardBeat() => SongAudioBridge.PositionBars * (song is null ? 4 : SongTiming.BeatsPerBar(song));

    /// <summary>The device's current control value, or null when it doesn't exist any more (the song's
    /// edits can remove a device while a lane still points at it).</summary>
    private float? CurrentValue(AutomationTarget target)
    {
        var channel = song?.Channels.Find(c => c.Id == target.ChannelId);
        if (channel is null) return null;
        if (target.ParamId == "device.mix") return FindDevice(channel.Chain, target.ModuleInstanceId)?.Mix;
        if (target.ParamId == "send.level") return channel.Sends.Find(s => s.Id == target.ModuleInstanceId)?.Level;
        var module = FindModule(channel, target.ModuleInstanceId);
        if (module is null) return null;
        if (module.Params.TryGetValue(target.ParamId, out float value)) return value;
        // A parameter that was never set reads as its port default, or null when the port is
        // unknown.
        return Port(module, target.ParamId)?.Default;
    }

    /// <summary>The knob edit a point closer than this collapses to — scaled by the parameter's
    /// range when its port is known.</summary>
    private float Tolerance(AutomationTarget target)
    {
        if (target.ParamId == "device.mix") return 0.005f;
        if (target.ParamId == "send.level") return 0.01f;
        var channel = song?.Channels.Find(c => c.Id == target.ChannelId);
        var module = channel is null ? null : FindModule(channel, target.ModuleInstanceId);
        var port = module is null ? null : Port(module, target.ParamId);
        float span = port is null ? 1f : Math.Abs(port.Max - port.Min);
        // A port spanning 0 to 10 gives 0.05. An unknown port or a zero span gives 0.005.
        return 0.005f * (span > 0f ? span : 1f);
    }

    private string Label(AutomationTarget target)
    {
        var channel = song?.Channels.Find(c => c.Id == target.ChannelId);
        if (channel is null) return target.ParamId;
        if (target.ParamId == "device.mix") return (FindDevice(channel.Chain, target.ModuleInstanceId)?.Name ?? "Device") + " Mix";
        if (target.ParamId == "send.level")
        {
            var returnId = channel.Sends.Find(s => s.Id == target.ModuleInstanceId)?.TargetChannelId;
            var ret = returnId is { } t ? song!.Channels.Find(c => c.Id == t) : null;
            return (ret is null ? "Return" : ret.CustomName.Length > 0 ? ret.CustomName : ret.Name) + " send";
        }
        var m = FindModule(channel, target.ModuleInstanceId);
        string moduleLabel = m is null || string.IsNullOrWhiteSpace(m.Name) ? "" : m.Name;
        return moduleLabel.Length > 0 ? moduleLabel : target.ParamId;
    }

    private PortDescriptor? Port(ModuleInstance module, string paramId)
    {
        var descriptor = ModuleRegistry.Find(module, song?.ModuleDefinitions);
        if (descriptor is null) return null;
        foreach (var p in descriptor.Ports)
            if (string.Equals(p.Id, paramId, StringComparison.Ordinal)) return p;
        return null;
    }

    private static ModuleInstance? FindModule(Channel channel, System.Guid id)
    {
        // Top-level modules are searched before the chain. The chain is searched depth-first
        // through sub-devices.
        foreach (var m in channel.Modules) if (m.Id == id) return m;
        return FindModule(channel.Chain, id);
    }

    private static ModuleInstance? FindModule(List<ChainDevice> devices, System.Guid id)
    {
        foreach (var d in devices)
        {
            foreach (var c in d.Components) if (c.Id == id) return c;
            if (FindModule(d.SubDevices, id) is { } inner) return inner;
        }
        return null;
    }

    private static ChainDevice? FindDevice(List<ChainDevice> devices, System.Guid id)
    {
        foreach (var d in devices)
        {
            if (d.Id == id) return d;
            if (FindDevice(d.SubDevices, id) is { } inner) return inner;
        }
        return null;
    }
}
