using System;

using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;

using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// The dialogs for getting an answer out of the user: a line of text, a
/// yes-or-no question, or a message with only an OK.
/// </summary>
internal static class PromptModal
{
	private const float Width = 460f;
	private const float Pad = 4f;

	/// <summary>The prompt that is up, replaced rather than stacked if another is asked for.</summary>
	private static ModalWindowElement live;

	/// <summary>The message that is up, given the same treatment as <see cref="live"/>.</summary>
	private static ModalWindowElement told;

	private static Color BodyText => StaticResources.Theme.BodyText;

	private static Color DimText => Color.Lerp(
		StaticResources.Theme.SurfacePanel, StaticResources.Theme.BodyText, .62f);

	/// <summary>
	/// Asks for a single line of text, running <paramref name="onConfirm"/> with
	/// it trimmed unless it is empty.
	/// </summary>
	internal static void AskText(
		WindowElement window,
		string title,
		string label,
		string initialText,
		string confirmLabel,
		Action<string> onConfirm)
	{
		if (window == null)
			return;

		const float height = 76;
		const float body = 30; // the field sits below the label

		var panel = new FilledRectangleElement(0, 0, (int) Width, (int) height,
			new TVFillSolidColor(Color.Transparent), 0, null);

		panel.AddChild(Text(label, () => DimText, 0), "label");

		var field = new TextFieldElement { MaxLength = 200, Text = initialText ?? "" };
		// With body at 30, the field's top is at 26.
		field.Set<PositionTrait>(new TVVector(Pad, body - 4), "AskText");
		field.Set<SizeTrait>(new TVVector(Width - Pad * 2, 30), "AskText");
		field.FitText();
		panel.AddChild(field, "field");

		var confirm = new BasicButtonElement(
			label: confirmLabel,
			labelColor: Color.White,
			states: new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
			location: new TVVector(),
			size: ModalButtons.Footer,
			onclick: new TVEvent<ClickEventArgs>(_ =>
			{
				string answer = field.Text?.Trim();

				// A blank or whitespace-only answer leaves the prompt up and calls nothing.
				if (string.IsNullOrEmpty(answer))
					return;

				// The prompt is closed before the callback runs. Close kills whatever live holds,
				// so calling it afterwards would kill a prompt that onConfirm had just opened.
				Close();
				onConfirm?.Invoke(answer);
			}));
		confirm.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "AskText");

		// Focus is given only after the field is in the window.
		Show(window, title, panel, 180, confirm);

		// The user opens this to type, so leaving them to click in first is one
		// more step for nothing.
		StaticResources.InputManager?.SetFocus(field);
		field.SelectAll();
	}

	/// <summary>
	/// Asks a yes-or-no question, running <paramref name="onConfirm"/> only if the
	/// user agrees. <paramref name="destructive"/> paints the confirming button
	/// red, which is what an action they cannot take back is owed.
	/// </summary>
	internal static void AskConfirm(
		WindowElement window,
		string title,
		string message,
		string confirmLabel,
		Action onConfirm,
		bool destructive = true)
	{
		if (window == null)
			return;

		const float height = 60;

		var panel = new FilledRectangleElement(0, 0, (int) Width, (int) height,
			new TVFillSolidColor(Color.Transparent), 0, null);

		var text = Text(message, () => BodyText, 0, wrap: true);
		panel.AddChild(text, "message");

		// The wrapped message is measured first. The panel is that height plus 12, and the window
		// is that height plus 160.
		float lifted = text.CalculatedSize().Y;
		text.Set<SizeTrait>(new TVVector(Width - Pad * 2, lifted), "AskConfirm");
		panel.Set<SizeTrait>(new TVVector(Width, lifted + Pad * 3), "AskConfirm");

		var confirm = new BasicButtonElement(
			label: confirmLabel,
			labelColor: Color.White,
			states: new TVSmartFill {
				States = destructive
					? StaticResources.Theme.NegativeButtonStates
					: StaticResources.Theme.PositiveButtonStates
			},
			location: new TVVector(),
			size: destructive || (confirmLabel?.Length ?? 0) <= 12
				? ModalButtons.Footer
				: ModalButtons.Wide,
			onclick: new TVEvent<ClickEventArgs>(_ =>
			{
				// Closed before the callback runs for the same reason as in AskText.
				Close();
				onConfirm?.Invoke();
			}));
		confirm.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "AskConfirm");

		Show(window, title, panel, 160 + lifted, confirm);
	}

	/// <summary>
	/// A neutral message with only an OK, shown over whatever is up.
	/// </summary>
	internal static void Tell(WindowElement window, string title, string message)
	{
		if (window == null)
			return;

		const float height = 60;

		var panel = new FilledRectangleElement(0, 0, (int) Width, (int) height,
			new TVFillSolidColor(Color.Transparent), 0, null);

		var text = Text(message, () => BodyText, 0, wrap: true);
		panel.AddChild(text, "message");

		float lifted = text.CalculatedSize().Y;
		text.Set<SizeTrait>(new TVVector(Width - Pad * 2, lifted), "Tell");
		panel.Set<SizeTrait>(new TVVector(Width, lifted + Pad * 3), "Tell");

		ModalWindowElement modal = null;

		var ok = new BasicButtonElement(
			label: "OK",
			labelColor: Color.White,
			states: new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
			location: new TVVector(),
			size: ModalButtons.Footer,
			onclick: new TVEvent<ClickEventArgs>(_ =>
			{
				modal?.Kill();

				// The reference is cleared only if it still points at this window. A later Tell
				// may have replaced it, and that newer reference has to stay.
				if (ReferenceEquals(told, modal))
					told = null;
			}));
		ok.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Tell");

		// A repeated alarm replaces its window rather than stacking another
		// behind it, the same rule the messages have.
		told?.Kill();

		modal = new ModalWindowElement(
			title: title,
			content: panel,
			closeByButtons: new() { ok },
			location: null,
			size: new TVVector(500, 160 + lifted));
		modal.IsModalQuestion = true;
		// dismiss is a local function declared further down, which C# allows.
		modal.OnCloseRequested = dismiss;

		told = modal;

		window.AddChild(modal, name: "tell");

		void dismiss()
		{
			modal?.Kill();

			if (ReferenceEquals(told, modal))
				told = null;
		}
	}

	private static void Show(
		WindowElement window, string title, Element body, float height, BasicButtonElement confirm)
	{
		// One prompt at a time. Raising it again while one is up would otherwise
		// leave two stacked.
		var cancel = new BasicButtonElement(
			label: "Cancel",
			labelColor: () => StaticResources.Theme.BodyText,
			states: new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
			location: new TVVector(),
			size: ModalButtons.Footer,
			onclick: new TVEvent<ClickEventArgs>(_ => Close()));
		cancel.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Show");

		Close();

		live = new ModalWindowElement(
			title: title,
			content: body,
			closeByButtons: new() { confirm, cancel },
			location: null,
			size: new TVVector(500, height));
		live.IsModalQuestion = true;
		live.OnCloseRequested = Close;

		window.AddChild(live, name: "prompt");
	}

	/// <summary>
	/// Close is safe to call with nothing up. It removes only the prompt, never a message shown by
	/// Tell.
	/// </summary>
	internal static void Close()
	{
		live?.Kill();
		live = null;
	}

	private static TextElement Text(string content, Func<Color> colour, float y, bool wrap = false)
	{
		var text = new TextElement { WordWrap = wrap };
		// The height is fixed at 20 here, so callers that wrap the text set the real height after
		// measuring it.
		text.Set<PositionTrait>(new TVVector(Pad, y), "Text");
		text.Set<SizeTrait>(new TVVector(Width - Pad * 2, 20), "Text");
		text.Set<FontTrait>(StaticResources.Theme.UiFontSmall, "Text");
		text.Set<ForegroundColorTrait>(new TVColor(colour), "Text");
		text.Set<TextTrait>(new TVText(content ?? ""), "Text");
		return text;
	}
}
