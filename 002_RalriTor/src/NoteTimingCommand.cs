/*
 * Three note-timing commands; Quantize is value zero and the default.
 */
namespace RalriTor;

internal enum NoteTimingCommand
{
    Quantize,
    Swing,
    Humanize,
}
