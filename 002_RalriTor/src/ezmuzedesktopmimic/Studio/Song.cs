namespace RalriTor.Data
{
    /// <summary>
    /// What part of the blocking load screen shows right now.
    /// </summary>
    public enum SongLoadStage
    {
        /// <summary>
        /// None is the default value, so a stage left unset shows nothing on the load screen.
        /// </summary>
        None,
        Downloading,
        CheckingLicences,
        CheckingModules,
        GettingPacks,
        GettingModules,
        Reading,
        Importing,
        PreparingAudio,
        Building
    }

    /// <summary>Text matching rule for library search.</summary>
    public enum TextMatch
    {
        None,
        Contains,
        Exact
    }
}
