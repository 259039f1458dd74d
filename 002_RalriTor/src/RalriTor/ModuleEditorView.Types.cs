using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Resources;
using GustUI.Constants;
using GustUI.Extensions;
using GustUI.Traits;
using GustUI.TraitValues;
using GustUI.Traits.TraitValueArgs;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selbevex.Core;
using Selbevex.Audio;
using Button = GustUI.Constants.MouseButton;

namespace RalriTor
{
    /// <summary>The per-module node editor: a ModuleInstance's internal graph, edited as
    /// rectangles-with-ports containing live per-type UI.</summary>
    public partial class ModuleEditorView : IViewMenuContext
    {
        /// <summary>
        /// Only one drag kind runs at a time; None means no drag is in progress.
        /// </summary>
        private enum DragMode { None, Wire, MoveNode, Pan }

        /// <summary>
        /// Everything needed about one wire, gathered together: its two port dots, their positions,
        /// and the span and node at each end.
        /// </summary>
        private struct WireFrame
        {
            public Wire Wire;
            public PortDot From, To;
            public Vector2 FromPos, ToPos;
            public bool Selected, HasScaler;
            public WireNodeSpan? FromSpan, ToSpan;
            public int? FromNode, ToNode;   // node index at each end; null = resolves to nothing
        }
    }
}
