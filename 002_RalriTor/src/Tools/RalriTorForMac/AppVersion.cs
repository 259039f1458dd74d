using System;
using System.Reflection;

namespace RalriTor;

/// <summary>
/// The version the app reports, and the date of the build that produced it.
///
/// <para>The version is read from <c>AssemblyInformationalVersion</c>, with the plain
/// assembly version passed along as a fallback.</para>
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// Resolved once, on first use; Display and BuiltOn always come from the same parse.
    /// </summary>
    static readonly Lazy<(string Display, DateTime? BuiltOn)> Resolved = new(Resolve);

    public static string Display => Resolved.Value.Display;

    /// <summary>The build's date, or <c>null</c> when the version carries none.</summary>
    public static DateTime? BuiltOn => Resolved.Value.BuiltOn;

    /// <summary>The footers' year — the build's own. Falls back to now for a build with no
    /// date to be had.</summary>
    public static int CopyrightYear => (BuiltOn ?? DateTime.UtcNow).Year;

    /// <summary>Whether this build is a beta, judged from its version.</summary>
    public static bool IsBeta => Selbevex.Core.AppVersionInfo.IsBeta(Display);

    static (string Display, DateTime? BuiltOn) Resolve()
    {
        var assembly = typeof(AppVersion).Assembly;

        // Null when the assembly carries no informational version; Parse then has only the
        // assembly version to go on.
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        return Selbevex.Core.AppVersionInfo.Parse(info, assembly.GetName().Version);
    }
}
