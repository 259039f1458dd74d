using Selbevex.Core;

namespace Selbevex.Reaper;

/// <summary>
/// One control an automation lane drives: the module instance it belongs to, the
/// parameter id, its value curve over a 0..1 coordinate, and a display name.
/// </summary>
public sealed record ReaperLaneTarget(Guid ModuleInstanceId, string ParamId,
    Func<double, float> Value, string Name);
