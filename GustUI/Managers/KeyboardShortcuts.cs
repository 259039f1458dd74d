using Microsoft.Xna.Framework.Input;

namespace GustUI.Managers;

public sealed partial class InputManager
{
    public enum KeyboardModifiers
    {
        Control,
        Shift,
        Alt,
        Command,
        /// <summary>The same as <see cref="Control"/>.</summary>
        Ctrl = Control,
        /// <summary>The same as <see cref="Command"/>: the Windows (super) key.</summary>
        Win = Command,
    }

    /// <summary>A key with the modifiers that must be held with it.</summary>
    public sealed class KeyboardShortcut
    {
        public KeyboardShortcut(Keys key, params KeyboardModifiers[] modifiers)
        {
            Key = key;
            Modifiers = modifiers ?? Array.Empty<KeyboardModifiers>();
        }

        public Keys Key { get; }
        public IReadOnlyList<KeyboardModifiers> Modifiers { get; }

        /// <summary>Whether the shortcut went down this frame, with exactly its modifiers held.</summary>
        public bool IsTriggered(InputManager input)
        {
            if (!input.WasPressed(Key)) return false;
            foreach (var m in new[] { KeyboardModifiers.Control, KeyboardModifiers.Shift, KeyboardModifiers.Alt, KeyboardModifiers.Command })
                if (IsModifierHeld(m) != Modifiers.Contains(m)) return false;
            return true;
        }

        /// <summary>How the shortcut reads in a menu: "Ctrl+Shift+S".</summary>
        public override string ToString()
        {
            var parts = Modifiers.Select(m => m switch
            {
                KeyboardModifiers.Control => "Ctrl",
                KeyboardModifiers.Command => "Cmd",
                _ => m.ToString(),
            }).ToList();
            parts.Add(KeyName(Key));
            return string.Join("+", parts);
        }

        private static string KeyName(Keys key) => key switch
        {
            >= Keys.D0 and <= Keys.D9 => ((char)('0' + (key - Keys.D0))).ToString(),
            Keys.OemPlus => "+",
            Keys.OemMinus => "-",
            Keys.OemOpenBrackets => "[",
            Keys.OemCloseBrackets => "]",
            Keys.OemComma => ",",
            Keys.OemPeriod => ".",
            Keys.Escape => "Esc",
            Keys.Delete => "Del",
            _ => key.ToString(),
        };
    }

    /// <summary>
    /// A shortcut bound to an action. It belongs to the hook scope that was active when it was
    /// made (0, the global scope, when none was), and is live while that scope is open.
    /// </summary>
    public sealed class KeyboardHook
    {
        public KeyboardHook(KeyboardShortcut shortcut, Action action, string description = null)
        {
            Shortcut = shortcut;
            Action = action;
            Description = description ?? "";
            Scope = Resources.StaticResources.InputManager?.ActiveHookScope ?? 0;
        }

        public KeyboardShortcut Shortcut { get; }
        public Action Action { get; }
        public string Description { get; }

        /// <summary>The hook scope it belongs to; 0 is always live.</summary>
        public int Scope { get; set; }
    }

    private readonly List<KeyboardHook> hooks = new();
    private readonly List<int> scopes = new();
    private int nextScope = 1;

    /// <summary>The shortcuts bound now, the newest last.</summary>
    public List<KeyboardHook> Hooks => hooks;

    /// <summary>The open hook scopes, the active one last.</summary>
    public IReadOnlyList<int> HookScopes => scopes;

    /// <summary>The scope new hooks join: the one opened or raised last, 0 when none is open.</summary>
    public int ActiveHookScope => scopes.Count > 0 ? scopes[^1] : 0;

    /// <summary>The hook scope of the shortcut that ran this frame; null when none did.</summary>
    public int? ShortcutRanInScope { get; private set; }

    /// <summary>Opens a new hook scope and makes it the active one; returns its id.</summary>
    public int PushHookScope()
    {
        int id = nextScope++;
        scopes.Add(id);
        return id;
    }

    /// <summary>Makes an open scope the active one again (its window came to the front).</summary>
    public void RaiseHookScope(int scope)
    {
        if (scopes.Remove(scope)) scopes.Add(scope);
    }

    /// <summary>Closes a scope and drops the hooks that belong to it.</summary>
    public void PopHookScope(int scope)
    {
        if (scope == 0) return;
        scopes.Remove(scope);
        hooks.RemoveAll(h => h.Scope == scope);
    }

    /// <summary>
    /// Runs the newest shortcut that went down this frame among the global ones and those of the
    /// active scope, unless a field has the keyboard. A window behind the front one stays quiet.
    /// </summary>
    private void DeliverHooks()
    {
        ShortcutRanInScope = null;
        if (IsTyping || hooks.Count == 0) return;
        int active = ActiveHookScope;
        for (int i = hooks.Count - 1; i >= 0; i--)
        {
            var hook = hooks[i];
            if (hook.Scope != 0 && hook.Scope != active) continue;
            if (hook.Shortcut != null && hook.Shortcut.IsTriggered(this))
            {
                ShortcutRanInScope = hook.Scope;
                hook.Action?.Invoke();
                return;
            }
        }
    }
}
