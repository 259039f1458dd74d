using System.Text.Json;
using Selbevex.Core;

namespace RalriTor.Data;

/// Curves the user has cut or copied, kept in local storage so they can still be pasted
/// later. Snippets read back from the store come back locked.
public static class AutomationClipboardLibrary
{
    /// <summary>
    /// Any Locked value stored in the JSON is overwritten on load, so every snippet read back is
    /// locked.
    /// </summary>
    const string Key = "selbevex.automationClipboard";

    public static List<AutomationSnippet> Load()
    {
        try
        {
            var raw = BrowserStore.Get(Key);
            if (string.IsNullOrEmpty(raw))
                return [];

            var parsed = JsonSerializer.Deserialize<List<AutomationSnippet>>(raw);
            if (parsed == null)
                return [];
            foreach (var s in parsed)
                s.Locked = true; // stored snippets are always locked on import
            return parsed;
        }
        catch (Exception e)
        {
            // Malformed JSON or a store failure gives an empty clipboard instead of an exception.
            // Stored text "null" also reads back empty.
            Console.WriteLine($"[automation-clipboard] read failed: {e.Message}");
            return [];
        }
    }

    public static void Save(IReadOnlyList<AutomationSnippet> snippets)
    {
        try
        {
            BrowserStore.Set(Key, JsonSerializer.Serialize(snippets));
            // A null list is written as "null", which Load reads back as empty.
            Console.WriteLine($"[automation-clipboard] saved {(snippets?.Count ?? 0)} locked");
        }
        catch (Exception e)
        {
            Console.WriteLine($"[automation-clipboard] write failed: {e.Message}");
        }
    }

    static class BrowserStore
    {
        public static string? Get(string key) => DesktopStore.Get(key);
        public static void Set(string key, string value) => DesktopStore.Set(key, value);
    }
}
