using System.Diagnostics;
using System.Text;

namespace RalriTor.Data;

/// macOS file dialogs through osascript. Each call blocks while the panel is up.
internal static class MacNativeDialogs
{
    public static string OpenFile(string accept) => Run("choose file with prompt \"Open\"" + TypeClause(accept));

    public static string SaveFile(string suggestedFileName)
    {
        // A blank suggestion falls back to "project.ezproj", so the panel always opens with a
        // default name.
        var name = string.IsNullOrWhiteSpace(suggestedFileName) ? "project.ezproj" : suggestedFileName;
        return Run($"choose file name with prompt \"Save As\" default name \"{Escape(name)}\"");
    }

    public static string PickFolder(string startAt)
    {
        var statement = "choose folder with prompt \"Choose Folder\"";
        if (!string.IsNullOrWhiteSpace(startAt) && Directory.Exists(startAt))
            statement += $" default location POSIX file \"{Escape(startAt)}\"";
        return Run(statement);
    }

    /// Maps an HTML file-input accept list to an AppleScript `of type {...}` clause:
    /// images, the extensions listed alongside .ezproj, or .sf2.
    private static string TypeClause(string accept)
    {
        if (accept == null) return string.Empty;
        // Order matters: "image" is tested first, so an accept list naming both images and .ezproj
        // offers only the image types.
        if (accept.Contains("image"))
            return " of type {\"png\", \"jpg\", \"jpeg\", \"gif\", \"bmp\"}";
        if (accept.Contains(".ezproj"))
        {
            var names = accept.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            var quoted = new StringBuilder();
            foreach (var n in names)
            {
                if (n.Length < 2 || n[0] != '.') continue;
                if (quoted.Length > 0) quoted.Append(", ");
                quoted.Append('"').Append(Escape(n[1..])).Append('"');
            }
            // With no usable extension the clause is left off, so any file can be chosen.
            return quoted.Length > 0 ? $" of type {{{quoted}}}" : string.Empty;
        }
        if (accept.Contains(".sf2"))
            return $" of type {{\"sf2\"}}";
        return string.Empty;
    }

    // A cancelled panel exits non-zero and reads as null, as does an empty answer.
    private static string Run(string chooseStatement)
    {
        // Activation before choosing, so the panel does not open behind the editor.
        var script = "tell application \"System Events\" to activate\nset theChoice to (" + chooseStatement + ")\nPOSIX path of theChoice";
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "osascript",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                ArgumentList = { "-e", script },
            });
            if (process is null) return null;
            var output = process.StandardOutput.ReadToEnd();
            // Standard error is read to the end and discarded, so its pipe is emptied before
            // waiting for exit.
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) return null;
            output = output.Trim();
            return output.Length == 0 ? null : output;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[dialog] osascript failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Backslashes are escaped before quotes; the other order would double the backslash added for
    /// each quote. a"b becomes a\"b.
    /// </summary>
    private static string Escape(string value) => (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
}

// The desktop host's dialogs (macOS's own, else zenity's); null means the user cancelled.
internal static class NativeDialogs
{
    public static string OpenFile(string accept)
    {
        // Every host other than macOS goes to zenity.
        return OperatingSystem.IsMacOS() ? MacNativeDialogs.OpenFile(accept) : ZenityDialogs.OpenFile(accept);
    }

    public static string SaveFile(string suggestedFileName)
    {
        return OperatingSystem.IsMacOS() ? MacNativeDialogs.SaveFile(suggestedFileName) : ZenityDialogs.SaveFile(suggestedFileName);
    }

    public static string PickFolder(string startAt)
    {
        return OperatingSystem.IsMacOS() ? MacNativeDialogs.PickFolder(startAt) : ZenityDialogs.PickFolder(startAt);
    }
}
