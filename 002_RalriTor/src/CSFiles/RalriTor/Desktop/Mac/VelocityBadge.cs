using Microsoft.Xna.Framework;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.TraitValues;
using static GustUI.UIFont;
using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// A small grey box shown beside the pointer while a note is dragging vertically — the note's
/// new velocity. Light text on a grey backing, in a pane of its own high in the depth order so
/// nothing in the note grid can cover it.
/// </summary>
internal sealed class VelocityBadge
{
	private const int Width = 48;
	private const int Height = 22;
	private const int Depth = 600000;

	private readonly WindowElement window;
	private readonly string name;
	private GustUI.Elements.FilledRectangleElement? box;
	private TextElement? text;
	private string shown = "";

	public VelocityBadge(WindowElement window, string name)
	{
		this.window = window;
		this.name = name;
	}

	/// <summary>
	/// Show the label for <paramref name="velocity"/> just above-right of the pointer.
	/// <paramref name="globalPointer"/> is in screen coordinates.
	/// </summary>
	public void Show(Vector2 globalPointer, float velocity)
	{
		// Built on first Show and reused for later drags. It starts hidden so it doesn't appear at
		// 0,0 before being positioned.
		if (box == null)
		{
			box = new GustUI.Elements.FilledRectangleElement(
				0, 0, Width, Height,
				new TVFillSolidColor(() => StaticResources.Theme.SurfaceRaised),
				1, () => StaticResources.Theme.SurfaceBorder);
			// High depth keeps it above the note grid.
			box.Depth = Depth;
			box.Visible = false;
			window.AddChild(box, name);

			text = new TextElement { WordWrap = false };
			text.ElementTrait<GustUI.Traits.FontTrait>().Set(StaticResources.Theme.UiFontSmall);
			text.ElementTrait<GustUI.Traits.ForegroundColorTrait>().Set(new TVColor(() => StaticResources.Theme.BodyText));
			text.ElementTrait<GustUI.Traits.SizeTrait>().Set(new TVVector(Width - 10, Height - 2));
			text.ElementTrait<GustUI.Traits.PositionTrait>().Set(new TVVector(6, 1));
			box.AddChild(text, "value");
		}

		string label = NoteVelocityMath.Label(velocity);
		// The text is only reset when the label changes, not on every pointer move.
		if (label != shown)
		{
			shown = label;
			text!.ElementTrait<GustUI.Traits.TextTrait>().Set(new TVText(label));
		}

		// Window-space, not screen — on macOS the window sits at a screen offset.
		var origin = window.GetActualXnaPosition();
		box.ElementTrait<GustUI.Traits.PositionTrait>()
			.Set(new TVVector(globalPointer.X - origin.X + 14, globalPointer.Y - origin.Y + 16));
		box.Visible = true;
	}

	public void Hide()
	{
		// Hide keeps the elements for the next Show, whereas Remove discards them.
		if (box != null)
			box.Visible = false;
	}

	public void Remove()
	{
		box?.Kill(); // also kills the label child
		box = null;
		text = null;
		// Clearing shown makes the next Show after Remove set the label on the new text element.
		shown = "";
	}
}
