using GustUI.Elements;
using GustUI.TraitValues;

namespace GustUI.Traits;

/// <summary>One aspect of an element — where it is, how big, what it says, what a click does.</summary>
public abstract class Trait
{
    /// <summary>The element that carries the trait.</summary>
    public Element Owner { get; internal set; }

    /// <summary>The value as its base type, null when nothing has been set.</summary>
    public abstract TraitValue Untyped { get; }

    /// <summary>Sets the value from its base type; a value of the wrong kind throws.</summary>
    public abstract void SetValue(TraitValue value);

    /// <summary>Raised after the trait takes a new value.</summary>
    public event EventHandler ValueChangedEventHandler;

    protected void RaiseValueChanged() => ValueChangedEventHandler?.Invoke(this, EventArgs.Empty);
}

/// <summary>A trait holding one kind of value.</summary>
public abstract class Trait<T> : Trait where T : TraitValue
{
    private T value;

    public override TraitValue Untyped => value;

    public bool HasValue => value != null;

    public void Set(T newValue)
    {
        value = newValue;
        Owner?.TraitChanged(this);
        RaiseValueChanged();
    }

    /// <summary>The value, or the trait's default when nothing has been set.</summary>
    public T Value() => value ?? Default;

    protected virtual T Default => null;

    public override void SetValue(TraitValue newValue)
    {
        if (newValue is not T typed)
            throw new ArgumentException($"{GetType().Name} takes a {typeof(T).Name}, not {newValue?.GetType().Name ?? "null"}");
        Set(typed);
    }
}

public sealed class PositionTrait : Trait<TVVector>
{
    public PositionTrait() { }
    public PositionTrait(float x, float y) => Set(new TVVector(x, y));
    public PositionTrait(TVVector position) => Set(position);

    protected override TVVector Default => new(0, 0);
}

public sealed class SizeTrait : Trait<TVVector>
{
    public SizeTrait() { }
    public SizeTrait(float width, float height) => Set(new TVVector(width, height));
    public SizeTrait(TVVector size) => Set(size);

    protected override TVVector Default => new(0, 0);
}

public sealed class TextTrait : Trait<TVText>
{
    public TextTrait() { }
    public TextTrait(string text) => Set(new TVText(text));

    protected override TVText Default => new("");
}

public sealed class FontTrait : Trait<TVFont>
{
    public FontTrait() { }
    public FontTrait(TVFont font) => Set(font);
}

public sealed class ForegroundColorTrait : Trait<TVColor>
{
    public ForegroundColorTrait() { }
    public ForegroundColorTrait(TVColor colour) => Set(colour);
    public ForegroundColorTrait(Func<Microsoft.Xna.Framework.Color> colour) => Set(new TVColor(colour));
    public ForegroundColorTrait(Microsoft.Xna.Framework.Color colour) => Set(new TVColor(colour));
}

public sealed class BackgroundFillTrait : Trait<TVFill>
{
}

public sealed class HorizontalAlignmentTrait : Trait<TVHorizontalAlignment>
{
    protected override TVHorizontalAlignment Default => new() { Alignment = HorizontalAlignment.Left };
}

public sealed class VerticalAlignmentTrait : Trait<TVVerticalAlignment>
{
    protected override TVVerticalAlignment Default => new() { Alignment = VerticalAlignment.Top };
}

/// <summary>A trait that runs a handler when its event happens.</summary>
public abstract class EventTrait<TArgs> : Trait<TVEvent<TArgs>>
{
    public void Fire(TArgs args) => Value()?.Invoke(args);
}

/// <summary>The left button went down over the element.</summary>
public sealed class OnMousePress : EventTrait<ClickEventArgs> { }

/// <summary>The left button came up after a press on the element.</summary>
public sealed class OnMouseRelease : EventTrait<ClickEventArgs> { }

/// <summary>Every frame the left button stays down after a press on the element.</summary>
public sealed class OnMouseButtonHeldDown : EventTrait<ClickEventArgs> { }

/// <summary>The pointer came onto the element.</summary>
public sealed class OnEnterTrait : EventTrait<ClickEventArgs> { }

/// <summary>The pointer left the element.</summary>
public sealed class OnExitTrait : EventTrait<ClickEventArgs> { }

/// <summary>The left button went down twice in quick succession on the element.</summary>
public sealed class OnDoubleClickTrait : EventTrait<ClickEventArgs> { }

/// <summary>A right click (press then release) on the element.</summary>
public sealed class OnRightClickTrait : EventTrait<ClickEventArgs> { }

/// <summary>The right button went down over the element.</summary>
public sealed class OnRightMousePress : EventTrait<ClickEventArgs> { }

/// <summary>The right button came up after a press on the element.</summary>
public sealed class OnRightMouseRelease : EventTrait<ClickEventArgs> { }

/// <summary>Every frame the right button stays down after a press on the element.</summary>
public sealed class OnRightMouseHeldDown : EventTrait<ClickEventArgs> { }

/// <summary>The middle button went down over the element.</summary>
public sealed class OnMiddleMousePress : EventTrait<ClickEventArgs> { }

/// <summary>Every frame the middle button stays down after a press on the element.</summary>
public sealed class OnMiddleMouseHeldDown : EventTrait<ClickEventArgs> { }

/// <summary>Every frame the pointer moves over the element (or hovers it, held still).</summary>
public sealed class OnHoverTrait : EventTrait<ClickEventArgs> { }

/// <summary>A drag the element held was cut short: the window lost focus, or the element left the tree.</summary>
public sealed class OnPointerCaptureCancelled : EventTrait<ClickEventArgs> { }

/// <summary>The wheel turned over the element.</summary>
public sealed class OnScrollWheelChanged : EventTrait<ScrollEventArgs> { }

/// <summary>The name of the pointer shape shown while over the element (see <see cref="Managers.CursorManager"/>).</summary>
public sealed class CursorTrait : Trait<TVText> { }

/// <summary>What files dropped on the element are taken, and what is done with them.</summary>
public sealed class FileDropTrait : Trait<TVFileDrop> { }

/// <summary>The colour of the element's border.</summary>
public sealed class BorderFillTrait : Trait<TVBorderFill> { }

/// <summary>How thick the element's border is, in pixels; 0 for none.</summary>
public sealed class BorderSizeTrait : Trait<TVInt> { }

/// <summary>Setting an event trait straight from a handler.</summary>
public static class EventTraitExtensions
{
    public static void Set<TArgs>(this EventTrait<TArgs> trait, Action<TArgs> handler) => trait.Set(new TVEvent<TArgs>(handler));
}
