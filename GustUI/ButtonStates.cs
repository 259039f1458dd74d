using GustUI.TraitValues;

namespace GustUI;

/// <summary>The fills a button wears at rest, under the pointer and while pressed.</summary>
public sealed class ButtonStates
{
    public TVFill NormalFill { get; set; }
    public TVFill HoveredFill { get; set; }
    public TVFill PressedFill { get; set; }
}
