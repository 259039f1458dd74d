using System.Collections.Generic;
using GustUI.Elements;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// The Credits modal: who built selbevex, the toolkit it stands on, and the
/// libraries behind the sound. A "Thanks" line leads into the supporter roll
/// (<see cref="Data.SupporterRoll"/>), grouped by rank.
/// The stack's fill is turned opaque (no see-through onto the transport), and
/// the modal measures its height from content.
/// </summary>
internal static class CreditsModal {
  private const float Width = 660f;
  private const float Pad = 20f;
  /// <summary>
  /// 660 minus 20 of padding each side gives 620, the width every row is laid out at.
  /// </summary>
  private const float ContentWidth = Width - Pad * 2;
  private const float RailWidth = 24f;            // keep lines clear of the close button
  private static readonly Color Accent = new(120, 205, 140);

  private static Color Body => GustUI.Resources.StaticResources.Theme.BodyText;
  private static Color Dim => GustUI.Resources.StaticResources.Theme.SecondaryText;

  private static ModalWindowElement? live;
  /// <summary>
  /// Counter behind the "r0", "r1", ... child keys, so no two rows in one stack share a key.
  /// </summary>
  private static int rowSeq;

  internal static void Show(WindowElement window) {
    if (window == null) {
      return;
    }

    // Restarts the keys for each fresh Credits stack.
    rowSeq = 0;
    var stack = new VerticalStackElement { Spacing = 4, Padding = Pad };
    // Height 0: the height comes from the content.
    stack.Set<SizeTrait>(new TVVector(Width, 0), nameof(Show));
    stack.Set<GustUI.Traits.BackgroundFillTrait>(
        new TVFillSolidColor(() => Opaque(GustUI.Resources.StaticResources.Theme.SurfacePanel)), nameof(Show));

    Line(stack, "ralritor", Body, GustUI.Resources.StaticResources.Theme.UiFontSecondary);
    Line(stack, "A DAW-style music sequencer and synth.", Dim);

    Gap(stack);
    Heading(stack, "Made by");
    Line(stack, "Alex Morgan — design, code and sound.", Body);
    Line(stack, "© Alex Morgan 2026.", Dim);

    Gap(stack);
    Heading(stack, "Built with");
    Line(stack, "KNI (nkast.Xna.Framework) — Dana Whitfield's XNA / MonoGame-family runtime that selbevex runs on, desktop and browser.", Body);
    Line(stack, "GustUI — the in-house immediate-geometry UI toolkit every pixel of this app is drawn with.", Body);
    Line(stack, ".NET and Blazor WebAssembly — Microsoft.", Body);

    Gap(stack);
    Heading(stack, "Audio and codecs");
    Line(stack, "OggVorbisEncoder — Ogg Vorbis export (MIT).", Body);
    Line(stack, "NVorbis — Ogg Vorbis decoding (Chris Bell).", Body);
    Line(stack, "NLayer — MP3 decoding.", Body);
    Line(stack, "WavPack — hybrid lossless sample compression (Sam Porter), ported for the compressed wave banks.", Body);
    Line(stack, "Newtonsoft.Json — legacy song parsing (Lee Hartley).", Body);
    Line(stack, "Signalsmith Stretch — time-stretch and pitch, ported to C# with its STFT and FFT (Robin Ashby / Signalsmith Audio, MIT).", Body);
    Line(stack, "The full licence texts are under Licences, below.", Dim);

    Gap(stack);
    Heading(stack, "Grand piano");
    Line(stack, "Grand piano samples: Zenph Studios Yamaha Disklavier Pro multisamples, recorded for the OLPC sound sample library (Dr. Pat Selwyn, Zenph Studios). SoundFont by Jordan Reyes (jordan@samples.example) for the FreePats project. Licensed Creative Commons Attribution 3.0 — creativecommons.org/licenses/by/3.0. Modified for embedding in ralritor: decay tails trimmed and samples WavPack-hybrid compressed; all five velocity layers kept at 44.1 kHz.", Dim);

    Gap(stack);
    Heading(stack, "Thanks");
    Line(stack, "To the selbevex community — the Patreon supporters, the backers and the volunteer testers who keep this going. You are the reason it exists.", Body);
    AddSupporters(stack);

    var close = new BasicButtonElement(
        "Close",
        () => GustUI.Resources.StaticResources.Theme.BodyText,
        new TVSmartFill { States = GustUI.Resources.StaticResources.Theme.NeutralButtonStates },
        new TVVector(0, 0),
        ModalButtons.Footer,
        new TVEvent<ClickEventArgs>(_ => Close()));
    close.Set<GustUI.Traits.FontTrait>(GustUI.Resources.StaticResources.Theme.UiFontSecondary, nameof(Show));

    var licences = new BasicButtonElement(
        "Licences",
        () => GustUI.Resources.StaticResources.Theme.BodyText,
        new TVSmartFill { States = GustUI.Resources.StaticResources.Theme.NeutralButtonStates },
        new TVVector(0, 0),
        ModalButtons.Footer,
        new TVEvent<ClickEventArgs>(_ => ShowLicences(window)));
    licences.Set<GustUI.Traits.FontTrait>(GustUI.Resources.StaticResources.Theme.UiFontSecondary, nameof(Show));

    // Drops any Credits modal still open, so opening it twice never stacks two.
    live?.Kill();
    live = new ModalWindowElement(
        "Credits",
        stack,
        new List<BasicButtonElement> { close, licences },
        measure: new TVVector(Width + RailWidth, 0),
        dismissOnOutsideClick: true,
        isModalQuestion: true);
    live.BodyBleed = true;
    // Every way of closing, outside clicks included, goes through Close, so the notices modal goes
    // too and the field is cleared.
    live.OnCloseRequested = Close;
    window.AddChild(live, "credits");
  }

  private static void Close() {
    // The notices modal is a sibling, not a child, so it has to be killed here or it would outlive
    // Credits.
    CloseLicences();
    live?.Kill();
    live = null;
  }

  private static ModalWindowElement? licencesModal;

  /// <summary>
  /// The third-party notices, opened from Credits, as a sibling modal: same
  /// conventions as the credits body, its fill turned opaque, and a single
  /// Close returning to Credits. A name set between two `---` rules becomes a
  /// heading, so the plain notices read as a document rather than a wall of
  /// prose.
  /// </summary>
  internal static void ShowLicences(WindowElement window) {
    if (window == null) {
      return;
    }

    var stack = new VerticalStackElement { Spacing = 4, Padding = Pad };
    stack.Set<SizeTrait>(new TVVector(Width, 0), nameof(ShowLicences));
    stack.Set<GustUI.Traits.BackgroundFillTrait>(
        new TVFillSolidColor(() => Opaque(GustUI.Resources.StaticResources.Theme.SurfacePanel)), nameof(ShowLicences));

    // One row per notice entry, not per line: a whole entry (name, notice,
    // upstream link) is one wrapped TextElement.
    string[] notices = Selbevex.Audio.ThirdPartyNotices.Text.Split("\n\n");
    // Entries are split on a blank line; a "---", name, "---" block becomes three lines below and
    // turns into a heading.
    foreach (string notice in notices) {
      // Trims stray newlines left when entries are separated by more than one blank line.
      string[] lines = notice.Trim('\n').Split('\n');
      // A name between two rules is a heading; anything else is plain text.
      if (lines.Length == 3 && IsRule(lines[0]) && IsRule(lines[2])) {
        Gap(stack);
        Heading(stack, lines[1].Trim());
      } else if (notice.Trim().Length > 0) {
        // Upstream links keep their line breaks; prose joins into one
        // wrapping line so it reflows to the width.
        bool links = lines[0].StartsWith("Upstream:", System.StringComparison.Ordinal);
        Line(stack, links ? string.Join("\n", lines).Trim() : string.Join(" ", lines).Trim(), Body);
      }
    }

    var close = new BasicButtonElement(
        "Close",
        () => GustUI.Resources.StaticResources.Theme.BodyText,
        new TVSmartFill { States = GustUI.Resources.StaticResources.Theme.NeutralButtonStates },
        new TVVector(0, 0),
        ModalButtons.Footer,
        new TVEvent<ClickEventArgs>(_ => CloseLicences()));
    close.Set<GustUI.Traits.FontTrait>(GustUI.Resources.StaticResources.Theme.UiFontSecondary, nameof(ShowLicences));

    licencesModal?.Kill();
    licencesModal = new ModalWindowElement(
        "Licences",
        stack,
        new List<BasicButtonElement> { close },
        measure: new TVVector(Width + RailWidth, 0),
        dismissOnOutsideClick: true,
        isModalQuestion: true);
    licencesModal.BodyBleed = true;
    licencesModal.OnCloseRequested = CloseLicences;
    window.AddChild(licencesModal, "licences");
  }

  /// <summary>
  /// Closes just the notices, returning to Credits (which still stands).
  /// </summary>
  private static void CloseLicences() {
    licencesModal?.Kill();
    licencesModal = null;
  }

  private static bool IsRule(string line) {
    // True for a non-empty line of only dashes and whitespace, such as "---" or " ----- "; a line
    // of spaces also counts.
    return line.Length > 0 && line.Trim().Trim('-').Length == 0;
  }

  /// <summary>
  /// The supporter roll (<see cref="Data.SupporterRoll"/>): paying supporters by
  /// rank, current ones first; nothing shown if the roll is empty.
  /// </summary>
  private static void AddSupporters(VerticalStackElement stack)
  {
    Data.SupporterRoll.Roll roll = Data.SupporterRoll.Current;
    if (roll.Current.Count == 0 && roll.Past.Count == 0)
    {
      return;
    }

    if (roll.Current.Count > 0)
    {
      Gap(stack);
      Heading(stack, "Supporters");
      // Relies on the current supporters arriving grouped by rank: each change of rank starts a
      // new row. Ranks 3, 3, 2 give "A · B", a gap, then "C".
      int rank = roll.Current[0].Rank;
      var row = new System.Collections.Generic.List<string>();
      foreach (Data.SupporterRoll.Supporter s in roll.Current)
      {
        if (s.Rank != rank)
        {
          Line(stack, string.Join(" · ", row), Body);
          Gap(stack);
          row.Clear();
          rank = s.Rank;
        }
        row.Add(s.Name);
      }
      // Flushes the last rank's row, which the loop never writes.
      if (row.Count > 0)
      {
        Line(stack, string.Join(" · ", row), Body);
      }
    }

    if (roll.Past.Count > 0)
    {
      Gap(stack);
      Heading(stack, "Thanks to all those who have previously supported us");
      // Condensed and dimmer: the names are real gratitude, the emphasis is not.
      Line(stack, string.Join(" · ", roll.Past), Dim);
    }
  }

  /// <summary>Section header, green like the licence headings.</summary>
  private static void Heading(VerticalStackElement stack, string text) =>
      stack.AddChild(Text(text, new Color(120, 205, 140), GustUI.Resources.StaticResources.Theme.UiFont),
          "r" + rowSeq++);

  /// <summary>
  /// A null font falls back to the small UI font in Text.
  /// </summary>
  private static void Line(VerticalStackElement stack, string text, Color colour, TVFont font = null) =>
      stack.AddChild(Text(text, colour, font), "r" + rowSeq++);

  /// <summary>
  /// An invisible 8-pixel spacer at content width.
  /// </summary>
  private static void Gap(VerticalStackElement stack) =>
      stack.AddChild(new FilledRectangleElement(0, 0, (int)ContentWidth, 8,
          new TVFillSolidColor(Color.Transparent)), "r" + rowSeq++);

  /// <summary>
  /// Lines measure against the content width, not the window width: text fills
  /// its whole measure, so measuring at the stack width would overflow by the
  /// padding and clip the right edge.
  /// </summary>
  private static TextElement Text(string text, Color colour, TVFont font = null) {
    var e = new TextElement();
    e.Set<GustUI.Traits.FontTrait>(font ?? GustUI.Resources.StaticResources.Theme.UiFontSmall, nameof(Text));
    e.Set<GustUI.Traits.ForegroundColorTrait>(new TVColor(colour), nameof(Text));
    // Width goes on before the text so the wrap is measured at 620; Pad is only a provisional
    // height.
    e.Set<SizeTrait>(new TVVector(ContentWidth, Pad), nameof(Text));
    e.Set<GustUI.Traits.TextTrait>(new TVText(text ?? ""), nameof(Text));
    // The height is then pinned to the wrapped text, so the stack sizes from content.
    e.Set<SizeTrait>(new TVVector(ContentWidth, e.CalculatedSize().Y), nameof(Text));
    return e;
  }

  /// <summary>
  /// Forces alpha to 255 so a translucent theme panel can't show what lies underneath.
  /// </summary>
  private static Color Opaque(Color c) => new(c.R, c.G, c.B, (byte)255);
}
