using Godot;
using System;

namespace MQTTnet.Samples.Client
{
    public class TagSample
    {
        public Vector3 Position { get; set; }
        public DateTime PublishTime { get; set; }
    }
    public class TrackedTag
    {
        public string Name { get; set; }

        public TagSample Previous { get; set; }
        public TagSample Latest { get; set; }

        public Vector3 SmoothedPosition { get; set; }

        public TrackedTag(string name)
        {
            Name = name;
        }

        public void AddSample(Vector3 position, DateTime publishTime)
        {
            // The old latest becomes Previous. Only the first sample seeds SmoothedPosition.
            Previous = Latest;

            Latest = new TagSample
            {
                Position = position,
                PublishTime = publishTime
            };

            if (Previous == null)
            {
                SmoothedPosition = position;
            }
        }

        public Vector3 GetInterpolatedPosition(DateTime now)
        {
            if (Previous == null || Latest == null)
                return Latest?.Position ?? SmoothedPosition;

            // Both spans are in milliseconds, so their ratio has no unit.
            double totalSeconds =
                (Latest.PublishTime -
                 Previous.PublishTime).TotalMilliseconds;

            // A zero or negative span from duplicate or out-of-order timestamps would divide by
            // zero or reverse the blend.
            if (totalSeconds <= 0)
                return Latest.Position;

            double elapsed =
                (now -
                 Previous.PublishTime).TotalMilliseconds;

            // Samples at 0 and 100 ms with now at 50 ms give 0.5. After 100 ms, alpha clamps to 1
            // and holds at Latest rather than extrapolating.
            float alpha =
                (float)Math.Clamp(
                    elapsed / totalSeconds,
                    0.0,
                    1.0);

            return Previous.Position.Lerp(
                Latest.Position,
                alpha);
        }
    }
}
