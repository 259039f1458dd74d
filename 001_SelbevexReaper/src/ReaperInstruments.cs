using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using Selbevex.Audio.Serum;
using Selbevex.Core;

namespace Selbevex.Reaper;

/// <summary>
/// Turning a REAPER track's instrument plugin into this app's own instrument.
///
/// Speedrum, Vital, Serum and Phase Plant are converted. Any other instrument is named in the notes and left
/// out, and the track keeps its patterns.
/// </summary>
public static class ReaperInstruments
{
    /// <summary>The VST2i, VST3i and CLAP instrument lines of a project.</summary>
    private static readonly Regex InstrumentLine = new(@"<(?:VST|CLAP) ""(?:VST3?i|CLAPi): ([^""]*)""", RegexOptions.CultureInvariant);

    /// <summary>
    /// Same tests, in the same order, as Convert, so a block this accepts is one Convert turns into
    /// a device rather than a note.
    /// </summary>
    public static bool Converts(ReaperVstBlock block) =>
        ReaperSpeedrum.IsSpeedrum(block) || block.ShortName.Contains("Vital", StringComparison.OrdinalIgnoreCase)
        || block.ShortName.Contains("Serum", StringComparison.OrdinalIgnoreCase)
        || PhasePlantImport.Converts(block);

    /// True when the file names an instrument other than Speedrum, Vital or Serum.
    public static bool HasUnconvertedInstrument(string rppText)
    {
        // Null or empty text is taken as naming no instrument.
        if (string.IsNullOrEmpty(rppText))
            return false;
        foreach (Match match in InstrumentLine.Matches(rppText))
        {
            // Group 1 is the plugin name after the "VSTi: ", "VST3i: " or "CLAPi: " prefix, up to
            // the closing quote.
            string name = match.Groups[1].Value;
            // A case-insensitive substring match, so any name containing one of these words counts
            // as converted.
            if (!name.Contains("Vital", StringComparison.OrdinalIgnoreCase)
                && !name.Contains("Serum", StringComparison.OrdinalIgnoreCase) && !name.Contains("Speedrum", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Speedrum is tested first, then the names in order, so a name holding both "Vital" and
    /// "Serum" goes to Vital. Null means the track gets no instrument. Without slotOf, Speedrum
    /// finds no slot for anything; without after, Phase Plant's gain is dropped.
    /// </summary>
    public static ChainDevice? Convert(ReaperVstBlock block, List<ConversionNote> notes, string channel,
        Func<string, int?>? slotOf = null, List<ChainDevice>? after = null)
    {
        string name = block.ShortName;
        if (ReaperSpeedrum.IsSpeedrum(block))
            return ReaperSpeedrum.Convert(block, notes, channel, slotOf ?? (_ => null));
        if (name.Contains("Vital", StringComparison.OrdinalIgnoreCase))
            return ConvertVital(block, notes, channel);
        if (name.Contains("Serum", StringComparison.OrdinalIgnoreCase))
            return ConvertSerum(block, notes, channel);
        if (PhasePlantImport.Converts(block))
            return ConvertPhasePlant(block, notes, channel, after);
        Add(notes, channel,
            $"No instrument: this track played \"{name}\", a plugin this app does not have. The patterns are all here; add an instrument to hear them.");
        return null;
    }

    private static ChainDevice? ConvertSerum(ReaperVstBlock block, List<ConversionNote> notes, string channel)
    {
        // Serum reads State first and falls back to Blob; Vital uses the opposite order.
        byte[] state = block.State.Length > 0 ? block.State : block.Blob;

        SerumImport? imported;
        // Only these three exception types become a note; any other propagates to the caller.
        try { imported = Audio.Serum.SerumImport.Convert(state, true); }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.InvalidDataException or ArgumentException)
        {
            Add(notes, channel, $"No instrument: this track played Serum, and its patch could not be converted ({ex.Message}). The patterns are all here; add an instrument to hear them.");
            return null;
        }
        // Null, as opposed to an exception, means the state is not in a form the importer reads.
        if (imported is null)
        {
            Add(notes, channel,
                "No instrument: this track played Serum, but its saved patch is not in a form this app can read (a Serum version other than Serum 1, or no saved state). The patterns are all here; add an instrument to hear them.");
            return null;
        }
        foreach ((string text, bool lost) in imported.Lines)
            Add(notes, channel, text, lost);
        return imported.Device;
    }

    /// <summary>
    /// Phase Plant's saved patch, converted by <see cref="PhasePlantImport"/>. Its notes are passed on, and its
    /// output gain, where it has one, goes after the instrument.
    /// </summary>
    private static ChainDevice? ConvertPhasePlant(ReaperVstBlock block, List<ConversionNote> notes, string channel, List<ChainDevice>? after)
    {
        PhasePlantImport? imported;
        try { imported = PhasePlantImport.Convert(block); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.IO.InvalidDataException)
        {
            Add(notes, channel, $"No instrument: this track played Phase Plant, and its patch could not be converted ({ex.Message}). The patterns are all here; add an instrument to hear them.");
            return null;
        }
        // No note is added here, unlike the other failures.
        if (imported is null)
            return null;

        foreach ((string text, bool lost) in imported.Lines)
            Add(notes, channel, text, lost);

        // What follows the instrument in Phase Plant, its gain, goes after it in the chain.
        if (after is not null)
        {
            // Null when the patch has no output gain to carry over.
            ChainDevice? gain = PhasePlantImport.BuildGain(imported.Conversion);
            if (gain is not null)
                after.Add(gain);
        }
        return imported.Device;
    }

    /// <summary>
    /// Vital keeps its whole patch as UTF-8 JSON inside its state. The document is self-delimiting (a complete
    /// object), so it is read from its start and consumed by depth rather than guessed at.
    /// </summary>
    private static ChainDevice? ConvertVital(ReaperVstBlock block, List<ConversionNote> notes, string channel)
    {
        // Blob first, State as the fallback.
        byte[]? json = VitalJson(block.Blob.Length > 0 ? block.Blob : block.State);
        if (json is null)
        {
            Add(notes, channel, "No instrument: this track played Vital, but its saved patch could not be found in the project. The patterns are all here; add an instrument to hear them.");
            return null;
        }

        try
        {
            var (device, preset) = VitalBankConverter.ConvertDevice(json, "Vital patch", "REAPER import", resample: true);
            // Each conversion gets its own id, so two tracks converting the same patch do not
            // share one.
            device.Id = Guid.NewGuid();
            device.Name = "Bifrost";
            device.Kind = ChainDeviceKind.Instrument;
            string patch = string.IsNullOrWhiteSpace(preset.Name) ? "its patch" : $"\"{preset.Name}\"";
            Add(notes, channel,
                $"Replaced Vital with Bifrost, converting {patch}{(string.IsNullOrWhiteSpace(preset.Author) ? "" : $" by {preset.Author}")}. An interpretation, not a copy: Vital's filter models, effects and some modulation are approximated.",
                lost: false);
            if (preset.ImportNotes.Count > 0)
                Add(notes, channel, $"What the Bifrost version leaves out or approximates ({preset.ImportNotes.Count}): {string.Join("; ", preset.ImportNotes)}.");
            return device;
        }
        catch (Exception ex)
        {
            Add(notes, channel, $"No instrument: this track played Vital, and its patch could not be converted ({ex.Message}). The patterns are all here; add an instrument to hear them.");
            return null;
        }
    }

    /// <summary>
    /// The first JSON document in a blob that holds a <c>settings</c> object. A document is found wherever it
    /// is: a blob whose headers this does not recognise still converts when its JSON is intact.
    /// </summary>
    public static byte[]? VitalJson(byte[] blob)
    {
        // Null input and blobs shorter than 16 bytes are treated as holding no patch.
        if (blob is null || blob.Length < 16)
            return null;
        // Only an object whose first member is a property name is tried.
        ReadOnlySpan<byte> open = "{\""u8;
        int at = 0;
        while (at < blob.Length)
        {
            int start = blob.AsSpan(at).IndexOf(open);
            if (start < 0)
                return null;
            // IndexOf counts from the slice, so the offset of the slice is added back.
            start += at;

            // Read one complete element from here and check it is a patch.
            var reader = new Utf8JsonReader(blob.AsSpan(start), new JsonReaderOptions { MaxDepth = 64 });
            try
            {
                if (reader.Read() && reader.TokenType == JsonTokenType.StartObject)
                {
                    // Skip goes to the matching end of the object; a truncated object throws
                    // instead. E.g. in xx{"a":1}yy with start 2, BytesConsumed is 7.
                    reader.Skip();
                    int length = (int)reader.BytesConsumed;
                    byte[] candidate = blob.AsSpan(start, length).ToArray();
                    // Parsed from its own copy so the returned bytes end exactly at the object's
                    // close.
                    using var document = JsonDocument.Parse(candidate);
                    // Only a top-level "settings" that is itself an object qualifies.
                    if (document.RootElement.TryGetProperty("settings", out var settings) && settings.ValueKind == JsonValueKind.Object)
                        return candidate;
                }
            }
            catch (JsonException)
            {
                // Not JSON here; keep searching further along.
            }
            // Moves one byte past the start, not past the object, so an object nested in a
            // rejected one is still tried.
            at = start + 1;
        }
        return null;
    }

    /// <summary>
    /// Notes default to lost; the time is UTC.
    /// </summary>
    internal static void Add(List<ConversionNote> notes, string channel, string text, bool lost = true) =>
        notes.Add(new ConversionNote { At = DateTime.UtcNow, Channel = channel, Text = text, Lost = lost });
}
