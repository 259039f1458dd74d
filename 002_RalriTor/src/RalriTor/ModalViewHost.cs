namespace RalriTor;

using System;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

/// <summary>
/// Content-host contract for the studio's modal views: a view either gets its own
/// ModalWindowElement or is added as a tab of a tabbed host window. When the content
/// is rehosted between windows, the view follows it.
/// </summary>
internal sealed class ModalViewHost
{
    /// <summary>Where the active view lives right now — its own window or a host's tab.</summary>
    internal ModalWindowElement? Window { get; private set; }
    internal FilledRectangleElement Body { get; private set; } = null!;

    /// <summary>Shows a new view's content: in its own window when it is opened above
    /// a window other than <paramref name="host"/>, as a tab of a tabbed
    /// <paramref name="host"/>, and otherwise in a standalone window added to
    /// <paramref name="window"/>.</summary>
    internal static ModalViewHost Open(WindowElement? window, ModalWindowElement? host,
        string name, string title, System.Action onClose, ModalWindowElement? above = null)
    {
        var view = new ModalViewHost
        {
            Body = new FilledRectangleElement(0, 0, 10, 10,
                fill: new TVFillSolidColor(Microsoft.Xna.Framework.Color.Transparent)),
            onClose = onClose,
        };
        // A view opened above some window other than the host always gets its own window. It is
        // sized to leave 80px around the parent and 24px more below, within MinSize..DefaultSize.
        // For example, a 900×600 parent gives 820×496; with no window it is 920×536.
        if (above is not null && !ReferenceEquals(above, host))
        {
            Vector2 windowSize = window?.GetSize().AsXna ?? new Vector2(DefaultSize.X, DefaultSize.Y);
            var size = new TVVector(
                System.Math.Max(MinSize.X, System.Math.Min(DefaultSize.X, windowSize.X - 80f)),
                System.Math.Max(MinSize.Y, System.Math.Min(DefaultSize.Y, windowSize.Y - 80f - 24f)));
            var next = new ModalWindowElement(title, view.Body,
                maxSize: size,
                minSize: MinSize,
                tabable: true)
            {
                BottomInset = 24,
                OnCloseRequested = view.WindowCloseRequested,
                OnContentRehosted = v => view.OnRehosted(v),
                KeyboardFollowsFront = true,
            };
            view.Window = next;
            view.own = next;
            window?.AddChild(next, name);
            return view;
        }
        if (host is not null && host.Tabable)
        {
            // Each tab gets its own input hook scope, passed to the host together with the
            // content.
            int scopeId = StaticResources.InputManager.PushHookScope();
            host.AddTab(title, view.Body, v => view.OnRehosted(v), scopeId, name);
            view.Window = host;
            return view;
        }
        var own = new ModalWindowElement(title, view.Body,
            maxSize: DefaultSize,
            minSize: MinSize,
            tabable: true)
        {
            AutoCenter = false,
            BottomInset = 24,
            OnCloseRequested = view.WindowCloseRequested,
            OnContentRehosted = v => view.OnRehosted(v),
            Tabable = true,
            FillsAvailableSpace = true,
        };
        view.Window = own;
        view.own = own;
        window?.AddChild(own, name);
        return view;
    }

    private static readonly TVVector DefaultSize = new(1000, 640);
    private static readonly Vector2 MinSize = new(420, 320);

    /// <summary>The standalone window, while the view owns one.</summary>
    private ModalWindowElement? own;
    private bool tabGone;
    private bool closing;
    private System.Action? onClose;

    /// <summary>True while <see cref="WindowCloseRequested"/> is dispatching the view's
    /// own close handler; <see cref="Close"/> then closes the standalone window itself.</summary>
    private bool windowCloseRequested;

    /// <summary>
    /// A null rehost means the content left every window. Unless Close started it, onClose runs
    /// only on the first such removal; wasTabGone blocks repeats.
    /// </summary>
    private void OnRehosted(ModalWindowElement? rehost)
    {
        if (rehost is null)
        {
            bool wasTabGone = this.tabGone;
            this.tabGone = true;
            this.own = null;
            this.Window = null;
            if (!this.closing && !wasTabGone)
                this.onClose?.Invoke();
        }
        else
        {
            this.Window = rehost;
            // The standalone window is kept as owned only if the content came back to that same
            // window. Any other host is not owned.
            this.own = ReferenceEquals(rehost, this.own) ? this.own : null;
        }
    }

    /// <summary>
    /// The flag is cleared in finally so an exception from the handler cannot leave Close thinking
    /// a window close is still in progress.
    /// </summary>
    private void WindowCloseRequested()
    {
        this.windowCloseRequested = true;
        try { this.onClose?.Invoke(); }
        finally { this.windowCloseRequested = false; }
    }

    internal void Close()
    {
        // Set first so that a removal reported back through OnRehosted during this close does not
        // call onClose again.
        this.closing = true;
        if (this.own is not null && this.windowCloseRequested)
        {
            this.own.Close();
        }
        else if (!this.tabGone)
            this.Window?.CloseContent(this.Body);
        this.own = null;
        this.Window = null;
    }

    internal void Retitle(string title) => this.Window?.RetitleContent(this.Body, title);
}
