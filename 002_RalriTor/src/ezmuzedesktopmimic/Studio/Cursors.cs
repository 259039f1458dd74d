/*
 * Gives each studio editing gesture a constant holding the cursor name it shows, so gestures are
 * referred to by purpose while the values name the cursor itself. Different gestures can share one
 * cursor by holding the same string.
 */
using MonoGameCursor = Microsoft.Xna.Framework.Input.Cursor;
using MonoGameCursors = Microsoft.Xna.Framework.Input.Cursors;

namespace RalriTor.Data
{
    internal static class Cursors
    {
        // Editing cursors keyed by semantic name so call sites do not hardcode file
        // names or arbitrary numeric slots.
        internal const string TrimLeft = "TrimLeft";
        internal const string TrimRight = "TrimRight";
        /// <summary>
        /// The constant name and its value differ: stretching a clip shows the cursor named
        /// SlipAudio.
        /// </summary>
        internal const string Stretch = "SlipAudio";
        internal const string MoveClip = "Move";
        internal const string CopyClip = "DuplicateClip";
        internal const string FollowGhost = "PointingHand";
        internal const string Marquee = "Marquee";
        /// <summary>
        /// Holds the same value, PanHand, as PanCanvas, so panning the timeline and panning the
        /// canvas show one cursor.
        /// </summary>
        internal const string PanTimeline = "PanHand";
        internal const string SongPosition = "SongPosition";
        internal const string LoopStart = "LoopStart";
        internal const string LoopEnd = "LoopEnd";
        internal const string BrowserDrag = "BrowserDrag";
        internal const string AutomationPoint = "AutomationCurve";
        internal const string AutomationDraw = "AutomationDraw";
        internal const string NoteSelect = "NoteSelect";
        internal const string NoteLength = "NoteLength";
        /// <summary>
        /// The note drawing and velocity gestures map to Midi-prefixed cursor names.
        /// </summary>
        internal const string NoteDraw = "MidiDraw";
        internal const string NoteVelocity = "MidiVelocity";
        internal const string PitchBend = "PitchBend";
        internal const string Audition = "Audition";
        internal const string DrumHit = "DrumHit";
        internal const string VolumeFader = "VolumeFader";
        internal const string PanKnob = "PanKnob";
        internal const string Mute = "Mute";
        internal const string Solo = "Solo";
        internal const string ConnectRoute = "ConnectRoute";
        /// <summary>
        /// A comparison by value cannot tell this constant apart from PanTimeline.
        /// </summary>
        internal const string PanCanvas = "PanHand";
    }
}
