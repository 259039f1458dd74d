using System;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// Runs tempo detection in the background and amends the edit history
/// with the result once it is known.
/// </summary>
internal static class SampleTempoBackground
{
    /// <summary>
    /// async void: the catch below has to take every exception, since none can reach a caller.
    /// </summary>
    public static async void StampAfter(EditHistory history, Guid entryId, Func<SampleTempoInput> start)
    {
        try
        {
            // Resumes on the captured context, so the history is amended where the import ran.
            SampleTempoResult result = await SongRepository.DetectTempoAsync(start).ConfigureAwait(true);
            // Scratch is used only to turn the result into field values. The real entry changes
            // through the amend, by id.
            var scratch = new WaveBankEntry();
            // Nothing is amended when the result cannot be applied.
            if (history != null && SampleTempo.ApplyTo(scratch, result))
                history.Amend(new SetWaveBankEntryTempoEdit(entryId, scratch.DeclaredBars,
                    scratch.SourceBpm, scratch.BpmSource, true));
        }
        catch (Exception ex)
        {
            Console.WriteLine("[tempo] could not record a detected tempo: " + ex.Message);
        }
    }
}
