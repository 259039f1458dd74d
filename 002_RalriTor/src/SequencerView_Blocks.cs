/*
 * Declares three static colour tables for sequencer blocks, with three entries each.
 */
using Selbevex.Core;
using Selbevex.Audio;
using Microsoft.Xna.Framework;
using GustUI.Elements;
using GustUI.TraitValues;
using GustUI;

namespace RalriTor;

public partial class SequencerView : GustUI.Views.View
{
    /// <summary>
    /// Static readonly fixes only the array references; the elements can still be changed at run
    /// time.
    /// </summary>
    private static readonly Color[] blockColorNormal = [Color.rgb(1, 63, 97), Color.rgb(33, 52, 19), Color.rgb(63, 33, 19)];
    private static readonly Color[] blockColorSelected = [Color.rgb(24, 114, 160), Color.rgb(54, 106, 40), Color.rgb(88, 63, 50)];
    private static readonly Color[] waveTint = [Color.rgb(1, 39, 71), Color.rgb(40, 62, 24), Color.rgb(75, 37, 17)];
}
