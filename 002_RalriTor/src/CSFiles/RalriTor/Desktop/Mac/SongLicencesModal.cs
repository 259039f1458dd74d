/*
 * Builds the "Licences" modal for the current song as a vertical stack of text rows. When the song
 * has credits, the stack holds, in order, the most restrictive licence with its terms and a
 * commercial-use verdict, then the required attribution lines with a copy button. Next come the
 * sources sorted by service and title, and then the modules. For each module, the matching device
 * in the song's channel chains adds a bypass warning or gate wording. The modal is sized from the
 * stack after every row is added.
 */
using Microsoft.Xna.Framework;
using GustUI.Elements;
using GustUI.Proxies;
using GustUI.Resources;
using GustUI.TraitValues;
using Selbevex.Core;
using Selbevex.Services;
using RalriTor.Data;

namespace RalriTor;

/// <summary>
/// What the user may do with the song — a summary plus the exact credits the samples and module
/// terms ask for.
/// </summary>
internal static class SongLicencesModal
{
	private const float Width = 620f;
	private const float Pad = 16f;

	private static Color BodyText => StaticResources.Theme.BodyText;
	private static Color DimText => StaticResources.Theme.SecondaryText;
	private static readonly Color GoodText = new Color(120, 210, 140);
	private static readonly Color WarnText = new Color(235, 180, 90);

	internal static void Show(WindowElement window)
	{
		var song = SongRepository.Song;

		var stack = new VerticalStackElement { Spacing = 10 };
		stack.Set<GustUI.Traits.SizeTrait>(new TVVector(Width, 0), context: "Show");

		// With no song, or a song with no sample or module credits, the dialog shows a single
		// explanatory line.
		if (song == null || (song.Credits.Count == 0 && song.ModuleCredits.Count == 0))
		{
			stack.AddChild(Text("This song doesn't use anything from a wave source or the module store yet, so there's nothing to credit. Built-in packs carry no restrictions.", Width,
				() => DimText), "empty");
		}
		else
		{
			AddHeadline(stack, song);
			AddAttributions(stack, song);
			AddSources(stack, song);
			AddModules(stack, song);
		}

		var close = new BasicButtonElement(
			"Close", Color.White,
			new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
			new TVVector(0, 0), ModalButtons.Footer,
			new TVEvent<ClickEventArgs>(args =>
			{
				// Kills the element two levels above the clicked button.
				args.Element!.Parent!.Parent!.Kill();
			}));
		close.Set<GustUI.Traits.FontTrait>(StaticResources.Theme.UiFontSecondary);

		// The height is measured after all rows exist, plus a fixed allowance of 120 for the title
		// and footer.
		window.AddChild(new ModalWindowElement(
			"Licences", stack, new List<BasicButtonElement> { close },
			null, new TVVector(Width + 40, stack.GetSize().Y + 120)), "songLicences");
	}

	private static void AddHeadline(VerticalStackElement stack, Song song)
	{
		// The ranking function picks the worst tier: Item1 is that tier's code and Item2 is the
		// source it came from. Without a named source, no headline is shown.
		var worst = SongCredits.MostRestrictiveTier(song, t => LicenceInfo.Restrictiveness((LicenceTier)t));
		if (worst == null || worst.Value.Item2 == null)
			return;

		var code = (LicenceTier)worst.Value.Item1;
		bool commercial = LicenceInfo.AllowsCommercialUse(code);

		stack.AddChild(Text($"Most restrictive licence in this song — from \"{worst.Value.Item2}\"", Width,
			() => DimText), "headlineLabel");
		stack.AddChild(Text(LicenceInfo.ShortName(code), Width,
			commercial ? GoodText : WarnText, StaticResources.Theme.UiFontSecondary), "headline");
		stack.AddChild(Text(LicenceInfo.FullText(code), Width,
			() => BodyText), "headlineTerms");
		// The verdict rests only on the most restrictive tier found above.
		stack.AddChild(Text(commercial
				? "Commercial use is allowed under every licence this song uses."
				: "At least one source here does NOT allow commercial use. Check the list below before selling or monetising this track.",
			Width, () => commercial ? DimText : WarnText), "headlineVerdict");
		stack.AddChild(Spacer(), "gap1");
	}

	private static void AddAttributions(VerticalStackElement stack, Song song)
	{
		var attributions = SongCredits.Attributions(song);
		if (attributions.Count == 0)
			return;

		stack.AddChild(Text("You must credit", Width, () => DimText), "attribLabel");
		foreach (string line in attributions)
			stack.AddChild(Text("• " + line, Width, () => BodyText), "attrib-" + line.GetHashCode());

		// The handler captures this same attributions list, so the copied text matches the lines
		// shown.
		var copy = new BasicButtonElement(
			"Copy credits", () => StaticResources.Theme.BodyText,
			new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
			new TVVector(0, 0), new TVVector(160, 28),
			new TVEvent<ClickEventArgs>(args => CopyCredits(attributions)));
		copy.Set<GustUI.Traits.FontTrait>(StaticResources.Theme.UiFontSecondary);
		stack.AddChild(copy, "copyCredits");
		stack.AddChild(Spacer(), "gap2");
	}

	/// Per sample: the title, its author, the service, and where the user can return to the source.
	private static void AddSources(VerticalStackElement stack, Song song)
	{
		if (song.Credits.Count == 0)
			return;

		stack.AddChild(Text("Sources used", Width, () => DimText), "sourcesLabel");

		// The list is sorted by service, then by title, both ignoring case.
		foreach (var credit in song.Credits.OrderBy(c => c.ServiceName, StringComparer.OrdinalIgnoreCase)
			                                   .ThenBy(c => c.Title, StringComparer.OrdinalIgnoreCase))
		{
			var tier = (LicenceTier)credit.LicenceTier;
			// A blank author drops the " by" part, giving for example "Rain  —  ServiceX  ·
			// tier".
			string by = string.IsNullOrWhiteSpace(credit.Author) ? "" : $" by {credit.Author}";
			stack.AddChild(Text($"{credit.Title}{by}  —  {credit.ServiceName}  ·  {LicenceInfo.ShortName(tier)}",
				Width, () => BodyText), "source-" + credit.RemoteId);

			// A clickable link row is added only when the credit has a source URL.
			if (!string.IsNullOrWhiteSpace(credit.SourceUrl))
			{
				var link = new BasicButtonElement(
					credit.SourceUrl, () => StaticResources.Theme.AccentSelection,
					new TVFillSolidColor(Color.Transparent), new TVVector(0, 0), new TVVector(Width, 20),
					new TVEvent<ClickEventArgs>(args => ServicesTab.OpenUrl(credit.SourceUrl)));
				link.Set<GustUI.Traits.FontTrait>(StaticResources.Theme.UiFontSmall);
				stack.AddChild(link, "link-" + credit.RemoteId);
			}
		}
	}

	private static void AddModules(VerticalStackElement stack, Song song)
	{
		if (song.ModuleCredits.Count == 0)
			return;

		stack.AddChild(Spacer(), "gap3");
		stack.AddChild(Text("Modules", Width, () => DimText), "modulesLabel");

		foreach (var module in song.ModuleCredits.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
		{
			// The terms start with the usage tier's short name, and further terms are joined with
			// " · ".
			var terms = new List<string> { LicenceInfo.ShortName((LicenceTier)module.UsageTier) };
			if (module.AttributionRequired)
				terms.Add("attribution required");

			// Say which devices are running unlicensed rather than just the project permission.
			var (device, channel) = DeviceFor(song, module.ProductCode);
			Color line = BodyText;
			// A bypassed device gets its badge and the channel name, and the row is drawn in the
			// warning colour.
			if (device?.BypassReason != null)
			{
				terms.Add(SongModuleGate.BadgeFor(device));
				terms.Add($"{channel} bypassed");
				line = WarnText;
			}
			else if (device != null)
			{
				// A device that isn't bypassed adds the short wording for its gate reason, if
				// there is any.
				var gate = ModuleGate.For(device);
				string same = ModuleWording.Short(gate.Reason);
				if (!string.IsNullOrEmpty(same))
					terms.Add(same);
			}

			var entry = Text($"{module.Name} v{module.Version} by {module.AuthorName}  —  {string.Join("  ·  ", terms)}",
				Width, line);
			// Only modules with a matching device get a click handler and tooltip that open that
			// device's about dialog.
			if (device != null)
			{
				var about = device;
				entry.AddTrait<GustUI.Traits.OnMouseRelease>()
					.Set(new TVEvent<ClickEventArgs>(_ =>
						ModuleAboutModal.ShowFor(StaticResources.RootWindow, about)));
				GustUI.Elements.TooltipElement.Attach(entry,
					$"Click for what you may do with {module.Name}.");
			}
			stack.AddChild(entry, "module-" + module.ProductCode);
		}
	}

	private static (ChainDevice? device, string channel) DeviceFor(Song song, string productCode)
	{
		// Channels are scanned in order and the first device whose product code matches, ignoring
		// case, wins, along with its channel name.
		for (int ch = 0; ch < song.Channels.Count; ch++)
		{
			foreach (var device in song.Channels[ch].Chain)
			{
				var r = device.Ref;
				if (r != null && string.Equals(r.ProductCode, productCode, StringComparison.OrdinalIgnoreCase))
					return (device, ModuleShareWarnings.ChannelName(song.Channels[ch], ch));
			}
		}
		// No match gives a null device and an empty channel name.
		return (null, "");
	}

	private static void CopyCredits(List<string> attributions)
	{
		string block = string.Join(Environment.NewLine, attributions);
		try
		{
			// Each attribution goes on its own line. An exception from the clipboard write becomes
			// a kept problem toast instead of the status message.
			GustUI.Managers.ClipboardBridge.Write?.Invoke(block);
			StatusBar.ShowTransient("Credits copied");
		}
		catch (Exception ex)
		{
			Toasts.Keep($"Couldn't copy: {ex.Message}", ToastKind.Problem);
		}
	}

	/// <summary>
	/// A zero-height transparent row, so the stack's spacing alone forms the gap.
	/// </summary>
	private static Element Spacer() => new FilledRectangleElement(0, 0, 620, 0,
		new TVFillSolidColor(Color.Transparent));

	/// <summary>
	/// Each row is indented by Pad and narrowed by both pads. For example, 620 leaves 588.
	/// </summary>
	private static TextElement Text(string text, float width, Func<Color> color,
		TVFont? font = null)
	{
		var element = new TextElement();
		element.Set<GustUI.Traits.PositionTrait>(new TVVector(Pad, 0), context: "Text");
		element.Set<GustUI.Traits.SizeTrait>(new TVVector(width - 2 * Pad, 20), context: "Text");
		element.Set<GustUI.Traits.FontTrait>(font ?? StaticResources.Theme.UiFontSmall, context: "Text");
		element.Set<GustUI.Traits.ForegroundColorTrait>(new TVColor(color), context: "Text");
		element.Set<GustUI.Traits.TextTrait>(new TVText(text ?? ""), context: "Text");
		// The height starts at 20 and is then reset to the measured text height, so wrapped text
		// gets its full height in the stack.
		element.Set<GustUI.Traits.SizeTrait>(new TVVector(width - 2 * Pad, element.CalculatedSize().Y), context: "Text");
		return element;
	}

	/// <summary>
	/// This overload wraps a fixed colour for rows whose colour never changes with the theme.
	/// </summary>
	private static TextElement Text(string text, float width, Color color, TVFont? font = null) =>
		Text(text, width, () => color, font);
}
