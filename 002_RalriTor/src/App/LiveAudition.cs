using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using Microsoft.Xna.Framework.Audio;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Audio;

/// <summary>
/// Live audition: the notes the user holds (computer keys, the piano roll, a MIDI keyboard) sound on a channel's
/// instrument until they are let go, whether or not the song plays. The channel's devices run as one graph
/// (published to <see cref="LiveGraphProbe"/>) on an output stream of their own, fed in short chunks so a note is
/// heard within a few of them. Notes may arrive on MIDI port threads; the stream is created and fed on the game
/// thread. A note is declined (the caller then plays a rendered preview) when there is no audio output.
/// </summary>
public static class LiveAudition
{
    private const int SampleRate = 44100;

    /// <summary>Frames in one chunk of the stream.</summary>
    private const int ChunkFrames = 512;

    /// <summary>Chunks kept queued at the device: what a note waits behind, and what covers a slow frame.</summary>
    private const int QueueChunks = 4;

    private const double ChunkMs = ChunkFrames * 1000.0 / SampleRate;

    private static readonly object gate = new();
    private static readonly short[] left = new short[ChunkFrames], right = new short[ChunkFrames];
    private static readonly byte[] pcm = new byte[ChunkFrames * 4];

    /// <summary>The held notes by MIDI key (the pitch rounded): the graph key each started under and its pitch.</summary>
    private static readonly Dictionary<int, (int Key, float Pitch)> held = new();

    private static DynamicSoundEffectInstance? output;
    private static bool outputFailed, startPosted, lastChunkSounded;
    private static SynchronizationContext? gameThread;
    private static ChannelModuleGraph? graph;
    private static Channel? graphChannel;
    private static Song? graphSong;
    private static string graphStamp = string.Empty;
    private static int nextKey;
    private static float bend;

    // Diagnostics since the last TakeDiagnostics.
    private static long chunks, underruns, renderCount, noteAskedAt;
    private static float peak;
    private static double renderMsTotal, renderMsMax;
    private static double? lastNoteLatencyMs;

    /// <summary>
    /// Starts <paramref name="pitch"/> on <paramref name="channel"/> and holds it until <see cref="NoteOff"/>. False
    /// when the channel cannot play live (no song or channel, or no audio output), so the caller plays a preview.
    /// A pitch already held (rounded to its key) starts again.
    /// </summary>
    public static bool TryNoteOn(Channel channel, Song song, float pitch, float velocity = 1f)
    {
        if (channel is null || song is null) return false;
        lock (gate)
        {
            if (!EnsureOutput()) return false;
            var g = GraphFor(channel, song);
            var slot = (int)MathF.Round(pitch);
            if (held.Remove(slot, out var previous)) g.NoteOff(previous.Key);
            var key = ++nextKey;
            held[slot] = (key, pitch);
            g.NoteOn(key, pitch + bend, Math.Clamp(velocity, 0f, 1f));
            noteAskedAt = Stopwatch.GetTimestamp();
            return true;
        }
    }

    /// <summary>Lets go of the note held on <paramref name="pitch"/>'s key; nothing when none is.</summary>
    public static void NoteOff(float pitch)
    {
        lock (gate)
        {
            NoteGameThread();
            if (held.Remove((int)MathF.Round(pitch), out var note)) graph?.NoteOff(note.Key);
        }
    }

    /// <summary>Lets go of every held note; what rings carries on to its end.</summary>
    public static void AllOff()
    {
        lock (gate)
        {
            NoteGameThread();
            foreach (var note in held.Values) graph?.NoteOff(note.Key);
            held.Clear();
        }
    }

    /// <summary>The pitch wheel: every held note, and each note started while it stays, sounds this many semitones away.</summary>
    public static void SetBend(float semitones)
    {
        lock (gate)
        {
            bend = semitones;
            if (graph is not { } g) return;
            foreach (var note in held.Values) g.Retune(note.Key, note.Pitch + bend);
        }
    }

    /// <summary>Frames in a bar at <paramref name="song"/>'s tempo at the audition's rate, for tempo-synced modules; 0 without a song.</summary>
    public static int TempoBarFrames(Song? song) => song is null ? 0 : SongTiming.BarFrames(song, SampleRate);

    /// <summary>What the audition did since the last call (chunks, peak, render times, underruns), and its state now.</summary>
    public static LiveAuditionDiagnostics TakeDiagnostics()
    {
        lock (gate)
        {
            NoteGameThread();
            var taken = new LiveAuditionDiagnostics(chunks, peak, held.Count, bend, lastNoteLatencyMs, underruns, ChunkMs,
                output?.PendingBufferCount ?? 0, renderCount > 0 ? renderMsTotal / renderCount : 0, renderMsMax);
            chunks = underruns = renderCount = 0;
            peak = 0;
            renderMsTotal = renderMsMax = 0;
            return taken;
        }
    }

    /// <summary>Remembers the game thread when called on it, so a note from another thread can start the stream there.</summary>
    private static bool NoteGameThread()
    {
        if (SynchronizationContext.Current is not GameThreadSyncContext { OnGameThread: true } context) return false;
        gameThread = context;
        return true;
    }

    /// <summary>
    /// Whether notes can sound: the stream runs, starts now (on the game thread), or is asked to start on the game
    /// thread's next frame. False once opening the output failed, or before the game thread was ever seen.
    /// </summary>
    private static bool EnsureOutput()
    {
        if (output is not null) return true;
        if (outputFailed) return false;
        if (NoteGameThread())
        {
            StartOutput();
            return output is not null;
        }
        if (gameThread is not { } context) return false;
        if (!startPosted)
        {
            startPosted = true;
            context.Post(_ =>
            {
                lock (gate)
                {
                    startPosted = false;
                    if (output is null && !outputFailed) StartOutput();
                }
            }, null);
        }
        return true;
    }

    /// <summary>Opens the stream and keeps it playing; with no audio device it reports why and declines from then on.</summary>
    private static void StartOutput()
    {
        try
        {
            var sound = new DynamicSoundEffectInstance(SampleRate, AudioChannels.Stereo);
            sound.BufferNeeded += OnBufferNeeded;
            sound.Play();
            output = sound;
        }
        catch (Exception e)
        {
            outputFailed = true;
            Console.WriteLine("[audition] no audio output, notes play as previews: " + e.Message);
        }
    }

    /// <summary>The graph of <paramref name="channel"/>'s devices, compiled again when the channel, the song or its devices changed.</summary>
    private static ChannelModuleGraph GraphFor(Channel channel, Song song)
    {
        var stamp = JsonSerializer.Serialize(new { channel.Chain, channel.Wires, song.Bpm, song.BeatsPerBar, song.BeatUnit });
        if (graph is { } current && ReferenceEquals(channel, graphChannel) && ReferenceEquals(song, graphSong) && stamp == graphStamp)
            return current;
        // The open song's renderer lends its samples, SoundFonts and content; another song gets its own.
        var services = SongRepository.Renderer is { } renderer && ReferenceEquals(renderer.Song, song) && renderer.SampleRate == SampleRate
            ? renderer.GraphServices
            : new GraphServices
            {
                SoundFonts = new SongSoundFontSource(song),
                Content = ContentModules.ForSong(song),
                TempoBarFrames = TempoBarFrames(song),
            };
        var built = new ChannelModuleGraph(channel, SampleRate, SongTiming.BarFrames(song, SampleRate), song.ModuleDefinitions, services)
        {
            BeatsPerBar = SongTiming.BeatsPerBar(song),
        };
        held.Clear();
        graph = built;
        graphChannel = channel;
        graphSong = song;
        graphStamp = stamp;
        LiveGraphProbe.Graph = built;
        return built;
    }

    /// <summary>Game thread: tops the stream's queue up with chunks of the graph, or silence while nothing sounds.</summary>
    private static void OnBufferNeeded(object? sender, EventArgs e)
    {
        lock (gate)
        {
            if (output is not { } sound) return;
            if (sound.PendingBufferCount == 0 && lastChunkSounded) underruns++;
            while (sound.PendingBufferCount < QueueChunks) SubmitChunk(sound);
        }
    }

    private static void SubmitChunk(DynamicSoundEffectInstance sound)
    {
        var queuedBefore = sound.PendingBufferCount;
        lastChunkSounded = graph is { IsActive: true };
        if (lastChunkSounded)
        {
            var started = Stopwatch.GetTimestamp();
            graph!.RenderSpan(0, ChunkFrames, left, right);
            var ms = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            renderMsTotal += ms;
            renderMsMax = Math.Max(renderMsMax, ms);
            renderCount++;
            chunks++;
        }
        else
        {
            Array.Clear(left);
            Array.Clear(right);
        }
        for (var i = 0; i < ChunkFrames; i++)
        {
            peak = Math.Max(peak, Math.Max(Math.Abs(left[i] / 32768f), Math.Abs(right[i] / 32768f)));
            pcm[i * 4] = (byte)left[i];
            pcm[i * 4 + 1] = (byte)(left[i] >> 8);
            pcm[i * 4 + 2] = (byte)right[i];
            pcm[i * 4 + 3] = (byte)(right[i] >> 8);
        }
        sound.SubmitBuffer(pcm);
        if (noteAskedAt != 0)
        {
            // From the call to the chunk that carries the note, plus the queued audio it plays after.
            lastNoteLatencyMs = Stopwatch.GetElapsedTime(noteAskedAt).TotalMilliseconds + queuedBefore * ChunkMs;
            noteAskedAt = 0;
        }
    }
}

/// <summary>
/// The live audition's figures for the MIDI status: chunks rendered, their peak and render times, and underruns
/// since the last read; the notes held, the bend, the last note's latency, the chunk length and the chunks queued now.
/// </summary>
public readonly record struct LiveAuditionDiagnostics(long Chunks, float Peak, int Held, float Bend, double? LastNoteLatencyMs,
    long Underruns, double ChunkMs, int QueueChunks, double RenderMsAverage, double RenderMsMax);
