using System;
using System.Collections.Generic;

namespace RalriTor.Data
{
    /// <summary>
    /// Remembers, per panel instance, whether its wide (~400 px) view is showing its Read Only
    /// form or its Advanced editing form (spec 025 STEP 26E). Per INSTANCE, not per
    /// type: two AKM boxes on a desk can sit in different modes, exactly like two StyleItems
    /// can be armed with different muscles. Held off the Entity and off the schema — the user's
    /// stored data is read-only here, so a "mode" has to live in the host codebase (the same
    /// boundary rule as <c>EntityDetailsNavigation.BackTarget</c>).
    /// </summary>
    public static class PanelAdvancedView
    {
        /// <summary>
        /// Only ids in Advanced mode are stored. Absence means Read Only, so turning the mode off
        /// removes the id rather than storing false.
        /// </summary>
        private static readonly HashSet<Guid> advanced = new HashSet<Guid>();

        /// <summary>True when <paramref name="deviceId"/>'s wide view is showing its ADVANCED
        /// form. False by default — every panel opens on Read Only.</summary>
        public static bool IsAdvanced(Guid deviceId) => advanced.Contains(deviceId);

        /// <summary>Set the wide view's mode for one device, whichever scene it is in.</summary>
        public static void Set(Guid deviceId, bool on)
        {
            if (on)
            {
                // Adding an id that is already present is a no-op, so repeated Set calls are
                // harmless.
                advanced.Add(deviceId);
            }
            else
            {
                advanced.Remove(deviceId);
            }
        }

        /// <summary>Flip one device's mode and return the NEW value.</summary>
        public static bool Toggle(Guid deviceId)
        {
            // For example, a device on Read Only is absent, so on becomes true, Set adds it, and
            // true is returned.
            var on = !IsAdvanced(deviceId);
            Set(deviceId, on);
            return on;
        }

        /// <summary>Forget every remembered mode (tests only — the set is static, so a
        /// test that changes it must put the app back the way it found it).</summary>
        public static void Clear() => advanced.Clear();
    }
}
