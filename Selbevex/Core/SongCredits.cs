namespace Selbevex.Core;

/// <summary>What a song owes the makers of the sounds and modules it uses: its credits, and the lines they ask for.</summary>
public static class SongCredits
{
    /// <summary>Records a sample's credit, in place of any the same sample had.</summary>
    public static void Record(Song song, WaveCredit credit)
    {
        song.Credits.RemoveAll(c => c.WaveBankEntryId == credit.WaveBankEntryId);
        song.Credits.Add(credit);
    }

    /// <summary>Records a module's credit, in place of any the same product had.</summary>
    public static void RecordModule(Song song, ModuleCredit credit)
    {
        song.ModuleCredits.RemoveAll(c => string.Equals(c.ProductCode, credit.ProductCode, StringComparison.OrdinalIgnoreCase));
        song.ModuleCredits.Add(credit);
    }

    /// <summary>The credit a store module gets in a song that uses it under the licence named <paramref name="licenceName"/>.</summary>
    public static ModuleCredit CreditFor(ModuleRef reference, string licenceName, string pageUrl) => new()
    {
        ProductCode = reference.ProductCode,
        Name = reference.Name,
        AuthorName = reference.AuthorName,
        Version = reference.Version,
        UsageTier = reference.Permissions?.UsageTier ?? 0,
        AttributionRequired = reference.Permissions?.AttributionRequired ?? false,
        LicenceName = licenceName,
        PageUrl = pageUrl,
    };

    /// <summary>Drops the credits of modules no device of the song refers to any more.</summary>
    public static void PruneModules(Song song)
    {
        var used = song.ReferencedDevices().Select(d => d.Ref!.ProductCode).ToHashSet(StringComparer.OrdinalIgnoreCase);
        song.ModuleCredits.RemoveAll(c => !used.Contains(c.ProductCode));
    }

    /// <summary>The credit lines the song must carry: its samples', its SoundFonts' and the modules' that ask for one, each once.</summary>
    public static List<string> Attributions(Song song)
    {
        var lines = new List<string>();
        lines.AddRange(song.Credits.Select(c => c.Attribution));
        lines.AddRange(song.SoundFonts.Select(f => f.Attribution ?? ""));
        lines.AddRange(song.ModuleCredits.Where(c => c.AttributionRequired)
            .Select(c => FormatAttribution(c.Name, c.AuthorName, c.PageUrl, c.LicenceName)));
        return lines.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim()).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The most restrictive licence tier among the song's credits, by <paramref name="restrictiveness"/> (higher is more
    /// restrictive), with the title of what brought it in; null for a song with no credits.
    /// </summary>
    public static (int Tier, string? Title)? MostRestrictiveTier(Song song, Func<int, int> restrictiveness)
    {
        var all = song.Credits.Select(c => (c.LicenceTier, (string?)c.Title))
            .Concat(song.ModuleCredits.Select(c => (c.UsageTier, (string?)c.Name))).ToList();
        if (all.Count == 0) return null;
        return all.MaxBy(c => restrictiveness(c.Item1));
    }

    /// <summary>A credit line: the work in quotes, by whom, where from, under what licence; empty parts left out.</summary>
    public static string FormatAttribution(string name, string author, string source, string licence)
    {
        var line = "\"" + name.Trim() + "\"";
        if (!string.IsNullOrWhiteSpace(author)) line += " by " + author.Trim();
        if (!string.IsNullOrWhiteSpace(source)) line += " (" + source.Trim() + ")";
        if (!string.IsNullOrWhiteSpace(licence)) line += ", " + licence.Trim();
        return line;
    }
}
