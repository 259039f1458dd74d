using System.Reflection;
using Selbevex.Audio;

namespace RalriTor.Data;

/// <summary>
/// Registers the VST3 host plugin as Selbevex.Audio's external module host, if it is in the
/// build.
///
/// The VST3 wrapper lives in its own assembly (Selbevex.Audio.Vst). If the assembly is
/// present, its entry type is loaded by name and must implement
/// <see cref="IExternalModuleHost"/>. If it is absent, or disabled, external modules stay
/// unavailable.
///
/// Windows only.
/// </summary>
public static class VstHostBootstrap
{
    private const string AssemblyName = "Selbevex.Audio.Vst";
    private const string HostTypeName = "Selbevex.Audio.Vst.Vst3ModuleHost";

    /// <summary>True once a host is registered.</summary>
    public static bool Active => ExternalModules.Host is not null;

    /// <summary>
    /// The last registration attempt's outcome, for the Debug screen.
    /// </summary>
    public static string Status { get; private set; } = "not attempted";

    /// <summary>
    /// Registers the plugin host if it is present and enabled. Safe to call more than once
    /// (only the first registration sticks) and safe when the assembly is absent.
    /// </summary>
    /// <param name="enabled">False when the VST3 host is disabled in preferences.</param>
    public static void TryRegister(bool enabled)
    {
        // A registered host returns before anything else, so Status keeps the outcome of the
        // attempt that registered it, and a later call with enabled false does not unregister it.
        if (ExternalModules.Host is not null)
        {
            return; // already registered this process
        }

        if (enabled == false)
        {
            Status = "off in preferences";
            return;
        }

        if (OperatingSystem.IsWindows() == false)
        {
            Status = "not available on this platform";
            return;
        }

        try
        {
            // The file is looked for next to the app's binaries (AppContext.BaseDirectory), not
            // the current directory.
            string path = Path.Combine(AppContext.BaseDirectory, AssemblyName + ".dll");
            if (File.Exists(path) == false)
            {
                Status = "not in this build";
                return;
            }

            // Assembly.GetType returns null instead of throwing when the name is absent, so that
            // case needs this check.
            Type t = Assembly.LoadFrom(path).GetType(HostTypeName);
            if (t is null)
            {
                Status = "assembly found but " + HostTypeName + " is not in it";
                return;
            }

            // A missing public parameterless constructor throws here and ends up in the catch
            // below.
            object instance = Activator.CreateInstance(t)!;
            if (instance is not IExternalModuleHost host)
            {
                Status = "host type does not implement IExternalModuleHost (rebuild it against this Selbevex.Audio)";
                return;
            }

            // Scan is found by name and called with one null argument. If it is missing, it is
            // skipped. If it throws, Host is never set, so a failed scan leaves no host
            // registered.
            t.GetMethod("Scan")?.Invoke(instance, new object?[] { null });
            ExternalModules.Host = host;
            Status = "registered, " + host.Available().Count + " plugin(s)";
        }
        catch (Exception ex)
        {
            // A broken external-modules assembly must never take the app down with it.
            Status = ex.GetType().Name + ": " + ex.Message;
        }
    }
}
