using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Services;
using RalriTor.Audio;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using static GustUI.UIFont;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// Records a take from the macOS microphone and puts it somewhere a sampler can play it from – into
/// this song's own wave bank, as a one-shot sample or as a loop of whole bars.
/// </summary>
/// <remarks>
/// The point is that this never invents a second place a sample can live: the finished take is an
/// ordinary wave-bank entry, exactly as if it had been bought from the browser, so the same Sampler,
/// Drum Machine and clip-capable instruments reach it. The only new thing is the source of the
/// audio – the microphone instead of a download.
///
/// The microphone arms as soon as the window opens, so the level meter moves while the song stays
/// stopped. Recording just opens a buffer and appends to it.
///
/// While it is being captured the take is held as plain mono samples and a flat min/max column list.
/// </remarks>
internal sealed class RecordSampleModal
{
    const float Width = 560f;
    const float Pad = 14f;

    const int MeterHeight = 16;
    const int WaveHeight = 96;
    const float MaxSeconds = 60f;

    /// <summary>How many input frames collapse into one peak column while recording – about 6 ms, so a
    /// 20 s take is a few thousand columns rather than a million floats.</summary>
    const int ColumnSamples = 256;

    /// <summary>A take is offered as a whole number of bars when its length is within this fraction of
    /// one. Tighter would hardly ever fire, because nobody performs on a metronome they can see.</summary>
    const double LoopTolerance = 0.06;

    static RecordSampleModal _open;

    readonly WindowElement _window;
    readonly Song _song;
    readonly EditHistory _history;
    readonly float[] _scratch = new float[16384];

    /// <summary>The take so far, mono, kept at the device rate.</summary>
    float[] _recorded = Array.Empty<float>();
    /// <summary>
    /// Only the first _recordedCount samples are the take. _recorded is usually longer because of
    /// the doubling growth.
    /// </summary>
    int _recordedCount;

    /// <summary>Finished columns – each covers <see cref="ColumnSamples"/> frames as one min and one
    /// max – so the waveform can be rebuilt while recording and redrawn exactly when it stops.</summary>
    readonly List<float> _columns = new();
    float _columnMin = 1, _columnMax = -1;
    int _columnFill;

    float _framePeak;

    ModalWindowElement _modal;
    TextElement _status;
    TextElement _hint;
    VuMeterElement _meter;
    WaveformElement _waveform;
    TextFieldElement _nameField;
    BasicButtonElement _recordButton;
    BasicButtonElement _playButton;
    BasicButtonElement _addButton;
    FilledRectangleElement _body;
    Element _loopSlot;

    /// <summary>Where the loop-offer / one-shot note sits, and the room kept for it.</summary>
    float _loopSlotY;
    const float LoopSlotHeight = 74f;

    bool _recording;
    bool _armed;
    bool _busy;

    /// <summary>The capture failure message, shown in place of the status line.</summary>
    string _failure;

    int _loopBars;
    bool _asLoop;

    /// <summary>Time since the waveform was last rebuilt – while recording it is redrawn about ten
    /// times a second rather than every frame, so a minute-long take does not cost 3600 rebuilds.</summary>
    double _sinceWaveRebuild;

    RecordSampleModal(WindowElement window, Song song, EditHistory history)
    {
        _window = window;
        _song = song;
        _history = history;
    }

    internal static void Show(WindowElement window)
    {
        Song song = SongRepository.Song;
        if (song == null || window == null) return;
        // Only one recorder is open at a time. A second Show call while one is still attached to a
        // window is ignored.
        if (_open?._modal != null && _open._modal.Parent != null) return;

        var modal = new RecordSampleModal(window, song, SongRepository.GetOrCreateHistory(song));
        modal.Build();
    }

    /// <summary>Per frame: meter, live elapsed time, and detect a window closed from outside – the X,
    /// or the scrim – which never reaches our callbacks.</summary>
    internal static void Pump()
    {
        RecordSampleModal m = _open;
        if (m == null) return;
        // A modal dismissed by the X or the scrim is only noticed here, once it loses its parent.
        // Releasing it stops the microphone.
        if (m._modal == null || m._modal.Parent == null)
        {
            m.Release();
            return;
        }

        m.Tick();
    }

    // ------------------------------------------------------------------ building

    void Build()
    {
        // The height starts at 0 and is set once the full layout is known.
        _body = new FilledRectangleElement(0, 0, (int)Width, 0, new TVFillSolidColor(Color.Transparent), 0, null);
        float y = 0;

        _status = Label("Opening the input device…", () => StaticResources.Theme.BodyText);
        _status.Set<PositionTrait>(new TVVector(0, y), "Build");
        _body.AddChild(_status, "status");
        y += _status.CalculatedSize().Y + 8;

        // The meter column above the waveform – the same "what has it captured, and is it captured at
        // all" reading as the output meter, pointed at the microphone instead.
        var meterWell = new FilledRectangleElement(0, (int)y, 560, MeterHeight + 2, new TVFillSolidColor(() => Opaque(StaticResources.Theme.MeterWell)), 0, null);
        Outline(meterWell);
        _body.AddChild(meterWell, "meterWell");

        _meter = new VuMeterElement();
        _meter.Set<PositionTrait>(new TVVector(1, y + 1), "Build");
        _meter.Set<SizeTrait>(new TVVector(560 - 2, MeterHeight), "Build");
        _body.AddChild(_meter, "meter");
        y += MeterHeight + 12;

        // The waveform well fills most of the modal – the take is useless until it can be seen.
        var well = new FilledRectangleElement(0, (int)y, 560, WaveHeight, new TVFillSolidColor(() => Opaque(StaticResources.Theme.SurfaceBackdrop)), 0, null);
        Outline(well);
        _body.AddChild(well, "well");

        var centreLine = new FilledRectangleElement(1, (int)y + WaveHeight / 2, (int)Width - 2, 1,
            new TVFillSolidColor(() => StaticResources.Theme.SurfaceBorder), 0, null);
        _body.AddChild(centreLine, "centreLine");

        _waveform = new WaveformElement
        {
            Tint = StaticResources.Theme.AccentSelection,
            ShowCenterLine = false
        };
        _waveform.Set<PositionTrait>(new TVVector(2, y + 2), "Build");
        _waveform.Set<SizeTrait>(new TVVector(Width - 4, WaveHeight - 4), "Build");
        _body.AddChild(_waveform, "waveform");
        y += WaveHeight + 12;

        // Record stands apart from the secondary buttons – it is the action the whole modal is *for*.
        _recordButton = new BasicButtonElement("Record", Color.White, new TVSmartFill
        {
            States = StaticResources.Theme.NegativeButtonStates
        }, new TVVector(0, y), ModalButtons.Footer,
            new TVEvent<ClickEventArgs>(_ => ToggleRecord()), null, null);
        _recordButton.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Build");
        // This stays disabled until ArmAsync reports that the device started.
        _recordButton.Enabled = false;
        _body.AddChild(_recordButton, "record");

        _playButton = new BasicButtonElement("Listen", () => StaticResources.Theme.BodyText, new TVSmartFill
        {
            States = StaticResources.Theme.NeutralButtonStates
        }, new TVVector(140, y), ModalButtons.Footer,
            new TVEvent<ClickEventArgs>(_ => Audition()), null, null);
        _playButton.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Build");
        _playButton.Enabled = false;
        _body.AddChild(_playButton, "play");
        y += 48;

        _nameField = new TextFieldElement { Text = DefaultName(), MaxLength = 48 };
        _nameField.Set<PositionTrait>(new TVVector(0, y), "Build");
        _nameField.Set<SizeTrait>(new TVVector(Width, 28), "Build");
        _nameField.FitText();
        _body.AddChild(_nameField, "name");
        y += 34;

        _hint = Label("The take goes into this song's wave bank, where a sampler or drum machine can play it.", () => Muted());
        _hint.Set<PositionTrait>(new TVVector(0, y), "Build");
        _body.AddChild(_hint, "hint");
        y += _hint.CalculatedSize().Y + 6;

        _loopSlotY = y;
        SetLoopSlot(OneShotNote());
        y += LoopSlotHeight;

        _body.Set<SizeTrait>(new TVVector(Width, y), "Build");

        _addButton = new BasicButtonElement("Add to wave bank", Color.White, new TVSmartFill
        {
            States = StaticResources.Theme.PositiveButtonStates
        }, new TVVector(0, 0), ModalButtons.Wide,
            new TVEvent<ClickEventArgs>(_ => Commit()), null, null);
        _addButton.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Build");
        _addButton.Enabled = false;

        var cancelButton = new BasicButtonElement("Cancel", () => StaticResources.Theme.BodyText, new TVSmartFill
        {
            States = StaticResources.Theme.NeutralButtonStates
        }, new TVVector(0, 0), ModalButtons.Footer,
            new TVEvent<ClickEventArgs>(_ => Close()), null, null);
        cancelButton.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Build");

        _modal = new ModalWindowElement(
            "Record a sample",
            _body,
            new List<BasicButtonElement>
            {
                _addButton,
                cancelButton
            },
            footerAlignment: null,
            maxSizeRequest: new TVVector(600, 120 + y));

        _modal.OnCloseRequested = Close;
        _window.AddChild(_modal, "recordSample");
        // _open is set only after the modal is attached, so Pump never sees a half-built instance.
        _open = this;

        // Arming is not awaited, so the window appears right away with Record disabled.
        // ConfigureAwait(true) brings the continuation back to the captured context before any
        // element is touched.
        _ = ArmAsync();
    }

    // ------------------------------------------------------------------ live input

    async Task ArmAsync()
    {
        bool started;
        try
        {
            started = await AudioCapture.StartAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AudioCaptureFailed(ex.Message);
            return;
        }

        if (!started)
        {
            AudioCaptureFailed(AudioCapture.LastError);
            return;
        }

        _armed = true;
        if (_recordButton != null) _recordButton.Enabled = true;
    }

    /// <summary>Names the setup step behind a capture failure.</summary>
    void AudioCaptureFailed(string reason)
    {
        // An empty or null reason is treated as no device at all. Known error names are mapped to
        // a setup step, and anything else is shown as it is.
        if (string.IsNullOrEmpty(reason))
            _failure = "No input device.";
        else if (reason.Contains("NotAllowedError", StringComparison.OrdinalIgnoreCase))
            _failure = "The browser blocked the microphone. Allow it for this site and reopen this window.";
        else if (reason.Contains("NotFoundError", StringComparison.OrdinalIgnoreCase)
                 || reason.Contains("no capture device", StringComparison.OrdinalIgnoreCase))
            _failure = "No input device — plug a microphone in and reopen this window.";
        else
            _failure = reason;
    }

    void Tick()
    {
        float frame = _framePeak;
        _framePeak = 0;

        if (AudioCapture.IsCapturing)
        {
            int n;
            // Each tick drains everything that is buffered, in 16384-frame chunks, so the meter
            // follows the input even when not recording. Samples are kept only while _recording is
            // set.
            while ((n = AudioCapture.Drain(_scratch)) > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    float v = _scratch[i];
                    float a = v < 0 ? -v : v;
                    if (a > frame) frame = a;
                }

                if (_recording) Append(_scratch, n);
            }
        }

        _meter?.SetLevels(frame, frame);

        if (_recording)
        {
            // The cap is checked after this tick's input has been appended, so a take can run past
            // MaxSeconds by up to one tick's worth of drained frames. While SampleRate is 0 or
            // less, Seconds stays at 0 and the cap never trips.
            if (Seconds >= MaxSeconds)
            {
                StopRecording();
            }
            else
            {
                // This adds a fixed 1/60 s per tick rather than measuring time, so the rebuild
                // happens every sixth call to Tick, whatever the real frame rate is.
                _sinceWaveRebuild += 1.0 / 60.0;
                if (_sinceWaveRebuild >= 0.1)
                {
                    _sinceWaveRebuild = 0;
                    RebuildWaveform();
                }
            }
        }

        UpdateStatus();
    }

    float Seconds
    {
        get
        {
            int rate = AudioCapture.SampleRate;
            return rate <= 0 ? 0 : (float)_recordedCount / rate;
        }
    }

    void Append(float[] source, int count)
    {
        if (_recordedCount + count > _recorded.Length)
        {
            // The buffer grows by doubling, with a floor of 65536 floats. A first append of 512
            // frames reserves 65536, and the next growth goes to 131072. This keeps appends
            // amortised O(1).
            int want = Math.Max(_recorded.Length * 2, _recordedCount + count);
            Array.Resize(ref _recorded, Math.Max(want, 65536));
        }

        Array.Copy(source, 0, _recorded, _recordedCount, count);
        _recordedCount += count;

        for (int i = 0; i < count; i++)
        {
            float v = source[i];
            if (v < _columnMin) _columnMin = v;
            if (v > _columnMax) _columnMax = v;

            // A column is emitted every 256 frames. Min and max reset to 1 and -1, which are
            // inverted, so the first sample of the next column replaces both.
            if (++_columnFill >= ColumnSamples)
            {
                _columns.Add(_columnMin);
                _columns.Add(_columnMax);
                _columnMin = 1;
                _columnMax = -1;
                _columnFill = 0;
            }
        }
    }

    void RebuildWaveform()
    {
        if (_waveform == null) return;
        // With fewer than 8 floats, which is 4 columns or about 1024 frames, there is too little
        // to draw, so the data is cleared.
        _waveform.Data = _columns.Count >= 8
            ? WaveformData.FromMinMax(_columns.ToArray(), interleaved: false, scrollSeconds: 0.4f, amplification: 1f)
            : null;
    }

    void UpdateStatus()
    {
        if (_status == null) return;

        string text;
        Color colour = StaticResources.Theme.BodyText;

        if (_failure != null)
        {
            text = _failure;
            colour = StaticResources.Theme.AccentWarning;
        }
        else if (_recording)
        {
            text = "Recording… " + Seconds.ToString("F1", CultureInfo.CurrentCulture) + " s of "
                 + MaxSeconds.ToString("F0", CultureInfo.CurrentCulture);
        }
        else if (_recordedCount > 0)
        {
            text = "Recorded " + Seconds.ToString("F1", CultureInfo.CurrentCulture) + " s"
                 + (_loopBars > 0 ? " — about " + _loopBars + (_loopBars == 1 ? " bar" : " bars")
                                    + " at " + _song.Bpm + " BPM" : "");
        }
        else if (_armed)
        {
            text = "Listening — " + DeviceName();
        }
        else
        {
            text = "Opening the input device…";
        }

        _status.Set<TextTrait>(new TVText(text), "UpdateStatus");
        _status.Set<ForegroundColorTrait>(new TVColor(colour), "UpdateStatus");
    }

    /// <summary>The device name from the native status string, for the listening line.</summary>
    static string DeviceName()
    {
        string status = AudioCapture.Status ?? "";
        int i = status.IndexOf("device=\"", StringComparison.Ordinal);
        if (i < 0) return "input device";

        // 8 is the length of device=" , so i now points at the first character of the name.
        i += 8;
        int end = status.IndexOf('"', i);
        // If there is no closing quote or the name is empty, the generic label is used.
        return end <= i ? "input device" : status.Substring(i, end - i);
    }

    // ------------------------------------------------------------------ take

    void ToggleRecord()
    {
        // Stop stays reachable even after a failure. A new take can only start once the device is
        // armed and nothing has failed.
        if (_recording) { StopRecording(); return; }
        if (!_armed || _failure != null) return;

        _recordedCount = 0;
        _columns.Clear();
        _columnMin = 1;
        _columnMax = -1;
        _columnFill = 0;
        _loopBars = 0;
        _asLoop = false;
        SetLoopSlot(OneShotNote());
        _waveform.Data = null;

        // Drop whatever input was buffered before the take starts.
        while (AudioCapture.Drain(_scratch) > 0) { }

        _recording = true;
        UsageTelemetry.Feature("record.sample");
        SetLabel(_recordButton, "Stop");
        _playButton.Enabled = false;
        _addButton.Enabled = false;
    }

    void StopRecording()
    {
        _recording = false;
        SetLabel(_recordButton, "Record again");

        // The part-filled last column is flushed so the final few milliseconds of the take show up
        // in the redrawn waveform.
        if (_columnFill > 0)
        {
            _columns.Add(_columnMin);
            _columns.Add(_columnMax);
            _columnMin = 1;
            _columnMax = -1;
            _columnFill = 0;
        }

        RebuildWaveform();

        bool has = _recordedCount > 0;
        _playButton.Enabled = has;
        _addButton.Enabled = has;

        // Offered only when the take is itself a clean number of bars. Forcing the snap on someone who
        // played through the chord changes would silently shorten what they just did.
        _loopBars = has ? BarsIfLoopShaped() : 0;
        SetLoopSlot(_loopBars > 0 ? LoopOffer() : OneShotNote());
    }

    int BarsIfLoopShaped()
    {
        int rate = AudioCapture.SampleRate;
        if (rate <= 0) return 0;

        double barFrames = SongTiming.BarFrames(_song, rate);

        // Bars are taken as a fraction and snapped to the nearest whole number. For example, 2.04
        // rounds to 2 and is off by 0.04, so it is offered as 2 bars. 2.10 is off by 0.10, so it
        // is not. 0.4 rounds to 0, so it is never offered.
        double bars = _recordedCount / barFrames;
        int rounded = (int)Math.Round(bars);
        if (rounded < 1) return 0;
        return Math.Abs(bars - rounded) <= LoopTolerance ? rounded : 0;
    }

    // ------------------------------------------------------------------ audition + export

    /// <summary>Plays the take back on its own.</summary>
    void Audition()
    {
        if (_recordedCount < 1) return;

        short[] left = ToPcm(_recordedCount);
        LoopPreview.Play(left, left, 0, left.Length, Math.Max(8000, AudioCapture.SampleRate));
    }

    /// <summary>Quantised to 16-bit mono – the take is the mic, there is no second track of it, so a
    /// stereo wave would only hold the same signal twice.</summary>
    short[] ToPcm(int count)
    {
        var pcm = new short[count];
        for (int i = 0; i < count; i++)
        {
            // Samples are scaled by 32767 and clamped, because input past full scale would
            // otherwise wrap. For example, 1.2 × 32767 = 39320, which clamps to 32767.
            int v = (int)Math.Round(_recorded[i] * 32767f);
            pcm[i] = (short)Math.Clamp(v, short.MinValue, short.MaxValue);
        }

        return pcm;
    }

    void Commit()
    {
        // _busy and the disabled button together stop a second click from importing the same take
        // twice.
        if (_busy || _recordedCount < 1) return;
        _busy = true;
        _addButton.Enabled = false;

        try
        {
            int rate = Math.Max(8000, AudioCapture.SampleRate);
            int frames = _recordedCount;
            // A take goes in as a loop only when it was loop-shaped and the user also turned the
            // toggle on.
            int loopBars = _asLoop ? _loopBars : 0;

            // A loop is kept at exactly the whole bars it was taken as: a take that ran short is padded
            // with silence, one that ran long is cut to the snapped length.
            if (loopBars > 0)
            {
                // A loop is stored at exactly loopBars bars. When the take is shorter, the buffer
                // is grown and the gap is zeroed; when it is longer, ToPcm(frames) reads only the
                // first frames samples, which cuts the tail off.
                frames = SongTiming.BarFrames(_song, rate) * loopBars;
                if (frames > _recorded.Length) Array.Resize(ref _recorded, frames);
                // This starts at _recordedCount because anything past it in _recorded may be left
                // over from an earlier, longer take and has to become silence.
                for (int i = _recordedCount; i < frames; i++) _recorded[i] = 0;
            }

            short[] pcm = ToPcm(frames);
            // A blank or whitespace-only name falls back to the next free default name.
            string name = Clean(_nameField?.Text) ?? DefaultName();

            var item = new WaveItem
            {
                Id = "rec:" + Guid.NewGuid().ToString("N"),
                Name = name,
                Author = "",
                Shape = loopBars > 0 ? WaveShape.LoopingTone : WaveShape.OneShot,
                Bars = loopBars > 0 ? loopBars : null,
                // Only a loop is tagged with the song's tempo, because that is what its bars were
                // played to.
                Bpm = loopBars > 0 ? _song.Bpm : null,
                DurationSeconds = (float)frames / rate,
                Licence = RecordingWaveSource.Licence
            };

            // The mono take fills both channels with the same array.
            var audio = new WaveAudio { Left = pcm, Right = pcm, SampleRate = rate };
            ExternalWaveImport.Imported imported = ExternalWaveImport.Import(
                _song, _history, RecordingWaveSource.Service, item, audio, channelType: null,
                detectTempo: false);

            // A null result is reported but not thrown. The finally block below still re-enables
            // the button so the user can retry.
            if (imported?.Entry == null)
            {
                Toasts.Keep("Couldn't add that recording.", ToastKind.Problem);
                return;
            }

            // Report the slot it landed in, so it can be addressed from a drum machine.
            int slot = _song.WaveBank.Entries.IndexOf(imported.Entry);
            StatusBar.ShowTransient("Added \"" + name + "\" to the wave bank"
                              + (slot >= 0 ? " (slot " + slot + ")" : "")
                              + (loopBars > 0 ? " as a " + loopBars + "-bar loop" : ""));
            Close();
        }
        catch (Exception ex)
        {
            Toasts.Keep("Couldn't add that recording: " + ex.Message, ToastKind.Problem);
        }
        finally
        {
            _busy = false;
            // This still runs after Close, so it only touches the button, which Close does not
            // null.
            if (_addButton != null) _addButton.Enabled = _recordedCount > 0;
        }
    }

    // ------------------------------------------------------------------ close

    internal static void CloseIfOpen() => _open?.Close();

    void Close()
    {
        // Capture is released before the element is killed, so the microphone stops even if Kill
        // throws.
        Release();
        _modal?.Kill();
        _modal = null;
    }

    void Release()
    {
        _recording = false;
        AudioCapture.Stop();
        // _open is cleared only when it still points at this instance, so a stale instance cannot
        // unregister a newer one.
        if (_open == this) _open = null;
    }

    // ------------------------------------------------------------------ labels + small helpers

    string DefaultName()
    {
        int n = 1;
        string name;
        // The number counts up until no wave-bank entry has the same name, ignoring case. If
        // "Recording 1" and "recording 2" exist, this yields "Recording 3".
        do { name = "Recording " + n++; }
        while (_song.WaveBank.Entries.Exists(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)));
        return name;
    }

    static string Clean(string text)
    {
        string t = text?.Trim();
        return string.IsNullOrEmpty(t) ? null : t;
    }

    void SetLoopSlot(Element content)
    {
        // The previous slot content is removed before the new one is added, so only one note or
        // offer occupies the slot. Passing null leaves it empty.
        _loopSlot?.Kill();
        _loopSlot = content;
        if (content == null) return;

        content.Set<PositionTrait>(new TVVector(0, _loopSlotY), "SetLoopSlot");
        _body.AddChild(content, "loopSlot");
    }

    Element LoopOffer()
    {
        var row = new FilledRectangleElement(0, 0, (int)Width, 0, new TVFillSolidColor(Color.Transparent), 0, null);

        var label = Label("Add it as a " + _loopBars + "-bar loop", () => StaticResources.Theme.BodyText);
        label.Set<PositionTrait>(new TVVector(0, 3), "LoopOffer");
        row.AddChild(label, "label");

        var toggle = new ToggleSwitchElement { Value = false };
        toggle.Set<PositionTrait>(new TVVector((int)Width - 48, 0), "LoopOffer");
        toggle.Set<SizeTrait>(new TVVector(48, 24), "LoopOffer");
        toggle.OnValueChanged = value => _asLoop = value;
        row.AddChild(toggle, "toggle");

        var note = Label("Off, it goes in as a one-shot sample. On, it is trimmed to exactly "
            + _loopBars + (_loopBars == 1 ? " bar" : " bars") + " at " + _song.Bpm
            + " BPM and becomes a clip you can drop on the timeline.", () => Muted());
        note.Set<PositionTrait>(new TVVector(0, 28), "LoopOffer");
        row.AddChild(note, "note");

        // The row's height is the 28 px toggle line plus however tall the wrapped note came out.
        row.Set<SizeTrait>(new TVVector((int)Width, 28 + note.CalculatedSize().Y), "LoopOffer");
        return row;
    }

    Element OneShotNote()
    {
        return Label(
            _recordedCount > 0
                ? "Not close to a whole bar at " + _song.Bpm + " BPM, so it goes in as a one-shot."
                : "A take close to a whole number of bars can go in as a loop instead.",
            () => Muted());
    }

    static void Outline(FilledRectangleElement element)
    {
        ((Trait<TVBorderFill>)element.ElementTrait<BorderFillTrait>())
            .Set(new TVBorderColorFill(StaticResources.Theme.SurfaceBorder));
        ((Trait<TVInt>)element.ElementTrait<BorderSizeTrait>()).Set(new TVInt(1));
    }

    static void SetLabel(BasicButtonElement button, string text)
    {
        button?.Set<TextTrait>(new TVText(text), "SetLabel");
    }

    static Color Muted() => StaticResources.Theme.BodyText * 0.7f;

    /// <summary>
    /// The alpha is forced to 255 so the wells stay solid even if the theme colour is translucent.
    /// </summary>
    static Color Opaque(Color c) => new Color(c.R, c.G, c.B, (byte)255);

    static TextElement Label(string text, Func<Color> colour)
    {
        var t = new TextElement();
        t.Set<FontTrait>(StaticResources.Theme.UiFontSmall, "Label");
        t.Set<ForegroundColorTrait>(new TVColor(colour), "Label");
        t.Set<SizeTrait>(new TVVector(Width, 20), "Label");
        t.Set<TextTrait>(new TVText(text ?? ""), "Label");
        // The width is fixed first so the text can be measured at that width, and then the height
        // is set to the measured one.
        t.Set<SizeTrait>(new TVVector(Width, t.CalculatedSize().Y), "Label");
        return t;
    }
}
