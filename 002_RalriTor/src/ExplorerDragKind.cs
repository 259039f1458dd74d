/*
 * Six drag kinds; Pattern is value zero and so the default.
 */
namespace RalriTor;

public enum ExplorerDragKind
{
    Pattern,
    BankEntry,
    Loop,
    PackLoop,
    External,
    Trick,
}
