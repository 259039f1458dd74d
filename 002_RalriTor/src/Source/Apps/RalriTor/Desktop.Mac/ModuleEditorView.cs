/*
 * Keeps the module editor's wire layer in step with the device's wires, and builds the context
 * menus and graph edits for wires and component cards. SyncWireViews turns each wire whose two
 * ends have dots into a frame. It compares the frames with the views it built last time and
 * rebuilds only when something differs. In straight mode it first gathers card and bank rectangles
 * as obstacles, then solves lane routes, cached under a hash of every routing input. Most menu
 * actions capture a component id and find the component again when they run. Changes go through
 * GraphEdit; on success most actions end coalescing in the history and show a transient status
 * message.
 */
using System.Text.Json;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Reaper;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Models;
using GustUI.Resources;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Color = Microsoft.Xna.Framework.Color;
using GustUI.Themes;
using GustUI.Traits;
using GustUI.TraitValues;

namespace RalriTor;

public partial class ModuleEditorView : IViewMenuContext
{
    /// <summary>
    /// Rebuilds the wire layer's views from the device's wires. When nothing that a view is built
    /// from has changed (positions, selection, scaler, endpoint dots and descriptors, card spans and
    /// the lane routes), the views already handed to the layer are kept.
    /// </summary>
    private void SyncWireViews()
    {
        // Read once so the whole pass uses one routing mode, even if the toggle changes during the
        // sync.
        var straight = StraightWires;
        wireLayer.Routing = straight ? WireRouting.Orthogonal : WireRouting.Bezier;
        if (straight)
        {
            // Stub and corner radius scale with zoom but have floors; at zoom 0.2 the radius would
            // be 1.6, so it becomes 2.
            wireLayer.Stub = Math.Max(22f, FitPadding * zoom);
            wireLayer.CornerRadius = Math.Max(2f, 8f * zoom);
            // Must run before the loop below, because ObstacleOf and DotNodeSpan-based frames
            // depend on the obstacle index filled here.
            CollectRouteObstacles();
        }

        var inputColor = InputDotColor;
        var outputColor = OutputDotColor;
        // Old views are reusable only if the layer still holds that exact list and the mode and
        // both dot colours are unchanged. The colours matter because PortColor falls back to them.
        var reusable = builtWireViews != null
                       && ReferenceEquals(wireLayer.Wires, builtWireViews)
                       && builtStraight == straight
                       && builtInputDotColor == inputColor
                       && builtOutputDotColor == outputColor
            ? builtWireViews
            : null;
        // Once rebuild is true, the per-wire comparison is skipped, but frames are still built
        // because routing and the rebuild need them.
        var rebuild = reusable == null;

        // wireFrames is shared state that is reused every sync; RouteKey and the route solve both
        // read it.
        wireFrames.Clear();
        foreach (var wire in device.Wires)
        {
            // The dot key's flag is false for the output end and true for the input end. A wire
            // missing either dot is skipped, so frame indices can differ from positions in
            // device.Wires.
            if (!dotIndex.TryGetValue((wire.FromModuleId, wire.FromPortId, false), out var from)
                || !dotIndex.TryGetValue((wire.ToModuleId, wire.ToPortId, true), out var to))
                continue;

            var frame = new WireFrame
            {
                Wire = wire,
                From = from,
                To = to,
                FromPos = DotCanvasCenter(from),
                ToPos = DotCanvasCenter(to),
                Selected = wire.Id == selectedWireId,
                HasScaler = wire.ScaleMin.HasValue,
            };
            // Card spans and obstacle indices are only needed for orthogonal routing; in bezier
            // mode they keep their defaults.
            if (straight)
            {
                frame.FromSpan = DotNodeSpan(from);
                frame.ToSpan = DotNodeSpan(to);
                frame.FromNode = ObstacleOf(from);
                frame.ToNode = ObstacleOf(to);
            }

            // Frames, the old views and builtWireEnds are all appended in the same order, so one
            // index addresses the same wire in each.
            var index = wireFrames.Count;
            if (!rebuild)
            {
                // More drawable wires than old views means a wire was added, so everything is
                // rebuilt.
                if (index >= reusable.Count)
                {
                    rebuild = true;
                }
                else
                {
                    var view = reusable[index];
                    var ends = builtWireEnds[index];
                    // Dots and descriptors are compared by reference. A replaced descriptor with
                    // the same content therefore still forces a rebuild, as does any change in
                    // endpoint position, scaler presence, selection or card span.
                    if (!WireScalerController.SameView(view, wire.Id, frame.FromPos, frame.ToPos, frame.HasScaler)
                        || view.Selected != frame.Selected
                        || !ReferenceEquals(ends.Item1, from)
                        || !ReferenceEquals(ends.Item2, to)
                        || !ReferenceEquals(ends.Item3, from.Desc)
                        || !ReferenceEquals(ends.Item4, to.Desc)
                        || !SpanEquals(view.FromSpan, frame.FromSpan)
                        || !SpanEquals(view.ToSpan, frame.ToSpan))
                    {
                        rebuild = true;
                    }
                }
            }

            wireFrames.Add(frame);
            // The scaler hit area is repositioned for every wire on every sync, including passes
            // that end up reusing the views.
            scaler.PositionHit(wire.Id, frame.FromPos, frame.ToPos);
        }

        // Fewer frames than old views means a wire was removed, which the per-wire loop cannot
        // notice.
        if (!rebuild && wireFrames.Count != reusable.Count)
            rebuild = true;

        if (straight)
        {
            // Routes are solved again when there is no cache, the key differs, or the frame count
            // no longer matches the cached array length.
            var key = RouteKey(wireLayer.Stub, wireLayer.CornerRadius, NodeRowHeight);
            if (routeCache == null || key != routeCacheKey || routeCache.Length != wireFrames.Count)
            {
                // The scratch list is cleared before and after the solve, so it never carries lane
                // wires into the next pass.
                laneScratch.Clear();
                foreach (var frame in wireFrames)
                {
                    laneScratch.Add(new LaneWire
                    {
                        From = frame.FromPos,
                        To = frame.ToPos,
                        SourceKey = (frame.From.ModuleId, frame.From.PortId),
                        FromSpan = frame.FromSpan,
                        ToSpan = frame.ToSpan,
                        FromNode = frame.FromNode,
                        ToNode = frame.ToNode,
                    });
                }

                // The returned array is indexed like wireFrames; the view loop reads routeCache[i]
                // for frame i.
                routeCache = OrthogonalWireRoute.AssignRoutes(laneScratch, wireLayer.Stub, wireLayer.CornerRadius,
                    NodeRowHeight, routeObstacles);
                routeCacheKey = key;
                laneScratch.Clear();
            }

            // A freshly solved array is a new reference, so a rebuild happens even when every
            // frame matched, and views pick up the new lanes.
            if (routeCache != builtRouteCache)
                rebuild = true;
        }

        if (!rebuild)
            return;

        // A new list is handed to the layer, so the reference check at the top can tell whether
        // the layer still holds these views.
        var views = new List<NodeWireView>(wireFrames.Count);
        // Rebuilt alongside the views, so builtWireEnds[i] describes the ends of views[i] for the
        // next comparison.
        builtWireEnds.Clear();
        for (var i = 0; i < wireFrames.Count; i++)
        {
            var frame = wireFrames[i];
            var view = new NodeWireView
            {
                Id = frame.Wire.Id,
                From = frame.FromPos,
                To = frame.ToPos,
                Selected = frame.Selected,
                HasScaler = frame.HasScaler,
                FromColor = PortColor(frame.From),
                ToColor = PortColor(frame.To),
                Dashed = frame.From.Desc?.Kind == PortKind.Modulation || frame.To.Desc?.Kind == PortKind.Modulation,
            };
            if (straight)
            {
                view.FromSpan = frame.FromSpan;
                view.ToSpan = frame.ToSpan;
                view.LaneX = routeCache[i].X;
                view.ReturnLaneY = routeCache[i].ReturnY;
                view.InLaneX = routeCache[i].InX;
            }

            views.Add(view);
            builtWireEnds.Add((frame.From, frame.To, frame.From.Desc, frame.To.Desc));
        }

        // These are exactly the values the reuse test at the top compares on the next sync.
        builtWireViews = views;
        builtStraight = straight;
        builtInputDotColor = inputColor;
        builtOutputDotColor = outputColor;
        // The route cache is only remembered in straight mode; in bezier mode the route check is
        // skipped anyway.
        builtRouteCache = straight ? routeCache : null;
        wireLayer.Wires = views;
    }

    /// <summary>
    /// Equal when both spans are absent, or both are present with the same top and bottom. One
    /// absent and one present counts as different.
    /// </summary>
    private static bool SpanEquals(WireNodeSpan? a, WireNodeSpan? b)
        => a.HasValue == b.HasValue
           && (!a.HasValue || (a.Value.Top == b.Value.Top && a.Value.Bottom == b.Value.Bottom));

    /// <summary>A wire end's colour: the port palette's colour for the dot, else the default dot colour.</summary>
    private static Color PortColor(PortDot dot)
    {
        // The direction's default dot colour is passed as the fallback for parsing the palette
        // colour. With a null dot or no descriptor the output colour is returned, even for an
        // input dot.
        if (dot?.Desc != null)
        {
            return ModuleUiSurface.FromRgba(ModuleUiMath.ParseColor(PortPalette.ForDot(dot.Desc),
                ModuleUiSurface.ToRgba(dot.IsInput ? InputDotColor : OutputDotColor)));
        }

        return OutputDotColor;
    }

    private void EnsureScalerHit(Wire wire)
    {
        var wireId = wire.Id;
        // The id is copied into a local so the click callback selects and opens the popover for
        // this wire. The hit element's name is made unique per wire id.
        scaler.EnsureHit(wireId, canvas, "scaler-hit-" + wire.Id, () =>
        {
            SetSelectedWire(wireId);
            OpenScalerPopover(wireId);
        });
    }

    private void SetSelectedWire(Guid id)
    {
        selectedWireId = id;
    }

    /// <summary>Escape first drops a selected wire; with none selected it closes the editor.</summary>
    private void HandleEscape()
    {
        // Guid.Empty stands for no selected wire, so a second Escape reaches the editor close.
        if (selectedWireId != Guid.Empty)
        {
            // The scaler popover belongs to the selected wire, so it is closed before the
            // selection is dropped.
            CloseScalerPopover();
            SetSelectedWire(Guid.Empty);
            return;
        }

        game.CloseModuleEditor();
    }

    /// <summary>The wire under a screen point, or null when there is none or scenery covers it.</summary>
    private Guid? WireAt(Vector2 screen)
    {
        if (wireLayer == null || PointerOverScenery(screen))
            return null;

        // Hit testing works in the layer's own coordinates, with a 6-pixel tolerance around each
        // wire.
        var origin = wireLayer.GetActualXnaPosition();
        return wireLayer.HitTest(screen - origin, 6f);
    }

    private void OpenWireMenu(Vector2 at)
    {
        var items = new List<MenuItemModel>
        {
            new()
            {
                Text = "Delete wire",
                Icon = UIFont.Icon(UIFont.Symbol.delete),
                Action = _ => DeleteSelectedWire(),
            },
        };
        var menu = new FruitPopupMenu(items, 220, null);
        // The menu is placed at the click point and given a large depth so it draws above the
        // canvas.
        menu.Set<PositionTrait>(new TVVector(at.X, at.Y), nameof(OpenWireMenu));
        menu.Depth = 500000;
        window.AddChild(menu, "module-wire-menu");
    }

    /// <summary>Whether wires are drawn as orthogonal lane routes. Read once from the user
    /// preferences and written back by the menu toggle.</summary>
    private static bool StraightWires
    {
        get
        {
            // The preference is read only on first use and then cached in the static field, so
            // later reads come from the field.
            straightWires ??= UserPreferences.StraightModuleWires;
            return straightWires.Value;
        }
    }

    private void ToggleStraightWires()
    {
        // Flips the cached value, writes it back to the preferences, then rebuilds the menu so its
        // check mark matches.
        straightWires = !StraightWires;
        UserPreferences.StraightModuleWires = straightWires.Value;
        host.Window.SetMenu(MenuSections());   // keep the menu's check in step
    }

    /// <summary>
    /// The vertical span, in canvas coordinates, of the card a port dot sits on — the dot
    /// element's parent, measured from the element tree. Null when the dot has no mounted card.
    /// </summary>
    private WireNodeSpan? DotNodeSpan(PortDot dot)
    {
        var card = dot.Element?.Parent;
        if (card == null) return null;
        // Measured relative to the canvas origin. A card whose top is at canvas y 120 with height
        // 80 gives the span 120..200.
        var topLeft = card.GetActualXnaPosition() - CanvasOrigin();
        return new WireNodeSpan(topLeft.Y, topLeft.Y + card.GetSize().AsXna.Y);
    }

    /// <summary>
    /// Records every node card and both bank shells as wire-route obstacles in canvas coordinates,
    /// once per sync, and remembers each element's index so a dot's card can be looked up.
    /// </summary>
    private void CollectRouteObstacles()
    {
        routeObstacles.Clear();
        routeObstacleIndex.Clear();
        var canvasOrigin = CanvasOrigin();

        void AddObstacle(Element element)
        {
            // Null elements and elements already recorded are skipped, so an element listed twice
            // gets only one obstacle index.
            if (element == null || routeObstacleIndex.ContainsKey(element))
                return;

            var topLeft = element.GetActualXnaPosition() - canvasOrigin;
            var size = element.GetSize().AsXna;
            // The index is stored before the add, so it equals the rectangle's position in
            // routeObstacles.
            routeObstacleIndex[element] = routeObstacles.Count;
            routeObstacles.Add(new WireRect(topLeft.X, topLeft.Y, topLeft.X + size.X, topLeft.Y + size.Y));
        }

        foreach (var node in nodeElements)
            AddObstacle(node);
        AddObstacle(inputBankPanel);
        AddObstacle(outputBankPanel);
    }

    /// <summary>
    /// Which route obstacle a dot's own card is — whole-card rectangles, recorded by
    /// <see cref="CollectRouteObstacles"/> — or <c>null</c> when the dot has no recorded card.
    /// </summary>
    private int? ObstacleOf(PortDot dot)
    {
        // Yields null for a null dot, a dot without an element or parent, or a card that was not
        // recorded as an obstacle.
        var card = dot?.Element?.Parent;
        return card != null && routeObstacleIndex.TryGetValue(card, out var index) ? index : null;
    }

    /// <summary>
    /// Everything a routing pass's inputs reduce to, as one number: the stub, the corner radius,
    /// the lane spacing, every wire's endpoints, source key, card spans and card indices, and the
    /// obstacle set. An unchanged key means the cached <see cref="routeCache"/> can be reused.
    /// </summary>
    private int RouteKey(float stub, float radius, float spacing)
    {
        var hash = new HashCode();
        hash.Add(stub);
        hash.Add(radius);
        hash.Add(spacing);
        // The count is hashed so frame lists of different lengths with matching prefixes give
        // different keys.
        hash.Add(wireFrames.Count);
        foreach (var frame in wireFrames)
        {
            hash.Add(frame.FromPos);
            hash.Add(frame.ToPos);
            // ModuleId/PortId are the solve's lane-key identity; the span/node are the geometry.
            hash.Add(frame.From.ModuleId);
            hash.Add(frame.From.PortId);
            // Absent spans hash as null, so a card mounting or unmounting changes the key.
            hash.Add(frame.FromSpan?.Top);
            hash.Add(frame.FromSpan?.Bottom);
            hash.Add(frame.ToSpan?.Top);
            hash.Add(frame.ToSpan?.Bottom);
            hash.Add(frame.FromNode);
            hash.Add(frame.ToNode);
        }

        // Obstacles are hashed too, so moving any card or bank re-solves routes even when no wire
        // endpoint moved.
        hash.Add(routeObstacles.Count);
        foreach (var rect in routeObstacles)
        {
            hash.Add(rect.Left);
            hash.Add(rect.Top);
            hash.Add(rect.Right);
            hash.Add(rect.Bottom);
        }

        return hash.ToHashCode();
    }

    /// <summary>Opens the node menu on a right click on the card, unless an own control is under the pointer.</summary>
    private void AttachNodeMenu(FilledRectangleElement body, ModuleInstance module)
    {
        var moduleId = module.Id;
        // The component is looked up again by id at click time, so a component deleted since the
        // card was built opens no menu.
        body.AddTrait<OnRightClickTrait>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            var at = new Vector2(args.MouseState.X, args.MouseState.Y);
            // Card dots and owned menu controls take the right click first, and the node menu
            // stays closed.
            if (PointerOverOwnMenu(at))
                return;

            var current = device.Components.Find(c => c.Id == moduleId);
            if (current == null)
                return;

            OpenNodeMenu(current, at);
        }));
    }

    /// <summary>Whether an owned menu title can grab the pointer and so must not open the node menu.</summary>
    private bool PointerOverOwnMenu(Vector2 screen)
    {
        foreach (var dot in dots)
        {
            // Only dots carrying a module id are tested here.
            if (dot.ModuleId != null && Inside(dot.Element, screen))
                return true;
        }
        foreach (var control in menuControls)
        {
            if (Inside(control, screen))
                return true;
        }

        return false;
    }

    private List<MenuItemModel> NodeMenuItems(ModuleInstance module)
    {
        var moduleId = module.Id;
        // A blank name falls back to the module type's display name, the same rule the rename
        // dialog uses.
        var name = string.IsNullOrWhiteSpace(module.Name) ? DisplayName(module.ModuleTypeId) : module.Name;
        var wires = 0;
        foreach (var wire in device.Wires)
        {
            // A wire from a component to itself matches both ends but is counted once.
            if ((wire.FromModuleId == moduleId || wire.ToModuleId == moduleId)) wires++;
        }

        var items = new List<MenuItemModel>
        {
            new()
            {
                Text = "Rename…",
                Icon = UIFont.Icon(UIFont.Symbol.rename),
                Action = _ => OpenRenameComponentDialog(moduleId),
            },

            new()
            {
                Text = "Duplicate",
                Icon = UIFont.Icon(UIFont.Symbol.content_copy),
                Enabled = ModuleRegistry.CanDuplicate(module),
                Action = _ => DuplicateComponent(moduleId),
            },

            new()
            {
                Text = wires switch
                {
                    0 => "No wires to disconnect",
                    1 => "Disconnect 1 wire",
                    var many => $"Disconnect all {many} wires",
                },
                Icon = UIFont.Icon(UIFont.Symbol.link_off),
                Enabled = wires > 0,
                Action = _ => DisconnectAll(moduleId),
            },
        };

        // Type-specific items are added only for the Lua script and SoundFont generator types.
        if (module.ModuleTypeId == "script.lua")
        {
            items.Add(new MenuItemModel
            {
                Text = "Edit Lua…",
                Icon = UIFont.Icon(UIFont.Symbol.rename),
                Action = _ => OpenLuaEditor(moduleId),
            });
        }

        if (module.ModuleTypeId == "gen.soundfont")
        {
            // With no imported font the item stays in the menu but is disabled, and its label says
            // why.
            var soundFont = ImportedFontFor(module);
            items.Add(new MenuItemModel
            {
                Text = soundFont != null
                    ? $"Credit and licence of “{soundFont.Name}”…"
                    : "Credit and licence (no imported SoundFont)",
                Icon = UIFont.Icon(UIFont.Symbol.copyright),
                Enabled = soundFont != null,
                Action = _ => EditSoundFontCreditFor(moduleId),
            });
        }

        AddPortGrowthItems(module, items);
        // An item with empty text is placed before the delete item.
        items.Add(new MenuItemModel { Text = "" });
        items.Add(new MenuItemModel
        {
            Text = $"Delete “{name}”",
            Icon = UIFont.Icon(UIFont.Symbol.delete),
            Action = _ => DeleteComponent(moduleId),
        });
        return items;
    }

    /// <summary>Adds a menu item per direction the component can grow ports in, disabled at the maximum.</summary>
    private void AddPortGrowthItems(ModuleInstance module, List<MenuItemModel> items)
    {
        // Without a registered descriptor the component gets no growth items at all.
        var descriptor = ModuleRegistry.Find(module, song.ModuleDefinitions);
        if (descriptor == null) return;

        var moduleId = module.Id;
        // Inputs come first, then outputs; a direction without growth adds nothing.
        foreach (var growth in new[] { descriptor.InputGrowth, descriptor.OutputGrowth })
        {
            if (growth == null) continue;

            var canAdd = growth.CanAdd(module);
            items.Add(new MenuItemModel
            {
                Text = canAdd ? growth.AddLabel : $"{growth.AddLabel} ({growth.Max} is the most)",
                Icon = UIFont.Icon(UIFont.Symbol.add),
                Enabled = canAdd,
                Action = _ => AddPortUnit(moduleId, growth.Direction),
            });
        }
    }

    /// <summary>Grows the component by one of its port units.</summary>
    private void AddPortUnit(Guid moduleId, PortDirection direction)
    {
        var module = device.Components.Find(c => c.Id == moduleId);
        // Component and growth are resolved again when the action runs, and CanAdd is checked
        // again, since the graph may have changed after the menu opened.
        var growth = module == null
            ? null
            : ModuleRegistry.Find(module, song.ModuleDefinitions)?.Growth(direction);
        if (growth == null || !growth.CanAdd(module)) return;

        CloseScalerPopover();
        // GraphEdit returning false means the edit was not applied; the history and status are
        // then left alone.
        if (!GraphEdit(new ChangePortUnitsEdit(channel.Id, device.Id, moduleId, growth.Add(module))))
            return;

        // Ends coalescing, so the next edit is not merged into this one.
        history.BreakCoalescing();
        StatusBar.ShowTransient($"Added {growth.UnitLabel(growth.CountOf(module))} (Ctrl+Z undoes)");
    }

    /// <summary>Removes one of the component's added port units; declared units are never removed.</summary>
    private void RemovePortUnit(Guid moduleId, PortDirection direction, int unit)
    {
        var module = device.Components.Find(c => c.Id == moduleId);
        var growth = module == null
            ? null
            : ModuleRegistry.Find(module, song.ModuleDefinitions)?.Growth(direction);
        // Only added units can go. With 2 declared and 4 present, units 3 and 4 are removable, and
        // requests for 2 or 5 are ignored.
        if (growth == null || unit <= growth.Declared || unit > growth.CountOf(module)) return;

        CloseScalerPopover();
        if (!GraphEdit(new ChangePortUnitsEdit(channel.Id, device.Id, moduleId, growth.Remove(module, unit))))
            return;

        history.BreakCoalescing();
        StatusBar.ShowTransient($"Deleted {growth.UnitLabel(unit)} (Ctrl+Z undoes)");
    }

    /// <summary>Opens the component's context menu at a screen point, above every dock.</summary>
    private void OpenNodeMenu(ModuleInstance module, Vector2 at)
    {
        CloseScalerPopover();
        // Built fresh from the component's current state each time the menu opens.
        var menu = new FruitPopupMenu(NodeMenuItems(module), 300, null);
        menu.Set<PositionTrait>(new TVVector(at.X, at.Y), nameof(OpenNodeMenu));
        menu.Depth = 500000;
        window.AddChild(menu, "module-node-menu");
    }

    private void DeleteComponent(Guid moduleId)
    {
        CloseScalerPopover();
        // The popover is closed first, so it cannot stay attached to a wire removed along with the
        // component.
        if (!GraphEdit(new DeleteComponentEdit(channel.Id, moduleId, device.Id)))
            return;

        StatusBar.ShowTransient("Deleted component (Ctrl+Z undoes)");
    }

    private void OpenRenameComponentDialog(Guid moduleId)
    {
        var module = device.Components.Find(component => component.Id == moduleId);
        if (module == null)
            return;
        // Refuse before the sheet opens when the graph cannot take the change.
        if (!MayChangeGraph())
        {
            RefuseGraphEdit();
            return;
        }

        // The dialog starts from the stored name, or the type's display name when none is set.
        var displayName = string.IsNullOrWhiteSpace(module.Name) ? DisplayName(module.ModuleTypeId) : module.Name;
        OpenRenameDialog("Rename component", displayName, name =>
        {
            var component = device.Components.Find(candidate => candidate.Id == moduleId);
            if (component == null)
                return;

            // The input is trimmed. A name equal to the type's display name is stored as empty, so
            // the component keeps following the display name.
            var newName = name.Trim();
            if (string.Equals(newName, DisplayName(component.ModuleTypeId), StringComparison.Ordinal))
                newName = "";
            // Nothing is recorded when the resulting name matches the current one, so an unchanged
            // rename adds no undo step.
            if (!string.Equals(newName, component.Name, StringComparison.Ordinal)
                && GraphEdit(new RenameComponentEdit(channel.Id, moduleId, component.Name, newName, device.Id)))
            {
                history.BreakCoalescing();
            }
        });
    }

    private void DuplicateComponent(Guid moduleId)
    {
        var component = device.Components.Find(c => c.Id == moduleId);
        if (component == null || !ModuleRegistry.CanDuplicate(component)) return;

        // Place the copy one padding step right of and below the original.
        var at = ModelPosition(component, device.Components.IndexOf(component));
        // The copy's position comes from the original's model position, taken from its place in
        // the component list.
        var copy = ModuleRegistry.DuplicateComponent(component);
        copy.EditorX = at.X + FitPadding;
        copy.EditorY = at.Y + FitPadding;
        if (!GraphEdit(new AddComponentEdit(channel.Id, copy, null, device.Id)))
            return;

        history.BreakCoalescing();
        StatusBar.ShowTransient($"Duplicated {DisplayName(component.ModuleTypeId)} (Ctrl+Z undoes)");
    }
    private void DisconnectAll(Guid moduleId)
    {
        // Gathers one delete per wire touching the component at either end, then applies them as a
        // single composite edit.
        var edits = new List<IEdit>();
        foreach (var wire in device.Wires)
        {
            if (wire.FromModuleId != moduleId && wire.ToModuleId != moduleId)
                continue;

            edits.Add(new DeleteWireEdit(channel.Id, wire.Id, device.Id));
        }

        // With no wires there is nothing to do, and the popover is left open.
        if (edits.Count == 0)
            return;

        CloseScalerPopover();
        if (!GraphEdit(new CompositeEdit("disconnect component", edits)))
            return;

        history.BreakCoalescing();
        // The message uses the singular for one wire and the plural otherwise.
        StatusBar.ShowTransient($"Disconnected {edits.Count} {(edits.Count == 1 ? "wire" : "wires")} (Ctrl+Z undoes)");
    }

    /// <summary>
    /// Opens the shared Lua editor for a script component, committing the edited source through
    /// <see cref="SetLuaSourceEdit"/>.
    /// </summary>
    private void OpenLuaEditor(Guid moduleId)
    {
        var module = device.Components.Find(c => c.Id == moduleId);
        if (module == null)
            return;
        // Refuse before the editor opens when the graph cannot take the change.
        if (!MayChangeGraph())
        {
            RefuseGraphEdit();
            return;
        }

        // The callback pairs the module's source and file captured when the editor opened with the
        // new ones, as the old and new values of the edit.
        LuaComponentModal.Show(StaticResources.RootWindow, module, (source, file) =>
            GraphEdit(new SetLuaSourceEdit(channel.Id, device.Id, module.Id, module.LuaSource, source,
                module.LuaFile, file, "edit Lua component")));
    }
}
