using GustUI;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using RalriTor.Audio;
using RalriTor.Controls;
using RalriTor.Data;
using Selbevex.Legacy.Audio;

namespace RalriTor;

/// <summary>
/// A button that plays a preview and stops it again: a round play icon for a demo file named by address, or a
/// footer button for audio rendered here. Previews share the one preview player, so starting one stops another;
/// the icon shows whether its own preview is the one playing.
/// </summary>
public static class PreviewPlayButton
{
    private static readonly Dictionary<string, DecodedAudio> fetched = new(StringComparer.Ordinal);

    /// <summary>A round play icon, <paramref name="size"/> across, for the demo at the address <paramref name="url"/> gives.</summary>
    public static BasicButtonElement Icon(string key, Func<string?> url, string tooltip, float size)
    {
        var button = new BasicButtonElement(UIFont.Icon(UIFont.Symbol.Play), () => Color.White,
            new TVFillRoundedColor(Color.Black * 0.66f, size / 2f, Color.White * 0.35f, 1),
            new TVVector(0f, 0f), new TVVector(size, size), new TVEvent<ClickEventArgs>(click => { _ = ToggleAsync(key, url); }), tooltip,
            StaticResources.Theme.SymbolFont) { SwallowsPointer = true };
        button.Set<TextTrait>(new TVText(() => UIFont.Icon(IsPlaying(key) ? UIFont.Symbol.PauseCircle : UIFont.Symbol.Play)));
        return button;
    }

    /// <summary>A footer button of <paramref name="size"/> that plays the audio <paramref name="samples"/> gives (null while there is none).</summary>
    public static BasicButtonElement ForSamples(string key, Func<(short[] Left, short[] Right, int SampleRate)?> samples, TVVector size)
    {
        var button = new BasicButtonElement("", () => StaticResources.Theme.BodyText,
            new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, new TVVector(0f, 0f), size,
            new TVEvent<ClickEventArgs>(_ => Toggle(key, samples?.Invoke())));
        button.Set<TextTrait>(new TVText(() => IsPlaying(key) ? "Stop preview" : "Play preview"));
        return button;
    }

    private static bool IsPlaying(string key) => LoopPreview.TryGetProgress(key, out _);

    private static void Toggle(string key, (short[] Left, short[] Right, int SampleRate)? audio)
    {
        if (IsPlaying(key))
        {
            LoopPreview.Stop();
            return;
        }
        if (audio is not { } pcm || pcm.Left.Length == 0)
        {
            StatusBar.ShowTransient("There is no preview to play yet");
            return;
        }
        LoopPreview.Play(pcm.Left, pcm.Right, 0, pcm.Left.Length, pcm.SampleRate, key: key);
    }

    private static async Task ToggleAsync(string key, Func<string?> url)
    {
        if (IsPlaying(key))
        {
            LoopPreview.Stop();
            return;
        }
        if (!fetched.TryGetValue(key, out var audio))
        {
            string? address = url?.Invoke();
            if (string.IsNullOrWhiteSpace(address))
            {
                StatusBar.ShowTransient("There is no preview to play");
                return;
            }
            try
            {
                byte[] bytes = await FetchAsync(address).ConfigureAwait(true);
                string name = Path.GetFileName(Uri.TryCreate(address, UriKind.Absolute, out var uri) ? uri.LocalPath : address);
                audio = ExternalAudioDecoder.Decode(bytes, name) ?? throw new InvalidDataException("it is not audio this program reads");
            }
            catch (Exception ex)
            {
                StatusBar.ShowTransient("Could not play the preview: " + ex.Message);
                return;
            }
            fetched[key] = audio;
        }
        Toggle(key, (audio.Left, audio.Right, audio.SampleRate));
    }

    /// <summary>A preview's bytes: a file on this computer, or fetched over the program's HTTP client.</summary>
    private static async Task<byte[]> FetchAsync(string address)
    {
        if (Uri.TryCreate(address, UriKind.Absolute, out var uri) && !uri.IsFile)
        {
            var http = ServiceHost.Http ?? throw new InvalidOperationException("there is no network here");
            return await http.GetByteArrayAsync(uri).ConfigureAwait(true);
        }
        return await File.ReadAllBytesAsync(uri?.LocalPath ?? address).ConfigureAwait(true);
    }
}
