using System.Text.Json;
using System.Text.Json.Nodes;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;
using GustUI;

namespace RalriTor.Data
{
    /// <summary>
    /// Maps each welcome-app <see cref="ControlCommand"/> to the
    /// in-process call it stands for.
    /// </summary>
    public static partial class ControlCommandExecutor
    {
        /// <summary>One action.</summary>
        private delegate void ActionHandler(ControlCommand cmd, RalriTorGame game, string name);

        /// <summary>
        /// None comes first, so a default GestureKind value is None.
        /// </summary>
        private enum GestureKind { None, Click, Move, Key, MouseDown, DragMove, MouseUp, Scroll }
    }
}
