using System.Text.Json.Nodes;

namespace RalriTor.Data;

/// <summary>
/// The named actions the control plane runs (POST action {"name": ...}), as the MCP tool catalog offers them and as an
/// unknown name is answered.
/// </summary>
public static class ControlActionCatalog
{
    /// <summary>Every action name, sorted.</summary>
    public static IReadOnlyList<string> Names => ControlCommandExecutor.ActionNames.Order(StringComparer.Ordinal).ToList();

    /// <summary>The MCP tool entry for run_action: its name argument limited to the actions there are, any other argument passed on to the action.</summary>
    public static string RunActionToolJson()
    {
        var names = new JsonArray();
        foreach (var name in Names) names.Add(name);
        return new JsonObject
        {
            ["name"] = "run_action",
            ["description"] = "Runs one of the program's named actions, as the action endpoint does; every argument other than name goes to the action itself.",
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject { ["name"] = new JsonObject { ["type"] = "string", ["enum"] = names } },
                ["required"] = new JsonArray("name"),
                ["additionalProperties"] = true,
            },
        }.ToJsonString();
    }

    /// <summary>The answer to an action name there is no such action for: the name, the nearest there is, and where the list is.</summary>
    public static string UnknownActionError(string? name)
    {
        name ??= "";
        var nearest = Names.MinBy(n => Distance(n, name));
        var hint = nearest is not null && Distance(nearest, name) <= Math.Max(2, name.Length / 3) ? $" — did you mean \"{nearest}\"?" : "";
        return $"unknown action \"{name}\"{hint} ({Names.Count} actions; tools/list names them all under run_action)";
    }

    // Edit distance between two names.
    private static int Distance(string a, string b)
    {
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (int i = 1; i <= a.Length; i++)
        {
            int diagonal = row[0];
            row[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int above = row[j];
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                diagonal = above;
            }
        }
        return row[b.Length];
    }
}

public static partial class ControlCommandExecutor
{
    /// <summary>The names the action endpoint runs.</summary>
    internal static IEnumerable<string> ActionNames => ActionHandlers.Keys;
}
