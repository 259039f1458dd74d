using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace RalriTor.Data;

public static partial class ControlCommandExecutor
{
    /// <summary>
    /// Finds what a control command names by text: a channel, then a component on it (within one named
    /// device, or anywhere in its chain), and makes the edit that sets one of the component's params.
    /// </summary>
    private static class ParamTargets
    {
        /// <summary>A component found on a channel, with the device that holds it.</summary>
        public sealed class Target
        {
            public Channel Channel { get; init; } = null!;
            public ChainDevice? Device { get; init; }
            public ModuleInstance Component { get; init; } = null!;
        }

        /// <summary>
        /// The channel <paramref name="reference"/> names: its id, its shown or stored name (case aside),
        /// or its 1-based position; null when none matches.
        /// </summary>
        public static Channel? FindChannel(Song song, string reference)
        {
            string want = (reference ?? "").Trim();
            if (want.Length == 0)
            {
                return null;
            }
            if (Guid.TryParse(want, out var id))
            {
                return song.Channels.Find(c => c.Id == id);
            }
            var named = song.Channels.Find(c => string.Equals(c.CustomName, want, StringComparison.OrdinalIgnoreCase))
                ?? song.Channels.Find(c => string.Equals(c.Name, want, StringComparison.OrdinalIgnoreCase));
            if (named != null)
            {
                return named;
            }
            return int.TryParse(want, out int position) && position >= 1 && position <= song.Channels.Count
                ? song.Channels[position - 1]
                : null;
        }

        /// <summary>
        /// Resolves channel, device and component names to a <see cref="Target"/>. Returns null when found,
        /// else why not (the reason a command's reply carries).
        /// </summary>
        public static string? Resolve(Song song, string channel, string? device, string component, out Target? target)
        {
            target = null;
            var found = FindChannel(song, channel);
            if (found == null)
            {
                return "no channel called " + channel;
            }

            IEnumerable<ChainDevice> devices = found.Chain;
            ChainDevice? named = null;
            if (device != null)
            {
                named = found.Chain.Find(d => Matches(d.Id, d.Name, device));
                if (named == null)
                {
                    return "no device called " + device + " on " + found.Name;
                }
                devices = [named];
            }

            foreach (var candidate in devices)
            {
                var match = candidate.Components.Find(c =>
                    Matches(c.Id, c.Name, component) || string.Equals(c.ModuleTypeId, component, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    target = new Target { Channel = found, Device = candidate, Component = match };
                    return null;
                }
            }
            return component.Length == 0
                ? "name the component"
                : "no component called " + component + (named != null ? " on " + named.Name : " on " + found.Name);
        }

        /// <summary>The edit that sets <paramref name="param"/> of the target's component to <paramref name="value"/>.</summary>
        public static SetModuleParamEdit SetParam(Target target, string param, float value)
            => new(target.Channel.Id, target.Component.Id, param,
                target.Component.Params.TryGetValue(param, out float old) ? old : null, value, target.Device?.Id);

        private static bool Matches(Guid id, string? name, string want)
            => string.Equals(name, want, StringComparison.OrdinalIgnoreCase)
               || (Guid.TryParse(want, out var wanted) && wanted == id);
    }
}
