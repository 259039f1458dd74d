using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using GustUI;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Selbevex.Core;
using RalriTor.Audio;
using RalriTor.Data;

namespace RalriTor;

/// <summary>
/// The way a tile shows that its thing is playing under a loop preview, shared wherever one
/// plays: the same dimming and playhead over a <c>WaveformElement</c>, and the same
/// play-to-square swap over a tile's play glyph.
/// </summary>
internal sealed class PreviewFeedback
{
    /// <summary>Past the playhead.</summary>
    public static readonly Color UnplayedScrim = Color.Black * 0.45f;

    public static readonly Color PlayheadColor = Color.White * 0.9f;

    /// <summary>
    /// Visuals may share a key; all of them follow the same preview.
    /// </summary>
    private readonly List<Visual> visuals = [];

    /// <summary>
    /// True while this key's loop preview is the one playing, or the play in time is fitting
    /// it: the two are one preview as far as a tile is concerned.
    /// </summary>
    public static bool IsActive(string? key) =>
        key is not null && (LoopPreview.TryGetProgress(key, out _) || PlayInTime.IsFitting(key));

    /// <summary>Shows in the status bar which thing is being previewed.</summary>
    public static void Announce(string name) =>
        StatusBar.ShowTransient($"Previewing {name}");

    /// <summary>Apply this tile set's shared playhead styling to one waveform.</summary>
    public static void Style(WaveformElement wave)
    {
        ArgumentNullException.ThrowIfNull(wave);
        wave.UnplayedScrim = UnplayedScrim;
        wave.PlayheadColor = PlayheadColor;
    }

    /// <summary>Drops every recorded visual, for a grid that throws its own tiles away.</summary>
    public void Clear() => visuals.Clear();

    /// <summary>
    /// Removes every visual one owner registered, so that visuals of replaced elements are
    /// no longer refreshed by <see cref="Update"/>.
    /// </summary>
    public void Forget(object owner) => visuals.RemoveAll(v => v.Owner == owner);

    /// <summary>
    /// Records one tile's waveform for the playhead and the scrim. <paramref name="owner"/>
    /// groups what was registered this pass, for <see cref="Forget"/>; and
    /// <paramref name="quarter"/> makes the playhead the tile's own quarter's, for a support
    /// preview: the pass reads at quarter pitch, so a progress spanning every quarter would
    /// drive each tile past its own end.
    /// </summary>
    public void TrackWave(string key, WaveformElement wave, object? owner = null, int quarter = -1)
    {
        ArgumentNullException.ThrowIfNull(wave);
        Style(wave);
        visuals.Add(new Visual { Key = key, Owner = owner, Wave = wave, Quarter = quarter });
    }

    /// <summary>Records a panel's playhead pair, already sized to its waveform area.</summary>
    public void TrackOverlay(string key, FilledRectangleElement scrim, FilledRectangleElement line, Vector4 rect, object? owner = null) =>
        visuals.Add(new Visual { Key = key, Owner = owner, Scrim = scrim, Line = line, Rect = rect });

    /// <summary>Records a badge that shows while its preview plays, as a panel's stop badge does.</summary>
    public void TrackStopBadge(string key, Element badge, object? owner = null)
    {
        ArgumentNullException.ThrowIfNull(badge);
        // The badge starts hidden. The first Update then sets it from the real state, because
        // LastActive starts null.
        badge.Visible = false;
        visuals.Add(new Visual { Key = key, Owner = owner, ShowWhilePlaying = badge });
    }

    /// <summary>Records the glyph that turns into the square while its preview plays.</summary>
    public void TrackPlayGlyph(string key, TextElement glyph, object? owner = null) =>
        visuals.Add(new Visual { Key = key, Owner = owner, Glyph = glyph });

    /// <summary>Refreshes every registered visual from the service's published state.</summary>
    public void Update()
    {
        // With nothing registered, the preview state is not queried at all.
        if (visuals.Count == 0)
        {
            return;
        }

        string? playing = LoopPreview.PlayingKey;
        // -1 means no playhead. Everything below reads a negative value as "hide the playhead".
        float progress = -1f;
        if (playing is not null && LoopPreview.TryGetProgress(playing, out float playhead))
        {
            progress = playhead;
        }

        foreach (var visual in visuals)
        {
            // Only visuals keyed to the playing preview get a playhead, and only when its progress
            // is known.
            bool isPlaying = progress >= 0f && visual.Key == playing;
            // Fitting counts as active without a playhead, so the glyph and badge switch while the
            // scrim and line stay hidden (at stays -1).
            bool active = isPlaying || PlayInTime.IsFitting(visual.Key);
            float at = isPlaying ? progress : -1f;

            if (visual.Wave is not null)
            {
                // A quarter-bound wave maps the whole preview's progress onto its own slice.
                visual.Wave.PlayheadFraction =
                    visual.Quarter >= 0 ? WaveBrowserLayout.QuarterProgress(at, visual.Quarter) : at;
            }

            if (visual.Scrim is not null && visual.Line is not null)
            {
                PlaceOverlay(visual, at);
            }

            // LastActive starts null, so the first pass always sets the glyph and badge. After
            // that they change only when the state flips, not every frame.
            if (visual.LastActive != active)
            {
                visual.LastActive = active;
                if (visual.ShowWhilePlaying is not null)
                {
                    visual.ShowWhilePlaying.Visible = active;
                }

                visual.Glyph?.ElementTrait<TextTrait>()
                    .Set(new TVText(UIFont.Icon(active ? UIFont.Symbol.Stop : UIFont.Symbol.Play)));
            }
        }
    }

    private static void PlaceOverlay(Visual visual, float at)
    {
        var rect = visual.Rect;
        // Outside 0..1, both elements collapse to zero width but keep the area's height (rect.W).
        if (at < 0f || at > 1f)
        {
            visual.Scrim!.ElementTrait<SizeTrait>().Set(new TVVector(0f, rect.W));
            visual.Line!.ElementTrait<SizeTrait>().Set(new TVVector(0f, rect.W));
            return;
        }
        // Rect is x, y, width, height as X, Y, Z, W. For a width of 200 at 0.333, cut is 67: a 1px
        // line at x+67 and a scrim over the remaining 133px.
        float cut = (float)Math.Round(rect.Z * at);
        visual.Line!.ElementTrait<PositionTrait>().Set(new TVVector(rect.X + cut, rect.Y));
        visual.Line.ElementTrait<SizeTrait>().Set(new TVVector(1f, rect.W));
        visual.Scrim!.ElementTrait<PositionTrait>().Set(new TVVector(rect.X + cut, rect.Y));
        visual.Scrim.ElementTrait<SizeTrait>().Set(new TVVector(rect.Z - cut, rect.W));
    }

    /// <summary>
    /// One tile's stop badge: a 20px rounded box in the accent color with a small plain square
    /// inside, at its corner, hidden until its preview plays. Releasing it stops the preview.
    /// </summary>
    public static FilledRectangleElement StopBadge(float tileWidth, float inset)
    {
        // x leaves a 4px margin right of the 20px box, matching the 4px top. For a 120px tile with
        // inset 0, the box spans 96..116.
        var badge = new FilledRectangleElement(
            (int)(tileWidth - 24f - inset), 4, 20, 20,
            new TVFillRoundedColor(
                () => StaticResources.Theme.AccentSelection,
                3,
                () => Color.Transparent,
                0))
        {
            SwallowsPointer = true,
            Visible = false,
        };
        badge.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => PlayInTime.Stop()));

        // The 8px square inside the 20px badge.
        var square = new FilledRectangleElement(
            6, 6, 8, 8, new TVFillSolidColor(Color.White));
        badge.AddChild(square, "square");
        TooltipElement.Attach(badge, "Stop the preview");
        return badge;
    }

    /// <summary>One registered visual: the same four updates applied to each.</summary>
    private sealed class Visual
    {
        public required string Key { get; init; }
        /// <summary>The instance that registered this pass's visuals, for <see cref="Forget"/>.</summary>
        public object? Owner { get; init; }
        public WaveformElement? Wave { get; init; }
        public FilledRectangleElement? Scrim { get; init; }
        public FilledRectangleElement? Line { get; init; }
        public Vector4 Rect { get; init; }
        public Element? ShowWhilePlaying { get; init; }
        public TextElement? Glyph { get; init; }
        public bool? LastActive { get; set; }

        /// <summary>The quarter whose slice drives the playhead; negative is the whole preview.</summary>
        public int Quarter { get; init; } = -1;
    }
}
