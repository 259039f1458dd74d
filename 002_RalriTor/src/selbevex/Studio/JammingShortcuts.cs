using Selbevex.Core;
using RalriTor.Data;

namespace RalriTor;

/// <summary>
/// The keyboard-jamming shortcuts the Play menu also offers, plus the
/// guard that holds a shortcut back while the keyboard is playing.
/// </summary>
public static class JammingShortcuts
{
	/// <summary>
	/// The master switch: flips keyboard jamming, remembers the choice in the
	/// preferences and says so in the status bar.
	/// </summary>
	public static void Toggle()
	{
		bool jamming = KeyboardJamming.Toggle();
		UserPreferences.KeyboardJamming = jamming;
		StatusBar.ShowTransient(KeyboardJamming.StatusText(jamming));
	}

	/// <summary>
	/// Wraps a shortcut's action: while the shortcut gives way to jamming, the
	/// action is skipped and the status bar shows a hint for the key instead.
	/// </summary>
	public static Action Guard(string keyLabel, Action action)
	{
		// The action is checked when the shortcut is wrapped, not when it fires, so a missing
		// action fails at registration; keyLabel is not checked and only feeds the hint.
		ArgumentNullException.ThrowIfNull(action);

		return () =>
		{
			// This is read each time the shortcut fires, so turning jamming on or off also affects
			// shortcuts that were wrapped earlier.
			if (KeyboardJamming.ShortcutGivesWay)
			{
				StatusBar.ShowTransient(KeyboardJamming.BlockedHint(keyLabel));
				return;
			}

			action();
		};
	}
}
