/*
 * Builds the module editor's Add popup, its menu bar sections, its reaction to undo history, and
 * its per-frame layout and update. The Add popup gathers items from the registry catalog, the
 * song's definition sources and each installed author group. Every choice ends in AddComponentAt,
 * which places a new component at addAtCanvas through one GraphEdit. A history change closes the
 * editor if its channel or device has gone; otherwise it refreshes renderer indexes, pattern
 * faces, warnings and chrome. Update re-lays out on body resize, auto-fits until the user touches
 * the view, then syncs wires and plays held keys.
 */
using System;
using System.Collections.Generic;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Audio;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RalriTor.Data;

namespace RalriTor;

public partial class ModuleEditorView : IViewMenuContext
{
	private void OpenAddPopup(Vector2 screenPos)
	{
		// Any open popup is removed first, so at most one Add popup lives in the window at a time.
		CloseAddPopup();
		var categories = new List<MenuItemModel>();
		// The first time a category name appears, its list is created and a category item sharing
		// that same list is added. Later items then land inside it, and categories keep the order
		// of their first appearance in the catalog.
		var byCategory = new Dictionary<string, List<MenuItemModel>>(StringComparer.Ordinal);
		foreach (var (category, typeId, title) in ModuleRegistry.Catalog)
		{
			if (!byCategory.TryGetValue(category, out var list))
			{
				list = [];
				byCategory[category] = list;
				categories.Add(new MenuItemModel { Text = category, SubItems = list });
			}
			// The lambda captures a fresh local for this item, not a variable reused by the loop.
			var captured = typeId;
			list.Add(new MenuItemModel
			{
				Text = title,
				Action = _ => AddComponentAt(captured)
			});
		}
		AppendUserModuleCategory(categories);
		foreach (var group in ModuleLibrary.SplitDefinitions(song).Installed)
			AppendInstalledCategory(categories, group);
		addPopup = new FruitPopupMenu(categories, 200, null);
		var rootSize = window.GetSize().AsXna;
		// Keeps the popup's left edge at most 520 from the right of the window. With width 1000
		// and a click at X 700, X becomes min(700, 480) = 480. In a window narrower than 520, Max
		// pins it at 0.
		var popupX = Math.Min(screenPos.X, Math.Max(0f, rootSize.X - 520f));
		// Applies the same clamp vertically with 240: height 600 and a click at Y 500 gives
		// min(500, 360) = 360.
		addPopup.ElementTrait<PositionTrait>().Set(new TVVector(popupX, Math.Min(screenPos.Y, Math.Max(0f, rootSize.Y - 240f))));
		window.AddChild(addPopup, "module-add-popup");
	}

	/// <summary>The song's catalog definitions as Add menu sections: instruments, processors,
	/// those in this song, and the user's own modules.</summary>
	private void AppendUserModuleCategory(List<MenuItemModel> categories)
	{
		var sources = ModuleLibrary.SplitDefinitions(song);
		AppendDefinitionCategory(categories, "Instruments", sources.Instruments);
		AppendDefinitionCategory(categories, "Processors", sources.Processors);
		AppendDefinitionCategory(categories, "In this song", sources.InSong);
		AppendDefinitionCategory(categories, "My modules", sources.Mine);
	}

	private void AppendDefinitionCategory(
		List<MenuItemModel> categories,
		string heading,
		IReadOnlyList<ModuleDefinition>? definitions)
	{
		// A null or empty source adds no heading, so the menu never shows an empty section.
		if (definitions is null || definitions.Count == 0) return;
		List<MenuItemModel> items = [];
		foreach (var definition in definitions)
		{
			var captured = definition;
			items.Add(new MenuItemModel
			{
				Text = string.IsNullOrWhiteSpace(definition.Name) ? "(unnamed)" : definition.Name,
				Action = _ => AddUserModuleAt(captured),
			});
		}
		categories.Add(new MenuItemModel { Text = heading, SubItems = items });
	}

	/// <summary>One author's installed modules, each labelled with its latest compatible
	/// version when it has one.</summary>
	private void AppendInstalledCategory(
		List<MenuItemModel> categories,
		InstalledModuleGroup group)
	{
		// Skips a null group or one with no modules, for the same reason.
		if (group?.Modules is null || group.Modules.Count == 0) return;
		List<MenuItemModel> items = [];
		foreach (var entry in group.Modules)
		{
			var captured = entry;
			// Falls back to the Flc when the name is blank or whitespace.
			var label = string.IsNullOrWhiteSpace(entry.Name) ? entry.Flc : entry.Name;
			// The version is shown only when positive: a name with LatestCompatible 3 reads "Name
			// v3", and 0 adds nothing.
			if (entry.LatestCompatible > 0) label += $"  v{entry.LatestCompatible}";
			items.Add(new MenuItemModel
			{
				Text = label,
				Action = _ => AddInstalledComponentAt(captured)
			});
		}
		categories.Add(new MenuItemModel { Text = "Installed · " + group.AuthorName, SubItems = items });
	}

	/// <summary>Embeds one installed module if the lock allows it; a failure to open it
	/// shows a toast.</summary>
	private void AddInstalledComponentAt(InstalledModuleEntry entry)
	{
		// When the lock refuses, the method returns without any message.
		if (!ModuleLocks.MayEmbed(entry)) return;
		// Only SealedPackageException and InvalidOperationException become a toast; any other
		// exception propagates to the caller.
		try { EmbedInstalled(entry); }
		catch (Exception e) when (e is SealedPackageException or InvalidOperationException)
		{
			Toasts.Keep($"Could not open {entry.Name}: {e.Message}", ToastKind.Problem);
		}
	}

	/// <summary>Brings the installed module's closure into the song, adds a component for it,
	/// and records the credit for its root.</summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private void EmbedInstalled(InstalledModuleEntry entry)
	{
		var root = InstalledModules.Current.CreateDevice(entry.Flc);
		// Prefers the version carried by the created device's Ref and falls back to the entry's
		// LatestCompatible when Ref or its version is null.
		var version = root.Ref?.Version ?? entry.LatestCompatible;
		// Every definition in the closure for that version is put into the song before the
		// component is added, so the song's catalog holds them when the component is created.
		foreach (var definition in InstalledModules.Current.Open(entry.Flc).Closure(version))
			ModuleLibrary.EnsureDefinitionInSong(song, definition, history);
		// Uses the same "user." plus id form of type id as AddUserModuleAt.
		AddComponentAt("user." + entry.ModuleId);
		// The credit is recorded against the root device's Ref.
		SongModuleGate.RecordCredit(song, root.Ref);
	}

	/// <summary>Adds a new component of the given type at the last add point, as one graph edit.</summary>
	private void AddComponentAt(string typeId)
	{
		// The registry creates the component; the lines below only set its editor position from
		// the last add point.
		var module = ModuleRegistry.NewComponent(typeId);
		// Clamped to the top-left of the canvas.
		module.EditorX = Math.Max(0f, addAtCanvas.X);
		module.EditorY = Math.Max(0f, addAtCanvas.Y);
		// If the graph edit is not applied, no status message is shown.
		if (!GraphEdit(new AddComponentEdit(channel.Id, module, null, device.Id))) return;
		StatusBar.ShowTransient("Added " + DisplayName(typeId));
	}

	/// <summary>Puts the definition into the song catalog (no-op when already present), then
	/// adds a component that uses it.</summary>
	private void AddUserModuleAt(ModuleDefinition definition)
	{
		// Ensures the definition in the song before adding, so the "user." type id below refers to
		// a definition the song holds.
		ModuleLibrary.EnsureDefinitionInSong(song, definition, history);
		AddComponentAt("user." + definition.Id);
	}

	/// <summary>
	/// Safe to call with no popup open, since Kill is skipped on null and the field is cleared
	/// either way.
	/// </summary>
	private void CloseAddPopup()
	{
		addPopup?.Kill();
		addPopup = null;
	}

	/// <summary>
	/// Builds a fresh list on each call, so "Make a remix instead" being enabled and the Straight
	/// wires icon reflect state at the moment of the call.
	/// </summary>
	public List<MenuItemModel> MenuSections()
	{
		List<MenuItemModel> sections =
		[
			new MenuItemModel
			{
				Text = "File",
				Icon = UIFont.OpenIconSet.File_Alt,
				SubItems =
				[
					new MenuItemModel
					{
						// Ctrl+S saves; the next item adds Shift to the same key for "Save module
						// as".
						Text = "Save module",
						Icon = UIFont.OpenIconSet.File_Alt,
						Shortcut = new InputManager.KeyboardShortcut(Keys.S, InputManager.KeyboardModifiers.Control),
						Action = _ => SaveModule()
					},
					new MenuItemModel
					{
						Text = "Save module as",
						Icon = UIFont.OpenIconSet.Docs_alt_empty,
						Shortcut = new InputManager.KeyboardShortcut(Keys.S, InputManager.KeyboardModifiers.Control, InputManager.KeyboardModifiers.Shift),
						Action = _ => OpenSaveDialog()
					},
					new MenuItemModel
					{
						Text = "Module properties...",
						Icon = UIFont.OpenIconSet.Cog_alt,
						Action = _ => OpenPropertiesDialog()
					},
					new MenuItemModel
					{
						Text = "Export module...",
						Icon = UIFont.OpenIconSet.Export_alt,
						Action = _ => ExportModule()
					},
					new MenuItemModel
					{
						Text = "Export from library...",
						Icon = UIFont.OpenIconSet.Package_alt,
						Action = _ => ModuleExportModal.Show(StaticResources.RootWindow)
					},
					new MenuItemModel
					{
						Text = "Publish to the store...",
						Icon = UIFont.OpenIconSet.Upload_cloud_alt,
						Action = _ => PublishModule()
					},
					new MenuItemModel
					{
						Text = "Make a remix instead...",
						Icon = UIFont.OpenIconSet.Code_fork_alt,
						Enabled = OwnParentForRemix() is not null,
						Action = _ => MakeRemixInstead()
					},
					new MenuItemModel { Text = "", Icon = null },
					PreferencesModal.MenuItem(window, game),
					new MenuItemModel
					{
						Text = "Close editor",
						Icon = UIFont.OpenIconSet.Logout,
						Shortcut = new InputManager.KeyboardShortcut(Keys.Escape),
						Action = _ => game.CloseModuleEditor()
					}
				]
			},
			new MenuItemModel
			{
				Text = "Module",
				Icon = UIFont.OpenIconSet.Cog,
				SubItems =
				[
					new MenuItemModel
					{
						// This item uses a fixed add point of (140, 60) in canvas coordinates. The
						// popup opens 20 right and 12 below the canvas origin, unlike a
						// click-driven open.
						Text = "Add component",
						Icon = UIFont.OpenIconSet.Plus,
						Action = _ =>
						{
							var origin = CanvasOrigin();
							addAtCanvas = new Vector2(140, 60);
							OpenAddPopup(new Vector2(origin.X + 20, origin.Y + 12));
						}
					},
					new MenuItemModel
					{
						Text = "Add input port",
						Icon = UIFont.OpenIconSet.Login,
						Action = _ => AddCustomPort(isInput: true)
					},
					new MenuItemModel
					{
						Text = "Add output port",
						Icon = UIFont.OpenIconSet.Upload_cloud_alt,
						Action = _ => AddCustomPort(isInput: false)
					},
					new MenuItemModel { Text = "", Icon = null },
					new MenuItemModel
					{
						Text = "Clean up layout",
						Icon = UIFont.OpenIconSet.Columns_alt,
						SubItems = CleanUpMenuItems()
					},
					new MenuItemModel
					{
						Text = "Straight wires",
						Icon = StraightWires ? UIFont.OpenIconSet.Check_circle : UIFont.OpenIconSet.Target_alt,
						Action = _ => ToggleStraightWires()
					}
				]
			}
		];
		return sections;
	}

	private void OnHistoryChanged(EditHistoryChangeKind kind, IEdit edit)
	{
		// The channel or the device is gone: close the editor.
		if (song.Channels.Find(c => c.Id == channel.Id) is not { } liveChannel
			|| liveChannel.Chain.Find(d => d.Id == device.Id) is null)
		{
			game.CloseModuleEditor();
			return;
		}
		// The renderer may be null, and then no reindex happens.
		SongRepository.Renderer?.Reindex();
		InvalidatePatternFaces();
		// When selfEdit is set, the scaler popover and graph UI are left alone; warnings, toggle
		// label and remix chrome still refresh.
		if (!selfEdit)
		{
			CloseScalerPopover();
			RebuildGraphUi();
		}
		RefreshWarnings();
		editorToggleText?.ElementTrait<TextTrait>().Set(new TVText(EditorToggleLabel()));
		RefreshRemixChrome();
		// Only undo and redo report to the status bar; other change kinds stay silent.
		switch (kind)
		{
			case EditHistoryChangeKind.Undone: StatusBar.ShowTransient($"Undid: {edit.Description}"); break;
			case EditHistoryChangeKind.Redone: StatusBar.ShowTransient($"Redid: {edit.Description}"); break;
		}
	}

	/// <summary>Marks the faces of the patterns on this channel's clips as stale.</summary>
	private void InvalidatePatternFaces()
	{
		foreach (var clip in channel.Clips)
		{
			// Clips without a pattern, or whose pattern id is not in the song, are skipped.
			if (clip.PatternId is not { } patternId) continue;
			if (song.Patterns.Find(p => p.Id == patternId) is { } pattern)
				SongRepository.InvalidatePatternFace(pattern, channel);
		}
	}

	private void RefreshWarnings()
	{
		// Compile the device alone on a channel with default flow wires and show its warnings.
		var spliced = new Channel();
		spliced.Chain.Add(device);
		spliced.Wires = ChainMath.DefaultFlowWires(spliced.Chain);
		// The graph is built from the one-device channel and the song's module definitions; only
		// its compile warnings are read.
		var audition = new Selbevex.Audio.ChannelModuleGraph(spliced, 44100, 44100, song.ModuleDefinitions);
		// No warnings give empty text; two warnings "a" and "b" give "! a   b".
		var text = audition.CompileWarnings.Count == 0 ? "" : "! " + string.Join("   ", audition.CompileWarnings);
		warningsText.ElementTrait<TextTrait>().Set(new TVText(text));
	}

	private void HandleUndoShortcut()
	{
		// Undo returns false when the history has nothing to undo, and the status bar says so.
		if (!history.Undo()) StatusBar.ShowTransient("Nothing to undo");
	}

	private void Redo()
	{
		if (!history.Redo()) StatusBar.ShowTransient("Nothing to redo");
	}

	private void TogglePlay()
	{
		if (SongAudioBridge.IsPlaying)
		{
			SongAudioBridge.RequestStop();
			return;
		}
		// Start at the first clip that carries a pattern.
		var startBar = 0;
		foreach (var clip in channel.Clips)
			if (clip.PatternId is not null) { startBar = clip.Bar; break; }
		SongAudioBridge.RequestPlay(startBar);
	}

	/// <summary>Plays the held keys through this channel when the device is an instrument.</summary>
	private void UpdateAudition()
	{
		// Keys are an instrument's; an effect has no keyboard.
		if (device.Kind != ChainDeviceKind.Instrument) return;
		NoteAudition.Update(heldAuditionKeys, channel, song);
	}

	private void Layout()
	{
		var size = body.GetSize().AsXna;
		// The canvas is the body width minus 20 and the scrollbar, but never under 300. Its height
		// is the body height minus header, 10 and scrollbar, but never under 200.
		var canvasWidth = Math.Max(300, size.X - 20 - ScrollbarThickness);
		var canvasHeight = Math.Max(200, size.Y - HeaderHeight - 10 - ScrollbarThickness);
		if (banner is not null)
		{
			// The banner spans the canvas plus the vertical scrollbar's width; its text is 20
			// narrower.
			banner.ElementTrait<SizeTrait>().Set(new TVVector(canvasWidth + ScrollbarThickness, 26));
			bannerText.ElementTrait<SizeTrait>().Set(new TVVector(canvasWidth + ScrollbarThickness - 20, 20));
		}
		canvas.ElementTrait<PositionTrait>().Set(new TVVector(10, HeaderHeight));
		canvas.ElementTrait<SizeTrait>().Set(new TVVector(canvasWidth, canvasHeight));
		wireLayer.ElementTrait<SizeTrait>().Set(new TVVector(canvasWidth, canvasHeight));
		// Scrollbars are placed only when hScroll exists; they sit along the canvas's bottom and
		// right edges.
		if (hScroll is not null)
		{
			hScroll.ElementTrait<PositionTrait>().Set(new TVVector(10, HeaderHeight + canvasHeight));
			hScroll.ElementTrait<SizeTrait>().Set(new TVVector(canvasWidth, ScrollbarThickness));
			vScroll.ElementTrait<PositionTrait>().Set(new TVVector(10 + canvasWidth, HeaderHeight));
			vScroll.ElementTrait<SizeTrait>().Set(new TVVector(ScrollbarThickness, canvasHeight));
			// Scrollbar ranges are resynced after the canvas size changes.
			SyncScrollbars();
		}
		PlaceBanks();
	}

	public void Update(GameTime gameTime)
	{
		// A closed editor does no work at all.
		if (closed) return;
		// Only re-lay out when the body's size changed.
		var size = body.GetSize().AsXna;
		// A zero or negative size is ignored, so layout waits until the body has real dimensions.
		if (size != lastWindowSize && size.X > 0 && size.Y > 0)
		{
			lastWindowSize = size;
			Layout();
		}
		var liveCanvas = canvas.GetSize().AsXna;
		// Until the user moves the view, fit the content again whenever the canvas size changes.
		if (!viewTouched && lastWindowSize.X > 0 && liveCanvas.X > 1 && device.Components.Count > 0
			&& liveCanvas != autoFitCanvasSize)
		{
			autoFitCanvasSize = liveCanvas;
			FitToContent(false);
		}
		// Wire views and the audition are updated every frame, whether or not layout ran.
		SyncWireViews();
		UpdateAudition();
	}

	/// <summary>
	/// Fixed colour for wired port dots.
	/// </summary>
	private static readonly Color WiredDotColor = new Color(255, 210, 120);

	private bool IsThisChannel(Channel c) => c.Id == channel.Id;

	private bool IsThisDevice(ChainDevice d) => d.Id == device.Id;

	/// <summary>
	/// Ties one drawn dot element to its port: owning module id (nullable), port id, direction and
	/// descriptor.
	/// </summary>
	private sealed class PortDot
	{
		public Guid? ModuleId;
		public string PortId;
		public bool IsInput;
		public PortDescriptor Desc;
		public FilledRectangleElement Element;
	}

	/// <summary>
	/// Measured sizes for one node: its input and output ports, row count, whether a file row is
	/// present, column widths and overall size.
	/// </summary>
	private sealed class NodeMetrics
	{
		public List<PortDescriptor> Inputs = [];
		public List<PortDescriptor> Outputs = [];
		public int Rows;
		public bool HasFileRow;
		public float NameWidth;
		public float ControlWidth;
		public float ValueWidth;
		public float OutNameWidth;
		public float Width;
		public float Height;
	}

	/// <summary>
	/// The three clean-up methods, held in one fixed order.
	/// </summary>
	private static readonly CleanUpMethod[] CleanUpMethods =
	{
		CleanUpMethod.FlowChart,
		CleanUpMethod.IsolateSubscriptions,
		CleanUpMethod.ByDistance
	};
}
