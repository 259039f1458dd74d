using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Audio;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Resources;
using Microsoft.Xna.Framework.Input;

namespace RalriTor;

/// <summary>
/// Musical typing: the computer keyboard plays the selected channel's
/// instrument while keyboard jamming is on. A pressed key opens a live voice
/// through <see cref="LiveAudition"/> that rings until the key is let go; when
/// the channel cannot play live, a rendered one-shot preview stands in.
/// </summary>
public static class NoteAudition
{
	/// <summary>The rate previews are rendered at.</summary>
	private const int SampleRate = 44100;

	/// <summary>The frames of one bar passed to the preview graph.</summary>
	private const int BarFrames = 44_100;

	/// <summary>The beats a previewed note is held for.</summary>
	private const double HeldBeats = 1.6;

	/// <summary>The longest a preview renders, in bars.</summary>
	private const int MaxBars = 2;

	/// <summary>
	/// Keys that went down while a typing modifier was held. They stay silent
	/// until released; cleared when keyboard jamming is off.
	/// </summary>
	private static readonly HashSet<Keys> SwallowedKeys = new();

	/// <summary>
	/// Called every Update while the piano roll is open; plays and releases the
	/// notes of the computer keys.
	/// </summary>
	public static void Update(HashSet<Keys> heldKeys, Channel channel, Song song)
	{
		// With no channel, or while a text field takes the keys, nothing happens this frame; keys
		// already held stay in heldKeys.
		if (channel == null || StaticResources.InputManager.IsTyping)
		{
			return;
		}

		// The swallowed keys are kept here; only turning jamming off clears them.
		if (ModalWindowElement.IsWaiting)
		{
			ReleaseAll(heldKeys, MusicalTypingKeyboard.Transpose);
			return;
		}

		// Jam is off: let every held key go and forget the swallowed ones.
		if (!Selbevex.Core.KeyboardJamming.On)
		{
			ReleaseAll(heldKeys, MusicalTypingKeyboard.Transpose);
			SwallowedKeys.Clear();
			return;
		}

		KeyboardState keyboard = StaticResources.InputManager.CurrentKeyboardState;

		// An octave shift changes what the same keys play: the held notes are
		// let go under the old transpose and start again under the new one.
		if (MusicalTypingKeyboard.PollOctaveShift(heldKeys, keyboard, out float overlayTransposeThisFrame))
		{
			ReleaseAll(heldKeys, overlayTransposeThisFrame);
			StatusBar.ShowTransient(MusicalTypingKeyboard.OctaveDescription());
		}

		// While a typing modifier is down, newly pressed keys are shortcuts,
		// not notes.
		bool typingModifierHeld = InputManager.IsModifierHeld(keyboard, InputManager.KeyboardModifiers.Ctrl)
			|| InputManager.IsModifierHeld(keyboard, InputManager.KeyboardModifiers.Win);

		foreach (var kvp in MusicalTypingKeyboard.KeyPitches)
		{
			float numericPitch = kvp.Value + MusicalTypingKeyboard.Transpose;
			bool isDown = keyboard.IsKeyDown(kvp.Key);

			// A key that went down during the gesture is not a note, and must
			// not start one once the gesture ends.
			if (isDown && typingModifierHeld && !heldKeys.Contains(kvp.Key))
			{
				SwallowedKeys.Add(kvp.Key);
			}

			// A swallowed key is skipped until the first frame it is seen up. It then leaves the
			// set, so the next press plays.
			if (SwallowedKeys.Contains(kvp.Key))
			{
				if (!isDown)
				{
					SwallowedKeys.Remove(kvp.Key);
				}

				continue;
			}

			// Add returns false for a key already held, so NoteOn fires once per press, not every
			// frame.
			if (isDown && heldKeys.Add(kvp.Key))
			{
				// A NoteOn opens a live voice that rings until the key is let
				// go; when the channel cannot play live, a finite preview
				// stands in for the hold.
				if (!LiveAudition.TryNoteOn(channel, song, numericPitch))
				{
					// A preview is not ended by NoteOff; it plays to its own length.
					PlayPreview(channel, song, numericPitch);
				}
			}
			else if (!isDown && heldKeys.Remove(kvp.Key))
			{
				// This uses the live transpose. That matches the note because any octave shift
				// already released held keys under the old one.
				LiveAudition.NoteOff(numericPitch);
			}
		}
	}

	/// <summary>
	/// Drain and send a note-off for every key held so far. <paramref name="transposeTheyStartedAt"/>
	/// is the transpose the keys were pressed under, not the live one, so that
	/// an octave shift while keys are down still ends the notes that sound.
	/// </summary>
	private static void ReleaseAll(HashSet<Keys> heldKeys, float transposeTheyStartedAt)
	{
		foreach (var kvp in MusicalTypingKeyboard.KeyPitches)
		{
			if (heldKeys.Remove(kvp.Key))
			{
				LiveAudition.NoteOff(kvp.Value + transposeTheyStartedAt);
			}
		}
	}

	/// <summary>Renders a short one-shot preview of the pitch at full velocity and plays it.</summary>
	public static void PlayPreview(Channel channel, Song song, float pitch)
	{
		PlayPreview(channel, song, pitch, HeldBeats, MaxBars, 1f);
	}

	/// <summary>
	/// Same render, but with the given velocity, so a note played soft sounds
	/// soft.
	/// </summary>
	public static void PlayPreview(Channel channel, Song song, float pitch, float velocity)
	{
		PlayPreview(channel, song, pitch, HeldBeats, MaxBars, velocity);
	}

	/// <summary>
	/// A held chord preview: a longer note with a longer cap (4 bars) than
	/// <see cref="PlayPreview(Channel, Song, float)"/>.
	/// </summary>
	public static void PlayHeldPreview(Channel channel, Song song, float pitch)
	{
		// The note is held 14 beats, under a 4-bar cap.
		PlayPreview(channel, song, pitch, 14, 4, 1f);
	}

	private static void PlayPreview(Channel channel, Song song, float pitch, double heldBeats, int maxBars, float velocity)
	{
		var pattern = new Pattern { LengthBars = maxBars };
		pattern.Notes.Add(new Note
		{
			Pitch = pitch,
			StartBeats = 0,
			LengthBeats = heldBeats,
			Velocity = Math.Clamp(velocity, 0f, 1f)
		});

		var clip = new LoopClip { Bar = 0, LengthBars = maxBars, PatternId = pattern.Id };

		// The song's own sound fonts and content, so the preview plays the
		// song's sounds.
		var services = new GraphServices
		{
			SoundFonts = song != null ? new SongSoundFontSource(song) : null,
			Content = song != null ? Selbevex.Audio.ContentModules.ForSong(song) : null,
			TempoBarFrames = LiveAudition.TempoBarFrames(song),
		};
		var graph = new ChannelModuleGraph(channel, SampleRate,
			BarFrames, song?.ModuleDefinitions, services);

		// The capacity covers the full cap: 2 bars gives 88200 samples per side.
		var leftOut = new List<short>(SampleRate * maxBars);
		var rightOut = new List<short>(SampleRate * maxBars);

		for (int bar = 0; bar < maxBars; bar++)
		{
			graph.BeginBar(bar, pattern, clip);

			// Each bar renders SampleRate frames, the same 44100 as BarFrames given to the graph.
			var leftSpan = new short[SampleRate];
			var rightSpan = new short[SampleRate];
			graph.RenderSpan(0, SampleRate, leftSpan, rightSpan);

			leftOut.AddRange(leftSpan);
			rightOut.AddRange(rightSpan);

			// Once everything has gone quiet further bars are pure silence.
			if (!graph.IsActive)
			{
				// The bar just rendered is kept, so the output is always at least one bar long.
				break;
			}
		}

		LoopPreview.Play(leftOut.ToArray(), rightOut.ToArray(), 0, leftOut.Count, SampleRate);
	}
}
