using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// The SoundFonts the factory sounds lean on that ship as free content packs rather than with the program: the
/// YDP Grand Piano, which the bank manager's sampled layer plays. Whether it is installed is looked up once and
/// kept until <see cref="Forget"/>.
/// </summary>
public static class BuiltInSoundFonts
{
    /// <summary>The name the grand piano's pack goes by.</summary>
    public const string YdpGrandName = "YDP Grand Piano";

    private static bool? ydpGrand;
    private static bool watching;

    /// <summary>Whether a content pack holding the YDP Grand Piano SoundFont is installed.</summary>
    public static bool IsYdpGrandInstalled
    {
        get
        {
            if (!watching)
            {
                watching = true;
                InstalledContentPacks.Current.Changed += Forget;
            }
            return ydpGrand ??= InstalledContentPacks.Current.All.Any(pack =>
                pack.Manifest.Name.Contains(YdpGrandName, StringComparison.OrdinalIgnoreCase)
                && pack.Manifest.Items.Exists(item => ContentFormats.Normalise(item.Format) == "sf2"));
        }
    }

    /// <summary>Drops what was looked up, after a pack came or went.</summary>
    public static void Forget() => ydpGrand = null;
}
