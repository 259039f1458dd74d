/*
 * Shows a buddy list and one open message thread inside a modal, drawing everything from the
 * shared BuddyHost.Live state. Show builds the element tree once and keeps its scroll stacks,
 * labels and input in static fields, which later redraws fill in. Pump is meant to be called
 * repeatedly: it rebuilds both panes whenever Live.Version differs from the version last drawn,
 * and it counts down the pending scroll-to-end requests. Select opens a thread through
 * Live.OpenAsync, while Send and Answer await Live calls and report the outcome on the status
 * line. Close removes the modal and resets the selection and flags, so the next Show starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selbevex.Services.Providers.SelbevexCentral;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace RalriTor
{
	/// <summary>
	/// Buddies from selbevex central, and the private messages between this app and another user's, rendered as a
	/// chat: your buddy list down the left, the open conversation beside it with a box to write into at the bottom.
	/// </summary>
	internal static class BuddiesModal
	{
		/// <summary>
		/// Layout in pixels. The content area is ListWidth + Gap + ThreadWidth wide (260 + 14 + 440
		/// = 714) and BodyHeight tall, and the thread pane starts at x = 274.
		/// </summary>
		private const float ListWidth = 260f;
		private const float Gap = 14f;
		private const float ThreadWidth = 440f;
		private const float BodyHeight = 440f;
		private const float RowHeight = 46f;
		private const float RequestHeight = 56f;
		private const float HeaderHeight = 50f;
		private const float InputHeight = 32f;
		private const float SendWidth = 90f;

		/// <summary>
		/// A fixed colour for refusals and errors, not taken from the theme.
		/// </summary>
		private static readonly Color BadText = new Color(225, 120, 120);

		/// <summary>
		/// The open modal. The element fields below point into its tree; each Show replaces them,
		/// and Close does not clear them.
		/// </summary>
		private static ModalWindowElement live;
		private static VerticalScrollElement listScroll, threadScroll;
		private static VerticalStackElement listStack, threadStack;
		private static TextElement threadTitle, threadSub, status;
		private static TextFieldElement input;

		/// <summary>The buddy whose conversation is showing, or null for none.</summary>
		private static string selected;

		/// <summary>
		/// The Live.Version drawn by the last Rebuild. Show and Close reset it to -1 so that Pump's
		/// comparison forces a redraw.
		/// </summary>
		private static int shownVersion = -1;

		/// <summary>Frames still to scroll the thread to its end.</summary>
		private static int scrollToEnd;

		/// <summary>
		/// Counter behind Next(). BuildList resets it, so list children are named r0, r1 and so on
		/// within each build.
		/// </summary>
		private static int rowSeq;
		/// <summary>
		/// Set while a send is awaiting Live.SendAsync, so that a second Enter or click does
		/// nothing.
		/// </summary>
		private static bool sending;

		private static float Width => ListWidth + Gap + ThreadWidth;
		private static Color BodyText => StaticResources.Theme.BodyText;
		private static Color DimText => StaticResources.Theme.SecondaryText;
		private static Color Accent => StaticResources.Theme.AccentSelection;
		private static Color Online => StaticResources.Theme.AccentModPositive;
		private static Color Away => StaticResources.Theme.AccentWarning;

		/// <summary>
		/// Needs the modal to still be attached. A modal removed by other means leaves live set
		/// with a null Parent, and Pump then cleans up.
		/// </summary>
		internal static bool IsOpen => live != null && live.Parent != null;
		private static BuddyLive Live => BuddyHost.Live;

		/// <summary>
		/// A menu entry that opens the modal with no buddy preselected.
		/// </summary>
		internal static MenuItemModel MenuItem(WindowElement window) =>
			new MenuItemModel
			{
				Text = "Buddies...",
				Icon = UIFont.Icon(UIFont.Symbol.MessageText),
				Action = _ => Show(window),
			};

		internal static void Show(WindowElement window, string userId = null)
		{
			if (window == null) return;
			// Closes any earlier modal first, so only one exists and Live.Close stops any thread
			// it was following.
			Close();

			var content = new FilledRectangleElement(0, 0, (int)Width, (int)BodyHeight, new TVFillSolidColor(Color.Transparent), 0);

			listScroll = new VerticalScrollElement();
			listScroll.Set<PositionTrait>(new TVVector(0, 0), "Show");
			listScroll.Set<SizeTrait>(new TVVector(ListWidth, BodyHeight), "Show");

			listStack = new VerticalStackElement { Spacing = 0 };
			// The stack is 12 pixels narrower than its scroll area. BuildList uses the same
			// ListWidth - 12 as the width of every row.
			listStack.Set<SizeTrait>(new TVVector(ListWidth - 12f, 0), "Show");
			listScroll.AddChild(listStack, "list");
			content.AddChild(listScroll, "buddyList");

			// A seam between the list and the conversation.
			var seam = new FilledRectangleElement((int)(ListWidth + Gap / 2f), 0, 1, (int)BodyHeight,
				new TVFillSolidColor(() => StaticResources.Theme.SurfaceBorder), 0);
			content.AddChild(seam, "seam");

			// The thread pane's left edge: 260 + 14 = 274.
			float tx = ListWidth + Gap;

			threadTitle = Label("", () => BodyText, tx, 0, ThreadWidth, StaticResources.Theme.UiFontSecondary);
			content.AddChild(threadTitle, "threadTitle");
			threadSub = Label("", () => DimText, tx, 24, ThreadWidth, StaticResources.Theme.UiFontSmall);
			content.AddChild(threadSub, "threadSub");

			threadScroll = new VerticalScrollElement();
			threadScroll.Set<PositionTrait>(new TVVector(tx, HeaderHeight), "Show");
			// Height 440 - 50 - 60 = 330. The bottom 60 pixels hold the status line (y 384) and
			// the reply box and Send button (y 408).
			threadScroll.Set<SizeTrait>(new TVVector(ThreadWidth, BodyHeight - HeaderHeight - 60f), "Show");
			threadStack = new VerticalStackElement { Spacing = 10 };
			threadStack.Set<SizeTrait>(new TVVector(ThreadWidth - 16f, 0), "Show");
			threadScroll.AddChild(threadStack, "thread");
			content.AddChild(threadScroll, "threadScroll");

			status = Label("", () => DimText, tx, BodyHeight - 56f, ThreadWidth, StaticResources.Theme.UiFontSmall);
			content.AddChild(status, "status");

			// Pressing Enter and clicking Send both go through Send, where the sending flag stops
			// a double submit.
			input = new TextFieldElement { MaxLength = 2000, Placeholder = "Write a reply" };
			input.Set<PositionTrait>(new TVVector(tx, BodyHeight - InputHeight), "Show");
			input.Set<SizeTrait>(new TVVector(ThreadWidth - SendWidth - 8f, InputHeight), "Show");
			input.FitText();
			input.OnSubmit = _ => Send();
			content.AddChild(input, "reply");

			var send = new BasicButtonElement("Send", Color.White, new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
				new TVVector(tx + ThreadWidth - SendWidth, BodyHeight - InputHeight),
				new TVVector(SendWidth, InputHeight),
				new TVEvent<ClickEventArgs>(_ => Send()));
			send.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Show");
			content.AddChild(send, "send");

			var footer = new List<BasicButtonElement>
			{
				FooterButton("Close", true, Close),
				FooterButton("selbevex central", false, () => ServicesTab.OpenUrl("https://www.studio-central.example/")),
			};

			// The modal is Width + 40 = 754 pixels wide and 560 tall.
			live = new ModalWindowElement("Buddies", content, footer, null, new TVVector(Width + 40f, 560f),
				true, false, true, null, false, true);
			// Closing from the window's own controls runs the same cleanup as the footer's Close
			// button.
			live.OnCloseRequested = Close;
			window.AddChild(live, "buddies");

			// The selection is the explicit userId if given, otherwise the first buddy with unread
			// messages, otherwise none.
			selected = userId ?? Live.Buddies.FirstOrDefault(x => x.Unread > 0)?.Id;
			shownVersion = -1;
			// Select runs before Rebuild, so the first drawing already highlights the row and
			// shows that thread.
			if (selected != null) Select(selected);
			Rebuild();
		}

		internal static void Close()
		{
			// Live.Close is called even when no modal is open. The thread poll stops whenever this
			// view goes away.
			Live.Close();
			live?.Kill();
			live = null;
			selected = null;
			shownVersion = -1;
			sending = false;
		}

		/// <summary>
		/// Checks the modal is still attached, drops a vanished selection, redraws on a version
		/// change and runs the scroll countdown.
		/// </summary>
		internal static void Pump()
		{
			if (live == null) return;
			if (live.Parent == null) { Close(); return; }

			// Only judged after Live.HasPulsed, so a buddy not yet loaded on the first fetch is
			// not taken as gone.
			if (selected != null && Live.Find(selected) == null && Live.HasPulsed)
			{
				// The buddy went away while the window was open. Stop polling a thread nobody is reading any
				// more; the list below is the answer to "why".
				selected = null;
				Live.Close();
			}

			if (Live.Version != shownVersion) Rebuild();
			// Sets the scroll to float.MaxValue on each of the next scrollToEnd calls, counting
			// down. Select and Send ask for 4 calls, and BuildThread for at least 3.
			if (scrollToEnd > 0) { threadScroll.ScrollPosition = float.MaxValue; scrollToEnd--; }
		}

		/// <summary>
		/// Does not redraw by itself. The highlight and thread appear on the next Rebuild, which
		/// Show runs directly and Pump runs once Live.Version changes.
		/// </summary>
		private static void Select(string userId)
		{
			selected = userId;
			status?.Set<TextTrait>(new TVText(""), "Select");
			scrollToEnd = 4;
			Live.OpenAsync(userId);
			if (input != null) StaticResources.InputManager?.SetFocus(input);
		}

		private static void Rebuild()
		{
			// Recorded before building, so Pump compares later versions against the one this build
			// read.
			shownVersion = Live.Version;
			BuildList();
			BuildThread();
		}

		/// <summary>The buddy list, and beneath it whatever is waiting on the central's side.</summary>
		private static void BuildList()
		{
			// States are checked in order, and each early return leaves the list with a single
			// message: not signed in, refused, still loading or failing, then requests followed by
			// either the empty note or the buddies.
			listStack.ClearChildren();
			rowSeq = 0;
			float w = ListWidth - 12f;

			if (!Live.Running)
			{
				listStack.AddChild(Paragraph("Sign in to selbevex central to see your buddies and read your messages.", w), Next());
				listStack.AddChild(Spacer(10), Next());
				var signIn = new BasicButtonElement("Sign in", Color.White, new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
					new TVVector(0, 0), ModalButtons.Footer, new TVEvent<ClickEventArgs>(_ => RalriTorGame.Current?.RequestCentralSignIn()));
				signIn.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "BuildList");
				listStack.AddChild(signIn, Next());
				return;
			}

			if (Live.Refused)
			{
				listStack.AddChild(Paragraph("selbevex central didn't accept this sign-in for buddies. Sign out and in again in Preferences > Services.", w, BadText), Next());
				return;
			}

			if (!Live.HasPulsed)
			{
				// For example, a LastError of "Timeout." reads "Couldn't reach selbevex central
				// (Timeout). Trying again shortly."
				listStack.AddChild(Paragraph(Live.LastError == null ? "Looking for your buddies…" : "Couldn't reach selbevex central (" + Live.LastError.TrimEnd('.') + "). Trying again shortly.", w), Next());
				return;
			}

			if (Live.Incoming.Count > 0)
			{
				listStack.AddChild(SectionHeader("Buddy requests", w), Next());
				foreach (var request in Live.Incoming) listStack.AddChild(RequestRow(request, w), Next());
				listStack.AddChild(Spacer(8), Next());
			}

			if (Live.Buddies.Count == 0)
			{
				listStack.AddChild(Paragraph("No buddies yet. Find people on selbevex central and press +buddy on their profile.", w), Next());
				return;
			}

			// For example "3 of 7 online".
			listStack.AddChild(SectionHeader(Live.OnlineCount + " of " + Live.Buddies.Count + " online", w), Next());
			int i = 0;
			// The index drives the alternating row shading in BuddyRow.
			foreach (var buddy in Live.Buddies) listStack.AddChild(BuddyRow(buddy, w, i++), Next());
		}

		private static string Next() => "r" + (rowSeq++);

		private static Element BuddyRow(Buddy buddy, float w, int index)
		{
			// Ids are matched ignoring case, the same way the highlight and Find lookups pair a
			// row with the selection.
			bool current = string.Equals(buddy.Id, selected, StringComparison.OrdinalIgnoreCase);

			var row = new FilledRectangleElement(0, 0, (int)w, (int)RowHeight,
				new TVFillSolidColor(current ? new Color(Accent.R, Accent.G, Accent.B, (byte)70)
					: index % 2 == 0 ? WelcomeScreen.Wash(6) : Color.Transparent), 0);

			// The slab that lights up where the cursor rests.
			var veil = new FilledRectangleElement(0, 0, (int)w, (int)RowHeight, new TVFillSolidColor(Color.Transparent), 0);
			row.AddChild(veil, "veil");

			// The dot is dim when the buddy is offline, the warning colour when idle, and the
			// positive colour when online.
			Color status = !buddy.Where.Online ? DimText : buddy.Where.Idle ? Away : Online;
			row.AddChild(new FilledRectangleElement(9, 11, 8, 8, new TVFillSolidColor(status), 0), "dot");

			// Room is reserved for the unread badge. With w = 248, the text gets 248 - 24 - 40 =
			// 184 pixels with a badge and 216 without.
			float unreadSpace = buddy.Unread > 0 ? 40f : 8f;
			float textWidth = w - 24f - unreadSpace;
			row.AddChild(Label(Fit(buddy.Name, StaticResources.Theme.UiFontSecondary, textWidth), () => BodyText, 24, 2, textWidth, StaticResources.Theme.UiFontSecondary), "name");
			row.AddChild(Label(Fit(buddy.Where.Describe(), StaticResources.Theme.UiFontSmall, textWidth), () => DimText, 24, 24, textWidth, StaticResources.Theme.UiFontSmall), "where");

			if (buddy.Unread > 0)
			{
				// Anchored to the row's trailing edge rather than a fixed offset from the left.
				var badge = new FilledRectangleElement((int)(w - 36f), 13, 28, 20, new TVFillSolidColor(() => Accent), 0);
				// Counts above 99 read "99+" so the text stays inside the 28-pixel badge.
				var count = Label(buddy.Unread > 99 ? "99+" : buddy.Unread.ToString(CultureInfo.CurrentCulture), () => StaticResources.Theme.SurfacePanel, 0, 1, 28, StaticResources.Theme.UiFontSmall);
				count.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center }, "BuddyRow");
				count.Set<VerticalAlignmentTrait>(new TVVerticalAlignment { Alignment = VerticalAlignment.Top }, "BuddyRow");
				badge.AddChild(count, "n");
				row.AddChild(badge, "badge");
			}

			string id = buddy.Id;
			row.AddTrait<OnEnterTrait>().Set(new TVEvent<ClickEventArgs>(_ => veil.Set<BackgroundFillTrait>(new TVFillSolidColor(WelcomeScreen.Wash(28)), "BuddyRow")));
			row.AddTrait<OnExitTrait>().Set(new TVEvent<ClickEventArgs>(_ => veil.Set<BackgroundFillTrait>(new TVFillSolidColor(Color.Transparent), "BuddyRow")));
			// Pressing captures the pointer, and the selection happens on release.
			row.AddTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => row.CapturePointer()));
			row.AddTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => Select(id)));

			return row;
		}

		private static Element RequestRow(BuddyRequest request, float w)
		{
			var row = new FilledRectangleElement(0, 0, (int)w, (int)RequestHeight,
				new TVFillSolidColor(WelcomeScreen.Wash(6)), 0);
			row.AddChild(Label(request.Name, () => BodyText, 8, 2, w - 16, StaticResources.Theme.UiFontSecondary), "name");

			string userId = request.Id;
			// Accept sits at x 8 and Decline at x 88, which leaves an 8-pixel gap between the
			// 72-pixel buttons.
			row.AddChild(SmallButton("Accept", true, 8, 28, () => Answer(userId, true)), "accept");
			row.AddChild(SmallButton("Decline", false, 88, 28, () => Answer(userId, false)), "decline");
			return row;
		}

		/// <summary>
		/// async void, so every failure is caught here and shown on the status line. A null reply
		/// from AnswerAsync means success; any other text is the reason, shown in BadText.
		/// </summary>
		private static async void Answer(string userId, bool accept)
		{
			try
			{
				string why = await Live.AnswerAsync(userId, accept).ConfigureAwait(true);
				SetStatus(why ?? (accept ? "You're buddies now." : "Declined."), () => why == null ? DimText : BadText);
			}
			catch (System.Exception ex)
			{
				SetStatus("Couldn't answer it: " + ex.Message, BadText);
			}
		}

		/// <summary>
		/// Clears the thread and fills it for the selected buddy. With no selection, or a selection
		/// Live.Find no longer knows, it shows only the header.
		/// </summary>
		private static void BuildThread()
		{
			threadStack.ClearChildren();
			float w = ThreadWidth - 16f;

			var buddy = selected == null ? null : Live.Find(selected);
			if (buddy == null)
			{
				threadTitle?.Set<TextTrait>(new TVText("Messages"), "BuildThread");
				threadSub?.Set<TextTrait>(new TVText(Live.Running && Live.Buddies.Count > 0 ? "Pick a buddy to read and reply." : ""), "BuildThread");
				return;
			}

			threadTitle?.Set<TextTrait>(new TVText(buddy.Name), "BuildThread");
			threadSub?.Set<TextTrait>(new TVText(buddy.Where.Describe()), "BuildThread");

			var messages = Live.Thread(buddy.Id);
			if (messages.Count == 0)
			{
				threadStack.AddChild(Paragraph("No messages yet. Say hello.", w), "empty");
				return;
			}

			int i = 0;
			foreach (var message in messages)
			{
				bool mine = Live.IsMine(message);
				var bubble = new VerticalStackElement { Spacing = 2 };
				bubble.Set<SizeTrait>(new TVVector(w, 0), "BuildThread");

				// For example "You  ·  14:02" in the accent colour for your own messages, or the
				// buddy's name in the dim colour for theirs.
				bubble.AddChild(Label((mine ? "You" : buddy.Name) + "  ·  " + When(message.Sent), () => mine ? Accent : DimText, 0, 0, w, StaticResources.Theme.UiFontSmall), "who");
				bubble.AddChild(Paragraph(message.Text(), w, BodyText), "text");
				threadStack.AddChild(bubble, "m" + (i++));
			}

			// Math.Max keeps a larger pending count already set by Select or Send.
			scrollToEnd = Math.Max(scrollToEnd, 3);
		}

		/// <summary>
		/// Today's messages by the time alone; older ones by the date, because "09:14" a week ago doesn't say
		/// which conversation that was a message in.
		/// </summary>
		internal static string When(DateTime sentUtc)
		{
			// Today gives "09:14" and the five days before today give "Tue 09:14". Older dates
			// give "3 Mar 09:14". A local date after today also passes the second test and gets
			// the weekday form.
			var local = sentUtc.ToLocalTime();
			var today = DateTime.Now.Date;
			if (local.Date == today) return local.ToString("HH:mm", CultureInfo.CurrentCulture);
			if (local.Date > today.AddDays(-6)) return local.ToString("ddd HH:mm", CultureInfo.CurrentCulture);
			return local.ToString("d MMM HH:mm", CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Ignored while a send is pending. With no buddy selected it asks for one, and text that
		/// is empty or all whitespace is dropped silently.
		/// </summary>
		private static async void Send()
		{
			if (sending) return;
			if (selected == null)
			{
				SetStatus("Pick a buddy first.", () => DimText);
				return;
			}

			string text = input?.Text ?? "";
			if (text.Trim().Length == 0) return;

			sending = true;
			SetStatus("Sending…", () => DimText);
			try
			{
				// The untrimmed text is sent. A null reply means success; otherwise the reason
				// stays on the status line.
				var why = await Live.SendAsync(selected, text).ConfigureAwait(true);
				if (why == null)
				{
					// The box is cleared only on success, so text that failed to send stays there
					// to retry.
					input.Text = "";
					SetStatus("", () => DimText);
					scrollToEnd = 4;
				}
				else SetStatus(why, BadText);
			}
			catch (System.Exception ex)
			{
				SetStatus("Couldn't send it: " + ex.Message, BadText);
			}
			finally { sending = false; }
		}

		/// <summary>
		/// The colour is a function, so it is read when drawn. This does nothing before Show has
		/// created the status label.
		/// </summary>
		private static void SetStatus(string text, Func<Color> colour)
		{
			if (status == null) return;
			status.Set<ForegroundColorTrait>(new TVColor(colour), "SetStatus");
			status.Set<TextTrait>(new TVText(text ?? ""), "SetStatus");
		}

		private static void SetStatus(string text, Color colour) => SetStatus(text, () => colour);

		/// <summary>
		/// A single line at a fixed height of 22 pixels, whatever the font.
		/// </summary>
		private static TextElement Label(string text, Func<Color> colour, float x, float y, float w, TVFont font)
		{
			// Not word-wrapped: a buddy's name and what they're doing have to be one line in this column.
			var element = new TextElement { WordWrap = false };
			element.Set<PositionTrait>(new TVVector(x, y), "Label");
			element.Set<SizeTrait>(new TVVector(w, 22), "Label");
			element.Set<FontTrait>(font, "Label");
			element.Set<ForegroundColorTrait>(new TVColor(colour), "Label");
			element.Set<TextTrait>(new TVText(text ?? ""), "Label");
			return element;
		}

		/// <summary>
		/// Cut a name or a location down to the column it has to sit in. Anything past the width loses characters
		/// off the end, with "…" in their place, until it fits, so wide glyphs and narrow ones both come out short.
		/// </summary>
		private static string Fit(string text, TVFont font, float width)
		{
			// Drops one character at a time from the end, trims trailing spaces, adds "…" and
			// measures again, which costs one measurement per dropped character. It stops at one
			// character, so a very narrow width can still overflow.
			float Measure(string t) => StaticResources.FontManager.MeasureSdfText(font, t).X;

			text ??= "";
			if (Measure(text) <= width) return text;

			int length = text.Length;
			while (length > 1 && Measure(text[..length].TrimEnd() + "…") > width) length--;
			return text[..length].TrimEnd() + "…";
		}

		private static TextElement Paragraph(string text, float w, Color? colour = null)
		{
			var element = new TextElement { WordWrap = true };
			element.Set<TextTrait>(new TVText(text ?? ""), "Paragraph");
			element.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Paragraph");
			// Without a colour the paragraph falls back to DimText, read when drawn.
			element.Set<ForegroundColorTrait>(new TVColor(() => colour ?? DimText), "Paragraph");
			element.Set<SizeTrait>(new TVVector(w, 0), "Paragraph");
			return element;
		}

		private static TextElement SectionHeader(string text, float w)
		{
			var element = Label(text, () => DimText, 0, 0, w, StaticResources.Theme.UiFontSmall);
			// Made 24 pixels tall instead of the label's 22.
			element.Set<SizeTrait>(new TVVector(w, 24), "SectionHeader");
			return element;
		}

		private static Element Spacer(int height) =>
			new FilledRectangleElement(0, 0, 10, height, new TVFillSolidColor(Color.Transparent), 0);

		/// <summary>
		/// A 72×22 button in the small font; primary buttons use white text on the positive button
		/// states.
		/// </summary>
		private static BasicButtonElement SmallButton(string text, bool primary, float x, float y, Action onClick)
		{
			var b = new BasicButtonElement(text, () => primary ? Color.White : BodyText,
				new TVSmartFill { States = primary ? StaticResources.Theme.PositiveButtonStates : StaticResources.Theme.NeutralButtonStates },
				new TVVector(x, y), new TVVector(72, 22), new TVEvent<ClickEventArgs>(_ => onClick()));
			b.Set<FontTrait>(StaticResources.Theme.UiFontSmall, "SmallButton");
			return b;
		}

		/// <summary>
		/// Like SmallButton but sized by ModalButtons.Footer and set in the secondary font.
		/// </summary>
		private static BasicButtonElement FooterButton(string text, bool primary, Action onClick)
		{
			var b = new BasicButtonElement(text, () => primary ? Color.White : BodyText,
				new TVSmartFill { States = primary ? StaticResources.Theme.PositiveButtonStates : StaticResources.Theme.NeutralButtonStates },
				new TVVector(0, 0), ModalButtons.Footer, new TVEvent<ClickEventArgs>(_ => onClick()));
			b.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "FooterButton");
			return b;
		}
	}
}
