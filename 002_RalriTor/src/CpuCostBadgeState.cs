/*
 * Holds a badge's state: two flags, two floats and a uint colour.
 */
namespace RalriTor;

public struct CpuCostBadgeState
{
    public bool Written;
    public bool Shown;
    public float Cpu;
    public float Channel;
    public uint Colour;
}
