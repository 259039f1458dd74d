using System;
using System.Collections.Generic;

using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;

using Microsoft.Xna.Framework;

using Selbevex.Core;
using Colour = Microsoft.Xna.Framework.Color;

namespace RalriTor;

/// <summary>
/// Asks how a multi-channel file should be taken in before doing it, because the
/// choice is the user's and not something to guess: one file can be one song of
/// four parts or four tracks that have nothing to do with each other.
/// </summary>
internal static class MidiImportModal
{
	private const float Width = 560;

	private static Colour BodyText => StaticResources.Theme.BodyText;
	private static Colour DimText => StaticResources.Theme.SecondaryText;

	/// <summary>
	/// Shows the two options and calls back with what was chosen, or null when
	/// the window is closed another way, so cancelling never imports anything.
	/// </summary>
	internal static void Show(
		WindowElement window,
		string fileName,
		IReadOnlyList<string> partNames,
		string destination,
		Action<MidiSplit?> onChosen)
	{
		// With no window to show in, the answer is null at once, so the caller still hears back
		// and nothing is imported.
		if (window == null)
		{
			onChosen?.Invoke(null);
			return;
		}

		var body = new VerticalStackElement { Spacing = 8f };
		body.Set<SizeTrait>(new TVVector(Width, 0), "Show");

		// All rows go in before the window is sized, because its height is read from this stack.
		body.AddChild(Text($"Import \"{fileName}\" as patterns", () => BodyText,
			StaticResources.Theme.UiFontSecondary), name: "headline");

		body.AddChild(Text($"It has {partNames.Count} channels: {NameList(partNames)}.", () => BodyText), name: "parts");

		body.AddChild(Text(
			"One pattern for all channels puts every note in a single pattern. " +
			"One pattern for each channel gives every channel its own, all the same length so they line up when placed together.",
			() => BodyText), name: "body");

		body.AddChild(Spacer(4), name: "gap");

		body.AddChild(Text($"They go into {destination}. Tempo, controllers and pitch bend are not imported.",
			() => DimText), name: "hint");

		var buttons = new List<BasicButtonElement>
		{
			Button("One pattern", StaticResources.Theme.PositiveButtonStates, MidiSplit.Off,
				onChosen),
			Button("One per channel", StaticResources.Theme.NeutralButtonStates, MidiSplit.PerPart,
				onChosen),
			Button("Cancel", StaticResources.Theme.NeutralButtonStates, null, onChosen)
		};

		var modal = new ModalWindowElement(
			title: "Import MIDI",
			content: body,
			closeByButtons: buttons,
			location: null,
			size: new TVVector(600, body.GetSize().Y + 130));
		modal.IsModalQuestion = true;
		modal.OnCloseRequested = () =>
		{
			// Closing by any means other than a button reports null, which means nothing is
			// imported.
			modal.Kill();

			onChosen?.Invoke(null);
		};

		window.AddChild(modal, name: "midiImport");
	}

	private static string NameList(IReadOnlyList<string> names)
	{
		// No names give an empty string, and one name is returned as it stands.
		if (names.Count == 0)
			return "";

		if (names.Count == 1)
			return names[0];

		// Nine channels listed out run a line off the dialog, which is a worse
		// outcome than naming six of them.
		const int shown = 6;

		// With nine names this gives "a, b, c, d, e, f and 3 more".
		if (names.Count > shown)
		{
			var first = new List<string>();

			for (int i = 0; i < shown; i++)
				first.Add(names[i]);

			return $"{string.Join(", ", first)} and {names.Count - shown} more";
		}

		var head = new List<string>();

		// Every name but the last goes before the "and", with no comma before it: three names give
		// "a, b and c".
		for (int i = 0; i < names.Count - 1; i++)
			head.Add(names[i]);

		return $"{string.Join(", ", head)} and {names[names.Count - 1]}";
	}

	private static BasicButtonElement Button(string label, ButtonStates states, MidiSplit? choice,
		Action<MidiSplit?> onChosen)
	{
		var button = new BasicButtonElement(
			label: label,
			labelColor: Color.White,
			states: new TVSmartFill { States = states },
			location: new TVVector(),
			size: choice == null ? ModalButtons.Footer : ModalButtons.Wide,
			onclick: new TVEvent<ClickEventArgs>(args =>
			{
				// The dialog is taken down before the choice is reported, so anything the callback
				// opens is not drawn under it.
				args.Element.Parent.Parent.Kill();

				onChosen?.Invoke(choice);
			}));

		button.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Button");

		return button;
	}

	private static TextElement Text(string text, Func<Colour> colour, TVFont font = null)
	{
		var element = new TextElement { WordWrap = true };
		element.Set<SizeTrait>(new TVVector(Width, 20), "Text");
		element.Set<FontTrait>(font ?? StaticResources.Theme.UiFontSmall, "Text");
		element.Set<ForegroundColorTrait>(new TVColor(colour), "Text");
		element.Set<TextTrait>(new TVText(text ?? ""), "Text");

		// A wrapped paragraph is taller than one line and the stack measures it
		// before it is drawn, so the height has to be worked out here.
		element.Set<SizeTrait>(new TVVector(Width, element.CalculatedSize().Y), "Text");

		return element;
	}

	private static Element Spacer(int height) => new FilledRectangleElement(
		0, 0, 560, height, new TVFillSolidColor(Color.Transparent), 0);
}
