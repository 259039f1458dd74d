/*
 * Three toast kinds; Done is value zero and the default.
 */
namespace RalriTor;

public enum ToastKind
{
    Done,
    Info,
    Problem,
}
