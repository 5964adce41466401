using BRIRIREX.BackgroundLogging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIRIREX.HealthMonitor.Logs
{
    /// <summary>
    /// Statistical data about a recordset of background log frames.
    /// </summary>
    public class BackgroundLogStats
    {
        /// <summary>
        /// The frames the statistics were calculated from. Empty (not null) if no frames were supplied.
        /// </summary>
        private List<LogDataFrame> _frames;
        /// <summary>
        /// Exposes the copy made in the constructor, so later changes to the caller's collection do
        /// not show up here.
        /// </summary>
        public IReadOnlyList<LogDataFrame> Frames { get { return _frames; } }

        /// <summary>
        /// Earliest <see cref="LogDataFrame.TimeStamp"/> among the frames, or null if there are none.
        /// </summary>
        public DateTime? OldestFrameTime { get; set; }

        /// <summary>
        /// Latest <see cref="LogDataFrame.TimeStamp"/> among the frames, or null if there are none.
        /// </summary>
        public DateTime? NewestFrameTime { get; set; }

        /// <summary>
        /// Number of frames.
        /// </summary>
        public int TotalFrames { get; set; }

        /// <summary>
        /// Total number of individual data points across all frames (sum of each frame's
        /// <see cref="LogDataFrame.Values"/> count).
        /// </summary>
        public int TotalDataPoints { get; set; }

        /// <summary>
        /// Rough estimate of the byte size these records would occupy as an old-style
        /// measurement log: 7 bytes per data point.
        /// </summary>
        public int EstimatedLegacyLogBytes { get; set; }

        public BackgroundLogStats(IEnumerable<LogDataFrame> frames)
        {
            // A null argument throws here. An empty one gives zero counts and leaves both times
            // null.
            _frames = new List<LogDataFrame>(frames);

            TotalFrames = _frames.Count;
            int dataPoints = 0;
            OldestFrameTime = null;
            NewestFrameTime = null;

            foreach (var frame in _frames)
            {
                dataPoints += frame.Values.Count;

                // The times are found by comparison, so frames need not be in time order.
                if (OldestFrameTime is null || frame.TimeStamp < OldestFrameTime)
                {
                    OldestFrameTime = frame.TimeStamp;
                }

                if (NewestFrameTime is null || frame.TimeStamp > NewestFrameTime)
                {
                    NewestFrameTime = frame.TimeStamp;
                }
            }

            TotalDataPoints = dataPoints;
            // For example, 150 frames of 20 values give 3000 data points and 21000 estimated
            // bytes. The product is an int and overflows beyond about 306 million data points.
            EstimatedLegacyLogBytes = dataPoints * 7; // see EstimatedLegacyLogBytes doc comment
        }
    }
}
