namespace Selbevex.Reaper;

/// <summary>Resolves a REAPER parameter to the lanes its automation is written to.</summary>
public delegate IReadOnlyList<ReaperLaneTarget> ReaperAutomationResolver(ReaperParameter parameter);
