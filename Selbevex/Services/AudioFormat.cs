namespace Selbevex.Services;

/// <summary>The file formats a song's audio is exported and published in.</summary>
public enum AudioFormat
{
    Ogg = 0,
    OggVorbis = Ogg,
    Mp3 = 1,
    Flac = 2,
    Wav = 3,
}
