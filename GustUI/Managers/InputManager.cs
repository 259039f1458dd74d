/*
 * Each frame Update keeps last frame's device states, picks a synthetic or real state for each
 * device, and then runs hover, left button, right and middle buttons, wheel, keys and hooks in
 * that order, every step after the first reading the hover chain the first one built. Release,
 * held and click targets are fixed at the press and kept in fields until the release, so a drag
 * keeps reporting to what it began on. Capture, focus and the click history are shared state that
 * Forget clears when an element leaves the tree. KeyText turns keys into characters for synthetic
 * typing.
 */
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GustUI.Managers;

/// <summary>
/// Reads the mouse and keyboard once a frame and turns them into element events: press,
/// release, held, enter and exit, wheel, and typing into the focused field. A remote driver
/// can stand in for either device with a synthetic state, which is read exactly like the
/// real one, so what it does goes through the same paths a person's input does.
/// </summary>
public sealed partial class InputManager
{
    /// <summary>
    /// When set, these replace the real device in Read; null hands the device back to the person at
    /// the machine.
    /// </summary>
    private MouseState? syntheticMouse;
    private KeyboardState? syntheticKeyboard;
    /// <summary>
    /// Once SyncScrollBaseline sets this flag, Read zeroes the next frame's wheel delta and then
    /// clears the flag.
    /// </summary>
    private int scrollBaseline;
    private bool scrollBaselineSet;

    /// <summary>
    /// The element under the pointer at the left press; release and held targets below are resolved
    /// from it at press time, not at release.
    /// </summary>
    private Element pressed;
    private Element releaseTarget;
    private Element heldTarget;
    /// <summary>
    /// An element that asked, through Capture, to keep getting held and release events and to stay
    /// the hover target while a button is down.
    /// </summary>
    private Element captured;
    /// <summary>
    /// Right and middle buttons keep their own press, release, held and click targets, so a left
    /// drag and a right drag do not overwrite each other.
    /// </summary>
    private Element rightPressed;
    private Element rightRelease;
    private Element rightHeld;
    private Element rightClick;
    private Element middleHeld;
    /// <summary>
    /// Starts true so that a window which begins inactive still counts as a falling edge and
    /// cancels any capture.
    /// </summary>
    private bool wasActive = true;
    /// <summary>
    /// Innermost element first, then its parents up to the root, as UpdateHover builds it.
    /// </summary>
    private readonly List<Element> hoverChain = new();
    /// <summary>
    /// Filled by QueueText between frames and emptied by DeliverKeys, which drops the lot when no
    /// text field has focus.
    /// </summary>
    private readonly Queue<char> typed = new();

    /// <summary>
    /// Click history for counting double clicks; the name and point let a control rebuilt by its
    /// first click still match the second press.
    /// </summary>
    private Element lastClickTarget;
    private string lastClickName;
    private Vector2 lastClickPoint;
    /// <summary>
    /// Negative infinity makes the first press always count as a single click.
    /// </summary>
    private double lastClickAt = double.NegativeInfinity;
    private int clickCount;
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

    public MouseState CurrentMouseState { get; private set; }
    public MouseState PreviousMouseState { get; private set; }
    public KeyboardState CurrentKeyboardState { get; private set; }
    public KeyboardState PreviousKeyboardState { get; private set; }

    /// <summary>Whether the person at the machine is listened to; a remote driver may hold input.</summary>
    public bool AcceptsRealInput { get; set; } = true;

    /// <summary>Set when Ctrl+Alt+U took input back from a remote driver that held it.</summary>
    public bool RealInputUnlockedByChord { get; set; }

    /// <summary>The most seconds between two presses that still count as one double click.</summary>
    public double MultiClickSeconds { get; set; } = 0.4;

    /// <summary>The element the keyboard types into, if any.</summary>
    public Element Focused { get; private set; }

    /// <summary>The same as <see cref="Focused"/>.</summary>
    public Element CurrentlyFocused => Focused;

    /// <summary>Whether a text field has the keyboard.</summary>
    public bool IsTyping => Focused is TextFieldElement { IsKilled: false };

    /// <summary>The pointer in window coordinates (logical pixels).</summary>
    public Vector2 MousePosition { get; private set; }

    /// <summary>The element under the pointer that takes it, if any.</summary>
    public Element Hovered => hoverChain.Count > 0 ? hoverChain[0] : null;

    /// <summary>
    /// Null returns the mouse to the real device on the next Read.
    /// </summary>
    public void SetSyntheticMouseState(MouseState? state) => syntheticMouse = state;

    public void SetSyntheticKeyboardState(KeyboardState? state) => syntheticKeyboard = state;

    /// <summary>Takes <paramref name="value"/> as the wheel's resting value, so handing the wheel back reads as no scroll.</summary>
    public void SyncScrollBaseline(int value)
    {
        scrollBaseline = value;
        scrollBaselineSet = true;
    }

    /// <summary>A character the window's text input delivered.</summary>
    public void QueueText(char c) => typed.Enqueue(c);

    /// <summary>
    /// Returning early on the same element keeps a field from hearing a lost-then-regained focus it
    /// never had.
    /// </summary>
    public void SetFocus(Element element)
    {
        if (ReferenceEquals(Focused, element)) return;
        // Focused changes before either callback runs, so the old field sees itself already
        // unfocused and the new one sees itself focused.
        var old = Focused;
        Focused = element;
        (old as TextFieldElement)?.FocusChanged(false);
        (element as TextFieldElement)?.FocusChanged(true);
    }

    public void ClearFocus() => SetFocus(null);

    /// <summary>
    /// Reads the shared manager's current frame state, falling back to the live keyboard when no
    /// manager exists.
    /// </summary>
    public static bool IsModifierHeld(KeyboardModifiers modifier) =>
        IsModifierHeld(StaticResources.InputManager?.CurrentKeyboardState ?? Keyboard.GetState(), modifier);

    /// <summary>Whether <paramref name="modifier"/> is down in the keyboard state <paramref name="keys"/>.</summary>
    public static bool IsModifierHeld(KeyboardState keys, KeyboardModifiers modifier)
    {
        // Left and right keys both count; Command maps to the Windows keys, and any other value
        // reads as not held.
        return modifier switch
        {
            KeyboardModifiers.Control => keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl),
            KeyboardModifiers.Shift => keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift),
            KeyboardModifiers.Alt => keys.IsKeyDown(Keys.LeftAlt) || keys.IsKeyDown(Keys.RightAlt),
            KeyboardModifiers.Command => keys.IsKeyDown(Keys.LeftWindows) || keys.IsKeyDown(Keys.RightWindows),
            _ => false,
        };
    }

    /// <summary>Whether <paramref name="key"/> went down this frame.</summary>
    public bool WasPressed(Keys key) => CurrentKeyboardState.IsKeyDown(key) && !PreviousKeyboardState.IsKeyDown(key);

    /// <summary>
    /// A capture lasts until a release clears it or a new left press resets it to null.
    /// </summary>
    internal void Capture(Element element) => captured = element;

    internal void ReleaseCapture(Element element)
    {
        if (ReferenceEquals(captured, element)) captured = null;
    }

    internal bool IsHovered(Element element) => hoverChain.Contains(element);

    /// <summary>
    /// True while the left button stays down and the element pressed lies inside the given element.
    /// </summary>
    internal bool IsPressed(Element element)
        => pressed != null && CurrentMouseState.LeftButton == ButtonState.Pressed && pressed.IsInside(element);

    private bool AnyButtonDown(MouseState m)
        => m.LeftButton == ButtonState.Pressed || m.RightButton == ButtonState.Pressed || m.MiddleButton == ButtonState.Pressed;

    /// <summary>Drops every reference to an element that left the tree.</summary>
    internal void Forget(Element element)
    {
        // An element removed from the tree must get no later events; nulling lastClickTarget also
        // turns on the name-and-place match for a rebuilt control.
        if (ReferenceEquals(pressed, element)) pressed = null;
        if (ReferenceEquals(releaseTarget, element)) releaseTarget = null;
        if (ReferenceEquals(heldTarget, element)) heldTarget = null;
        if (ReferenceEquals(captured, element)) captured = null;
        if (ReferenceEquals(Focused, element)) Focused = null;
        if (ReferenceEquals(lastClickTarget, element)) lastClickTarget = null;
        if (ReferenceEquals(rightPressed, element)) rightPressed = null;
        if (ReferenceEquals(rightRelease, element)) rightRelease = null;
        if (ReferenceEquals(rightHeld, element)) rightHeld = null;
        if (ReferenceEquals(rightClick, element)) rightClick = null;
        if (ReferenceEquals(middleHeld, element)) middleHeld = null;
        hoverChain.Remove(element);
    }

    /// <summary>Reads the devices and delivers the frame's events to the tree under <paramref name="root"/>.</summary>
    public void Update(Element root, float renderScale, bool windowActive = true)
    {
        // The finally block reports the time even when delivering an event throws.
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        try { Read(root, renderScale, windowActive); }
        finally { FrameProfiler.InputTook(System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds); }
    }

    private void Read(Element root, float renderScale, bool windowActive)
    {
        // Saved first, so each edge test below compares this frame with the last one.
        PreviousMouseState = CurrentMouseState;
        PreviousKeyboardState = CurrentKeyboardState;

        // An inactive window or held input reads as no keys down at all.
        var realKeys = AcceptsRealInput && windowActive ? Keyboard.GetState() : default;
        // The physical keyboard is read even while input is held, so the unlock chord always
        // reaches the machine; real keys then count from the next frame.
        UnlockByChord(Keyboard.GetState());
        CurrentKeyboardState = syntheticKeyboard ?? realKeys;

        // With input held and no synthetic mouse, the pointer stays where it was, wheel unchanged,
        // with every button released, so a drag in progress sees a release.
        var mouse = syntheticMouse ?? (AcceptsRealInput ? Mouse.GetState() : Released(PreviousMouseState));
        if (scrollBaselineSet)
        {
            // The wheel was driven remotely: what comes next is measured from the baseline.
            PreviousMouseState = WithWheel(PreviousMouseState, mouse.ScrollWheelValue);
            scrollBaselineSet = false;
        }
        CurrentMouseState = mouse;
        // A scale of zero or less is treated as 1; at scale 1.5 a device point of (300, 150)
        // becomes (200, 100).
        float scale = renderScale <= 0 ? 1f : renderScale;
        MousePosition = new Vector2(mouse.X / scale, mouse.Y / scale);

        // A synthetic mouse keeps events flowing while the window is in the background.
        bool active = windowActive || syntheticMouse.HasValue;
        CursorManager.Suppressed = !windowActive;
        // Only the frame on which input goes from active to inactive cancels, so the holder hears
        // it once.
        if (!active && wasActive) CancelCapture();
        wasActive = active;

        // Device states still advance with no tree, so the next frame's edges are measured from
        // this one.
        if (root == null) return;

        // Hover must run first: the button steps take their hit from Hovered.
        UpdateHover(root);
        DeliverButtons();
        DeliverRightAndMiddle();
        DeliverWheel(root);
        DeliverKeys(syntheticKeyboard.HasValue);
        DeliverHooks();
        CursorManager.BeginFrame(CursorFromHover());
    }

    /// <summary>A drag in progress is cut short: its holder hears <see cref="OnPointerCaptureCancelled"/>.</summary>
    private void CancelCapture()
    {
        // A captured element wins over the left press, which wins over the right press; the cancel
        // goes to the nearest owner of the trait.
        var holder = captured ?? pressed ?? rightPressed;
        if (holder != null)
        {
            var target = OwnerWith<OnPointerCaptureCancelled>(holder);
            target?.FindTrait<OnPointerCaptureCancelled>()?.Fire(Args(target));
        }
        // Hover chain and focus are left alone; only button and capture state is dropped.
        pressed = releaseTarget = heldTarget = captured = null;
        rightPressed = rightRelease = rightHeld = rightClick = middleHeld = null;
    }

    private string CursorFromHover()
    {
        // Innermost first, so a child's cursor overrides its parents'; null lets the cursor
        // manager use its default.
        foreach (var e in hoverChain)
        {
            var name = e.FindTrait<CursorTrait>()?.Value()?.Text;
            if (!string.IsNullOrEmpty(name)) return name;
        }
        return null;
    }

    private void UnlockByChord(KeyboardState physical)
    {
        // Only acts while input is held; setting RealInputUnlockedByChord lets the host see that
        // the person took input back.
        if (AcceptsRealInput) return;
        bool ctrl = physical.IsKeyDown(Keys.LeftControl) || physical.IsKeyDown(Keys.RightControl);
        bool alt = physical.IsKeyDown(Keys.LeftAlt) || physical.IsKeyDown(Keys.RightAlt);
        if (ctrl && alt && physical.IsKeyDown(Keys.U))
        {
            AcceptsRealInput = true;
            RealInputUnlockedByChord = true;
        }
    }

    /// <summary>
    /// Keeping position and wheel means no movement and no scroll are reported while input is held.
    /// </summary>
    private static MouseState Released(MouseState last) => new(last.X, last.Y, last.ScrollWheelValue,
        ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);

    private static MouseState WithWheel(MouseState s, int wheel) => new(s.X, s.Y, wheel,
        s.LeftButton, s.MiddleButton, s.RightButton, s.XButton1, s.XButton2);

    // ---- hit testing ----

    /// <summary>The topmost element at <paramref name="point"/> that takes the pointer, or null.</summary>
    public static Element HitTest(Element root, Vector2 point)
    {
        // An invisible element hides its whole subtree from hits.
        if (root == null || !root.Visible) return null;
        bool inside = root.Contains(point);
        // Without clipping, children are still tested when the point lies outside the parent,
        // since they may draw beyond it.
        if (root.ClipChildren && !inside) return null;
        var ordered = root.ChildrenInDrawOrder();
        // Walks children from last drawn to first, so what is drawn on top is hit first.
        for (int i = ordered.Count - 1; i >= 0; i--)
        {
            var hit = HitTest(ordered[i], point);
            if (hit != null) return hit;
        }
        // A parent that does not take the pointer lets the point fall through to whatever lies
        // beneath.
        return inside && root.TakesPointer ? root : null;
    }

    private static Element OwnerWith<T>(Element from) where T : Trait
    {
        // The starting element itself is checked before the swallow test, so a swallowing element
        // can still own its own events; a swallowing ancestor stops the climb.
        for (var e = from; e != null; e = e.Parent)
        {
            if (e.HasTrait<T>()) return e;
            if (e.SwallowsPointer && !ReferenceEquals(e, from)) return null;
        }
        return null;
    }

    /// <summary>When nothing on the hit's own line takes a right-click: a sibling drawn beneath it that does
    /// (a cell's menu surface lying under its knob).</summary>
    private Element RightClickBeneath(Element hit)
    {
        // A null hit or a hit missing from its siblings gives a start below zero, so nothing is
        // checked.
        var siblings = hit?.Parent?.ChildrenInDrawOrder();
        for (int i = (siblings?.IndexOf(hit) ?? 0) - 1; i >= 0; i--)
            if (siblings[i].Visible && siblings[i].HasTrait<OnRightClickTrait>() && siblings[i].Contains(MousePosition)) return siblings[i];
        return null;
    }

    /// <summary>
    /// Relative position is measured from the element's drawn position; with no element it equals
    /// the global position.
    /// </summary>
    private ClickEventArgs Args(Element element, int clicks = 1) => new()
    {
        Element = element,
        GlobalMousePosition = new TVVector(MousePosition),
        RelativeMousePosition = new TVVector(MousePosition - (element?.GetActualXnaPosition() ?? Vector2.Zero)),
        MouseState = CurrentMouseState,
        ClickCount = clicks,
    };

    private void UpdateHover(Element root)
    {
        // While a captured element is alive and any button is down it stays the hit wherever the
        // pointer goes, so a drag keeps its hover.
        var hit = captured is { IsKilled: false } && AnyButtonDown(CurrentMouseState)
            ? captured
            : HitTest(root, MousePosition);
        var chain = new List<Element>();
        for (var e = hit; e != null; e = e.Parent) chain.Add(e);

        // Exits run on a copy, innermost first, for every element no longer under the pointer.
        foreach (var left in hoverChain.ToArray())
            if (!chain.Contains(left))
            {
                hoverChain.Remove(left);
                left.FindTrait<OnExitTrait>()?.Fire(Args(left));
            }
        // Enters run outermost first, so a parent hears enter before its child.
        for (int i = chain.Count - 1; i >= 0; i--)
        {
            var e = chain[i];
            if (!hoverChain.Contains(e))
                e.FindTrait<OnEnterTrait>()?.Fire(Args(e));
        }
        hoverChain.Clear();
        hoverChain.AddRange(chain);

        // Hover fires every frame for its owner, even when the pointer does not move.
        var hover = OwnerWith<OnHoverTrait>(hit);
        hover?.FindTrait<OnHoverTrait>()?.Fire(Args(hover));
    }

    private void DeliverButtons()
    {
        bool down = CurrentMouseState.LeftButton == ButtonState.Pressed;
        bool wasDown = PreviousMouseState.LeftButton == ButtonState.Pressed;
        var hit = Hovered;

        if (down && !wasDown)
        {
            // A left press always ends any earlier capture.
            captured = null;
            pressed = hit;
            releaseTarget = OwnerWith<OnMouseRelease>(hit);
            heldTarget = OwnerWith<OnMouseButtonHeldDown>(hit);
            var pressTarget = OwnerWith<OnMousePress>(hit);

            double now = clock.Elapsed.TotalSeconds;
            // A control that its first click rebuilt counts as the same one when the new one has its name and place.
            bool same = ReferenceEquals(hit, lastClickTarget) || lastClickTarget == null && lastClickName != null
                && hit?.ElementName == lastClickName && Vector2.Distance(MousePosition, lastClickPoint) <= 4f;
            // Gaps are measured between consecutive presses: with 0.4 s, presses at 0.0, 0.3 and
            // 0.65 s give counts 1, 2, 3, and a press at 1.2 s restarts at 1.
            clickCount = same && now - lastClickAt <= MultiClickSeconds ? clickCount + 1 : 1;
            lastClickAt = now;
            lastClickTarget = hit;
            (lastClickName, lastClickPoint) = (hit?.ElementName, MousePosition);

            // A press outside the focused element, or on nothing, takes the keyboard away before
            // the press is delivered.
            if (Focused != null && (hit == null || !hit.IsInside(Focused))) ClearFocus();
            if (hit is TextFieldElement field)
            {
                // Focus and caret are set before the press fires, so its handler sees the field
                // focused.
                SetFocus(field);
                field.PlaceCaret(MousePosition);
            }
            pressTarget?.FindTrait<OnMousePress>()?.Fire(Args(pressTarget, clickCount));
            // Only exactly the second click fires a double click; a third press does not fire it
            // again.
            if (clickCount == 2)
            {
                var doubleTarget = OwnerWith<OnDoubleClickTrait>(hit);
                doubleTarget?.FindTrait<OnDoubleClickTrait>()?.Fire(Args(doubleTarget, 2));
            }
        }
        else if (down && wasDown)
        {
            // A live capture takes held events instead of the target fixed at press time.
            var target = captured is { IsKilled: false } ? captured : heldTarget;
            target?.FindTrait<OnMouseButtonHeldDown>()?.Fire(Args(target));
        }
        else if (!down && wasDown)
        {
            var target = releaseTarget;
            // The release target fires only if the pointer is still over it or it holds capture,
            // so sliding off a button before letting go cancels its release.
            bool inside = target != null && (ReferenceEquals(captured, target) || target.Contains(MousePosition));
            // A captured element other than the target hears the release as well, wherever the
            // pointer is.
            if (captured is { IsKilled: false } && !ReferenceEquals(captured, target))
                captured.FindTrait<OnMouseRelease>()?.Fire(Args(captured, clickCount));
            if (target is { IsKilled: false } && inside)
                target.FindTrait<OnMouseRelease>()?.Fire(Args(target, clickCount));
            // All left-button state is cleared whether or not anything fired.
            pressed = null;
            releaseTarget = null;
            heldTarget = null;
            captured = null;
        }
    }

    private void DeliverRightAndMiddle()
    {
        bool down = CurrentMouseState.RightButton == ButtonState.Pressed;
        bool wasDown = PreviousMouseState.RightButton == ButtonState.Pressed;
        var hit = Hovered;
        if (down && !wasDown)
        {
            rightPressed = hit;
            rightRelease = OwnerWith<OnRightMouseRelease>(hit);
            rightHeld = OwnerWith<OnRightMouseHeldDown>(hit);
            // Falls back to a sibling drawn beneath the hit when nothing on the hit's own parent
            // line takes a right click.
            rightClick = OwnerWith<OnRightClickTrait>(hit) ?? RightClickBeneath(hit);
            var pressTarget = OwnerWith<OnRightMousePress>(hit);
            pressTarget?.FindTrait<OnRightMousePress>()?.Fire(Args(pressTarget));
        }
        else if (down && wasDown)
        {
            var target = captured is { IsKilled: false } ? captured : rightHeld;
            target?.FindTrait<OnRightMouseHeldDown>()?.Fire(Args(target));
        }
        else if (!down && wasDown)
        {
            var target = rightRelease;
            if (captured is { IsKilled: false } && !ReferenceEquals(captured, target))
                captured.FindTrait<OnRightMouseRelease>()?.Fire(Args(captured));
            if (target is { IsKilled: false } && (ReferenceEquals(captured, target) || target.Contains(MousePosition)))
                target.FindTrait<OnRightMouseRelease>()?.Fire(Args(target));
            // The right click fires only when the release lands inside the element chosen at the
            // press.
            if (rightClick is { IsKilled: false } && rightClick.Contains(MousePosition))
                rightClick.FindTrait<OnRightClickTrait>()?.Fire(Args(rightClick));
            rightPressed = rightRelease = rightHeld = rightClick = null;
            // A capture survives a right release while the left button is still held.
            if (CurrentMouseState.LeftButton != ButtonState.Pressed) captured = null;
        }

        bool middle = CurrentMouseState.MiddleButton == ButtonState.Pressed;
        bool wasMiddle = PreviousMouseState.MiddleButton == ButtonState.Pressed;
        if (middle && !wasMiddle)
        {
            // The middle button has press and held events only; its release just ends the hold.
            middleHeld = OwnerWith<OnMiddleMouseHeldDown>(hit);
            var pressTarget = OwnerWith<OnMiddleMousePress>(hit);
            pressTarget?.FindTrait<OnMiddleMousePress>()?.Fire(Args(pressTarget));
        }
        else if (middle && wasMiddle)
        {
            var target = captured is { IsKilled: false } ? captured : middleHeld;
            target?.FindTrait<OnMiddleMouseHeldDown>()?.Fire(Args(target));
        }
        else if (!middle && wasMiddle)
        {
            middleHeld = null;
            // Capture ends only once no button at all is down.
            if (!AnyButtonDown(CurrentMouseState)) captured = null;
        }
    }

    /// <summary>The deepest shown element at <paramref name="point"/>, whether or not it takes the pointer.</summary>
    internal static Element DeepestAt(Element root, Vector2 point)
    {
        // Same walk as HitTest except that TakesPointer is ignored, so purely visual elements can
        // be found.
        if (root == null || !root.Visible) return null;
        bool inside = root.Contains(point);
        if (root.ClipChildren && !inside) return null;
        var ordered = root.ChildrenInDrawOrder();
        for (int i = ordered.Count - 1; i >= 0; i--)
        {
            var hit = DeepestAt(ordered[i], point);
            if (hit != null) return hit;
        }
        return inside ? root : null;
    }

    private void DeliverWheel(Element root)
    {
        // A notch is 120 per the IScrollable contract; turning away from the user gives a negative
        // delta.
        int delta = CurrentMouseState.ScrollWheelValue - PreviousMouseState.ScrollWheelValue;
        if (delta == 0) return;
        // From the deepest element under the pointer, so a pane that takes no clicks still scrolls;
        // never past the element that takes the pointer there, so nothing beneath a window hears it.
        var start = DeepestAt(root, MousePosition);
        // If the deepest element lies outside the hovered one, the walk starts from the hovered
        // element instead.
        if (Hovered != null && (start == null || !start.IsInside(Hovered))) start = Hovered;
        for (var e = start; e != null; e = e.Parent)
        {
            var wheel = e.FindTrait<OnScrollWheelChanged>();
            // A wheel trait with a handler stops the walk; a trait without one is passed over.
            if (wheel != null && wheel.HasValue)
            {
                wheel.Fire(new ScrollEventArgs
                {
                    Element = e,
                    GlobalMousePosition = new TVVector(MousePosition),
                    RelativeMousePosition = new TVVector(MousePosition - e.GetActualXnaPosition()),
                    MouseState = CurrentMouseState,
                    ScrollWheelDelta = delta,
                });
                return;
            }
            // A scrollable that had nothing to scroll lets the wheel go on to its parents.
            if (e is IScrollable scrollable && scrollable.Scroll(delta)) return;
        }
    }

    private void DeliverKeys(bool synthetic)
    {
        var field = Focused as TextFieldElement;
        if (field == null || field.IsKilled)
        {
            // Dropping queued text keeps characters typed with no field focused from reaching the
            // next field that gets focus.
            typed.Clear();
            return;
        }
        bool shift = CurrentKeyboardState.IsKeyDown(Keys.LeftShift) || CurrentKeyboardState.IsKeyDown(Keys.RightShift);
        bool ctrl = CurrentKeyboardState.IsKeyDown(Keys.LeftControl) || CurrentKeyboardState.IsKeyDown(Keys.RightControl);
        foreach (var key in CurrentKeyboardState.GetPressedKeys())
        {
            // Only keys that went down this frame count; a held key repeats only through the
            // window's text input.
            if (PreviousKeyboardState.IsKeyDown(key)) continue;
            if (field.HandleKey(key, shift, ctrl)) continue;
            // The window's text input types for a real keyboard; a synthetic one types here.
            if (synthetic && !ctrl && KeyText.TryChar(key, shift, out char c)) field.Type(c);
        }
        // Control characters and icon characters from the window's text input are dropped.
        while (typed.Count > 0)
        {
            char c = typed.Dequeue();
            if (!char.IsControl(c) && !UIFont.IsIcon(c)) field.Type(c);
        }
    }
}

/// <summary>An element that moves its content when the wheel turns over it.</summary>
public interface IScrollable
{
    /// <summary>Scrolls by a wheel delta (120 a notch); false when there was nothing to scroll.</summary>
    bool Scroll(int wheelDelta);
}

/// <summary>The characters keys type on a US layout.</summary>
internal static class KeyText
{
    public static bool TryChar(Keys key, bool shift, out char c)
    {
        // Unknown keys leave c as the null character and return false.
        c = '\0';
        // Letters map by offset: Keys.C is two past Keys.A, giving 'c', or 'C' with shift.
        if (key >= Keys.A && key <= Keys.Z) { c = (char)((shift ? 'A' : 'a') + (key - Keys.A)); return true; }
        // Shifted digits index the symbol string by digit, so Keys.D2 with shift gives '@'.
        if (key >= Keys.D0 && key <= Keys.D9) { c = shift ? ")!@#$%^&*("[key - Keys.D0] : (char)('0' + (key - Keys.D0)); return true; }
        // Number pad digits ignore shift.
        if (key >= Keys.NumPad0 && key <= Keys.NumPad9) { c = (char)('0' + (key - Keys.NumPad0)); return true; }
        (char plain, char shifted) = key switch
        {
            Keys.Space => (' ', ' '),
            Keys.OemMinus => ('-', '_'),
            Keys.OemPlus => ('=', '+'),
            Keys.OemPeriod => ('.', '>'),
            Keys.OemComma => (',', '<'),
            Keys.OemQuestion => ('/', '?'),
            Keys.OemSemicolon => (';', ':'),
            Keys.OemQuotes => ('\'', '"'),
            Keys.OemTilde => ('`', '~'),
            Keys.OemOpenBrackets => ('[', '{'),
            Keys.OemCloseBrackets => (']', '}'),
            Keys.OemPipe => ('\\', '|'),
            Keys.Decimal => ('.', '.'),
            Keys.Subtract => ('-', '-'),
            Keys.Add => ('+', '+'),
            Keys.Multiply => ('*', '*'),
            Keys.Divide => ('/', '/'),
            _ => ('\0', '\0'),
        };
        // Keys absent from the table give the null character both ways, so the result is false.
        c = shift ? shifted : plain;
        return c != '\0';
    }
}
