using System;
using System.Collections.Generic;
using System.Linq;

using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;

using Microsoft.Xna.Framework;

using Selbevex.Core;

using RalriTor.Data;

namespace RalriTor;

/// <summary>
/// The New Song dialog. What this builds is a <see cref="NewSongSettings"/>
/// and what this decides is when to show it.
/// </summary>
internal static class NewSongModal
{
	private static readonly DialogSlot Slot = new();

	/// <summary>
	/// Starts a new song, asking for its settings first if that is the
	/// preference, and otherwise starting with what was asked for last time.
	/// <paramref name="onCancelled"/> is run when the dialog is closed rather
	/// than answered, so a caller can put down what it had set aside while the
	/// question was being asked.
	/// </summary>
	internal static void Show(
		WindowElement window,
		Action<NewSongSettings> onAccepted,
		Action onCancelled = null)
	{
		if (window == null || onAccepted == null)
			return;

		// If an earlier dialog is still attached, its title flashes instead of a second dialog
		// opening.
		if (Slot.Open is ModalWindowElement stale && Slot.StillAsking(stale.Parent != null))
		{
			stale.FlashTitle();
			return;
		}

		NewSongSettings defaults = UserPreferences.NewSongDefaults;

		// With the dialog turned off, the saved defaults are used as they are, and onCancelled is
		// never run.
		if (!UserPreferences.NewSongShowDialog)
		{
			onAccepted(defaults);
			return;
		}

		// The rows edit the result of Copy rather than the defaults they started from.
		var pending = defaults.Copy();
		// The signature is kept as text such as "4/4" to match the cycle row's choices, and is
		// split back into numbers only on Create.
		var pendingSignature = $"{pending.BeatsPerBar}/{pending.BeatUnit}";

		var rows = new VerticalStackElement { Spacing = 10f };
		rows.Set<SizeTrait>(new TVVector(PreferencesModal.RowWidth, 0), "Show");
		rows.AddChild(name: "nameRow", element: NameRow(pending.Name, value => pending.Name = value));
		rows.AddChild(name: "bpmRow", element: PreferencesModal.NumberRow(
			"Tempo (BPM)",
			"Beats per minute, counted in quarter notes whatever the time signature is.",
			pending.Bpm, 10, 300, value => pending.Bpm = value));

		// The bar's length and which note gets the beat, as one of the core's
		// own ratios rather than two numbers that could be set apart.
		string[] signatures = SongTiming.Supported
			.Select(s => $"{s.BeatsPerBar}/{s.BeatUnit}")
			.ToArray();

		rows.AddChild(name: "signatureRow", element: PreferencesModal.CycleRow(
			"Time signature",
			"How many beats to a bar, and which note gets the beat.",
			signatures,
			choice => choice,
			pendingSignature, choice => pendingSignature = choice));

		rows.AddChild(name: "timeStretchRow", element: PreferencesModal.ToggleRow(
			"Preserve pitch when the tempo changes",
			"On, loops are time-stretched to the new tempo and keep their key. Off, they are resampled, so speeding the song up raises their pitch.",
			pending.TimeStretch, value => pending.TimeStretch = value));

		ModalWindowElement modal = null;
		// Cancel, the window's own close and Create all check this flag. Whichever comes first
		// wins, so onCancelled never runs after Create or runs twice.
		bool closed = false;

		void Close()
		{
			if (closed)
				return;

			closed = true;
			Slot.Answered(modal);
			modal?.Kill();
			onCancelled?.Invoke();
		}

		var cancel = new BasicButtonElement(
			label: "Cancel",
			labelColor: () => StaticResources.Theme.BodyText,
			states: new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
			location: new TVVector(),
			size: ModalButtons.Footer,
			onclick: new TVEvent<ClickEventArgs>(_ => Close()));
		cancel.Set<FontTrait>(PreferencesModal.Body, "Show");

		var accept = new BasicButtonElement(
			label: "Create",
			labelColor: Color.White,
			states: new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
			location: new TVVector(),
			size: ModalButtons.Footer,
			onclick: new TVEvent<ClickEventArgs>(args =>
			{
				if (closed)
					return;

				closed = true;
				Slot.Answered(modal);
				args.Element.Parent.Parent.Kill();

				// A signature that does not split cleanly leaves pending with the beat values it
				// started with.
				if (TryParseSignature(pendingSignature, out int beats, out int unit))
				{
					pending.BeatsPerBar = beats;
					pending.BeatUnit = unit;
				}

				// The callback is given the Sanitised result, not pending itself.
				onAccepted(pending.Sanitised());
			}));
		accept.Set<FontTrait>(PreferencesModal.Body, "Show");

		modal = new ModalWindowElement(
			title: "New song",
			content: rows,
			closeByButtons: new List<BasicButtonElement> { accept, cancel },
			location: null,
			size: new TVVector(PreferencesModal.RowWidth + 40, rows.GetSize().Y + 120));
		modal.IsModalQuestion = true;
		modal.OnCloseRequested = Close;

		window.AddChild(modal, name: "newSong");
		// The slot is told only once the modal is attached, which matches the Parent check used
		// above.
		Slot.Opened(modal);
	}

	/// <summary>
	/// The song's name: a title, the field it is edited in, and a hint below.
	/// </summary>
	private static Element NameRow(string initialValue, Action<string> onChanged)
	{
		Element row = new FilledRectangleElement(0, 0, (int) PreferencesModal.RowWidth, 0,
			new TVFillSolidColor(Color.Transparent), 0, null);

		var title = new TextElement();
		title.Set<PositionTrait>(new TVVector(), "NameRow");
		// The title takes the row's width less the 220-wide field and a 12-wide gap.
		title.Set<SizeTrait>(new TVVector(PreferencesModal.RowWidth - 220f - 12f, 24f), "NameRow");
		title.Set<FontTrait>(PreferencesModal.Body, "NameRow");
		title.Set<ForegroundColorTrait>(new TVColor(() => StaticResources.Theme.BodyText), "NameRow");
		title.Set<TextTrait>(new TVText("Name"), "NameRow");
		row.AddChild(title, "title");

		var field = new TextFieldElement { Text = initialValue, MaxLength = 64 };
		field.Set<PositionTrait>(new TVVector(PreferencesModal.RowWidth - 220f, -4), "NameRow");
		field.Set<SizeTrait>(new TVVector(220f, 28), "NameRow");
		field.FitText();
		field.OnTextChanged = raw => onChanged(raw);
		row.AddChild(field, "field");

		var hint = PreferencesModal.Hint(
			"What the song is called — it shows in the title bar and in your recent projects.",
			PreferencesModal.RowWidth - 220f - 12f);
		hint.Set<PositionTrait>(new TVVector(0, 28), "NameRow");
		row.AddChild(hint, "hint");

		// The row is the 28-high field line plus however tall the wrapped hint came out.
		row.Set<SizeTrait>(new TVVector(PreferencesModal.RowWidth, 28 + hint.GetSize().Y), "NameRow");
		return row;
	}

	/// <summary>Splits "4/4" into its bar length and beat value.</summary>
	private static bool TryParseSignature(string text, out int beats, out int unit)
	{
		// These values are written first because out parameters must be set. When parsing fails,
		// int.TryParse overwrites them with 0, so only a true result is meaningful. "3/4" gives 3
		// and 4, and "6/8/2" gives false.
		beats = 4;
		unit = 4;

		string[] parts = (text ?? "").Split('/');
		return parts.Length == 2
			&& int.TryParse(parts[0], out beats)
			&& int.TryParse(parts[1], out unit);
	}
}
