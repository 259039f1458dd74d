using System.Diagnostics;

namespace RalriTor.Data;

/// File dialogs on a desktop other than macOS, through the desktop's own dialog program, zenity.
/// Each call blocks while the dialog is up.
internal static class ZenityDialogs
{
    public static string OpenFile(string accept)
    {
        var arguments = new List<string> { "--file-selection", "--title=Open" };
        var patterns = Patterns(accept);
        if (patterns.Length > 0) arguments.Add("--file-filter=" + accept + " | " + patterns);
        return Run(arguments);
    }

    public static string SaveFile(string suggestedFileName)
    {
        var name = string.IsNullOrWhiteSpace(suggestedFileName) ? "project.ezproj" : suggestedFileName;
        return Run(new List<string> { "--file-selection", "--save", "--confirm-overwrite", "--title=Save As", "--filename=" + name });
    }

    public static string PickFolder(string startAt)
    {
        var arguments = new List<string> { "--file-selection", "--directory", "--title=Choose Folder" };
        if (!string.IsNullOrWhiteSpace(startAt) && Directory.Exists(startAt))
            arguments.Add("--filename=" + Path.TrimEndingDirectorySeparator(startAt) + "/");
        return Run(arguments);
    }

    /// The glob patterns of an HTML file-input accept list: images, or the extensions it lists.
    private static string Patterns(string accept)
    {
        if (accept == null) return string.Empty;
        if (accept.Contains("image")) return "*.png *.jpg *.jpeg *.gif *.bmp";
        var names = accept.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", names.Where(n => n.Length > 1 && n[0] == '.').Select(n => "*" + n));
    }

    // A cancelled dialog exits non-zero and reads as null, as does an empty answer.
    private static string Run(List<string> arguments)
    {
        try
        {
            var start = new ProcessStartInfo
            {
                FileName = "zenity",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            if (process is null) return null;
            _ = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) return null;
            output = output.Trim();
            return output.Length == 0 ? null : output;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[dialog] zenity failed: " + ex.Message);
            return null;
        }
    }
}
