/*
 * Builds the list of instruments an import can match against: store-installed instrument modules
 * first, then catalog built-ins, then the factory basic synth. Each entry carries its presets and
 * a factory that builds a fresh chain device. A set of module ids is shared by the store pass and
 * the built-in pass, so a built-in whose definition id came from the store is not added twice. The
 * basic synth is added without that check. A failure to reach the store, open the preset packs,
 * open one module or build one catalog entry is logged and skipped, so one bad module does not
 * stop the gather.
 */
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Reaper;

namespace RalriTor.Data;

// The instruments a REAPER export can match against: the installed store modules and the built-in
// instruments, each with its presets.
internal static class ImportInstruments
{
    public static InstalledInstruments Gather()
    {
        var modules = new List<InstalledInstrument>();
        // Store modules are added before built-ins, so when both carry the same id, the store's
        // entry is the one kept.
        var seen = new HashSet<Guid>();
        AddStoreModules(modules, seen);
        AddBuiltIns(modules, seen);
        Console.WriteLine($"[import-reaper] {modules.Count} installed instrument(s), {modules.Sum(m => m.Presets.Count)} preset(s) to match against");
        return new InstalledInstruments { Modules = modules };
    }

    private static void AddStoreModules(List<InstalledInstrument> modules, HashSet<Guid> seen)
    {
        InstalledModules installed;
        try
        {
            installed = InstalledModules.Current;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[import-reaper] installed store modules unavailable: " + ex.Message);
            return;
        }
        // A failure to open the preset packs is only logged, and the loop below still runs.
        try { installed.OpenPresetPacks(); }
        catch (Exception ex) { Console.WriteLine("[import-reaper] preset packs did not open: " + ex.Message); }
        foreach (var entry in installed.Entries)
        {
            // seen.Add runs last, so an id is recorded only for an entry that passes every other
            // test. If two entries share an id, the first one wins. LatestCompatible below 1 means
            // there is no version to pin, so the entry is skipped.
            if (entry.IsPresetPack || entry.IsContentPack || entry.Kind != ChainDeviceKind.Instrument
                || entry.LatestCompatible < 1 || !seen.Add(entry.ModuleId))
            {
                continue;
            }
            try
            {
                var version = entry.LatestCompatible;
                var opened = installed.Open(entry.Flc);
                var definition = opened.Definition(version);
                // The id was already added to seen, so a module whose definition is missing also
                // keeps a built-in with the same id out of the list.
                if (definition is null)
                {
                    continue;
                }
                // These values are copied into locals so that the Create lambda captures them.
                var moduleName = entry.Name;
                var kind = entry.Kind;
                var moduleId = entry.ModuleId;
                var reference = entry.ToRef(version, ModulePinPolicy.ExactVersion);
                // Presets are keyed by "user." plus the id as 32 hex digits with no hyphens, for
                // example "user.0f1e…" rather than "user.0f1e-…".
                var presets = PresetLibrary.PresetsFor("user." + moduleId.ToString("N"));
                // Unplayable is set only for the bank manager module; every other store instrument
                // gets null.
                modules.Add(new InstalledInstrument
                {
                    Name = moduleName,
                    Category = ModuleCategories.Normalise(entry.Category.Length > 0 ? entry.Category : definition.Category),
                    ModuleId = moduleId,
                    Presets = presets,
                    Create = () =>
                    {
                        // Each Create call builds a new device and materialises the same captured
                        // definition into it, so separate imports never share a device.
                        var device = new ChainDevice { Name = moduleName, Kind = kind, SourceDefinitionId = moduleId, Ref = reference };
                        ModuleMaterializer.Materialize(device, definition);
                        return device;
                    },
                    Unplayable = moduleId == BankManagerModule.DefinitionId ? SampledPianoMissing : null,
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[import-reaper] {entry.Name} ({entry.Flc}) did not open: {ex.Message}");
            }
        }
    }

    private static void AddBuiltIns(List<InstalledInstrument> modules, HashSet<Guid> seen)
    {
        // Catalog instruments that build without song resources.
        foreach (var entry in InstrumentCatalog.All)
        {
            // Effects and entries that need song resources are left out.
            if (entry.IsEffect || entry.RequiresSongResources)
            {
                continue;
            }
            ModuleDefinition definition;
            try
            {
                definition = entry.BuildDefinition();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[import-reaper] " + entry.Name + " did not build: " + ex.Message);
                continue;
            }
            // When a store module already supplied this id, the catalog entry is skipped.
            if (seen.Add(definition.Id))
            {
                // Built-ins carry their definition closure collected against the library
                // definitions; store entries leave Definitions unset.
                var closure = ModuleRegistry.CollectClosure(definition, ModuleLibrary.LibraryDefinitions());
                var build = entry.BuildDevice;
                var presets = PresetLibrary.PresetsFor("user." + definition.Id.ToString("N"));
                modules.Add(new InstalledInstrument
                {
                    Name = entry.Name,
                    Category = ModuleCategories.Normalise(entry.Category),
                    ModuleId = definition.Id,
                    Presets = presets,
                    Definitions = closure,
                    Create = build,
                });
            }
        }
        // The factory basic synth, with the presets for its target type.
        var gs = FactoryDevices.Find("Basic synth");
        // When no factory device has that name, no basic synth is added.
        if (gs != null)
        {
            // This device is built only to resolve the target type id used as the preset key.
            var device = gs.Create();
            modules.Add(new InstalledInstrument
            {
                Name = gs.Name,
                Category = gs.Category,
                Presets = PresetLibrary.PresetsFor(PresetMath.ResolveTargetTypeId(device)),
                Create = gs.Create,
            });
        }
    }

    // The bank manager's sampled layer sounds only with the YDP Grand Piano pack installed. Say that
    // before anyone writes a REAPER project that sounds wrong, rather than after.
    private static string? SampledPianoMissing(ChainDevice device)
    {
        // With the piano pack installed, nothing needs reporting.
        if (BuiltInSoundFonts.IsYdpGrandInstalled)
        {
            return null;
        }
        foreach (var node in device.Components)
        {
            // Any component whose name ends in " Source" and whose "value" parameter is 0.5 or
            // more raises the message. A value of 0.5 does, and 0.49 does not. A null name or a
            // missing parameter is passed over.
            if (node.Name?.EndsWith(" Source", StringComparison.Ordinal) == true
                && node.Params.TryGetValue("value", out var value) && value >= 0.5f)
            {
                return "its sampled layer needs the free YDP Grand Piano pack";
            }
        }
        return null;
    }
}
