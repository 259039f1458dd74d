using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;

namespace GustUI.Elements;

/// <summary>Which corner of the window toasts stack in.</summary>
public enum ToastCorner
{
    BottomRight,
    BottomLeft,
    TopRight,
    TopLeft,
}

/// <summary>One pop-up held by a <see cref="ToastHost"/>: open until dismissed or its time runs out.</summary>
public sealed class Toast
{
    internal Element Element;
    internal DateTime? ExpiresAt;
    internal float Fade = 1f;

    /// <summary>The pop-up's opacity while it is shown.</summary>
    public float Opacity { get; set; } = 1f;

    /// <summary>A pinned pop-up never fades on the host's timer.</summary>
    public bool Pinned { get; set; }

    public bool IsOpen { get; internal set; } = true;

    /// <summary>Runs once the pop-up is gone.</summary>
    public Action OnDismissed { get; set; }

    public void Dismiss()
    {
        if (!IsOpen) return;
        IsOpen = false;
        Element?.Kill();
        var dismissed = OnDismissed;
        OnDismissed = null;
        dismissed?.Invoke();
    }

    /// <summary>Fades the pop-up out after <paramref name="lifetime"/> from now.</summary>
    public void ExpireIn(TimeSpan lifetime) => ExpiresAt = DateTime.UtcNow + lifetime;
}

/// <summary>Stacks pop-ups in a corner of a window, newest nearest the corner, and times them out.</summary>
public sealed class ToastHost
{
    private const float FadeSeconds = 0.4f;

    private readonly WindowElement window;
    private readonly List<Toast> toasts = new();
    private DateTime lastPump = DateTime.UtcNow;

    public ToastHost(WindowElement window) => this.window = window;

    public ToastCorner Corner { get; set; } = ToastCorner.BottomRight;

    /// <summary>The gap from the window's side edge.</summary>
    public float Margin { get; set; } = 8f;

    /// <summary>The gap from the window's top or bottom edge.</summary>
    public float EdgeInset { get; set; } = 24f;

    /// <summary>The gap between two pop-ups.</summary>
    public float Spacing { get; set; } = 8f;

    /// <summary>Builds a pop-up with <paramref name="build"/> and shows it, fading after <paramref name="lifetime"/> when given.</summary>
    public Toast Show(Func<Toast, Element> build, TimeSpan? lifetime = null)
    {
        if (window == null || build == null) return null;
        var toast = new Toast();
        var element = build(toast);
        if (element == null) return null;
        toast.Element = element;
        element.Depth = 900_000;
        if (lifetime.HasValue) toast.ExpireIn(lifetime.Value);
        toasts.Add(toast);
        window.AddChild(element, "toast");
        Place();
        return toast;
    }

    /// <summary>Each frame: times pop-ups out and keeps the stack in its corner.</summary>
    public void Pump()
    {
        var now = DateTime.UtcNow;
        float elapsed = (float)(now - lastPump).TotalSeconds;
        lastPump = now;
        foreach (var toast in toasts.ToArray())
        {
            if (!toast.IsOpen || toast.Element == null || toast.Element.Parent == null)
            {
                if (toast.IsOpen) toast.Dismiss();
                toasts.Remove(toast);
                continue;
            }
            if (!toast.Pinned && toast.ExpiresAt is DateTime due && now >= due)
            {
                toast.Fade -= elapsed / FadeSeconds;
                if (toast.Fade <= 0)
                {
                    toast.Dismiss();
                    toasts.Remove(toast);
                    continue;
                }
            }
            toast.Element.Opacity = toast.Opacity * Math.Clamp(toast.Fade, 0f, 1f);
        }
        Place();
    }

    private void Place()
    {
        var area = window.GetSize();
        bool bottom = Corner is ToastCorner.BottomRight or ToastCorner.BottomLeft;
        bool right = Corner is ToastCorner.BottomRight or ToastCorner.TopRight;
        float y = bottom ? area.Y - EdgeInset : EdgeInset;
        for (int i = toasts.Count - 1; i >= 0; i--)
        {
            var element = toasts[i].Element;
            if (element == null) continue;
            var size = element.GetSize();
            float x = right ? area.X - Margin - size.X : Margin;
            if (bottom) y -= size.Y;
            element.Set<PositionTrait>(new TVVector(x, y));
            y = bottom ? y - Spacing : y + size.Y + Spacing;
        }
    }
}
