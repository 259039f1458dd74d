using GustUI.Managers;
using GustUI.Resources;

namespace RalriTor;

/// <summary>
/// Every keyboard shortcut a screen binds, with the screen's name and what the key does. A screen binds
/// through <see cref="Add"/> (which hooks the key into the input manager) and lets go through
/// <see cref="Remove"/>; the Help screen lists what is live through <see cref="ForActiveScope"/>.
/// </summary>
public static class ShortcutRegistry
{
    /// <summary>One bound shortcut: the screen that bound it, the keys as they read, what it does, and its hook.</summary>
    public sealed record Entry(string Screen, string Keys, string Description, InputManager.KeyboardHook? Hook);

    private static readonly List<Entry> entries = new();

    /// <summary>
    /// Binds <paramref name="shortcut"/> to <paramref name="action"/> for the screen <paramref name="screen"/>, in
    /// the hook scope active now, and records it; returns the hook to hand back to <see cref="Remove"/>.
    /// </summary>
    public static InputManager.KeyboardHook Add(string screen, InputManager.KeyboardShortcut shortcut, Action action, string description)
    {
        var hook = new InputManager.KeyboardHook(shortcut, action, description);
        StaticResources.InputManager?.Hooks.Add(hook);
        entries.Add(new Entry(screen ?? "", shortcut?.ToString() ?? "", description ?? "", hook));
        return hook;
    }

    /// <summary>Unbinds a hook made by <see cref="Add"/> and forgets its entry.</summary>
    public static void Remove(InputManager.KeyboardHook hook)
    {
        if (hook == null) return;
        StaticResources.InputManager?.Hooks.Remove(hook);
        entries.RemoveAll(e => ReferenceEquals(e.Hook, hook));
    }

    /// <summary>Every shortcut still bound, in the order bound.</summary>
    public static IReadOnlyList<Entry> All()
    {
        DropUnbound();
        return entries.ToList();
    }

    /// <summary>
    /// The shortcuts that work right now: the global ones and those of the active hook scope, whose hooks
    /// are still bound, in the order bound.
    /// </summary>
    public static IReadOnlyList<Entry> ForActiveScope()
    {
        DropUnbound();
        int active = StaticResources.InputManager?.ActiveHookScope ?? 0;
        return entries.Where(e => e.Hook != null && (e.Hook.Scope == 0 || e.Hook.Scope == active)).ToList();
    }

    /// <summary>Forgets entries whose hooks the input manager no longer holds (their scope was closed).</summary>
    private static void DropUnbound()
    {
        InputManager? input = StaticResources.InputManager;
        if (input != null) entries.RemoveAll(e => e.Hook != null && !input.Hooks.Contains(e.Hook));
    }
}
