using Selbevex.Core;
using Selbevex.Reaper;

namespace Selbevex.Services.Providers.Reaper;

/// <summary>
/// Imports REAPER projects. It is handed the project together with the files chosen with it (the project's folder,
/// or the .rpp and its audio), finds each item's media among them, and returns the song with its report.
/// </summary>
public sealed class ReaperImportService : ServiceBase, ISongImporter
{
    public const string ServiceId = "import-reaper";

    /// <summary>The instruments installed here that a plug-in the import cannot convert may be matched to; set at start.</summary>
    public static Func<InstalledInstruments>? InstalledInstrumentsProvider { get; set; }

    public override string Id => ServiceId;
    public override string Name => "REAPER projects";
    public override string Description => "Import REAPER projects (.rpp) with their audio, MIDI, automation and plug-ins.";
    public override string? Website => null;
    public override ServiceCapabilities Capabilities => ServiceCapabilities.Import;

    public string ImportLabel => "REAPER project...";
    public IReadOnlyList<string> ImportExtensions { get; } = [".rpp"];
    public string? UnavailableReason => null;
    public bool NeedsLocalFile => false;

    public override Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        State = ServiceConnectionState.Connected;
        LastError = null;
        return Task.CompletedTask;
    }

    public bool Recognises(string fileName, byte[] bytes) =>
        (fileName ?? "").EndsWith(".rpp", StringComparison.OrdinalIgnoreCase)
        || (bytes is { Length: > 16 } && System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 64)).TrimStart('\uFEFF', ' ', '\r', '\n').StartsWith("<REAPER_PROJECT", StringComparison.Ordinal));

    public async Task<Song?> ImportAsync(SongImportRequest request, CancellationToken cancellationToken = default) =>
        (await Task.Run(() => Import(request, cancellationToken), cancellationToken).ConfigureAwait(false)).Song;

    /// <summary>
    /// The import with its tally and notes. The project is the chosen file when it is an .rpp, else the first
    /// project among the files chosen; media the files do not hold is named in the notes.
    /// </summary>
    public ReaperImportResult Import(SongImportRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var files = request.Files.Count > 0 ? request.Files : (IReadOnlyList<string>)[request.FileName];
        var picked = new ReaperPickedFiles(files);
        var projects = picked.Projects();
        bool chosen = request.FileName.EndsWith(".rpp", StringComparison.OrdinalIgnoreCase);
        string project = chosen ? request.FileName
            : projects.FirstOrDefault() ?? throw new InvalidDataException("None of the files chosen is a REAPER project (.rpp).");
        var read = request.ReadFile ?? File.ReadAllBytes;
        byte[] bytes = chosen && request.Bytes is { } held ? held : read(project);
        string text = System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');

        var plan = ReaperMediaPlan.For(text, project, files);
        var options = new ReaperImportOptions
        {
            Plugins = ReaperPluginMode.Replace,
            MasterFx = true,
            ReadFile = read,
            ReadMedia = path => picked.Find(path, project) is { } file
                ? read(file)
                : throw new FileNotFoundException($"\"{path}\" is not among the files chosen.", path),
            Progress = request.Progress,
            Instruments = InstalledInstrumentsProvider?.Invoke(),
            Cancellation = cancellationToken,
        };
        var result = ReaperProjectImporter.ImportText(text, project, options);
        var lines = plan.ReportLines(projects.Count > 0 && !projects.Contains(project) ? [project, .. projects] : projects)
            .Select(line => new ConversionNote { At = DateTime.UtcNow, Channel = "Project", Text = line, Lost = true });
        result.Notes.InsertRange(0, lines);
        return result;
    }
}
