namespace GustUI;

/// <summary>Layout aids drawn over the tree.</summary>
public enum DebugMode
{
    /// <summary>Nothing extra.</summary>
    Off,
    /// <summary>Every shown element's bounds are outlined.</summary>
    Bounds,
}
