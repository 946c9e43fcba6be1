using Godot;
using System;
using AxisEnum;

namespace MQTTnet.Samples.Client
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Per-tag sample history that is rendered a fixed delay behind real time so a curve can run
    /// between known samples.
    /// </summary>
    public partial class TrackedTag
    {
        public string Name { get; set; }

        public Vector3 CurrentPosition { get; set; }
        public Vector3 TargetPosition { get; set; }
        public Vector3 SmoothedPosition { get; set; }

        public DateTime LastMessageTimeUtc { get; set; }

        // History for Hermite interpolation
        private readonly List<(Vector3 Position, DateTime TimestampUtc)> _samples = new();

        // Seconds behind real time to render — should be > typical packet gap to avoid extrapolation
        private const double InterpolationDelaySeconds = 0.1;

        public TrackedTag(string name)
        {
            Name = name;
        }

        public void AddSample(Vector3 position, DateTime timestampUtc) {
            _samples.Add((position, timestampUtc));
            TargetPosition = position;
            LastMessageTimeUtc = timestampUtc;

            // The old latest becomes Previous. Only the first sample seeds SmoothedPosition.
            Previous = Latest;
            Latest = new TagSample { Position = position, PublishTime = timestampUtc };
            if (Previous == null)
                SmoothedPosition = position;

            // Keeps at most 20 samples, dropping the oldest; samples are assumed to arrive in time
            // order.
            if (_samples.Count > 20)
                _samples.RemoveAt(0);
        }

        // Ticks per second (.NET DateTime uses 10,000,000)
        private const double TicksPerSecond = 10_000_000.0;

        /// <summary>
        /// Returns a position for the given render time using Catmull-Rom spline interpolation,
        /// which is smooth in both position and velocity (unlike linear interpolation which
        /// has velocity discontinuities at every sample boundary).
        /// </summary>
        public Vector3 GetInterpolatedPosition(DateTime nowUtc)
        {
            // Rendering 0.1 s in the past means a sample usually exists on both sides of
            // renderTime.
            DateTime renderTime = nowUtc.AddSeconds(-InterpolationDelaySeconds);

            if (_samples.Count == 0) return TargetPosition;
            // A curve needs two samples; with one the tag just stays put.
            if (_samples.Count == 1) return _samples[0].Position;

            // If render time is past the latest sample, extrapolate from last 3 for momentum
            if (renderTime >= _samples[^1].TimestampUtc)
            {
                if (_samples.Count == 2)
                    return _samples[1].Position;

                // 3-point curve evaluated past t=1 extrapolates along the final trajectory
                Vector3 p3 = _samples[^3].Position;
                Vector3 p4 = _samples[^2].Position;
                Vector3 p5 = _samples[^1].Position;

                // Overshoot is the time past the last sample in units of the last interval, capped
                // at 0.5, so extrapolation reaches at most half an interval beyond the newest
                // point.
                double ticksPerInterval = (_samples[^1].TimestampUtc - _samples[^2].TimestampUtc).Ticks;
                float overshoot = ticksPerInterval > 0
                    ? (float)Math.Min((renderTime - _samples[^1].TimestampUtc).Ticks / ticksPerInterval, 0.5)
                    : 0f;

                // The last point is repeated as the fourth control point because no later sample
                // exists.
                return CatmullRom(p3, p4, p5, p5, 1f + overshoot);
            }

            // Find the segment index that contains renderTime
            int i = 0;
            // If renderTime is before the first sample no segment matches and i stays 0, where t
            // is clamped to 0.
            for (int s = 0; s < _samples.Count - 1; s++)
            {
                if (renderTime >= _samples[s].TimestampUtc && renderTime < _samples[s + 1].TimestampUtc)
                {
                    i = s;
                    break;
                }
            }

            double segmentDurationTicks = (_samples[i + 1].TimestampUtc - _samples[i].TimestampUtc).Ticks;
            // Equal or backward timestamps would divide by zero or go negative, so the start
            // sample is held instead.
            if (segmentDurationTicks <= 0) return _samples[i].Position;

            // Example: segment 100 ms long, renderTime 25 ms after its start, t = 0.25.
            float t = (float)Mathf.Clamp((renderTime - _samples[i].TimestampUtc).Ticks / segmentDurationTicks, 0.0, 1.0);

            // v0: last reliable received position before the gap
            Vector3 v0 = i == 0
                ? _samples[i].Position
                : _samples[i - 1].Position;

            // v1: last received position (start of gap window)
            Vector3 v1 = _samples[i].Position;

            // v2: first received position after that gap (end of gap window)
            Vector3 v2 = _samples[i + 1].Position;

            // v3: one sample ahead so the curve has a smooth exit rather than clamping
            Vector3 v3 = i + 2 < _samples.Count
                ? _samples[i + 2].Position
                : _samples[i + 1].Position;

            // Only interpolate between v1 and v2 (the gap), arching over it to fill the missing time
            return CatmullRom(v0, v1, v2, v3, t);
        }

        /// <summary>
        /// Catmull-Rom spline. p1 and p2 are the actual endpoints;
        /// p0 and p3 are the neighboring points used to compute curve tangents.
        /// </summary>
        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            // At t=0 this gives p1 and at t=1 it gives p2, so consecutive segments join without
            // jumps.
            float t2 = t * t;
            float t3 = t2 * t;

            return 0.5f * (
                2f * p1 +
                (-p0 + p2) * t +
                (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
                (-p0 + 3f * p1 - 3f * p2 + p3) * t3
            );
        }
    }
}
