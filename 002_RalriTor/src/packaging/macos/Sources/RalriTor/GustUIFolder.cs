/*
 * Shows a modal for a song that failed to open: a red headline with the song name, the reason, a
 * gap and the dimmer detail text, stacked vertically, above Copy details and Close buttons. Copy
 * details writes the headline, reason and detail to the clipboard and shows a toast. Only one such
 * modal lives in `live` at a time: Show kills any previous one before adding the new one, and
 * Close kills and clears it. The modal's height is the measured height of the reason and detail
 * text plus a fixed 150.
 */
using System;
using GustUI.Elements;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// Shows the "couldn't open that song" ModalQuestion. The user gets what
/// failed, why, and one button to copy the detail (a bug report is the
/// likely next step), beside a Close button.
/// </summary>
internal static class SongOpenErrorModal {
  private const float Width = 640;
  private static readonly Color BadText = new(235, 120, 120);

  private static Color BodyText => GustUI.Resources.StaticResources.Theme.BodyText;
  private static Color DimText => GustUI.Resources.StaticResources.Theme.SecondaryText;

  /// <summary>
  /// The modal on screen, kept so a repeat Show replaces it instead of stacking a second one.
  /// </summary>
  private static ModalWindowElement? live;

  internal static void Show(WindowElement window, string songName, string what, string detail) {
    if (window == null) {
      return;
    }

    var stack = new VerticalStackElement { Spacing = 8 };
    stack.Set<SizeTrait>(new TVVector(Width, 0f), nameof(Show));
    stack.AddChild(Text("Couldn't open \"" + songName + "\"", BadText, GustUI.Resources.StaticResources.Theme.UiFontSecondary), "headline");
    stack.AddChild(Text(what, () => BodyText), "what");
    stack.AddChild(Spacer(6), "gap");
    stack.AddChild(Text(detail ?? "", () => DimText), "detail");

    // Built once at Show time, so a click copies exactly the text shown; a null detail adds
    // nothing to the concatenation.
    string clipboard = "Couldn't open \"" + songName + "\"\n" + what + "\n" + detail;
    var copy = new BasicButtonElement(
        "Copy details",
        () => GustUI.Resources.StaticResources.Theme.BodyText,
        new TVSmartFill { States = GustUI.Resources.StaticResources.Theme.NeutralButtonStates },
        new TVVector(0, 0),
        ModalButtons.Footer,
        new TVEvent<ClickEventArgs>(_ => {
          // With no clipboard writer set, the null-conditional skips the write, yet the toast
          // still shows.
          GustUI.Managers.ClipboardBridge.Write?.Invoke(clipboard);
          Toasts.Show("Error details copied to the clipboard", ToastKind.Done);
        }));
    copy.Set<GustUI.Traits.FontTrait>(GustUI.Resources.StaticResources.Theme.UiFontSecondary, nameof(Show));

    var close = new BasicButtonElement(
        "Close",
        () => GustUI.Resources.StaticResources.Theme.BodyText,
        new TVSmartFill { States = GustUI.Resources.StaticResources.Theme.NeutralButtonStates },
        new TVVector(0, 0),
        ModalButtons.Footer,
        new TVEvent<ClickEventArgs>(_ => Close()));
    close.Set<GustUI.Traits.FontTrait>(GustUI.Resources.StaticResources.Theme.UiFontSecondary, nameof(Show));

    // For example, a reason measuring 40 and a detail measuring 60 give a height of 250; a null or
    // empty string adds 0.
    float height = 150 + Measure(what) + Measure(detail);

    live?.Kill();
    live = new ModalWindowElement(
        "Couldn't open that song",
        stack,
        new System.Collections.Generic.List<BasicButtonElement> { copy, close },
        measure: new TVVector(680, height),
        dismissOnOutsideClick: true,
        isModalQuestion: true);
    live.IsModalQuestion = true;
    live.OnCloseRequested = Close;

    window.AddChild(live, "songOpenError");
  }

  private static void Close() {
    live?.Kill();
    live = null;
  }

  /// <summary>Rough wrapped-height estimate so the modal fits its text.</summary>
  private static float Measure(string text) {
    // Null or empty text returns 0 without building an element.
    if (string.IsNullOrEmpty(text)) return 0;
    var t = Text(text, () => BodyText);
    return t.CalculatedSize().Y;
  }

  /// <summary>
  /// The first size gives the element its Width before measuring; the height is then replaced by
  /// the measured height at that same Width.
  /// </summary>
  private static TextElement Text(string text, Func<Color> colour, TVFont? font = null) {
    var e = new TextElement();
    e.Set<SizeTrait>(new TVVector(Width, 20f), nameof(Text));
    e.Set<GustUI.Traits.FontTrait>(font ?? GustUI.Resources.StaticResources.Theme.UiFontSmall, nameof(Text));
    e.Set<GustUI.Traits.ForegroundColorTrait>(new TVColor(colour), nameof(Text));
    e.Set<GustUI.Traits.TextTrait>(new TVText(text ?? ""), nameof(Text));
    e.Set<SizeTrait>(new TVVector(Width, e.CalculatedSize().Y), nameof(Text));
    return e;
  }

  /// <summary>
  /// Wraps a fixed colour as a function for the overload above.
  /// </summary>
  private static TextElement Text(string text, Color colour, TVFont? font = null) =>
      Text(text, () => colour, font);

  /// <summary>
  /// A transparent rectangle, used only to add vertical space between rows.
  /// </summary>
  private static Element Spacer(int height) => new FilledRectangleElement(0, 0, (int)Width, height,
      new TVFillSolidColor(Color.Transparent));
}
