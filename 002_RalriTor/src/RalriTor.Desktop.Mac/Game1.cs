using System;

namespace RalriTor {

public static class StudioOptions {
    public static bool AutoOpenSequencer { get; set; }

    public static bool HoldForClick { get; set; }

    public static string WaveformModeOverride { get; set; } = null;

    public static bool PerfLog { get; set; }

    public static string DemoSong { get; set; } = "";

    public static string OpenSong { get; set; } = "";

    public static bool OpenVisOnLoad { get; set; }

    // Demo key from a `?demo=` query string. The value must be a built-in demo key or one of the
    // bundled keys.
    public static string ReadDemoKey(string query, System.Collections.Generic.IEnumerable<string> bundledKeys) {
        if (string.IsNullOrEmpty(query)) return "";
        int start = query.IndexOf("demo=", System.StringComparison.Ordinal);
        if (start < 0) return "";
        int begin = start + "demo=".Length;
        int end = query.IndexOf('&', begin);
        // The value runs to the next '&' or the end. "demo=synth&x=1" yields "synth".
        string value = (end < 0 ? query[begin..] : query[begin..end]).Trim();
        // Built-in keys match case-sensitively. Bundled keys match ignoring case and return the
        // bundled casing.
        if (value == "synth" || value == "cerebrum" || value == "liquid") return value;
        if (bundledKeys != null) {
            foreach (var key in bundledKeys)
                if (string.Equals(key, value, StringComparison.OrdinalIgnoreCase)) return key;
        }
        // Anything unrecognised gives an empty key.
        return "";
    }

    public static int ControlPort { get; set; }

    // Whether the control-server settings changed, so a session can be told it must restart for
    // them to take effect.
    public static bool ControlApiSettingsChanged(bool storedEnabled, int storedPort,
            bool pendingEnabled, int pendingPort)
        => storedEnabled != pendingEnabled || (pendingEnabled && storedPort != pendingPort);
}

}
