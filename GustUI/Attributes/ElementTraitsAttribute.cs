using GustUI.Traits;

namespace GustUI.Attributes;

/// <summary>
/// Names the traits an element class is made with: each element of the class carries them from
/// the start, so the tree shows them and code may read them before anything sets them.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class ElementTraitsAttribute : Attribute
{
    public ElementTraitsAttribute(params Type[] traits)
        => Traits = (traits ?? Array.Empty<Type>()).Where(t => typeof(Trait).IsAssignableFrom(t) && !t.IsAbstract).ToArray();

    public IReadOnlyList<Type> Traits { get; }
}
