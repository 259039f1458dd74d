namespace Selbevex.Reaper;

/// <summary>How a plugin is brought across: hosted as it is, or replaced.</summary>
public enum ReaperPluginMode
{
    /// <summary>
    /// Hosted is 0, so a default-valued mode means the plugin is hosted.
    /// </summary>
    Hosted = 0,
    Replace = 1,
}
