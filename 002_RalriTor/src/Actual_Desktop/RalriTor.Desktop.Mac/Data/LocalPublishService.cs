/*
 * Publishes a rendered song by handing its bytes to a save dialog. The service needs no account
 * and connects at once. PublishAsync takes audio the caller has already rendered, builds a
 * suggested file name from the song name and format, passes both to SaveFilePicker, and turns the
 * picker's outcome into a PublishResult message. Format handling is limited to the file extension
 * and the display name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Selbevex.Services;

namespace RalriTor.Data;

/// <summary>
/// Copies the finished song to the user's own disk.
///
/// Separate from saving the song: File > Save keeps the song file itself.
/// This is what a listener gets — a file that plays anywhere.
/// </summary>
public sealed class LocalPublishService : ServiceBase, IPublishTarget
{
    public const string ServiceId = "publish-local";

    public override string Id => ServiceId;

    public override string Name => "Save audio to this computer";

    public override string Description =>
        "Saves the finished song as an audio file — Ogg Vorbis, MP3, FLAC or WAV. Not the same as saving the song itself, which File > Save does.";

    public override string Website => null;

    public override ServiceCapabilities Capabilities => ServiceCapabilities.Publish;

    public override IServiceAuthenticator Authenticator => null;

    /// <summary>
    /// Nothing remote is contacted, so connecting only sets the state to Connected and clears any
    /// earlier error, and the task is already complete when returned.
    /// </summary>
    public override Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        State = ServiceConnectionState.Connected;
        LastError = null;
        return Task.CompletedTask;
    }

    public string PublishLabel => "Save as audio";

    /// <summary>
    /// Callers must fill PublishRequest.RenderedAudio; PublishAsync does not render anything
    /// itself.
    /// </summary>
    public bool NeedsRenderedAudio => true;

    public IReadOnlyList<AudioFormat> AudioFormats { get; } = new[]
    {
        AudioFormat.OggVorbis, AudioFormat.Mp3, AudioFormat.Flac, AudioFormat.Wav,
    };

    /// <summary>
    /// Any format without its own case, Wav included, falls back to ".wav"; NameFor falls back the
    /// same way.
    /// </summary>
    public static string ExtensionFor(AudioFormat format) => format switch
    {
        AudioFormat.OggVorbis => ".ogg",
        AudioFormat.Mp3       => ".mp3",
        AudioFormat.Flac      => ".flac",
        _                     => ".wav",
    };

    public static string NameFor(AudioFormat format) => format switch
    {
        AudioFormat.OggVorbis => "Ogg Vorbis",
        AudioFormat.Mp3       => "MP3",
        AudioFormat.Flac      => "FLAC",
        _                     => "Wave audio",
    };

    /// <summary>
    /// Invalid file-name characters are replaced, not removed. For example, " AC/DC " with Mp3 is
    /// trimmed, and '/' becomes '-', giving "AC-DC.mp3". A blank name gives "song.ogg".
    /// </summary>
    public static string SuggestedFileName(string songName, AudioFormat format = AudioFormat.OggVorbis)
    {
        string stem = string.IsNullOrWhiteSpace(songName) ? "song" : songName.Trim();
        foreach (char c in Path.GetInvalidFileNameChars())
            stem = stem.Replace(c, '-');
        return stem + ExtensionFor(format);
    }

    public Task<PublishResult> PublishAsync(
        PublishRequest request,
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default)
    {
        // This check runs before the picker, so no dialog opens when there are no bytes to write.
        if (request?.RenderedAudio == null || request.RenderedAudio.Length == 0)
            return Task.FromResult(new PublishResult
            {
                Success = false,
                Message = "Nothing was rendered, so there is nothing to save."
            });

        var outcome = SaveFilePicker.Save(
            SuggestedFileName(request.SongName, request.Format),
            request.RenderedAudio,
            NameFor(request.Format));
        if (outcome.Failed)
            return Task.FromResult(new PublishResult
            {
                Success = false,
                Message = "Could not save the file: " + outcome.Error
            });

        // The picker reports the chosen file.
        return Task.FromResult(new PublishResult
        {
            Success = true,
            Message = outcome.Path == null
                ? "Saved."
                : $"Saved to {Path.GetFileName(outcome.Path)}"
        });
    }
}
