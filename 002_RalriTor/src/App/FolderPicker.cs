namespace RalriTor.Data;

/// <summary>Asks the user for a folder through the host's own folder dialog.</summary>
public static class FolderPicker
{
    /// <summary>The folder chosen, the dialog opening at <paramref name="startAt"/> when that is a folder; null when cancelled.</summary>
    public static string? Pick(string? startAt) => NativeDialogs.PickFolder(startAt ?? "");
}
