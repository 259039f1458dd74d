using GustUI.Traits;
using GustUI.TraitValues;

namespace GustUI.Elements;

/// <summary>
/// The text of one row, tab or heading of an element that draws its own rows: it draws nothing and takes no
/// pointer, so a press on it reaches the menu, but it holds the row's text where a search of the
/// tree by visible text finds it.
/// </summary>
internal sealed class DrawnLabel : Element
{
    public override void Draw() { }

    /// <summary>Gives <paramref name="owner"/> one label per entry of <paramref name="wanted"/>, placed relative to it.</summary>
    public static void Sync(Element owner, List<DrawnLabel> labels, IReadOnlyList<(string Text, RectangleF Area)> wanted)
    {
        while (labels.Count > wanted.Count)
        {
            owner.RemoveChild(labels[^1]);
            labels.RemoveAt(labels.Count - 1);
        }
        while (labels.Count < wanted.Count)
        {
            var label = new DrawnLabel();
            labels.Add(label);
            owner.AddChild(label, "label");
        }
        for (int i = 0; i < wanted.Count; i++)
        {
            var (text, area) = wanted[i];
            if (labels[i].FindTrait<TextTrait>()?.Value()?.Text != text) labels[i].Set<TextTrait>(new TVText(text));
            labels[i].Set<PositionTrait>(new TVVector(area.X, area.Y));
            labels[i].Set<SizeTrait>(new TVVector(area.Width, area.Height));
        }
    }
}
