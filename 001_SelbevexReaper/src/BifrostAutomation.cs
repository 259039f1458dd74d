using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Selbevex.Audio;
using Selbevex.Audio.Serum;
using Selbevex.Core;

namespace Selbevex.Reaper;

/// <summary>
/// BIFROST's native automation for the synths REAPER can resolve but cannot convert.
///
/// Each resolver asks BIFROST how a preset converts when one parameter is held at a given
/// value. It steps that parameter across the grid and compares what the converter produces.
/// The fixed snapshot stays alone, and only the ports that change become targets. The same
/// approach sweeps any parameter of any preset, including the 228 Serum knobs.
/// </summary>
public static class BifrostAutomation
{
    /// <summary>Steps across 0..1. Values between steps are interpolated linearly.</summary>
    public const int Grid = 17;

    /// <summary>
    /// The most converted ports one parameter may move. A parameter that moves more is reported
    /// as having no automation.
    /// </summary>
    public const int MaxTargets = 4;

    public static ReaperAutomationResolver For(ReaperVstBlock block, ChainDevice device)
    {
        var name = block.ShortName;
        if (name.Contains("Serum", StringComparison.OrdinalIgnoreCase))
            return Serum(block.State.Length > 0 ? block.State : block.Blob, device);
        if (name.Contains("Vital", StringComparison.OrdinalIgnoreCase))
        {
            var json = ReaperInstruments.VitalJson(block.Blob.Length > 0 ? block.Blob : block.State);
            return json == null ? null : Vital(json, device);
        }
        // Any other name is tried as Phase Plant. If it cannot be read, there is no resolver.
        var plant = PhasePlantImport.Read(block);
        return plant == null ? null : PhasePlant(plant, device);
    }

    /// <summary>Sweeps any Phase Plant host parameter by rebuilding the patch with one value.</summary>
    public static ReaperAutomationResolver PhasePlant(PhasePlantPatch patch, ChainDevice device) =>
        new(parameter =>
        {
            if (patch.HostParameter(parameter) is not { } id) return ReaperAutomation.None;
            return Diff(device, value =>
            {
                var set = patch.WithHostParameter(id, value);
                // A value the patch rejects becomes a null device, and Diff treats that as a
                // failed step.
                return set == null ? null : PhasePlantImport.BuildDevice(PhasePlantConverter.Convert(set));
            });
        });

    /// <summary>Sweeps the mapped Serum parameters by replaying the blob with one value and
    /// converting.</summary>
    public static ReaperAutomationResolver Serum(byte[] state, ChainDevice device)
    {
        // Inflated once per block. Each step changes one parameter on the inflated state and
        // reattaches the untouched tail.
        if (!SerumStateReader.TryInflate(state, out var inflated, out var tail)) return null;
        return new ReaperAutomationResolver(parameter =>
        {
            var index = SerumIndex(parameter);
            if (index < 0 || index >= 228) return ReaperAutomation.None;
            return Diff(device, value =>
            {
                var altered = SerumState.WithParameter(inflated, index, (float)value);
                var plugin = SerumState.Compose(altered, tail);
                return SerumImport.Convert(plugin, false)?.Device;
            });
        });
    }

    private static int SerumIndex(ReaperParameter parameter)
    {
        var entries = SerumParameterTable.Entries;
        var byTitle = Array.FindIndex(entries, e => string.Equals(e.Title, parameter.Title, StringComparison.OrdinalIgnoreCase));
        // Renames of Serum's own labels never touch the CLAP's stable index. Trust it only when
        // it lands on a knob whose title still agrees, or when the renamed label is unknown to us.
        if (parameter.NumericId is { } id && id >= 0 && id < entries.Length &&
            (byTitle < 0 || string.Equals(entries[id].Title, parameter.Title, StringComparison.OrdinalIgnoreCase)))
            return id;
        // -1 when neither the id nor the title matches a known entry. The caller treats that as no
        // automation.
        return byTitle;
    }

    /// <summary>
    /// The Vital settings BIFROST models, read from the embedded parameter table.
    /// </summary>
    public static IReadOnlyList<VitalParameter> VitalParameters => VitalTable.Value;

    /// <summary>
    /// One row of <c>VitalParameters.tsv</c>: the setting's id, title, preset key, range and
    /// step count.
    /// </summary>
    public readonly record struct VitalParameter(int Id, string Title, string Key, double Min, double Max, int Steps)
    {
        public double Setting(double normalized)
        {
            var value = Min + (Max - Min) * Math.Clamp(normalized, 0, 1);
            // Stepped settings snap to whole numbers. For example, with Min 0, Max 3 and
            // normalized 0.5, the value is 1.5 and it rounds to 2.
            return Steps > 0 ? Math.Round(value) : value;
        }
    }

    private static readonly Lazy<IReadOnlyList<VitalParameter>> VitalTable = new(LoadVitalTable);

    private static IReadOnlyList<VitalParameter> LoadVitalTable()
    {
        using var stream = typeof(BifrostAutomation).Assembly.GetManifestResourceStream("Selbevex.Reaper.VitalParameters.tsv");
        // Without the embedded table, every Vital parameter resolves to no automation.
        if (stream == null) return Array.Empty<VitalParameter>();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var rows = new List<VitalParameter>();
        while (reader.ReadLine() is { } line)
        {
            // Blank lines and # comments are not rows.
            if (line.Length == 0 || line[0] == '#') continue;
            var cells = line.Split('\t');
            // Rows with fewer than six cells are skipped, but a malformed number throws.
            if (cells.Length < 6) continue;
            rows.Add(new VitalParameter(
                int.Parse(cells[0], CultureInfo.InvariantCulture), cells[1], cells[2],
                double.Parse(cells[3], CultureInfo.InvariantCulture), double.Parse(cells[4], CultureInfo.InvariantCulture),
                int.Parse(cells[5], CultureInfo.InvariantCulture)));
        }
        return rows;
    }

    public static VitalParameter? FindVital(ReaperParameter parameter)
    {
        // First try an id and title match, then a title match, then an id match. The first row
        // found in table order wins.
        foreach (var candidate in VitalParameters)
            if (parameter.NumericId == candidate.Id && string.Equals(candidate.Title, parameter.Title, StringComparison.OrdinalIgnoreCase))
                return candidate;
        foreach (var candidate in VitalParameters)
            if (string.Equals(candidate.Title, parameter.Title, StringComparison.OrdinalIgnoreCase))
                return candidate;
        foreach (var candidate in VitalParameters)
            if (parameter.NumericId == candidate.Id)
                return candidate;
        return null;
    }

    public static ReaperAutomationResolver Vital(byte[] json, ChainDevice device) =>
        new(parameter =>
        {
            if (FindVital(parameter) is not { } control) return ReaperAutomation.None;
            // Parsed anew for each parameter, so one parameter's sweep never leaks into another's.
            var root = JsonNode.Parse(json);
            if (root?["settings"] is not JsonObject settings) return ReaperAutomation.None;
            return Diff(device, value =>
            {
                // The same settings object is reused across steps. Each step overwrites only this
                // key, so the other settings stay as parsed.
                settings[control.Key] = control.Setting(value);
                return VitalBankConverter.ConvertDevice(Encoding.UTF8.GetBytes(root.ToJsonString()), "Vital patch", "REAPER import", false).Item1;
            });
        });

    /// <summary>
    /// Steps the parameter across the grid, asking the convertor, and reports where the device
    /// differs between steps — those ports are where the automation should live. A step the
    /// convertor cannot map aborts: half a curve is worse than no curve.
    /// </summary>
    public static IReadOnlyList<ReaperLaneTarget> Diff(ChainDevice device, Func<double, ChainDevice> convert)
    {
        var variants = new ChainDevice[Grid];
        for (var step = 0; step < Grid; step++)
        {
            // Step 0 gives 0, step 1 gives 0.0625 and step 16 gives 1. A converter that throws is
            // treated like one that returns null: the step is unmappable.
            try { variants[step] = convert(step / (double)(Grid - 1)); }
            catch (Exception) { variants[step] = null; }
        }
        // Every step must keep the original's module types in the same order. Without this, a
        // component index taken from a variant could point at a different module in device.
        if (variants.Any(variant => variant == null || !SameShape(variant, device))) return ReaperAutomation.None;

        var moved = new List<(int Component, string Port)>();
        for (var component = 0; component < device.Components.Count; component++)
            foreach (var port in variants.SelectMany(variant => variant.Components[component].Params.Keys).Distinct(StringComparer.Ordinal))
            {
                var first = Value(variants[0], component, port);
                if (variants.Any(variant => Differs(Value(variant, component, port), first)) &&
                    // NaN here is a port that exists in some steps' output and not in others.
                    // A target at NaN would carry no value, so such a port is skipped.
                    !variants.Any(variant => float.IsNaN(Value(variant, component, port))))
                    moved.Add((component, port));
            }
        // No moved port means the parameter has no audible effect here. More than MaxTargets is
        // also reported as no automation, never as a partial set.
        if (moved.Count == 0 || moved.Count > MaxTargets) return ReaperAutomation.None;

        var targets = new List<ReaperLaneTarget>();
        foreach (var (component, port) in moved)
        {
            // Resolved per component index: a device can hold the same module type twice, and
            // the index keeps each target on its own module.
            var values = variants.Select(variant => Value(variant, component, port)).ToArray();
            var module = device.Components[component];
            targets.Add(new ReaperLaneTarget(
                module.Id,
                port,
                normalized =>
                {
                    // Maps 0..1 onto the 16 gaps between 17 samples. For 0.5, position is 8.0, so
                    // the result is values[8]. For 1.0, position is 16 and low is capped at 15
                    // with fraction 1, so the result is values[16] and values[low + 1] stays
                    // inside the array.
                    var position = Math.Clamp(normalized, 0, 1) * (Grid - 1);
                    var low = Math.Min((int)position, Grid - 2);
                    var fraction = position - low;
                    return (float)(values[low] + (values[low + 1] - values[low]) * fraction);
                },
                device.Name + " " + (string.IsNullOrEmpty(module.Name) ? module.ModuleTypeId : module.Name) + (port == "value" ? "" : " " + port)));
        }
        return targets;
    }

    private static bool SameShape(ChainDevice a, ChainDevice b)
    {
        if (a.Components.Count != b.Components.Count) return false;
        for (var i = 0; i < a.Components.Count; i++)
            if (!string.Equals(a.Components[i].ModuleTypeId, b.Components[i].ModuleTypeId, StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// A port that is present in one step and missing in another counts as a change. Otherwise,
    /// changes up to 1e-5 are ignored as noise.
    /// </summary>
    private static bool Differs(float a, float b) =>
        float.IsNaN(a) != float.IsNaN(b) || (!float.IsNaN(a) && Math.Abs(a - b) > 1e-5f);

    private static float Value(ChainDevice device, int component, string port) =>
        device.Components[component].Params.TryGetValue(port, out var value) ? value : float.NaN;
}
