using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>What the sample editor does to the audio under a clip, over the selection (or at the cursor).</summary>
public enum SampleEditOp
{
    /// <summary>Removes the selection; the audio after it closes up.</summary>
    Delete = 0,
    DeleteSelection = Delete,
    /// <summary>Keeps only the selection.</summary>
    Crop = 1,
    Trim = Crop,
    TrimToSelection = Crop,
    /// <summary>Silences the selection, keeping its length.</summary>
    SilenceArea = 2,
    Clear = SilenceArea,
    ClearSelection = SilenceArea,
    Reverse = 3,
    FadeIn = 4,
    FadeInSelection = FadeIn,
    FadeOut = 5,
    FadeOutSelection = FadeOut,
    /// <summary>Raises or lowers the selection by a number of decibels.</summary>
    Gain = 6,
    /// <summary>Brings the selection's peak to -0.1 dBFS.</summary>
    Normalize = 7,
    /// <summary>Inserts the clipboard at the cursor, or in place of the selection.</summary>
    Paste = 8,
    /// <summary>Writes the clipboard over the selection from its start, keeping the length.</summary>
    PasteOver = 9,
    /// <summary>Fills the selection with the clipboard over and over.</summary>
    PasteRepeating = 10,
    PasteOverRepeating = PasteRepeating,
}

/// <summary>The sample editor's operations on plain audio.</summary>
public static class SampleEditOps
{
    public const float NormalizePeak = 0.98855f;

    /// <summary>A copy of frames <paramref name="from"/> to <paramref name="to"/>.</summary>
    public static SampleAudio Extract(SampleAudio audio, long from, long to)
    {
        var (a, b) = Span(audio, from, to);
        return new SampleAudio(audio.Left[(int)a..(int)b], audio.Right[(int)a..(int)b], audio.SampleRate);
    }

    /// <summary>The loudest sample of <paramref name="frames"/> frames from <paramref name="from"/>, 0..1.</summary>
    public static float PeakOf(SampleAudio audio, long from, long frames)
    {
        var (a, b) = Span(audio, from, from + frames);
        var peak = 0;
        for (var i = a; i < b; i++) peak = Math.Max(peak, Math.Max(Math.Abs((int)audio.Left[i]), Math.Abs((int)audio.Right[i])));
        return peak / 32768f;
    }

    /// <summary>
    /// The audio after the op over frames <paramref name="from"/>..<paramref name="to"/>; null when the op needs a
    /// selection (or a clipboard) and has none.
    /// </summary>
    public static SampleAudio? Apply(SampleAudio audio, SampleEditOp op, long from, long to, double gainDb, SampleAudio? paste)
    {
        var (a, b) = Span(audio, from, to);
        var n = (int)audio.Frames;
        var l = audio.Left;
        var r = audio.Right;
        switch (op)
        {
            case SampleEditOp.Paste:
                if (paste is null || paste.Frames == 0) return null;
                return Splice(audio, a, b, paste);
            case SampleEditOp.PasteOver:
            case SampleEditOp.PasteRepeating:
            {
                if (paste is null || paste.Frames == 0 || b <= a) return null;
                var (nl, nr) = (l[..n], r[..n]);
                for (var i = a; i < b; i++)
                {
                    var k = i - a;
                    if (op == SampleEditOp.PasteOver && k >= paste.Frames) break;
                    k %= (int)paste.Frames;
                    nl[i] = paste.Left[k];
                    nr[i] = paste.Right[k];
                }
                return new SampleAudio(nl, nr, audio.SampleRate);
            }
        }
        if (b <= a) return null;
        switch (op)
        {
            case SampleEditOp.Delete:
                return new SampleAudio([.. l[..a], .. l[b..n]], [.. r[..a], .. r[b..n]], audio.SampleRate);
            case SampleEditOp.Crop:
                return new SampleAudio(l[a..b], r[a..b], audio.SampleRate);
        }
        var (ol, or) = (l[..n], r[..n]);
        var length = b - a;
        var peak = PeakOf(audio, a, length);
        var gain = op == SampleEditOp.Gain ? (float)Math.Pow(10, gainDb / 20) : op == SampleEditOp.Normalize && peak > 0 ? NormalizePeak / peak : 1f;
        for (var i = a; i < b; i++)
        {
            var k = i - a;
            switch (op)
            {
                case SampleEditOp.SilenceArea: ol[i] = or[i] = 0; break;
                case SampleEditOp.Reverse: ol[i] = l[b - 1 - k]; or[i] = r[b - 1 - k]; break;
                case SampleEditOp.FadeIn: ol[i] = Scale(l[i], k / (float)length); or[i] = Scale(r[i], k / (float)length); break;
                case SampleEditOp.FadeOut: ol[i] = Scale(l[i], 1 - k / (float)length); or[i] = Scale(r[i], 1 - k / (float)length); break;
                default: ol[i] = Scale(l[i], gain); or[i] = Scale(r[i], gain); break;
            }
        }
        return new SampleAudio(ol, or, audio.SampleRate);
    }

    /// <summary>Where a frame of the old audio lands after the op (a region's ends follow the audio they marked).</summary>
    public static long MapFrame(SampleEditOp op, long frame, long from, long to, long pasteFrames)
    {
        var (a, b) = (Math.Min(from, to), Math.Max(from, to));
        return op switch
        {
            SampleEditOp.Delete => frame < a ? frame : frame < b ? a : frame - (b - a),
            SampleEditOp.Crop => Math.Clamp(frame - a, 0, b - a),
            SampleEditOp.Paste => frame < a ? frame : frame < b ? a : frame - (b - a) + pasteFrames,
            _ => frame,
        };
    }

    private static SampleAudio Splice(SampleAudio audio, int a, int b, SampleAudio paste)
    {
        var n = (int)audio.Frames;
        return new SampleAudio([.. audio.Left[..a], .. paste.Left[..(int)paste.Frames], .. audio.Left[b..n]],
            [.. audio.Right[..a], .. paste.Right[..(int)paste.Frames], .. audio.Right[b..n]], audio.SampleRate);
    }

    private static short Scale(short x, float g) => (short)Math.Clamp(MathF.Round(x * g), -32768f, 32767f);

    private static (int A, int B) Span(SampleAudio audio, long from, long to)
    {
        var n = audio.Frames;
        return ((int)Math.Clamp(Math.Min(from, to), 0, n), (int)Math.Clamp(Math.Max(from, to), 0, n));
    }
}

/// <summary>The sample editor's edits as song edits: the entry's new audio, the clip's region following it.</summary>
public static class SampleClipAudioEditor
{
    /// <summary>
    /// The edit that applies <paramref name="op"/> to the clip's sample (the whole entry, as <paramref name="shown"/>
    /// holds it); null when there is nothing to edit (no selection, or nothing to paste).
    /// </summary>
    public static IEdit? Build(Song song, Guid channelId, LoopClip clip, SampleAudio shown, SampleEditOp op, long from, long to,
        double gainDb, SampleAudio? paste, string? sourceName)
    {
        if (clip.Sample is not { } sample) return null;
        var pasted = paste is null ? null : ToRate(paste, shown.SampleRate);
        var edited = SampleEditOps.Apply(shown, op, from, to, gainDb, pasted);
        if (edited is null) return null;
        var name = string.IsNullOrWhiteSpace(sourceName) ? "sample" : sourceName;
        var edits = new List<IEdit> { new ReplaceWaveBankEntryAudioEdit(sample.EntryId, Interleave(edited), edited.SampleRate, $"{Words(op)} ({name})") };
        var end = SampleClipMath.EndFrame(sample.RegionEnd, shown.Frames);
        var pasteFrames = pasted?.Frames ?? 0;
        var start = SampleEditOps.MapFrame(op, sample.RegionStart, from, to, pasteFrames);
        var stop = SampleEditOps.MapFrame(op, end, from, to, pasteFrames);
        if (stop <= start) (start, stop) = (0, edited.Frames);
        if (start != sample.RegionStart || stop != end)
            edits.Add(new SetLoopRegionEdit(channelId, clip.Id, start, stop >= edited.Frames ? 0 : stop));
        return new CompositeEdit(Words(op), edits);
    }

    /// <summary>The audio at another rate (cubic resampling); itself when the rate already matches.</summary>
    public static SampleAudio ToRate(SampleAudio audio, int sampleRate)
    {
        if (audio.SampleRate == sampleRate || audio.Frames == 0) return audio;
        var frames = (int)Math.Max(1, Math.Round(audio.Frames * (double)sampleRate / audio.SampleRate));
        short[] Convert(short[] x)
        {
            var f = Kernels.Stretch.Resample(x.Select(v => v / 32768f).ToArray(), frames);
            return f.Select(v => (short)Math.Clamp(MathF.Round(v * 32768f), -32768f, 32767f)).ToArray();
        }
        return new SampleAudio(Convert(audio.Left), audio.IsMono ? Convert(audio.Left) : Convert(audio.Right), sampleRate);
    }

    /// <summary>The audio in the wave bank's compressed form (<see cref="WaveBankEntry.PcmWv"/>).</summary>
    public static byte[] Encode(SampleAudio audio) => WaveBankCodec.Encode(audio.Left, audio.Right);

    private static byte[] Interleave(SampleAudio audio)
    {
        var n = (int)audio.Frames;
        var pcm = new byte[n * 4];
        for (var i = 0; i < n; i++)
        {
            pcm[i * 4] = (byte)audio.Left[i]; pcm[i * 4 + 1] = (byte)(audio.Left[i] >> 8);
            pcm[i * 4 + 2] = (byte)audio.Right[i]; pcm[i * 4 + 3] = (byte)(audio.Right[i] >> 8);
        }
        return pcm;
    }

    private static string Words(SampleEditOp op) => op switch
    {
        SampleEditOp.Delete => "delete audio",
        SampleEditOp.Crop => "trim to selection",
        SampleEditOp.SilenceArea => "silence audio",
        SampleEditOp.Reverse => "reverse audio",
        SampleEditOp.FadeIn => "fade in",
        SampleEditOp.FadeOut => "fade out",
        SampleEditOp.Gain => "change gain",
        SampleEditOp.Normalize => "normalise",
        SampleEditOp.Paste => "paste audio",
        SampleEditOp.PasteOver => "paste over",
        _ => "paste repeating",
    };
}

/// <summary>Keeping cue points valid as the audio under them changes.</summary>
public static class SampleEditMapping
{
    /// <summary>The cues inside the audio's frames, in order, one per frame.</summary>
    public static List<SampleCue> Normalize(IEnumerable<SampleCue> cues, long frames) =>
        cues.Where(c => c.Frame >= 0 && c.Frame < frames).GroupBy(c => c.Frame).Select(g => g.First()).OrderBy(c => c.Frame).ToList();
}
