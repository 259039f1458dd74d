using GustUI.Managers;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>
/// A node of the UI tree. Its place and size are traits, relative to its parent; it draws
/// itself, then its children in depth order.
/// </summary>
public class Element
{
    private readonly List<Element> children = new();
    private readonly Dictionary<Type, Trait> traits = new();

    /// <summary>The element holding this one, null for the root or once killed.</summary>
    public Element Parent { get; private set; }

    /// <summary>The children, in the order they were added.</summary>
    public ElementChildren Children { get; }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, Type[]> declaredTraits = new();

    public Element()
    {
        Children = new ElementChildren(this, children);
        // The traits the class says it is made with (see ElementTraitsAttribute).
        foreach (var kind in declaredTraits.GetOrAdd(GetType(), t =>
                     t.GetCustomAttributes(typeof(Attributes.ElementTraitsAttribute), true)
                      .Cast<Attributes.ElementTraitsAttribute>().SelectMany(a => a.Traits).Distinct().ToArray()))
        {
            if (traits.ContainsKey(kind) || Activator.CreateInstance(kind) is not Trait trait) continue;
            trait.Owner = this;
            traits[kind] = trait;
        }
    }

    /// <summary>The name it was added under, which the control API's tree and lookups show.</summary>
    public string ElementName { get; set; } = "";

    /// <summary>Order among siblings: a higher depth draws later, on top, and is hit first.</summary>
    public int Depth { get; set; }

    public bool Visible { get; set; } = true;

    /// <summary>0 to 1, multiplied down the tree.</summary>
    public float Opacity { get; set; } = 1f;

    /// <summary>Whether children are cut to this element's bounds.</summary>
    public bool ClipChildren { get; set; }

    /// <summary>Whether the pointer stops here even with no handler of its own.</summary>
    public bool SwallowsPointer { get; set; }

    /// <summary>Window furniture (title bars, frames) rather than content.</summary>
    public bool IsChrome { get; set; }

    /// <summary>Whether <see cref="Kill"/> has run.</summary>
    public bool IsKilled { get; private set; }

    /// <summary>Every trait the element carries, by its kind.</summary>
    public IReadOnlyDictionary<Type, Trait> AllTraits => traits;

    // ---- traits ----

    /// <summary>The trait of this kind, added the first time it is asked for.</summary>
    public T ElementTrait<T>() where T : Trait, new()
    {
        if (traits.TryGetValue(typeof(T), out var trait))
            return (T)trait;
        var created = new T { Owner = this };
        traits[typeof(T)] = created;
        return created;
    }

    public T AddTrait<T>() where T : Trait, new() => ElementTrait<T>();

    public bool HasTrait<T>() where T : Trait => traits.ContainsKey(typeof(T));

    /// <summary>The trait of this kind if it has one, without adding it.</summary>
    public T FindTrait<T>() where T : Trait => traits.TryGetValue(typeof(T), out var t) ? (T)t : null;

    /// <summary>Sets a trait's value; <paramref name="context"/> names the caller for diagnostics.</summary>
    public void Set<T>(TraitValue value, string context = null) where T : Trait, new()
        => ElementTrait<T>().SetValue(value);

    /// <summary>Takes <paramref name="trait"/>'s value into the element's trait of that kind.</summary>
    public void Set(Trait trait, string context = null)
    {
        if (trait == null) return;
        if (traits.TryGetValue(trait.GetType(), out var existing))
        {
            if (trait.Untyped != null) existing.SetValue(trait.Untyped);
            return;
        }
        trait.Owner = this;
        traits[trait.GetType()] = trait;
        TraitChanged(trait);
    }

    /// <summary>Sets the size.</summary>
    public void Set(TVVector size, string context = null) => Set<SizeTrait>(size, context);
    public void Set(TVFill fill, string context = null) => Set<BackgroundFillTrait>(fill, context);
    public void Set(TVFont font, string context = null) => Set<FontTrait>(font, context);
    public void Set(TVColor colour, string context = null) => Set<ForegroundColorTrait>(colour, context);
    public void Set(TVText text, string context = null) => Set<TextTrait>(text, context);
    public void Set(TVHorizontalAlignment alignment, string context = null) => Set<HorizontalAlignmentTrait>(alignment, context);

    /// <summary>Called when one of this element's traits takes a new value.</summary>
    protected internal virtual void TraitChanged(Trait trait)
    {
    }

    // ---- the tree ----

    public virtual void AddChild(Element element, string name = null)
    {
        if (element == null) return;
        if (element.Parent?.children.Remove(element) == true) element.Parent.Children.Changed();
        element.Parent = this;
        element.IsKilled = false;
        if (name != null) element.ElementName = name;
        children.Add(element);
        Children.Changed();
        ChildrenChanged();
    }

    public void RemoveChild(Element child)
    {
        if (child != null && children.Remove(child))
        {
            Children.Changed();
            child.Parent = null;
            child.Detached();
            ChildrenChanged();
        }
    }

    public virtual void ClearChildren()
    {
        foreach (var child in children.ToArray())
        {
            child.Parent = null;
            child.Detached();
        }
        children.Clear();
        Children.Changed();
        ChildrenChanged();
    }

    /// <summary>Takes the element out of the tree for good.</summary>
    public virtual void Kill()
    {
        IsKilled = true;
        var parent = Parent;
        if (parent != null)
        {
            parent.children.Remove(this);
            parent.Children.Changed();
            Parent = null;
            parent.ChildrenChanged();
        }
        Detached();
    }

    /// <summary>Called when the element (or an ancestor) leaves the tree.</summary>
    protected virtual void Detached()
    {
        StaticResources.InputManager?.Forget(this);
        foreach (var child in children)
            child.Detached();
    }

    /// <summary>Called after a child is added or removed.</summary>
    protected virtual void ChildrenChanged()
    {
    }

    /// <summary>Whether <paramref name="ancestor"/> holds this element, at any depth.</summary>
    public bool IsInside(Element ancestor)
    {
        for (var e = this; e != null; e = e.Parent)
            if (ReferenceEquals(e, ancestor)) return true;
        return false;
    }

    /// <summary>The root this element hangs from.</summary>
    public Element Root
    {
        get
        {
            var e = this;
            while (e.Parent != null) e = e.Parent;
            return e;
        }
    }

    /// <summary>Children in draw order: by depth, then by when they were added.</summary>
    public List<Element> ChildrenInDrawOrder()
    {
        var ordered = new List<Element>(children);
        if (ordered.Count > 1)
        {
            var index = new Dictionary<Element, int>(ReferenceEqualityComparer.Instance);
            for (int i = 0; i < children.Count; i++) index[children[i]] = i;
            ordered.Sort((a, b) => a.Depth != b.Depth ? a.Depth.CompareTo(b.Depth) : index[a].CompareTo(index[b]));
        }
        return ordered;
    }

    // ---- geometry ----

    /// <summary>The size, from the size trait unless the element works it out.</summary>
    public virtual TVVector GetSize()
    {
        var size = FindTrait<SizeTrait>();
        return size == null ? new TVVector(0, 0) : size.Value();
    }

    /// <summary>The position relative to the parent.</summary>
    public virtual TVVector GetRelativePosition()
    {
        var position = FindTrait<PositionTrait>();
        return position == null ? new TVVector(0, 0) : position.Value();
    }

    /// <summary>Places the element; returns it, so a placement can sit inside an expression.</summary>
    public Element SetPosition(float x, float y)
    {
        Set<PositionTrait>(new TVVector(x, y));
        return this;
    }

    /// <summary>Where this element puts its children's origin, relative to its own; scrolling moves it.</summary>
    public virtual Vector2 ChildOrigin => Vector2.Zero;

    /// <summary>The top-left corner in window coordinates.</summary>
    public Vector2 GetActualXnaPosition()
    {
        Vector2 position = GetRelativePosition().AsXna;
        for (var parent = Parent; parent != null; parent = parent.Parent)
            position += parent.GetRelativePosition().AsXna + parent.ChildOrigin;
        return position;
    }

    public TVVector GetActualPosition() => new(GetActualXnaPosition());

    /// <summary>The bounds in window coordinates.</summary>
    public RectangleF Bounds
    {
        get
        {
            var p = GetActualXnaPosition();
            var s = GetSize();
            return new RectangleF(p.X, p.Y, s.X, s.Y);
        }
    }

    /// <summary>Whether the window point <paramref name="point"/> lands on this element.</summary>
    public virtual bool Contains(Vector2 point) => Bounds.Contains(point);

    /// <summary>Whether the element and every ancestor is shown.</summary>
    public bool IsShown
    {
        get
        {
            for (var e = this; e != null; e = e.Parent)
                if (!e.Visible) return false;
            return true;
        }
    }

    // ---- pointer ----

    /// <summary>Keeps the pointer's events coming here until the button comes up, wherever it goes.</summary>
    public void CapturePointer() => StaticResources.InputManager?.Capture(this);

    /// <summary>The same as <see cref="CapturePointer"/>, for a drag made with the right button.</summary>
    public void CaptureRightPointer() => StaticResources.InputManager?.Capture(this);

    /// <summary>The same as <see cref="CapturePointer"/>, for a drag made with the middle button.</summary>
    public void CaptureMiddlePointer() => StaticResources.InputManager?.Capture(this);

    /// <summary>Lets go of a capture this element holds.</summary>
    public void ReleasePointer() => StaticResources.InputManager?.ReleaseCapture(this);

    /// <summary>Whether the pointer is over this element now.</summary>
    public bool IsHovered => StaticResources.InputManager?.IsHovered(this) ?? false;

    /// <summary>Whether a press that started on this element is held now.</summary>
    public bool IsPressed => StaticResources.InputManager?.IsPressed(this) ?? false;

    /// <summary>Whether the pointer stops at this element.</summary>
    public virtual bool TakesPointer =>
        SwallowsPointer
        || HasTrait<OnMousePress>() || HasTrait<OnMouseRelease>() || HasTrait<OnMouseButtonHeldDown>()
        || HasTrait<OnEnterTrait>() || HasTrait<OnExitTrait>() || HasTrait<OnHoverTrait>()
        || HasTrait<OnDoubleClickTrait>() || HasTrait<OnRightClickTrait>()
        || HasTrait<OnRightMousePress>() || HasTrait<OnRightMouseRelease>() || HasTrait<OnRightMouseHeldDown>()
        || HasTrait<OnMiddleMousePress>() || HasTrait<OnMiddleMouseHeldDown>()
        || HasTrait<OnScrollWheelChanged>() || HasTrait<CursorTrait>() || HasTrait<FileDropTrait>();

    // ---- frame ----

    /// <summary>Once a frame, before drawing.</summary>
    public virtual void Update(Element parent = null)
    {
        foreach (var child in Children.Items)
            if (!child.IsKilled && ReferenceEquals(child.Parent, this))
                child.Update(this);
    }

    /// <summary>Draws the element if shown, at its opacity: the entry point a parent calls.</summary>
    public void Render()
    {
        if (!Visible || Opacity <= 0f) return;
        var draw = StaticResources.DrawManager;
        draw.PushOpacity(Opacity);
        try
        {
            Draw();
            if (StaticResources.DebugMode == DebugMode.Bounds) draw.DrawRectangleOutline(Bounds, 1, Microsoft.Xna.Framework.Color.Magenta * 0.6f);
        }
        finally { draw.PopOpacity(); }
    }

    /// <summary>Draws this element's own look, then its children.</summary>
    public virtual void Draw()
    {
        DrawChildren();
    }

    protected void DrawChildren()
    {
        if (children.Count == 0) return;
        var draw = StaticResources.DrawManager;
        bool clip = ClipChildren;
        if (clip) draw.PushClip(Bounds);
        try
        {
            foreach (var child in ChildrenInDrawOrder())
                child.Render();
        }
        finally
        {
            if (clip) draw.PopClip();
        }
    }

    public override string ToString() => $"{GetType().Name} '{ElementName}'";
}

/// <summary>Adding a child under a key (its name).</summary>
public static class ElementKeyExtensions
{
    public static void AddChild(this Element parent, Element element, string key) => parent.AddChild(element, name: key);
}

/// <summary>An element's children: the list, a lookup by name, and removal.</summary>
public sealed class ElementChildren
{
    private readonly Element owner;
    private readonly List<Element> list;

    internal ElementChildren(Element owner, List<Element> list)
    {
        this.owner = owner;
        this.list = list;
    }

    private Element[] snapshot;

    /// <summary>
    /// The children as they stand: a copy, kept until the next change, so a loop over it may add,
    /// remove or kill children.
    /// </summary>
    public IReadOnlyList<Element> Items => snapshot ??= list.ToArray();

    internal void Changed() => snapshot = null;

    public int Count => list.Count;

    /// <summary>The first child added under <paramref name="name"/>, or null.</summary>
    public Element Get(string name) => list.Find(e => e.ElementName == name);

    public T Get<T>(string name) where T : Element => Get(name) as T;

    public void Remove(Element child) => owner.RemoveChild(child);

    public void Remove(string name) => owner.RemoveChild(Get(name));
}
