/*
 * Fills the credits roll from up to three sources and tells listeners each time it changes.
 * EnsureLoaded runs once: it reads any cached JSON synchronously, then starts an async load that
 * fetches the shipped roll, but only if nothing is known yet, and then the live roll. Every source
 * goes through Apply, which parses the JSON, drops blank and '@' names, replaces Current and
 * raises Changed. Only a live roll that parsed is written back to the cache.
 */
using System.Net.Http;
using System.Text.Json;

namespace RalriTor.Data;

/// The supporters shown in the credits: the cached roll first, then the shipped one
/// if nothing is known yet, then the live one.
public static class SupporterRoll
{
    private const string CacheKey = "credits.supporters";
    private const string Endpoint = "https://www.credits-host.example/api/credits";
    private const string ServiceId = "selbevex";

    private static bool started;

    public static event Action Changed;

    public static Roll Current { get; private set; } = new Roll();

    public static void EnsureLoaded(HttpClient http)
    {
        // The flag is set before anything loads, so a later call never retries, even when every
        // source failed.
        if (started) return;
        started = true;
        LoadCached();
        _ = LoadAsync(http);
    }

    private static void LoadCached()
    {
        try
        {
            var cached = BrowserStore.Get(CacheKey);
            if (!string.IsNullOrWhiteSpace(cached))
                Apply(cached, "cache");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[credits] cached roll unreadable: " + ex.Message);
        }
    }

    private static async Task LoadAsync(HttpClient http)
    {
        // A non-empty cached roll skips the shipped file, but the live roll below still replaces
        // it.
        if (http != null && Current.Current.Count == 0 && Current.Past.Count == 0)
        {
            try
            {
                Apply(await http.GetStringAsync("supporters.json").ConfigureAwait(true), "shipped");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[credits] no shipped roll: " + ex.Message);
            }
        }
        try
        {
            var url = ServiceHost.ResolveUrl(ServiceId, Endpoint);
            string json;
            // An absolute resolved URL is fetched through its own client with a 10-second timeout;
            // a relative one only through the supplied client, and only when ServiceHost reports
            // the network available.
            if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                using var web = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                json = await web.GetStringAsync(url).ConfigureAwait(true);
            }
            else if (http != null && ServiceHost.NetworkAvailable)
            {
                json = await http.GetStringAsync(url).ConfigureAwait(true);
            }
            else
            {
                Console.WriteLine("[credits] live roll unavailable: no service proxy on this host");
                return;
            }
            // The cache holds the roll after filtering, so hidden names are never stored.
            if (Apply(json, "central"))
                BrowserStore.Set(CacheKey, JsonSerializer.Serialize(Current));
        }
        catch (Exception ex)
        {
            Console.WriteLine("[credits] live roll unavailable: " + ex.Message);
        }
    }

    private static bool Apply(string json, string source)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            var roll = JsonSerializer.Deserialize<Roll>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (roll == null) return false;
            // The count is taken before filtering so the withheld figure is exact: 5 current and 3
            // past, with one blank and one containing '@' dropped, leaves 4 and 2, so 2 withheld.
            var total = (roll.Current?.Count ?? 0) + (roll.Past?.Count ?? 0);
            roll.Current = SupporterNames.Displayable(roll.Current, s => s.Name);
            // Displayable returns an empty list for a null list, so Current and Past are never
            // null after this.
            roll.Past = SupporterNames.Displayable(roll.Past, n => n);
            var withheld = total - roll.Current.Count - roll.Past.Count;
            Current = roll;
            Console.WriteLine("[credits] roll from " + source + ": " + roll.Current.Count + " current, " + roll.Past.Count + " past" +
                (withheld > 0 ? ", " + withheld + " withheld" : ""));
            // Changed can fire up to three times per EnsureLoaded, once for each source that
            // parses.
            Changed?.Invoke();
            return true;
        }
        catch (JsonException ex)
        {
            Console.WriteLine("[credits] roll from " + source + " unparseable: " + ex.Message);
            return false;
        }
    }

    public sealed class Supporter
    {
        public int Rank { get; set; }
        public string Name { get; set; } = "";
    }

    public sealed class Roll
    {
        public List<Supporter> Current { get; set; } = new List<Supporter>();
        public List<string> Past { get; set; } = new List<string>();
    }

    private static class BrowserStore
    {
        public static string Get(string key) => DesktopStore.Get(key);

        public static void Set(string key, string value) => DesktopStore.Set(key, value);
    }
}
