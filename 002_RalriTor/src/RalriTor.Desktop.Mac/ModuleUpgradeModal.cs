/*
 * Builds and shows a modal that asks whether to move a module from one version to another, and
 * reports the answer through a callback. Show stacks a headline, a marked list of changes,
 * optional author notes and a follow toggle, then wraps them in a modal window with Upgrade and
 * Keep buttons. The toggle and both buttons share one captured local, so whichever path closes the
 * modal passes the toggle's latest state to onChosen. Each path kills the modal before it calls
 * onChosen. Text elements are sized from their measured text, so each box's height comes from what
 * it holds.
 */
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;
using static RalriTor.ModalButtons;

namespace RalriTor;

/// <summary>
/// The module upgrade prompt: the change spelled out, Upgrade/Keep, and the quiet follow opt-out.
/// </summary>
static class ModuleUpgradeModal
{
  /// <summary>
  /// Cancel is not a button; it comes only from the window's close request.
  /// </summary>
  internal enum Choice { Cancel, Upgrade, Keep }

  const float Width = 660;
  const float BoxPad = 10;

  static Color BodyText => StaticResources.Theme.BodyText;
  static Color DimText => StaticResources.Theme.SecondaryText;
  /// <summary>
  /// Unlike the other colours, LossText is a fixed colour and does not come from the theme.
  /// </summary>
  static Color LossText => new(225, 110, 110);
  static Color GainText => StaticResources.Theme.AccentModPositive;
  static Color WarnText => StaticResources.Theme.AccentWarning;

  static TVFont Body => StaticResources.Theme.UiFontSecondary;
  static TVFont Small => StaticResources.Theme.UiFontSmall;

  internal static void Show(WindowElement window, ModuleUpgradePlan plan, bool follow,
    Action<Choice, bool> onChosen)
  {
    // If the window or plan is null, nothing is shown and onChosen is never called.
    if (window is null || plan is null) return;

    // The buttons read this through a lambda when clicked, so a toggle flip made after the modal
    // opened is still reported.
    bool following = follow;   // the toggle sets this; the buttons read it
    var content = new VerticalStackElement { Spacing = 8 };
    content.Set<SizeTrait>(new TVVector(Width, 0));

    content.AddChild(Headline(plan), "headline");
    content.AddChild(SectionHeader($"WHAT V{plan.ToVersion} CHANGES"), "changes-header");
    content.AddChild(ChangeBox(plan), "changes");
    // The pattern matches any non-null changelog, so an empty string still gets a label and an
    // empty box.
    if (plan.Changelog is { } notes)
    {
      content.AddChild(Label("Author's notes"), "notes-label");
      content.AddChild(NoteBox(notes), "notes");
    }
    content.AddChild(Spacer(6), "gap");
    content.AddChild(FollowRow(following, v => following = v), "follow");

    var buttons = new List<BasicButtonElement>
    {
      Button("Upgrade (undoable)", StaticResources.Theme.PositiveButtonStates,
        Choice.Upgrade, () => following, onChosen),
      Button($"Keep v{plan.FromVersion} (pin)", StaticResources.Theme.NeutralButtonStates,
        Choice.Keep, () => following, onChosen),
    };
    // The window height is the content height plus 130. The content is measured here, after every
    // child has been added, so this must stay after the AddChild calls.
    var host = new ModalWindowElement(
      $"Upgrade {Name(plan)} v{plan.FromVersion} → v{plan.ToVersion}?",
      content,
      buttons,
      null,
      new TVVector(700, content.GetSize().Y + 130),
      true,
      false,
      true,
      null,
      false,
      true);
    host.IsModalQuestion = true;
    // Closing the window counts as Cancel but still reports the toggle state, so a changed follow
    // setting is not lost.
    host.OnCloseRequested = () =>
    {
      host.Kill();
      onChosen(Choice.Cancel, following);
    };
    window.AddChild(host, "moduleUpgrade");
  }

  static Element Headline(ModuleUpgradePlan plan)
  {
    var row = new FilledRectangleElement(0, 0, 660, 0, new TVFillSolidColor(Color.Transparent));
    string word = plan.Compatible ? "compatible" : "breaking";
    var tint = plan.Compatible ? GainText : WarnText;
    // The chip fill is the tint with each channel divided by four. For example, (200, 120, 40)
    // becomes (50, 30, 10), which is a dark backing for a border in the full tint.
    var wordChip = new FilledRectangleElement(0, 0, 0, 20,
      new TVFillRoundedColor(new Color(tint.R / 4, tint.G / 4, tint.B / 4), 0, tint, 1));
    var wordText = Caption(word, tint, 6, 2, 90);
    // The chip width is the measured caption width plus 14. With the caption at x 6, this leaves
    // roughly even padding on both sides.
    wordChip.Set<SizeTrait>(new TVVector(wordText.CalculatedSize().X + 14, 20));
    wordChip.AddChild(wordText, "chip-text");
    row.AddChild(wordChip, "chip");

    // The sentence starts 10 past the chip, and its wrap width shrinks by the same amount.
    float x = wordChip.GetSize().X + BoxPad;
    string sentence = plan.Compatible
      ? $"v{plan.ToVersion} keeps every control where it is. Your song can move to it whenever you like."
      : $"v{plan.ToVersion} changes the interface. Your song stays on v{plan.FromVersion} until you choose.";
    var text = Paragraph(sentence, () => BodyText, Width - x);
    text.Set<PositionTrait>(new TVVector(x, 1));
    row.AddChild(text, "sentence");

    // The row is at least 22 high, so the 20-high chip fits even when the sentence is one short
    // line.
    row.Set<SizeTrait>(new TVVector(Width, Math.Max(22, text.CalculatedSize().Y)));
    return row;
  }

  /// <summary>The changes marked loss / gain / unchanged.</summary>
  static Element ChangeBox(ModuleUpgradePlan plan)
  {
    var box = new FilledRectangleElement(0, 0, 660, 0,
      new TVFillRoundedColor(() => new(22, 22, 28), 0, () => StaticResources.Theme.SurfaceBorder, 1));
    // y is a running cursor. Each line is placed at y, and y then moves past that line.
    float y = BoxPad;

    var lines = plan.Lines;
    // With no lines, a single dim sentence takes the place of the list, and the loop below does
    // nothing.
    if (lines.Count == 0)
    {
      var none = Paragraph("Nothing about this device's controls changes.", () => DimText, Width - 20);
      none.Set<PositionTrait>(new TVVector(BoxPad, y));
      box.AddChild(none, "line-none");
      y += none.GetSize().Y;
    }

    for (int i = 0; i < lines.Count; i++)
    {
      var line = lines[i];
      var mark = line.Mark == ModuleUpgradeMark.Loss ? LossText
        : line.Mark == ModuleUpgradeMark.Gain ? GainText : DimText;
      var symbol = new TextElement { WordWrap = false };
      symbol.Set<PositionTrait>(new TVVector(BoxPad, y + 1));
      symbol.Set<SizeTrait>(new TVVector(18, 18));
      symbol.Set<FontTrait>(new TVFont
        { Family = StaticResources.Theme.SymbolFont.Family, Size = 13, Border = 0 });
      symbol.Set<ForegroundColorTrait>(new TVColor(mark));
      // Only Loss gets the minus icon. Gain and Unchanged both get the plus icon and differ only
      // in colour.
      symbol.Set<TextTrait>(new TVText(line.Mark == ModuleUpgradeMark.Loss ? UIFont.Icon(UIFont.Symbol.Minus) : UIFont.Icon(UIFont.Symbol.Plus)));
      box.AddChild(symbol, $"mark-{i}");

      var text = Paragraph(line.Text, () => line.Mark == ModuleUpgradeMark.Unchanged ? DimText : BodyText,
        Width - 40);
      text.Set<PositionTrait>(new TVVector(30, y));
      box.AddChild(text, $"line-{i}");
      // Each line takes at least 18 plus a 4 gap. For example, a paragraph 36 high moves y from 10
      // to 50.
      y += Math.Max(18, text.GetSize().Y) + 4;
    }

    // The last line's 4 gap is swapped for BoxPad, so the bottom padding matches the top padding
    // of 10.
    box.Set<SizeTrait>(new TVVector(Width, y + BoxPad - 4));
    return box;
  }

  /// <summary>The author's notes, shown verbatim.</summary>
  static Element NoteBox(string changelog)
  {
    Element box = new FilledRectangleElement(0, 0, 660, 0,
      new TVFillRoundedColor(() => new(22, 22, 28), 0, () => StaticResources.Theme.SurfaceBorder, 1));
    var text = Paragraph(changelog, () => BodyText, Width - 20);
    text.Set<PositionTrait>(new TVVector(BoxPad, BoxPad));
    box.AddChild(text, "notes-text");
    // The height is the text plus 10 above and 10 below it.
    box.Set<SizeTrait>(new TVVector(Width, text.GetSize().Y + 20));
    return box;
  }

  /// <summary>
  /// The quiet opt-out under the pair: the device-scoped auto-follow switch.
  /// </summary>
  static Element FollowRow(bool value, Action<bool> onChanged)
  {
    Element row = new FilledRectangleElement(0, 0, 660, 0, new TVFillSolidColor(Color.Transparent));
    const float width = 600;
    // The label and hint are 600 wide. This leaves room for the 48-wide toggle at x 612, which
    // ends exactly at 660.
    var label = Caption("Follow compatible updates for this device", () => BodyText, 0, 0, width);
    label.Set<FontTrait>(Body);
    row.AddChild(label, "label");
    var hint = Paragraph("bug-fix versions apply automatically; breaking ones always ask",
      () => DimText, width);
    hint.Set<PositionTrait>(new TVVector(0, 20));
    row.AddChild(hint, "hint");

    var toggle = new ToggleSwitchElement { Value = value };
    toggle.Set<PositionTrait>(new TVVector(612, 0));
    toggle.Set<SizeTrait>(new TVVector(48, 24));
    toggle.OnValueChanged = on => onChanged(on);
    row.AddChild(toggle, "toggle");

    // 20 is the label line; the hint, placed at y 20, adds its own wrapped height.
    row.Set<SizeTrait>(new TVVector(Width, 20 + hint.GetSize().Y));
    return row;
  }

  /// <summary>The plan's module name, or a generic stand-in when it has none.</summary>
  static string Name(ModuleUpgradePlan plan) =>
    string.IsNullOrWhiteSpace(plan.Name) ? "this module" : plan.Name;

  /// <summary>One of the pair's buttons, in the shared wide size.</summary>
  static BasicButtonElement Button(string label, ButtonStates states, Choice choice,
    Func<bool> follow, Action<Choice, bool> onChosen)
  {
    // follow is read on each click rather than when the button is built. The double Parent step
    // depends on the button sitting in a row directly inside the modal.
    var button = new BasicButtonElement(label, Color.White,
      new TVSmartFill { States = states }, new TVVector(0, 0), Wide,
      new TVEvent<ClickEventArgs>(args =>
      {
        // Kill the modal that holds the button row.
        args.Element.Parent.Parent.Kill();
        // The modal is already killed at this point, so onChosen can open other UI without this
        // one in the way.
        onChosen(choice, follow());
      }));
    button.Set<FontTrait>(Body);
    return button;
  }

  static TextElement SectionHeader(string text)
  {
    var e = new TextElement { WordWrap = false };
    e.Set<SizeTrait>(new TVVector(Width, 22));
    e.Set<FontTrait>(Small);
    e.Set<ForegroundColorTrait>(new TVColor(() => StaticResources.Theme.AccentSelection));
    e.Set<TextTrait>(new TVText(text ?? ""));
    return e;
  }

  static TextElement Label(string text)
  {
    var e = new TextElement { WordWrap = false };
    e.Set<SizeTrait>(new TVVector(Width, 18));
    e.Set<FontTrait>(Small);
    e.Set<ForegroundColorTrait>(new TVColor(() => DimText));
    e.Set<TextTrait>(new TVText(text ?? ""));
    return e;
  }

  static TextElement Caption(string text, Func<Color> colour, float x, float y, float width)
  {
    var e = new TextElement { WordWrap = false };
    e.Set<PositionTrait>(new TVVector(x, y));
    e.Set<SizeTrait>(new TVVector(width, 20));
    e.Set<FontTrait>(Small);
    e.Set<ForegroundColorTrait>(new TVColor(colour));
    e.Set<TextTrait>(new TVText(text ?? ""));
    return e;
  }

  /// <summary>
  /// This overload wraps a fixed colour in a lambda, so both forms share one body.
  /// </summary>
  static TextElement Caption(string text, Color colour, float x, float y, float width) =>
    Caption(text, () => colour, x, y, width);

  static TextElement Paragraph(string text, Func<Color> colour, float width)
  {
    var e = new TextElement { WordWrap = true };
    e.Set<PositionTrait>(new TVVector(0, 0));
    e.Set<SizeTrait>(new TVVector(width, 18));
    e.Set<FontTrait>(Small);
    e.Set<ForegroundColorTrait>(new TVColor(colour));
    e.Set<TextTrait>(new TVText(text ?? ""));
    // The width is set first so that the wrapped measurement uses it. The height is then taken
    // from the measured text, with a minimum of 18. Swapping these steps would measure at the
    // wrong width.
    e.Set<SizeTrait>(new TVVector(width, Math.Max(18, e.CalculatedSize().Y)));
    return e;
  }

  /// <summary>
  /// A transparent block of the full width, used only to add vertical space in the stack.
  /// </summary>
  static Element Spacer(int height) =>
    new FilledRectangleElement(0, 0, 660, height, new TVFillSolidColor(Color.Transparent));
}
