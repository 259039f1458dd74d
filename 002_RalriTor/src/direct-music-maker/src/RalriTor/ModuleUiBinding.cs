namespace RalriTor;

/// <summary>
/// Shared slot/param discovery for the layout editor and the runtime UI
/// surface. A module's UI may address any of its exposed inputs — the
/// renderer's, or a hooked shader/script/sound's. There is deliberately no
/// separate "input" notion; the exposed input ports ARE the controllable surface.
/// </summary>
internal static class ModuleUiBinding
{
    /// <summary>One addressable exposed input, labelled and slotted for a palette.</summary>
    internal sealed class PortEntry
    {
        public required string Label { get; init; }
        public required string ComponentSlot { get; init; }
        public required string ParamId { get; init; }
        public required Selbevex.Audio.PortDescriptor Desc { get; init; }
        public required Core.UiElementKind SuggestedKind { get; init; }
        /// <summary>Owner's display label (renderer / shader / script), for grouping a palette.</summary>
        public string Group { get; init; } = "";
    }

    /// <summary>
    /// Every exposed input port of the device's component stack (GUSST §7.8.1
    /// step 1): for each component we read its exposed inputs, give each one its
    /// component's slot, and name it by its <c>label</c>.
    /// </summary>
    public static List<PortEntry> Ports(Core.Song? song, Core.ChainDevice device)
    {
        var result = new List<PortEntry>();
        if (device == null) return result;
        var slots = Core.PresetMath.ComponentSlots(device.Components);
        foreach (var ex in Selbevex.Audio.ModuleRegistry.ExposedParamPorts(
                     device.Components, device.Wires, song?.ModuleDefinitions))
        {
            // An exposed port whose component has no stack slot cannot be addressed by a spec, so
            // it is left out of the palette rather than given an empty slot.
            if (!slots.TryGetValue(ex.Component.Id, out var slot)) continue;
            result.Add(new PortEntry
            {
                Label = ex.Label, ComponentSlot = slot, ParamId = ex.PortId,
                Desc = ex.Desc, Group = ex.OwnerLabel,
                SuggestedKind = DefaultKind(ex, device, song),
            });
        }
        return result;
    }

    /// <summary>
    /// If <paramref name="component"/>'s <paramref name="spec"/> input is driven by
    /// a wired control (GUSST §10.7), the control is the single point of control:
    /// return it together with a spec re-pointed at its own <c>value</c> port, so
    /// the surface binds and writes that control instead. An unwired input — or
    /// one fed by an ordinary module — resolves to itself.
    /// </summary>
    private static (Core.ModuleInstance, Core.UiElementSpec) FollowDriver(
        Core.ChainDevice device, Core.ModuleInstance component, Core.UiElementSpec spec)
    {
        // The first wire into this port from a control module that has a slot wins. Wires from
        // ordinary modules, or from sources with no module, are passed over.
        foreach (var w in device.Wires)
        {
            if (w.ToModuleId != component.Id
                || !string.Equals(w.ToPortId, spec.ParamId, StringComparison.Ordinal)) continue;
            var from = w.FromModuleId;
            if (from == null) continue;
            var driver = device.Components.Find(c => c.Id == from.Value);
            if (driver == null || !Core.StackMath.IsControlType(driver.ModuleTypeId)) continue;
            // Slots are recomputed for each candidate wire. A control with no slot cannot be
            // addressed, so the search goes on.
            if (!Core.PresetMath.ComponentSlots(device.Components)
                    .TryGetValue(driver.Id, out var controlSlot)) continue;
            var retargeted = spec.Copy();                // keep its min/max/default/kind
            retargeted.ComponentSlot = controlSlot;
            // The retargeted spec addresses the control's own output value, not the input it
            // feeds.
            retargeted.ParamId = "value";
            return (driver, retargeted);
        }
        return (component, spec);
    }

    /// <summary>
    /// The kind a newly-added UI suggests for an exposed input. A control preset is
    /// read off its module type (toggle or slider); a hooked shader (GUSST §10.3.2)
    /// resolves through to the inner component the port belongs to. Anything else
    /// defaults to a plain value.
    /// </summary>
    public static Core.UiElementKind DefaultKind(Selbevex.Audio.ModuleRegistry.ExposedParam exposed,
                                                 Core.ChainDevice device, Core.Song? song)
    {
        Guid innerId = default;
        var typeId = exposed.Component.ModuleTypeId;
        string innerPortId = default!;
        // typeId changes only when the port id parses, the user definition is found, and it holds
        // the inner component. Otherwise the user type falls through to Value.
        if (Selbevex.Audio.ModuleRegistry.IsUserType(typeId)
            && Core.ChainMath.TryParseParamPortId(exposed.PortId, out innerId, out innerPortId)
            && Selbevex.Audio.ModuleRegistry.FindDefinition(typeId, song?.ModuleDefinitions)?
                   .Components.Find(c => c.Id == innerId) is { } inner)
            typeId = inner.ModuleTypeId;                 // hooked shader → its inner component
        // Type ids are matched exactly. Any other control type still suggests a plain value.
        return typeId switch
        {
            "ctl.toggle" => Core.UiElementKind.Toggle,
            "ctl.slider" => Core.UiElementKind.Slider,
            _ => Core.UiElementKind.Value,
        };
    }

    /// <summary>
    /// Resolves a spec to a live <see cref="ModuleUiSurface.ControlBinding"/> on
    /// the device's components — a direct exposed-input port, a hooked shader's
    /// exposed input, or a wire-driven control module (GUSST §10.7) — or
    /// <c>null</c> when the addressed port is unavailable. Writes go through the
    /// shared edit history.
    /// </summary>
    public static Func<Core.UiElementSpec, ModuleUiSurface.ControlBinding?> Binder(
        Core.Song? song, Core.Channel channel, Core.ChainDevice device, Core.EditHistory? history)
    {
        // Exposed-input lookup table, by component Id and port id, so a spec's
        // (ComponentSlot, ParamId) resolves to the right (component, port).
        var byAddress = new Dictionary<(Guid, string), Selbevex.Audio.ModuleRegistry.ExposedParam>();
        // The table is built once, when Binder is called, and every spec resolved by the returned
        // function uses it. If two entries share an address, the later one wins.
        foreach (var ex in Selbevex.Audio.ModuleRegistry.ExposedParamPorts(
                     device.Components, device.Wires, song?.ModuleDefinitions))
            byAddress[(ex.Component.Id, ex.PortId)] = ex;

        return spec =>
        {
            // A slot that no longer resolves to a component gives no binding.
            var component = Core.ModuleUiMath.ResolveComponent(device, spec.ComponentSlot);
            if (component == null) return null;

            // A wired control overrides its target's default control (GUSST §10.7:
            // the control is the single point of control).
            (component, spec) = FollowDriver(device, component, spec);

            // A toggle over a port that isn't a switch range gets its own on/off
            // descriptor and reads/writes the component's param directly, through
            // the same edit history as exposed-input edits.
            if (spec.Kind == Core.UiElementKind.Toggle)
            {
                // A toggle uses the general path below only when the port is already a switch, or
                // its range matches the toggle's off/on values exactly (float equality). Otherwise
                // it gets the synthetic on/off binding.
                if (!(byAddress.TryGetValue((component.Id, spec.ParamId), out var boolEx)
                      && IsSwitchRange(boolEx.Desc, spec)))
                {
                    // The synthetic range runs from OffValue to OnValue, and OffValue is also the
                    // read fallback. A param that was never set therefore reads as off.
                    var boolDesc = new Selbevex.Audio.PortDescriptor
                    {
                        Id = spec.ParamId, Name = spec.Label,
                        Direction = Selbevex.Audio.PortDirection.Input,
                        Rate = Selbevex.Audio.PortRate.Scalar,
                        Min = spec.OffValue, Max = spec.OnValue, Default = spec.OffValue,
                    };
                    return new ModuleUiSurface.ControlBinding
                    {
                        Desc = boolDesc,
                        Read = () => component.Params.TryGetValue(spec.ParamId, out var v)
                            ? v : spec.OffValue,
                        Write = v => history?.Do(new Core.SetModuleParamEdit(
                            channel.Id, component.Id, spec.ParamId,
                            component.Params.TryGetValue(spec.ParamId, out var ov) ? ov : null, v,
                            device.Id)),
                        Commit = () => history?.BreakCoalescing(),
                        Component = component,
                        LiveModuleInstanceId = component.Id,
                        LiveParamId = spec.ParamId,
                    };
                }
            }

            // A port missing from the exposed table can still bind if the component's own module
            // declares it as an input. Unknown ports and output ports give no binding.
            if (!byAddress.TryGetValue((component.Id, spec.ParamId), out var exposed))
            {
                var port = Selbevex.Audio.ModuleRegistry.Find(component, song?.ModuleDefinitions)?.FindPort(spec.ParamId);
                if (port == null || port.Direction != Selbevex.Audio.PortDirection.Input) return null;

                exposed = new Selbevex.Audio.ModuleRegistry.ExposedParam
                {
                    Component = component,
                    PortId = spec.ParamId,
                    Desc = port,
                    Label = port.Name,
                    OwnerLabel = Selbevex.Audio.ModuleRegistry.ComponentLabel(component, song?.ModuleDefinitions),
                };
            }

            // A hooked shader's exposed input (GUSST §7.8) lives INSIDE its user
            // definition's components, not the device's, so the edit goes to that
            // definition's component.
            Guid innerId = default;
            string innerPortId = default!;
            // The exposed entry keeps the encoded port id, while reads and writes use the parsed
            // inner id. LiveParamId stays the encoded id that the surface addressed.
            if (Selbevex.Audio.ModuleRegistry.IsUserType(component.ModuleTypeId)
                && Core.ChainMath.TryParseParamPortId(spec.ParamId, out innerId, out innerPortId))
            {
                var definition = Selbevex.Audio.ModuleRegistry.FindDefinition(component.ModuleTypeId, song?.ModuleDefinitions);
                var inner = definition?.Components.Find(c => c.Id == innerId);
                // A hooked port whose inner component is missing from the definition gives no
                // binding, even when an exposed entry was found.
                if (inner == null) return null;
                return new ModuleUiSurface.ControlBinding
                {
                    Desc = exposed.Desc,
                    Read = () => inner.Params.TryGetValue(innerPortId, out var v) ? v : exposed.Desc.Default,
                    Write = v => history?.Do(new Core.SetDefinitionParamEdit(
                        definition!.Id, inner.Id, innerPortId,
                        inner.Params.TryGetValue(innerPortId, out var ov) ? ov : null, v)),
                    Commit = () => history?.BreakCoalescing(),
                    Component = component,
                    LiveModuleInstanceId = component.Id,
                    LiveParamId = spec.ParamId,
                };
            }

            // Scale is worked out once, at bind time, from the current components and wires.
            return new ModuleUiSurface.ControlBinding
            {
                Desc = exposed.Desc,
                Scale = Selbevex.Audio.ParamText.ScaleFor(component, exposed.Desc, device.Components, device.Wires, song?.ModuleDefinitions),
                // Reads the component's stored value, else the port's default.
                Read = () => component.Params.TryGetValue(spec.ParamId, out var v) ? v : exposed.Desc.Default,
                Write = v => history?.Do(new Core.SetModuleParamEdit(
                    channel.Id, component.Id, spec.ParamId,
                    component.Params.TryGetValue(spec.ParamId, out var ov) ? ov : null, v,
                    device.Id)),
                Commit = () => history?.BreakCoalescing(),
                Component = component,
                LiveModuleInstanceId = component.Id,
                LiveParamId = spec.ParamId,
            };
        };
    }

    /// <summary>
    /// Either test is enough. The range test compares floats for exact equality.
    /// </summary>
    private static bool IsSwitchRange(Selbevex.Audio.PortDescriptor desc, Core.UiElementSpec spec)
        => desc.Kind == Selbevex.Audio.PortKind.Switch
           || (desc.Min == spec.OffValue && desc.Max == spec.OnValue);

    /// <summary>
    /// The interface's direct writer: sets an exposed param on its live component
    /// through the edit history. The component is named by its stack SLOT, not Id.
    /// </summary>
    public static Action<string, string, float> DirectWriter(Guid channelId, Core.ChainDevice device, Core.EditHistory? history)
        => (componentSlot, paramId, value) =>
        {
            // A slot that no longer resolves drops the write silently. With no history, every
            // write is also dropped.
            var component = Core.ModuleUiMath.ResolveComponent(device, componentSlot);
            if (component == null) return;
            history?.Do(new Core.SetModuleParamEdit(
                channelId, component.Id, paramId,
                component.Params.TryGetValue(paramId, out var old) ? old : null, value,
                device.Id));                                                     // slot-scoped, not Id-broadcast
        };

    /// <summary>
    /// The batch writer: sets several exposed params at once as ONE history entry
    /// (one undo reverts the whole gesture), with each companion recording its own
    /// current value so the whole thing reverses.
    /// </summary>
    public static Action<IReadOnlyList<(string componentSlot, string paramId, float value)>> DirectBatchWriter(
        Guid channelId, Core.ChainDevice device, Core.EditHistory? history)
        => writes =>
        {
            // The old value is read when the write is made, and is null if the param was never
            // set, so undo can restore an absent param.
            var edits = new List<Core.SetModuleParamEdit>();
            foreach (var (componentSlot, paramId, value) in writes)
            {
                var component = Core.ModuleUiMath.ResolveComponent(device, componentSlot);
                // Writes to unresolved slots are skipped, and the rest still go through as one
                // entry.
                if (component == null) continue;
                edits.Add(new Core.SetModuleParamEdit(
                    channelId, component.Id, paramId,
                    component.Params.TryGetValue(paramId, out var old) ? old : null, value,
                    device.Id));                                                 // slot-scoped, not Id-broadcast
            }
            // Nothing is recorded when every write was skipped or the list was empty.
            if (edits.Count == 0) return;
            var head = edits[0];
            // The first edit becomes the history entry and the rest ride along as its companions.
            // For example, with three writes and one unresolved slot, the entry is one head plus
            // one companion. A single write gives an empty companion list.
            history?.Do(new Core.SetModuleParamEdit(
                head.ChannelId, head.ModuleId, head.ParamId, head.FromValue, head.ToValue, head.DeviceId)
            {
                Companions = edits.GetRange(1, edits.Count - 1),
            });
        };
}
