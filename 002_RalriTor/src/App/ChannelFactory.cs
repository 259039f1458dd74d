using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>New channels for a new song: one of a legacy channel type, or a blank one.</summary>
public static class ChannelFactory
{
    /// <summary>
    /// A channel of the legacy type <paramref name="typeName"/>, named by its short type
    /// (<paramref name="shortType"/>, "Drums"), at <paramref name="position"/>; its loops are the type's own.
    /// </summary>
    public static Channel OfType(string shortType, string typeName, int position) => new()
    {
        Name = string.IsNullOrWhiteSpace(shortType) ? typeName : shortType,
        SourceChannelType = typeName,
        Position = position,
    };

    /// <summary>A channel of no type, named <paramref name="name"/>, at <paramref name="position"/>.</summary>
    public static Channel Blank(string name, int position) => new()
    {
        Name = string.IsNullOrWhiteSpace(name) ? "Channel" : name,
        Position = position,
    };
}
