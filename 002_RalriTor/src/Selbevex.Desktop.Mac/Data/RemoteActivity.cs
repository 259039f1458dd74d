using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace RalriTor.Data;

/// <summary>Who is driving the app over the Remote API: its popover indicator and HUD line.</summary>
public static class RemoteActivity
{
    /// <summary>
    /// An unannounced client counts as gone after this many seconds without a command. Announced
    /// clients stay until they disconnect.
    /// </summary>
    const double IdleSeconds = 20;
    /// <summary>
    /// Rate is the number of commands seen in the last window. Recent keeps only timestamps newer
    /// than now minus one window.
    /// </summary>
    const double RateWindowSeconds = 1.0;
    /// <summary>
    /// Caps Recent so a flood cannot grow it. Above 512 commands per second the reported rate stops
    /// at 512.
    /// </summary>
    const int MaxRecent = 512;

    sealed class Client
    {
        public string Name;
        public long LastSeen;
        public bool Announced;
        public bool Present;
        public double Rate;
        public long TotalCommands;
        public readonly Queue<long> Recent = new();
    }

    static readonly Dictionary<string, Client> clients = new(StringComparer.OrdinalIgnoreCase);
    static readonly object gate = new();

    /// <summary>Records one command from the named client (an unnamed one counts as "remote"),
    /// keeping at most the most recent timestamps for the rate window.</summary>
    public static void Saw(string name)
    {
        // Names are trimmed and matched case-insensitively, so " mcp" and "MCP" share one entry.
        string key = string.IsNullOrWhiteSpace(name) ? "remote" : name.Trim();
        lock (gate)
        {
            if (!clients.TryGetValue(key, out var c))
                clients[key] = c = new Client { Name = key };
            long now = Stopwatch.GetTimestamp();
            c.LastSeen = now;
            c.Recent.Enqueue(now);
            c.TotalCommands++;
            while (c.Recent.Count > MaxRecent) c.Recent.Dequeue();
        }
    }

    /// <summary>A client announcing a connect or disconnect. A disconnect of a client that was
    /// showing reports it immediately and stops tracking it.</summary>
    public static void Announce(string name, bool connected)
    {
        string key = string.IsNullOrWhiteSpace(name) ? "remote" : name.Trim();
        lock (gate)
        {
            if (!clients.TryGetValue(key, out var c))
                clients[key] = c = new Client { Name = key };
            c.Announced = true;
            // A LastSeen of 0 means never seen, and Update treats that as idle forever.
            c.LastSeen = connected ? Stopwatch.GetTimestamp() : 0; // reconnect refreshes the grace anchor
            if (!connected)
            {
                if (c.Present)
                {
                    c.Present = false;
                    StatusBar.ShowTransient(Label(key) + " disconnected");
                }
                // The entry is removed even if it never showed. A later command starts a fresh
                // entry with its totals at zero.
                clients.Remove(key);
            }
        }
    }

    /// <summary>Recompute activity each live frame: 1 s rate window, idle grace for unannounced
    /// clients, and connected/disconnected notices on transitions.</summary>
    public static void Update()
    {
        var arrivedBuf = new List<string>();
        var departedBuf = new List<string>();
        lock (gate)
        {
            long now = Stopwatch.GetTimestamp();
            double freq = Stopwatch.Frequency;
            List<string> prune = null;
            foreach (var c in clients.Values)
            {
                // With a Frequency of 1,000,000 ticks per second, the cutoff is now minus
                // 1,000,000 ticks.
                long cutoff = now - (long)(RateWindowSeconds * freq);
                while (c.Recent.Count > 0 && c.Recent.Peek() < cutoff) c.Recent.Dequeue();
                c.Rate = c.Recent.Count / RateWindowSeconds;
                double sinceSeen = c.LastSeen == 0 ? double.MaxValue : (now - c.LastSeen) / freq;
                // Being announced keeps a client alive no matter how long it has been idle.
                bool alive = c.Announced || sinceSeen < IdleSeconds;

                if (alive && !c.Present) { c.Present = true; arrivedBuf.Add(c.Name); }
                else if (!alive && c.Present) { c.Present = false; departedBuf.Add(c.Name); (prune ??= new()).Add(c.Name); }
                // A client that is not alive reports no rate and keeps no timestamps.
                if (!alive) { c.Rate = 0; c.Recent.Clear(); }
            }
            if (prune != null) foreach (var n in prune) clients.Remove(n);
        }
        // Raised outside the lock.
        foreach (var n in arrivedBuf) StatusBar.ShowTransient(Label(n) + " connected");
        foreach (var n in departedBuf) StatusBar.ShowTransient(Label(n) + " disconnected");
    }

    /// <summary>Named clients first (a MCP session behind a script loop reads as MCP), then the
    /// rest; the rate is summed over all present clients.</summary>
    public static string StatusLine()
    {
        lock (gate)
        {
            // Lower rank wins: mcp is 0, other names 1, script 2. On a tie, the first client
            // enumerated is kept.
            Client best = null; int bestRank = int.MaxValue; int names = 0; double total = 0;
            foreach (var c in clients.Values)
            {
                if (!c.Present) continue;
                names++; total += c.Rate;
                int rank = Rank(c.Name);
                if (rank < bestRank) { bestRank = rank; best = c; }
            }
            // Null when no client is present.
            if (names == 0) return null;
            var sb = new StringBuilder(Label(best.Name));
            // For example, mcp at 3/s and script at 2/s both present read "MCP +1 5.0/s".
            if (names > 1) sb.Append(" +").Append(names - 1);
            // Invariant culture keeps the decimal point as '.' whatever the user's locale.
            sb.Append(' ').Append(total.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)).Append("/s");
            return sb.ToString();
        }
    }

    static int Rank(string name) => string.Equals(name, "mcp", StringComparison.OrdinalIgnoreCase) ? 0
        : string.Equals(name, "script", StringComparison.OrdinalIgnoreCase) ? 2 : 1;

    /// <summary>For the Script `remote` global: the owner reads his own connections.</summary>
    public static string StateJson()
    {
        lock (gate)
        {
            var sb = new StringBuilder("{\"clients\":[");
            bool first = true;
            // Every tracked client is listed, present or not, along with its lifetime command
            // count.
            foreach (var c in clients.Values)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"name\":\"").Append(c.Name).Append('"')
                  .Append(",\"announced\":").Append(c.Announced ? "true" : "false")
                  .Append(",\"present\":").Append(c.Present ? "true" : "false")
                  .Append(",\"commandsPerSecond\":").Append(c.Rate.ToString("F2", System.Globalization.CultureInfo.InvariantCulture))
                  .Append(",\"commands\":").Append(c.TotalCommands).Append('}');
            }
            return sb.Append("]}").ToString();
        }
    }

    /// <summary>Known client names get a display label (MCP, Remote control, Script);
    /// anything else is shown as given.</summary>
    static string Label(string name)
    {
        if (string.Equals(name, "mcp", StringComparison.OrdinalIgnoreCase)) return "MCP";
        if (string.Equals(name, "remote", StringComparison.OrdinalIgnoreCase)) return "Remote control";
        if (string.Equals(name, "script", StringComparison.OrdinalIgnoreCase)) return "Script";
        return name;
    }
}
