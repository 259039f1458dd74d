using System;
using System.Linq;
using System.Threading.Tasks;
using RalriTor.Audio;
using Selbevex.Core;
using Selbevex.Services;

namespace RalriTor.Data;

/// <summary>
/// Adding a wave from anywhere to the Song's wave bank.  The bank belongs to the
/// <see cref="Song"/>.
///
/// What it adds depends on what the line is.  A pack loop is added as a reference to the loop.
/// Anything else is fetched and brought in by <see cref="ExternalWaveImport"/>, which embeds the
/// audio.
/// </summary>
static class WaveBankAdd
{
    /// <summary>
    /// Add <paramref name="item"/> as the next entry in <paramref name="song"/>'s wave bank.  Returns
    /// the entry, or null if it could not be fetched (the message is on the screen already).
    /// </summary>
    public static async Task<WaveBankEntry> AddAsync(Song song, EditHistory history, IWaveSource source,
                                                     IMuzeService service, WaveItem item, string channelType)
    {
        ArgumentNullException.ThrowIfNull(song);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(item);

        // A gated item stops here, before anything is fetched, and nothing goes into the history.
        if (item.Licence.Gated)
        {
            Toasts.Keep($"\"{item.Name}\" needs a licence — get the pack from selbevex central",
                ToastKind.Problem);
            return null;
        }

        // Checked before any fetch. A pack loop entry holds only the ids, and PackId is null when
        // the loop has no pack.
        if (item.Handle is Selbevex.Services.Providers.SelbevexCentral.SelbevexCentralService.PackLoopHandle loop)
        {
            // A pack loop needs no audio: the bank references the loop.
            var entry = new WaveBankEntry
            {
                Name = item.Name,
                PackId = loop.Pack?.BetterPackId,
                LoopId = loop.Loop.BetterId,
            };
            // The entry goes in through the edit history, not straight into the bank.
            history.Do(new AddWaveBankEntryEdit(entry));
            return entry;
        }

        StatusBar.ShowTransient($"Fetching \"{item.Name}\"…");
        var audio = await source.GetAudioAsync(item);
        // An empty left channel counts as a failed fetch. The service's last error is shown when
        // there is one; service may be null.
        if (audio == null || audio.Left.Length == 0)
        {
            Toasts.Keep(service?.LastError ?? "Couldn't fetch that one.", ToastKind.Problem);
            return null;
        }

        // resetBank: false - the bank already exists, and adding one must not empty it.
        var imported = ExternalWaveImport.Import(song, history, service, item, audio, channelType,
                                                 nativeRate: false, detectTempo: true);
        if (imported?.Entry == null)
        {
            Toasts.Keep("Couldn't add that one.", ToastKind.Problem);
            return null;
        }

        return imported.Entry;
    }

    public static void SayAdded(Song song, WaveBankEntry entry)
    {
        // IndexOf gives -1 when the entry is not in the bank, and then the slot is left out of the
        // message.
        var slot = song.WaveBank.Entries.IndexOf(entry);
        StatusBar.ShowTransient($"Added \"{entry.Name}\" to the wave bank" + (slot >= 0 ? $" (slot {slot})" : ""));
    }
}
