using System.Reflection;

namespace Selbevex.Services;

/// <summary>Finds services shipped as separate assemblies: every public service class with a parameterless constructor in the DLLs of the given folders.</summary>
public static class ServicePluginLoader
{
    /// <summary>
    /// A new instance of each plugin service found in the folders that exist. A DLL that can't be loaded,
    /// or a service that can't be made, is logged and passed over.
    /// </summary>
    public static IEnumerable<IMuzeService> Discover(IEnumerable<string> folders, Action<string>? log = null)
    {
        var found = new List<IMuzeService>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
            foreach (var file in Directory.EnumerateFiles(folder, "*.dll"))
            {
                if (!seen.Add(Path.GetFullPath(file))) continue;
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetExportedTypes();
                }
                catch (Exception e) when (e is BadImageFormatException or FileLoadException or FileNotFoundException or ReflectionTypeLoadException)
                {
                    log?.Invoke($"[services] plugin {Path.GetFileName(file)} could not be loaded: {e.Message}");
                    continue;
                }
                foreach (var type in types)
                {
                    if (type.IsAbstract || !typeof(IMuzeService).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) is null)
                        continue;
                    try
                    {
                        found.Add((IMuzeService)Activator.CreateInstance(type)!);
                        log?.Invoke($"[services] plugin service {type.FullName} from {Path.GetFileName(file)}");
                    }
                    catch (TargetInvocationException e)
                    {
                        log?.Invoke($"[services] plugin service {type.FullName} could not be made: {ServiceBase.Describe(e)}");
                    }
                }
            }
        }
        return found;
    }
}
