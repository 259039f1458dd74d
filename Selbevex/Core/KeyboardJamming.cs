namespace Selbevex.Core;

/// <summary>Keyboard jamming: the letter keys play the selected channel's instrument instead of their shortcuts.</summary>
public static class KeyboardJamming
{
    /// <summary>Whether jamming runs; on until the preferences say otherwise.</summary>
    public static bool On { get; set; } = true;

    /// <summary>A letter-key shortcut holds back while the letters play notes.</summary>
    public static bool ShortcutGivesWay => On;

    /// <summary>Flips jamming and returns whether it is now on.</summary>
    public static bool Toggle() => On = !On;

    /// <summary>What the status bar says after a flip.</summary>
    public static string StatusText(bool on) => on
        ? "Keyboard jamming on — the letter keys play the selected channel (Ctrl+J turns it off)"
        : "Keyboard jamming off — the letter keys are shortcuts again (Ctrl+J turns it on)";

    /// <summary>Why a shortcut key did nothing while jamming is on.</summary>
    public static string BlockedHint(string keyLabel) =>
        $"{keyLabel} plays a note while keyboard jamming is on — press Ctrl+J to use it as a shortcut";
}
