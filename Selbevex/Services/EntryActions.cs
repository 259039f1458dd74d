namespace Selbevex.Services;

/// <summary>What a storage lets be done to one of its entries.</summary>
public sealed record EntryActions(bool CanCopy, bool CanMove, bool CanDelete)
{
    public static EntryActions None { get; } = new(false, false, false);

    /// <summary>
    /// The actions a storage with <paramref name="capabilities"/> offers on an entry: moving and renaming need Move,
    /// deleting needs Delete, and a copy (of a file; a folder is not duplicated) needs Read and Write.
    /// </summary>
    public static EntryActions For(StorageCapabilities capabilities, bool isFolder) => new(
        CanCopy: !isFolder && capabilities.HasFlag(StorageCapabilities.Read) && capabilities.HasFlag(StorageCapabilities.Write),
        CanMove: capabilities.HasFlag(StorageCapabilities.Move),
        CanDelete: capabilities.HasFlag(StorageCapabilities.Delete));
}
