namespace RalriTor
{
    /// <summary>Keeps the waveform view attached to an advancing playhead.</summary>
    public static class SampleViewFollow
    {
        /// <summary>
        /// When the playhead moves out of the currently visible waveform after having been inside it,
        /// returns a new view start that places the playhead one twentieth of the view width from the left edge.
        /// Returns null when no follow-relative change applies.
        /// </summary>
        public static long? FollowStart(
            long viewStart,
            long viewEnd,
            long previous,
            long now)
        {
            if (now < 0L || previous < 0L || viewEnd <= viewStart)
                return null;

            // The end bound is inclusive here but exclusive for now, so a playhead reaching
            // exactly viewEnd counts as leaving.
            bool previousVisible = previous >= viewStart &&
                previous <= viewEnd;
            bool nowVisible = now >= viewStart && now < viewEnd;
            if (!previousVisible || nowVisible)
                return null;

            // View 1000..3000 with now 3000 gives 3000 - 100 = 2900.
            return now - (viewEnd - viewStart) / 20L;
        }
    }
}
