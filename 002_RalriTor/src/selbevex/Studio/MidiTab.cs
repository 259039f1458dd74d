using Selbevex.Core.Midi;
using RalriTor.Audio;
using RalriTor.Data;
using GustUI.Attributes;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// The MIDI tab of Preferences: the master switch, the live device list (one
/// row per input, each with its own switch), the bend range and the learned
/// controllers.
///
/// The tab subscribes to the device and learn events while it is on screen and
/// rebuilds its rows from <see cref="MidiInput.Devices"/>. The light beside
/// each name is lit while that device is sending, read from
/// <see cref="MidiInput.SecondsSinceActivity"/> every frame.
/// </summary>
static class MidiTab
{
	private const float RowGap = 8f;
	private const float RowHeight = 48f;
	private const float Pad = 10f;
	private const float DotSize = 10f;
	private const float ToggleWidth = 48f;
	private const float ToggleHeight = 24f;
	private const float ForgetWidth = 78f;

	/// <summary>Inside this many seconds of a device sending, the light is on.</summary>
	private const double LitSeconds = 0.15;

	private static Color LabelText => StaticResources.Theme.BodyText;
	private static Color DimText => StaticResources.Theme.SecondaryText;

	/// <summary>
	/// The tab's column, filled from the current device list and refilled
	/// whenever the devices or the learned controllers change.
	/// </summary>
	internal static Element Build(WindowElement window, float width)
	{
		var stack = new VerticalStackElement { Spacing = RowGap };
		stack.Set<SizeTrait>(new TVVector(width, 0), nameof(Build));

		// Each Build adds one more pair of handlers. The static events keep them, and the stack
		// they capture, alive until the first event after the stack has lost its parent.
		MidiInput.DevicesChanged += Refresh;
		MidiInput.LearnChanged   += Refresh;

		Fill(stack, width);
		return stack;

		// Refresh is a local function that captures this stack and width, so each built tab has
		// its own delegate, and the -= below removes exactly that one.
		void Refresh()
		{
			// The tab may be gone by now (preferences closed): an event still
			// being fanned out must not rebuild a stack that is not on screen.
			if (stack.Parent == null)
			{
				MidiInput.DevicesChanged -= Refresh;
				MidiInput.LearnChanged   -= Refresh;
				return;
			}

			Fill(stack, width);
		}
	}

	/// <summary>Clear and lay out the tab: the master switch, then one row per device.</summary>
	private static void Fill(VerticalStackElement stack, float width)
	{
		// The children are copied first so the removals don't alter the collection being walked.
		foreach (var child in stack.Children.Items.ToList())
		{
			stack.Children.Remove(child);
		}

		// When MIDI is unsupported, only this hint is shown: there is no switch, no device rows,
		// no bend range and no learned controllers.
		if (!MidiInput.IsSupported)
		{
			stack.AddChild(PreferencesModal.Hint(OperatingSystem.IsBrowser()
					? "This browser has no Web MIDI, so it cannot hear a MIDI keyboard. Chrome, Edge and Firefox can; Safari cannot."
					: "MIDI input is not available on this build yet. It works on Windows, macOS, Linux (ALSA) and in the browser.", width),
				"unsupported");
			return;
		}

		stack.AddChild(PreferencesModal.ToggleRow(
				"Use MIDI input",
				"Plays the selected channel's instrument from a MIDI keyboard — velocity, sustain pedal and pitch bend included — and lets any knob follow a controller (right-click the knob, MIDI learn)." +
					(OperatingSystem.IsBrowser() ? " The browser asks for permission the first time." : ""),
				UserPreferences.MidiEnabled, on => MidiInput.SetEnabled(on), width),
			"enabled");

		// The list is read once so that the summary count and the rows below come from the same
		// list.
		var devices = MidiInput.Devices;

		// The port line: the backend and how many inputs it found.
		stack.AddChild(PreferencesModal.Hint(
			(MidiInput.BackendName ?? "Web MIDI") + " · " +
			(devices.Count == 0
				? "no MIDI inputs found. Plug one in: it appears here by itself."
				: devices.Count + (devices.Count == 1 ? " input" : " inputs") + ". The light blinks when a device sends anything."),
			width), "summary");

		foreach (var device in devices)
		{
			stack.AddChild(DeviceRow(device, width), "device-" + device.Id);
		}

		// The pitch wheel's range, once for every device.
		stack.AddChild(PreferencesModal.NumberRow("Pitch bend range",
			"Semitones the bend wheel moves the pitch at full throw, either way. 2 is the usual; 12 or 24 for dive bombs.",
			UserPreferences.MidiBendRange, 1, 24, MidiInput.SetBendRange, width), "bendRange");

		var mappings = MidiInput.Learned.Mappings;
		stack.AddChild(PreferencesModal.Hint(mappings.Count == 0
			? "No controllers learned. Right-click a knob on a device and choose MIDI learn, then move a knob or slider on your controller."
			: "Learned controllers. A binding belongs to a device in one song, so it only moves something while that song is open.", width),
			"learnSummary");

		foreach (var mapping in mappings)
		{
			// The key is built from the same module-instance and parameter pair that Forget takes.
			stack.AddChild(MappingRow(mapping, width), "map-" + mapping.ModuleInstanceId + "-" + mapping.ParamId);
		}
	}

	/// <summary>One device: the light, the name, what the host says about it, the switch.</summary>
	private static Element DeviceRow(MidiDeviceInfo device, float width)
	{
		var card = Card(width);

		var dot = new DotElement();
		// The light is centred vertically: (48 - 10) / 2 = 19 from the top.
		dot.Set<PositionTrait>(new TVVector(Pad, (RowHeight - DotSize) / 2), nameof(DeviceRow));
		dot.Set<SizeTrait>(new TVVector(DotSize, DotSize), nameof(DeviceRow));
		// The colour is a function evaluated on every draw, so the light follows activity without
		// a rebuild. It stays lit for 0.15 s after the device last sent.
		dot.Set<ForegroundColorTrait>(new TVColor(() =>
			MidiInput.SecondsSinceActivity(device.Id) < LitSeconds
				? StaticResources.Theme.CategoryEffects
				: StaticResources.Theme.SurfaceBorder), nameof(DeviceRow));
		card.AddChild(dot, "light");

		// The text starts at 10 + 10 + 10 = 30. For a width of 400, textW = 400 - 30 - 48 - 20 =
		// 302.
		float textX = Pad + DotSize + Pad;
		float textW = width - textX - ToggleWidth - Pad * 2;

		card.AddChild(Text(device.Name, textX, 4, textW, PreferencesModal.Body, () => LabelText), "name");
		// The status text is computed once, when the row is built. It changes on screen only when
		// Fill runs again.
		card.AddChild(Text(Status(device), textX, RowHeight / 2 + 2, textW, PreferencesModal.Hinted, () => DimText), "status");

		// The per-device switch. The master switch up top gates the lot.
		var toggle = new ToggleSwitchElement { Value = MidiInput.IsDeviceEnabled(device), Enabled = UserPreferences.MidiEnabled };
		toggle.Set<PositionTrait>(new TVVector(width - ToggleWidth - Pad, (RowHeight - ToggleHeight) / 2), nameof(DeviceRow));
		toggle.Set<SizeTrait>(new TVVector(ToggleWidth, ToggleHeight), nameof(DeviceRow));
		toggle.OnValueChanged = on => MidiInput.SetDeviceEnabled(device, on);
		card.AddChild(toggle, "toggle");

		return card;
	}

	/// <summary>What the host says about a device: off, fine, or why it could not be opened.</summary>
	private static string Status(MidiDeviceInfo device)
	{
		// The order matters: master switch, then device switch, then open error, then open state.
		// An error on a device that is switched off is never shown.
		if (!UserPreferences.MidiEnabled)
		{
			return "MIDI input is off";
		}

		if (!MidiInput.IsDeviceEnabled(device))
		{
			return "off";
		}

		string err = MidiInput.OpenError(device);
		if (err != null)
		{
			return "could not open: " + err;
		}

		// A device that is enabled, has no error and is not open yet shows "opening…".
		return MidiInput.IsOpen(device) ? "listening" : "opening…";
	}

	/// <summary>One learned controller, with a way to forget it.</summary>
	private static Element MappingRow(MidiMapping mapping, float width)
	{
		var card = Card(width);

		// Channel -1 gets no suffix. Other channels are stored 0-based and shown 1-based, so 0
		// shows as "channel 1".
		string chan = mapping.Channel == -1 ? "" : $" (channel {mapping.Channel + 1})";

		// The label width leaves room for the button and three pads: width - 78 - 30.
		card.AddChild(Text("CC " + mapping.Controller + chan + " → " + mapping.Label,
			Pad, Pad, width - ForgetWidth - Pad * 3, PreferencesModal.Body, () => LabelText), "label");

		var forget = new BasicButtonElement("Forget", Color.White,
			new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
			new TVVector(width - ForgetWidth - Pad, (RowHeight - ToggleHeight) / 2),
			new TVVector(ForgetWidth, ToggleHeight),
			new TVEvent<ClickEventArgs>(_ => MidiInput.Forget(mapping.ModuleInstanceId, mapping.ParamId)),
			null, null)
		{
			SwallowsPointer = true
		};
		forget.Set<FontTrait>(StaticResources.Theme.UiFontSmall, nameof(MappingRow));
		card.AddChild(forget, "forget");

		return card;
	}

	/// <summary>
	/// The casts truncate, so a width of 400.7 draws a 400-pixel card.
	/// </summary>
	private static FilledRectangleElement Card(float width)
		=> new FilledRectangleElement(0, 0, (int)width, (int)RowHeight,
			new TVFillSolidColor(() => StaticResources.Theme.SurfaceRaised),
			borderThickness: 1, borderColorFunc: () => StaticResources.Theme.SurfaceBorder);

	private static TextElement Text(string text, float x, float y, float width, TVFont font, Func<Color> colour)
	{
		var t = new TextElement { WordWrap = false };
		t.Set<PositionTrait>(new TVVector(x, y), nameof(Text));
		// The height is fixed at 18 and wrapping is off, so a long name stays on one line.
		t.Set<SizeTrait>(new TVVector(width, 18), nameof(Text));
		t.Set<FontTrait>(font, nameof(Text));
		t.Set<ForegroundColorTrait>(new TVColor(colour), nameof(Text));
		t.Set<TextTrait>(new TVText(text), nameof(Text));
		return t;
	}

	/// <summary>
	/// A round light: a filled circle in the foreground colour, as wide as the
	/// smaller side of its size.
	/// </summary>
	[ElementTraits(typeof(PositionTrait), typeof(SizeTrait), typeof(ForegroundColorTrait))]
	private sealed class DotElement : Element
	{
		public override void Draw()
		{
			var position = GetActualXnaPosition();
			var size = ElementTrait<SizeTrait>().Value().AsXna;
			var colour = ElementTrait<ForegroundColorTrait>().Value().AsXna;

			// The circle is centred in its box, with a radius of half the smaller side: a 10×10
			// box gives radius 5.
			StaticResources.DrawManager.DrawFilledCircle(position + size / 2, MathF.Min(size.X, size.Y) / 2, colour);

			base.Draw();
		}
	}
}
