/*
 * Builds the sequencer view's channel menus and runs what they choose. There is an "add channel"
 * popup with blank, return, module and pack-template sources, and a right-click menu for each
 * channel row. Each change to the song goes through `editHistory.Do` as an undoable edit. Before
 * acting, every action first kills the popup it came from (`addChannelPopup` or `channelMenu`), so
 * no stale menu stays open. A timed request, stored in the `pendingPanelOpen*` fields, opens a
 * channel's Stack panel or the pattern explorer later. `SchedulePanelOpen` arms it,
 * `CancelPendingPanelOpen` clears it, and `TickPendingPanelOpen` must be called again and again to
 * fire it once the delay is up and the channel is still selected.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Legacy;
using Selbevex.Legacy.Packs;
using GustUI;
using GustUI.Anchors;
using GustUI.Elements;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Xna = global::Microsoft.Xna.Framework;

namespace RalriTor
{
    public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
    {
        /// <summary>
        /// Id of the channel whose Stack panel is open, or null. It is static, so every instance
        /// shares it. `TickPendingPanelOpen` only sets it while it is null, so an open Stack is
        /// never switched to another channel by a delayed open.
        /// </summary>
        internal static System.Guid? OpenStackChannelId;

        /// <summary>
        /// Id of the selected channel, shared by every instance. A delayed panel open only fires
        /// while this still equals its channel, and `AskDeleteChannel` clears it after a delete.
        /// </summary>
        internal static System.Guid? SelectedChannelId;
        private readonly WindowElement window;
        private readonly SequencerModel model;
        private ModalWindowElement modal;
        private PatternExplorerPanel patternExplorer;

        private bool playing;

        private readonly EditHistory editHistory;

        private FruitPopupMenu channelMenu;

        /// <summary>
        /// Row of the last header double click, or -1 for none. `HandleChannelClick` swallows one
        /// click on this row within the multi-click time and then resets it to -1.
        /// </summary>
        private int headerDoubleClickRow = -1;

        /// <summary>
        /// Runs from construction and is read against `MultiClickSeconds` to decide whether a
        /// header click belongs to the last double click.
        /// </summary>
        private readonly Stopwatch headerDoubleClickClock = Stopwatch.StartNew();

        /// <summary>
        /// Channel waiting for a delayed panel open. Null means nothing is scheduled.
        /// </summary>
        private System.Guid? pendingPanelOpenChannelId;

        private bool pendingOpenStack;

        private bool pendingOpenExplorer;

        /// <summary>
        /// Stays stopped until `SchedulePanelOpen` restarts it. `CancelPendingPanelOpen` stops it
        /// and sets it back to zero.
        /// </summary>
        private readonly Stopwatch pendingPanelOpenClock = new Stopwatch();

        /// <summary>
        /// Only a starting value. Each `SchedulePanelOpen` overwrites it, with the multi-click time
        /// when no delay is passed.
        /// </summary>
        private double pendingPanelOpenDelaySeconds = 0.5;

        private FilledRectangleElement addChannelRow;

        private FruitPopupMenu addChannelPopup;

        /// <summary>
        /// Closes any earlier add popup first, so at most one is open. If there is no edit history
        /// or no song, it returns and leaves no menu shown.
        /// </summary>
        private void OpenAddChannelMenu(Vector2 screenPos)
        {
            addChannelPopup?.Kill();
            addChannelPopup = null;

            if (editHistory == null || model.Song == null)
            {
                return;
            }

            List<MenuItemModel> items = new List<MenuItemModel>
            {
                new MenuItemModel
                {
                    Text = "Blank Channel",
                    Action = delegate { AddBlankChannel(); }
                },
                new MenuItemModel
                {
                    Text = "Return Channel (reverb)",
                    Action = delegate { AddReturnChannel(); }
                }
            };

            // Demo templates are skipped. Loop packs list their groups plus a "Legacy" submenu;
            // other templates list their channel types. A template that yields no entries adds
            // nothing here.
            List<MenuItemModel> templateSubs = new List<MenuItemModel>();
            foreach (SongTemplates.Template t in SongTemplates.Available())
            {
                if (t.IsDemo)
                {
                    continue;
                }

                if (t.IsLoopPack)
                {
                    List<MenuItemModel> packGroups = new List<MenuItemModel>();
                    // Each delegate keeps its own pack and group, so a click adds a channel from
                    // that group's `Type`.
                    LoopPackManifest capturedPack = t.Pack;
                    foreach (LoopPackGroup group in t.Pack.Groups)
                    {
                        LoopPackGroup capturedGroup = group;
                        packGroups.Add(new MenuItemModel
                        {
                            Text = capturedGroup.Name.Length > 0 ? capturedGroup.Name : capturedGroup.Type,
                            Action = delegate { AddPackTemplateChannel(capturedPack, capturedGroup.Type); }
                        });
                    }

                    // The pack's legacy channel types are listed under "Legacy" only when there is
                    // at least one.
                    List<MenuItemModel> legacy = TemplateTypeItems(t.Legacy);
                    if (legacy.Count > 0)
                    {
                        packGroups.Add(new MenuItemModel
                        {
                            Text = "Legacy",
                            SubItems = legacy
                        });
                    }

                    if (packGroups.Count > 0)
                    {
                        templateSubs.Add(new MenuItemModel
                        {
                            Text = t.Name,
                            SubItems = packGroups
                        });
                    }
                }
                else
                {
                    List<MenuItemModel> types = this.TemplateTypeItems(t);
                    if (types.Count > 0)
                    {
                        templateSubs.Add(new MenuItemModel
                        {
                            Text = t.Name,
                            SubItems = types
                        });
                    }
                }
            }

            // Three callbacks, one per kind of picker entry: a ready device, a module definition,
            // or an installed module. On the definition path, the definition is first made part of
            // the song through the edit history. Then a device is built from it, stamped with the
            // definition's id, and the channel is named after the definition.
            List<MenuItemModel> deviceSubs = DevicePickerMenu.Build(model.Song, device => AddChannelWithDevice(device, null, true), definition =>
            {
                ModuleLibrary.EnsureDefinitionInSong(model.Song, definition, editHistory);
                ChainDevice device = ModuleRegistry.DeviceFromDefinition(definition);
                device.SourceDefinitionId = definition.Id;
                AddChannelWithDevice(device, definition.Name, true);
            }, entry => AddChannelWithInstalledModule(entry));
            // "Import module..." always comes last in the module submenu, after every entry
            // `DevicePickerMenu.Build` returned.
            deviceSubs.Add(new MenuItemModel
            {
                Text = "Import module...",
                Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.submit),
                Action = delegate { BeginModuleBundlePick(); }
            });
            items.Add(new MenuItemModel
            {
                Text = "With Module",
                SubItems = deviceSubs
            });

            // "From Pack" appears only when at least one template produced entries.
            if (templateSubs.Count > 0)
            {
                items.Add(new MenuItemModel
                {
                    Text = "From Pack",
                    SubItems = templateSubs
                });
            }

            // "Pack group" is added every time, whatever `PackGroupMenuItems` returns.
            items.Add(new MenuItemModel
            {
                Text = "Pack group",
                Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.loop),
                SubItems = PackGroupMenuItems()
            });

            // The popup is 280 wide, tied to `addChannelRow`, offers a search box, and is placed
            // at the given screen point before it joins the root window.
            addChannelPopup = new FruitPopupMenu(items, 280, addChannelRow, useSearch: true, searchPrompt: "Search channels, modules, templates...");
            addChannelPopup.ElementTrait<GustUI.Traits.PositionTrait>().Set(new GustUI.TraitValues.TVVector(screenPos.X, screenPos.Y));
            StaticResources.RootWindow.AddChild(addChannelPopup, "add-channel-menu");
        }

        /// <summary>
        /// Returns one past the highest `Position` among non-master channels. The master channel is
        /// ignored, so its position never moves new channels. For example, positions 1, 2 and 5
        /// give 6. With no non-master channels, or only positions below 1, the result is 1 because
        /// the running maximum starts at 0.
        /// </summary>
        private int NextChannelPosition()
        {
            int maxExisting = 0;
            foreach (Channel channel in model.Song.Channels)
            {
                if (!channel.IsMaster)
                {
                    maxExisting = System.Math.Max(maxExisting, channel.Position);
                }
            }

            return maxExisting + 1;
        }
        /// <summary>
        /// Builds a return channel at the next position and adds it as one undoable edit. The
        /// status line tells the user how to send into it.
        /// </summary>
        private void AddReturnChannel()
        {
            this.addChannelPopup?.Kill();
            this.addChannelPopup = null;
            if (this.editHistory == null || this.model.Song == null)
            {
                return;
            }

            Channel channel = RalriTor.Data.ReturnChannels.Build(this.model.Song, NextChannelPosition());
            this.editHistory.Do(new AddChannelEdit(channel, "add return channel"));
            StatusBar.ShowTransient("Added " + channel.Name + " — send to it from any channel's Stack (the Sends card)");
        }
        private void AddBlankChannel()
        {
            this.addChannelPopup?.Kill();
            this.addChannelPopup = null;
            if (this.editHistory == null || this.model.Song == null)
            {
                return;
            }

            // One more than the number of channels whose name starts with "Channel ". With
            // "Channel 1" and "Channel 2" present, the new channel is "Channel 3". Names are
            // counted, not parsed.
            int confidence = 1;
            foreach (Channel c in this.model.Song.Channels)
            {
                if (c.Name != null && c.Name.StartsWith("Channel ", System.StringComparison.Ordinal))
                {
                    confidence++;
                }
            }

            Channel channel = RalriTor.Data.SongTemplates.Blank("Channel " + confidence, NextChannelPosition());
            this.editHistory.Do(new AddChannelEdit(channel, "add blank channel"));
            StatusBar.ShowTransient("Added " + channel.Name + " — drop a loop or a module onto it");
        }

        /// <summary>
        /// Returns the new channel, or null when there is no edit history, no song, or no device.
        /// The name falls back from `preferredName` to the registry's display name for the device,
        /// then to "Channel". The channel edit is recorded before the starter pattern, so the two
        /// are separate undo steps.
        /// </summary>
        private Channel AddChannelWithDevice(ChainDevice device, string preferredName, bool starterPattern = true)
        {
            this.addChannelPopup?.Kill();
            this.addChannelPopup = null;
            if (this.editHistory == null || this.model.Song == null || device == null)
            {
                return null;
            }

            string channelName = preferredName;
            if (string.IsNullOrWhiteSpace(channelName))
            {
                channelName = ModuleRegistry.DeviceDisplayName(device, this.model.Song.ModuleDefinitions);
            }

            Channel channel = RalriTor.Data.SongTemplates.Blank(string.IsNullOrWhiteSpace(channelName) ? "Channel" : channelName, NextChannelPosition());
            channel.Chain.Add(device);
            // The default wiring is derived from the chain, so it must come after the device is
            // added; built earlier, it would not include the device.
            channel.Wires = ChainMath.DefaultFlowWires(channel.Chain);
            this.editHistory.Do(new AddChannelEdit(channel, "add channel with " + (channelName ?? "a module")));
            if (starterPattern)
            {
                AddStarterPattern(channel, device);
            }

            StatusBar.ShowTransient("Added " + channel.Name + " — its 'e' opens the module editor");
            return channel;
        }

        /// <summary>
        /// Same as `AddChannelWithDevice` but never adds a starter pattern.
        /// </summary>
        internal Channel AddChannelWithDeviceForControl(ChainDevice device, string name)
        {
            return this.AddChannelWithDevice(device, name, false);
        }

        /// <summary>
        /// Only sampler devices get a starter pattern. It is a one-bar pattern named after the
        /// channel, with a one-bar clip at bar 0 that points to it, recorded as a single edit.
        /// </summary>
        private void AddStarterPattern(Channel channel, ChainDevice device)
        {
            if (this.editHistory == null || channel == null || device == null || device.Kind != ChainDeviceKind.Sampler)
            {
                return;
            }

            Pattern pattern = new Pattern
            {
                Name = channel.Name,
                LengthBars = 1.0
            };
            LoopClip instance = new LoopClip
            {
                Bar = 0,
                LengthBars = 1,
                PatternId = pattern.Id
            };
            this.editHistory.Do(new AddPatternClipEdit(channel.Id, pattern, instance));

            // The pattern's face is invalidated after the edit, once the pattern belongs to the
            // channel.
            SongRepository.InvalidatePatternFace(pattern, channel, null);
        }
        /// <summary>
        /// Checks `ModuleLocks` before creating a device. Only `SealedPackageException` and
        /// `InvalidOperationException` are caught and shown as a kept problem toast; any other
        /// exception propagates. The channel gets a starter pattern, since the default argument is
        /// true.
        /// </summary>
        private void AddChannelWithInstalledModule(InstalledModuleEntry entry)
        {
            this.addChannelPopup?.Kill();
            this.addChannelPopup = null;
            if (this.editHistory == null || this.model.Song == null)
            {
                return;
            }

            if (!ModuleLocks.MayInstantiate(entry))
            {
                return;
            }
            ChainDevice device;
            try
            {
                device = InstalledModules.Current.CreateDevice(entry.Flc);
            }
            catch (System.Exception ex) when (ex is SealedPackageException or System.InvalidOperationException)
            {
                Toasts.Keep("Could not open " + entry.Name + ": " + ex.Message, ToastKind.Problem);
                return;
            }

            this.AddChannelWithDevice(device, entry.Name);
            // Credit is recorded in the song only for devices that carry a `Ref`.
            if (device.Ref != null)
            {
                SongModuleGate.RecordCredit(this.model.Song, device.Ref);
            }
        }

        /// <summary>
        /// Pack names and type names match without regard to case. The first pack whose name
        /// matches decides the result: if it has no such type, the method returns false without
        /// looking at any later pack of the same name. A type matches by its short name or its full
        /// name. `why` is empty on success and names the missing pack or type on failure.
        /// </summary>
        public bool AddChannelFromPackType(string packName, string typeName, out string why)
        {
            foreach (SongTemplates.Template template in SongTemplates.Available())
            {
                if (!string.Equals(template.Name, packName, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Legacy types are searched when the template has them; otherwise its own `Types`
                // are.
                foreach (LegacyChannelType type in template.Legacy?.Types ?? template.Types)
                {
                    if (string.Equals(SongTemplates.ShortTypeName(type), typeName, System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(type.Name, typeName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        AddTemplateChannel(type);
                        why = "";
                        return true;
                    }
                }

                why = "pack \"" + packName + "\" has no channel type \"" + typeName + "\"";
                return false;
            }

            why = "no pack called \"" + packName + "\"";
            return false;
        }

        /// <summary>
        /// When `PackChannelBuild.Build` returns null, a plain channel of the type is added as a
        /// single edit. Otherwise the channel and each of its bank patterns go into one
        /// `CompositeEdit`, so a single undo removes them all.
        /// </summary>
        private void AddTemplateChannel(LegacyChannelType type)
        {
            this.addChannelPopup?.Kill();
            this.addChannelPopup = null;
            if (this.editHistory == null || this.model.Song == null)
            {
                return;
            }

            string typeName = SongTemplates.ShortTypeName(type);
            PackChannelBuild.Built built = PackChannelBuild.Build(type, typeName, NextChannelPosition());
            if (built == null)
            {
                // No channel is added between the two `NextChannelPosition` calls, so this gets
                // the same position `Build` was given.
                Channel fallback = SongTemplates.ChannelOfType(type, NextChannelPosition());
                this.editHistory.Do(new AddChannelEdit(fallback, "add channel from pack"));
                StatusBar.ShowTransient("Added " + fallback.Name);
                return;
            }

            Channel channel = built.Channel;
            List<IEdit> edits = new List<IEdit> { new AddChannelEdit(channel, "add channel from pack") };
            foreach ((System.Guid bank, Pattern pattern) in built.Patterns)
            {
                edits.Add(new AddBankPatternEdit(channel.Id, bank, pattern));
            }

            int loops = built.Patterns.Count;
            int folders = built.FolderCount;
            this.editHistory.Do(new CompositeEdit("add " + typeName + " from pack", edits));
            // Counts take singular or plural words. For example, 1 pattern in 2 folders reads
            // "with 1 loop in 2 tabs".
            StatusBar.ShowTransient("Added " + channel.Name + " with " + loops + " loop" + (loops == 1 ? "" : "s") + " in " + folders + " tab" + (folders == 1 ? "" : "s"));
        }

        /// <summary>
        /// Returns the pack loop that a pattern's `LoopId` names. It returns null for a null
        /// pattern, a pattern without `LoopId`, or an id missing from
        /// `SongRepository.LoopsByBetterId`.
        /// </summary>
        private static LegacyLoop PackLoopBehind(Pattern pattern)
        {
            System.Guid? loopId = pattern?.LoopId;
            if (loopId == null || !SongRepository.LoopsByBetterId.TryGetValue(loopId.Value, out LegacyLoop loop))
            {
                return null;
            }

            return loop;
        }
        /// <summary>
        /// Does nothing for a row with no channel or when there is no edit history. Because of that
        /// check, `Toggle` can use `editHistory` without testing it. The channel is selected before
        /// the menu is built. Labels and enabled states read the channel's state at this moment.
        /// For the master channel, mute, solo, fold, return, pan reset and delete are disabled.
        /// </summary>
        private void OpenChannelMenu(int row, ClickEventArgs args)
        {
            Channel channel = ChannelAt(row);
            if (channel == null || this.editHistory == null)
            {
                return;
            }

            this.channelMenu?.Kill();
            SelectChannel(channel, null, false);
            bool isMaster = channel.IsMaster;
            bool expanded = ExpandedLaneChannelIds.Contains(channel.Id);
            List<MenuItemModel> items = new List<MenuItemModel>
            {
                new MenuItemModel
                {
                    Text = channel.IsMuted ? "Unmute" : "Mute",
                    Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.visibility),
                    Enabled = !isMaster,
                    Action = delegate { Toggle(new SetChannelMuteEdit(channel.Id, channel.IsMuted, !channel.IsMuted)); }
                },
                new MenuItemModel
                {
                    Text = channel.IsSolo ? "Unsolo" : "Solo",
                    Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.select_star),
                    Enabled = !isMaster,
                    Action = delegate { Toggle(new SetChannelSoloEdit(channel.Id, channel.IsSolo, !channel.IsSolo)); }
                },
                new MenuItemModel { Text = "", Icon = null },
                new MenuItemModel
                {
                    Text = expanded ? "Hide automation lanes" : "Show automation lanes",
                    Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.loop),
                    Action = delegate { ToggleLaneMode(row); }
                },
                new MenuItemModel
                {
                    Text = "Automation: " + channel.AutomationMode,
                    Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.edit),
                    SubItems = AutomationModeItems(channel)
                },
                LockMenuItem(channel),
                new MenuItemModel
                {
                    Text = channel.HoistsDescendantClips ? "Keep children on their own rows" : "Fold children onto this row",
                    Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.loop),
                    Enabled = !isMaster && model.Song != null && ChannelTreeMath.ChildrenOf(model.Song.Channels, channel.Id).Count > 0,
                    Action = delegate { Toggle(new SetChannelHoistEdit(channel.Id, channel.HoistsDescendantClips, !channel.HoistsDescendantClips)); }
                },
                new MenuItemModel
                {
                    Text = channel.IsReturn ? "Make ordinary channel" : "Make return channel",
                    Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.file_upload),
                    Enabled = !isMaster,
                    Action = delegate { Toggle(new SetChannelReturnEdit(channel.Id, !channel.IsReturn)); }
                },
                new MenuItemModel
                {
                    Text = "Colour...",
                    Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.numbers),
                    Action = delegate { OpenChannelColour(channel); }
                },
                new MenuItemModel
                {
                    Text = "Rename...",
                    Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.edit),
                    Action = delegate { OpenChannelRename(channel); }
                },
                new MenuItemModel
                {
                    Text = "Clear name",
                    Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.spare_block_1),
                    Enabled = !string.IsNullOrWhiteSpace(channel.CustomName),
                    Action = delegate { Toggle(new SetChannelCustomNameEdit(channel.Id, channel.CustomName, "")); }
                },
                new MenuItemModel { Text = "", Icon = null },
                new MenuItemModel
                {
                    Text = "Reset volume",
                    Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.select_star),
                    Enabled = System.Math.Abs(channel.MixerVolume - 0.75f) > 0.0005f,
                    Action = delegate { Toggle(new SetChannelVolumeEdit(channel.Id, channel.MixerVolume, 0.75f)); }
                },
                new MenuItemModel
                {
                    Text = "Reset pan to centre",
                    Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.spare_block_1),
                    Enabled = !isMaster && System.Math.Abs(channel.Pan) > 0.0005f,
                    Action = delegate { Toggle(new SetChannelPanEdit(channel.Id, channel.Pan, 0f)); }
                },
                new MenuItemModel { Text = "", Icon = null },
                new MenuItemModel
                {
                    Text = "Reset colour",
                    Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.spare_block_1),
                    Enabled = channel.ColorArgb != 0,
                    Action = delegate { SetChannelColour(channel, 0); }
                },
                new MenuItemModel { Text = "", Icon = null },
                new MenuItemModel
                {
                    Text = "Delete channel...",
                    Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.close),
                    Enabled = !isMaster,
                    Action = delegate { AskDeleteChannel(channel); }
                }
            };

            // The menu is 230 wide and opens at the mouse, or at (200, 200) when no click
            // arguments were given.
            this.channelMenu = new FruitPopupMenu(items, 230);
            channelMenu.ElementTrait<GustUI.Traits.PositionTrait>().Set(args?.GlobalMousePosition ?? new GustUI.TraitValues.TVVector(200f, 200f));
            StaticResources.RootWindow.AddChild(channelMenu, "channel-menu");
        }

        /// <summary>
        /// One entry per automation mode; the channel's current mode is marked with an icon.
        /// Picking the mode already in use records no edit.
        /// </summary>
        private List<MenuItemModel> AutomationModeItems(Channel channel)
        {
            List<MenuItemModel> items = new List<MenuItemModel>();
            (AutomationMode mode, string blurb)[] modes =
            {
                (AutomationMode.Read, "Read: play the lanes, record nothing"),
                (AutomationMode.Touch, "Touch: record a control while it is held"),
                (AutomationMode.Latch, "Latch: keep recording after it is let go"),
                (AutomationMode.Write, "Write: record every lane while playing")
            };
            foreach ((AutomationMode mode, string blurb) in modes)
            {
                AutomationMode captured = mode;
                items.Add(new MenuItemModel
                {
                    Text = blurb,
                    Icon = channel.AutomationMode == mode ? GustUI.UIFont.Icon(GustUI.UIFont.Symbol.button_on) : null,
                    Action = delegate
                    {
                        if (channel.AutomationMode != captured)
                        {
                            Toggle(new SetChannelAutomationModeEdit(channel.Id, channel.AutomationMode, captured));
                        }
                    }
                });
            }

            return items;
        }

        /// <summary>
        /// The prompt starts with the current custom name, or empty. Input is trimmed, and nothing
        /// is recorded when it equals the trimmed current name or there is no edit history.
        /// Confirming a blank name stores "" and clears the custom name.
        /// </summary>
        private void OpenChannelRename(Channel channel)
        {
            this.channelMenu?.Kill();
            this.channelMenu = null;
            string current = channel.CustomName ?? "";
            PromptModal.AskText(
                StaticResources.RootWindow,
                "Rename channel",
                "A name for this channel — it keeps showing what it is, in brackets",
                current,
                "Rename",
                delegate (string typed)
                {
                    string name = (typed ?? "").Trim();
                    if (name == current.Trim() || this.editHistory == null)
                    {
                        return;
                    }

                    this.editHistory.Do(new SetChannelCustomNameEdit(channel.Id, current, name));
                });
        }

        public ModalWindowElement Window => modal;
        /// <summary>
        /// Closes the channel menu, then records the edit. Callers must make sure `editHistory` is
        /// not null.
        /// </summary>
        private void Toggle(IEdit edit)
        {
            this.channelMenu?.Kill();
            this.channelMenu = null;
            this.editHistory.Do(edit);
        }

        /// <summary>
        /// `doomed` holds the channel and every channel grouped under it, so `withinGroup` leaves
        /// out the channel itself. Clips are summed over the whole subtree. For example, a channel
        /// with 2 children and 5 clips in all reads "The 2 channels grouped under it go too. That
        /// is 5 clips of music." The delete edit and the selection clear run only after
        /// confirmation.
        /// </summary>
        private void AskDeleteChannel(Channel channel)
        {
            this.channelMenu?.Kill();
            this.channelMenu = null;
            if (this.model.Song == null)
            {
                return;
            }

            List<Channel> doomed = DeleteChannelEdit.Subtree(this.model.Song, channel.Id);
            int withinGroup = doomed.Count - 1;
            int clips = System.Linq.Enumerable.Sum(doomed, (Channel c) => c.Clips.Count);
            string what = "Delete \"" + ChannelDisplayName(channel) + "\"?";
            if (withinGroup > 0)
            {
                what += " The " + withinGroup + " channel" + (withinGroup == 1 ? "" : "s") + " grouped under it go too.";
            }

            what += clips == 0 ? " It has nothing on it." : " That is " + clips + " clip" + (clips == 1 ? "" : "s") + " of music.";
            PromptModal.AskConfirm(this.window, "Delete channel", what + " You can undo this.", "Delete", delegate
            {
                this.editHistory.Do(new DeleteChannelEdit(channel.Id));
                SequencerView.SelectedChannelId = null;
                StatusBar.ShowTransient("Deleted \"" + ChannelDisplayName(channel) + "\" — Ctrl+Z to bring it back");
            }, destructive: true);
        }

        /// <summary>
        /// Falls back to "this channel" when the name is null or whitespace.
        /// </summary>
        private static string ChannelDisplayName(Channel channel)
        {
            return !string.IsNullOrWhiteSpace(channel.Name) ? channel.Name : "this channel";
        }

        private void OpenChannelColour(Channel channel)
        {
            this.channelMenu?.Kill();
            this.channelMenu = null;
            // Shows the low 24 bits as six uppercase hex digits. `ColorArgb` 0xFF3366CC becomes
            // "#3366CC", and 0 shows "#808080".
            string current = "#" + ((channel.ColorArgb != 0) ? (channel.ColorArgb & 0xFFFFFFu).ToString("X6", System.Globalization.CultureInfo.InvariantCulture) : "808080");
            ColourPicker.Open(this.window, current, delegate (string hex)
            {
                if (TryParseHex(hex, out var parsedRgb))
                {
                    // Forces full alpha: a parsed 0x3366CC is stored as 0xFF3366CC. A picked
                    // colour is therefore never 0, and "Reset colour" stays the way back to no
                    // colour.
                    SetChannelColour(channel, 0xFF000000u | parsedRgb);
                }
            });
        }

        /// <summary>
        /// Skips the edit when the colour is unchanged, so no empty undo step is recorded.
        /// </summary>
        private void SetChannelColour(Channel channel, uint argb)
        {
            this.channelMenu?.Kill();
            this.channelMenu = null;
            if (channel.ColorArgb == argb)
            {
                return;
            }

            this.editHistory.Do(new SetChannelColorEdit(channel.Id, channel.ColorArgb, argb));
        }

        /// <summary>
        /// Trims whitespace and every leading '#' and then needs exactly six hex digits. "#3366cc"
        /// gives 0x3366CC, while "FFF" or "#12345678" fail with `rgb` set to 0.
        /// </summary>
        private static bool TryParseHex(string hex, out uint rgb)
        {
            rgb = 0u;
            if (string.IsNullOrWhiteSpace(hex))
            {
                return false;
            }

            string value = hex.Trim().TrimStart('#');
            return value.Length == 6 && uint.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb);
        }

        /// <summary>
        /// True for any of the listed channel-level edit kinds. It looks into `CompositeEdit`s at
        /// any depth, so a pack channel added with its patterns in one composite still counts.
        /// </summary>
        private static bool ReshapesChannelRows(IEdit edit)
        {
            if (edit is AddChannelEdit or DeleteChannelEdit or ReorderChannelEdit or ReparentChannelEdit or SetChannelColorEdit or SetChannelCustomNameEdit or ImportPackLoopEdit
                or SetChannelPackEdit or SetChannelHoistEdit or UpdatePackContentEdit)
            {
                return true;
            }

            if (edit is CompositeEdit composite)
            {
                foreach (IEdit inner in composite.Edits)
                {
                    if (ReshapesChannelRows(inner))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// A click on the row of the last double click, inside the multi-click time, is swallowed
        /// and the row reset, so the click after it selects normally.
        /// </summary>
        private void HandleChannelClick(int row)
        {
            if (row == headerDoubleClickRow && headerDoubleClickClock.IsRunning && headerDoubleClickClock.Elapsed.TotalSeconds <= MultiClickSeconds)
            {
                headerDoubleClickRow = -1;
                return;
            }

            SelectChannel(ChannelAt(row), null, true);
        }

        /// <summary>
        /// Uses the input manager's multi-click time, or 0.5 seconds when there is no input
        /// manager.
        /// </summary>
        private static double MultiClickSeconds => GustUI.Resources.StaticResources.InputManager?.MultiClickSeconds ?? 0.5;

        /// <summary>
        /// Replaces any earlier pending request, so only one waits at a time. Without a delay, the
        /// wait equals the multi-click time.
        /// </summary>
        private void SchedulePanelOpen(System.Guid channelId, bool openStack, bool openExplorer, double? delaySeconds = null)
        {
            this.pendingPanelOpenChannelId = channelId;
            this.pendingOpenStack = openStack;
            this.pendingOpenExplorer = openExplorer;
            this.pendingPanelOpenDelaySeconds = delaySeconds ?? MultiClickSeconds;
            this.pendingPanelOpenClock.Restart();
        }

        private void CancelPendingPanelOpen()
        {
            this.pendingPanelOpenChannelId = null;
            this.pendingOpenStack = false;
            this.pendingOpenExplorer = false;
            this.pendingPanelOpenClock.Reset();
        }

        /// <summary>
        /// Nothing happens until the delay has passed. The request is copied and cleared before any
        /// check, so it fires at most once. It is dropped if another channel is now selected or the
        /// channel is gone. The Stack opens only when none is open, and the explorer only when it
        /// is closed.
        /// </summary>
        private void TickPendingPanelOpen()
        {
            if (this.pendingPanelOpenChannelId == null || this.pendingPanelOpenClock.Elapsed.TotalSeconds < this.pendingPanelOpenDelaySeconds)
            {
                return;
            }

            System.Guid channelId = this.pendingPanelOpenChannelId.Value;
            bool openStack = this.pendingOpenStack;
            bool openExplorer = this.pendingOpenExplorer;
            CancelPendingPanelOpen();
            if (SelectedChannelId != channelId)
            {
                return;
            }

            Channel channel = model.Song?.Channels.Find((Channel c) => c.Id == channelId);
            if (channel == null)
            {
                return;
            }

            if (openStack && !OpenStackChannelId.HasValue)
            {
                OpenStackChannelId = channel.Id;
                ShowStackFor(channel);
            }

            if (openExplorer && patternExplorer != null && !patternExplorer.IsOpen)
            {
                patternExplorer.Open();
            }
        }
    }
}
