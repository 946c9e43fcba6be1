/*
 * Holds a tag's position with its publish time, and pairs a tracked tag's previous and latest
 * samples.
 */
using Godot;
using System;

namespace MQTTnet.Samples.Client
{
    public class TagSample
    {
        public Vector3 Position { get; set; }
        public DateTime PublishTime { get; set; }
    }
    public partial class TrackedTag
    {
        public TagSample Previous { get; set; }
        public TagSample Latest { get; set; }
    }
}
