namespace GustUI.Managers;

/// <summary>
/// The clipboard as the toolkit sees it. The program installs the system's reader and writer;
/// until then copied text stays inside the program.
/// </summary>
public static class ClipboardBridge
{
    private static string local = "";

    /// <summary>Reads the system clipboard; null when none is installed.</summary>
    public static Func<string> Read;

    /// <summary>Writes the system clipboard; null when none is installed.</summary>
    public static Action<string> Write;

    /// <summary>The clipboard's text: the system's where one is installed, else the program's own.</summary>
    public static string ReadText()
    {
        try
        {
            return Read?.Invoke() ?? local;
        }
        catch (Exception)
        {
            return local;
        }
    }

    public static void SetText(string text)
    {
        local = text ?? "";
        try { Write?.Invoke(local); }
        catch (Exception) { }
    }
}
