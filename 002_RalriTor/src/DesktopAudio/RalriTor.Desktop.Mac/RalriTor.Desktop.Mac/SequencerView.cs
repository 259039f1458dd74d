/*
 * Declares the nested types of SequencerView: a struct that pairs waveform data with two integer
 * fields, and four enums listing states and regions.
 */
using GustUI;

namespace RalriTor;

public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
{
    internal struct CachedWave
    {
        public WaveformData Data;
        public int Generation;
        public int Group;
    }

    private enum ClipEdge
    {
        None,
        TrimStart,
        TrimEnd,
        StretchStart,
        StretchEnd,
    }

    internal enum DragMode
    {
        /// <summary>
        /// None is the first member and so equals zero, which means a newly created DragMode field
        /// or default value reads as None.
        /// </summary>
        None,
        PendingBlock,
        Block,
        Pan,
        ResizeBlock,
        ResizeBlockStart,
        SlipBlock,
        FadeIn,
        FadeOut,
    }

    private enum TfxDrag
    {
        Place,
        Move,
        ResizeStart,
        ResizeEnd,
    }

    private enum TrickPart
    {
        Body,
        StartEdge,
        EndEdge,
        StartSlider,
        EndSlider,
        Slower,
        Faster,
        Label,
        Slip,
    }
}
