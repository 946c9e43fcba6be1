/*
 * Checks the rules the jobs rest on: payload parsing, a failed connect, the tag's position curve
 * and smoothing, axis mapping, trail length, 2D view switching, save validation and loading, and
 * the age text in the list. Scene tests begin with Start as the job tests do. The curve tests
 * instead build a TrackedTag from samples 100 ms apart after T0 and read it through At, which adds
 * the 100 ms render delay.
 */
using System;
using System.Linq;
using Godot;
using MQTTnet.Samples.Client;
using Xunit;

namespace Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    public class RuleTests : SceneTest
    {
        [Fact]
        public void PayloadsAreParsedOrLoggedAndTheTimestampPropertyWins()
        {
            Start();
            Connect();
            Broker.Publish("tracker,tagName=X");
            Broker.Publish("tracker,sensor=Y positionX=1");
            Broker.Publish("tracker,tagName=P positionX=1,positionZ=abc");
            DateTime stamp = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            Broker.Publish("tracker,tagName=Q positionY=2", stamp.ToString("o"));
            Until(() => Tracker.GetTag("Q") != null);
            // Only P and Q become tags: X has no fields and Y has no tagName. P keeps its
            // positionX and ends with 0 for its missing Y and its unparsable Z.
            Assert.Equal(new[] { "P", "Q" }, Tracker.GetAllTags().Select(t => t.Name).OrderBy(n => n));
            Assert.Equal(new Vector3(1, 0, 0), Tracker.GetTag("P").Latest.Position);
            // P carries neither a passed stamp nor a trailing timestamp, so its publish time is
            // close to now.
            Assert.True(DateTime.UtcNow - Tracker.GetTag("P").Latest.PublishTime < TimeSpan.FromSeconds(5));
            Assert.Equal(stamp, Tracker.GetTag("Q").Latest.PublishTime);
        }

        [Fact]
        public void ConnectToAClosedPortShowsTheErrorAndKeepsTheWarning()
        {
            Start();
            Connect(Broker.FreePort());
            Assert.NotEqual("Verbunden!", Text("ConnectionStateLabel"));
            Assert.NotEmpty(Text("ConnectionStateLabel"));
            Assert.Equal("Verbinden", Text("ConnectBtn"));
            Assert.True(Visible("MQTTWarningLabel"));
            Assert.True(Get<LineEdit>("MqttBrokerLineEdit").Editable);
            Assert.False(Saved.mqttSetting.isConnected);
        }

        private static readonly DateTime T0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static TrackedTag Tag(params float[] xs)
        {
            TrackedTag tag = new TrackedTag("T");
            for (int i = 0; i < xs.Length; i++)
                tag.AddSample(new Vector3(xs[i], 0, 0), T0.AddMilliseconds(100 * i));
            return tag;
        }

        // Rendering runs 0.1 s behind, so "now" is the render time plus 100 ms.
        private static float At(TrackedTag tag, double renderMs) => tag.GetInterpolatedPosition(T0.AddMilliseconds(renderMs + 100)).X;

        [Fact]
        public void OneSampleHoldsAndSeedsTheSmoothedPosition()
        {
            TrackedTag tag = Tag(4);
            Assert.Equal(4, At(tag, 500));
            Assert.Equal((4f, 4f), (tag.SmoothedPosition.X, tag.Latest.Position.X));
            Assert.Null(tag.Previous);
            tag.AddSample(new Vector3(5, 0, 0), T0.AddSeconds(1));
            Assert.Equal((4f, 5f, 4f), (tag.Previous.Position.X, tag.Latest.Position.X, tag.SmoothedPosition.X));
        }

        [Fact]
        public void InsideASegmentTheCurveUsesBothNeighbours()
        {
            TrackedTag tag = Tag(0, 1, 3, 6);
            Assert.Equal(1, At(tag, 100), 4);
            // 1.875 is the Catmull-Rom value halfway between 1 and 3 with neighbours 0 and 6:
            // 0.5·(2 + 1.5 + 0.25 + 0). A straight line would give 2.
            Assert.Equal(1.875f, At(tag, 150), 4);
            Assert.Equal(3, At(tag, 200), 4);
        }

        [Fact]
        public void ExtrapolationStopsAtHalfAnInterval()
        {
            TrackedTag tag = Tag(0, 1, 3);
            Assert.Equal(2.6875f, At(tag, 250), 4);
            // The value at 5000 ms equals the one at 250 ms, which is 50 ms, half the spacing,
            // past the last sample. With only two samples the curve simply holds the last one.
            Assert.Equal(2.6875f, At(tag, 5000), 4);
            Assert.Equal(1, At(Tag(0, 1), 5000));
        }

        [Fact]
        public void EqualTimestampsHoldTheStartSample()
        {
            TrackedTag tag = new TrackedTag("T");
            tag.AddSample(new Vector3(1, 0, 0), T0);
            tag.AddSample(new Vector3(2, 0, 0), T0);
            tag.AddSample(new Vector3(3, 0, 0), T0.AddMilliseconds(100));
            // Rendering 50 ms before T0 comes before all samples. Of the two samples stamped T0,
            // the first, 1, is held, not the later-added 2.
            Assert.Equal(1, At(tag, -50));
        }

        [Fact]
        public void SmoothingIsFrameRateIndependent()
        {
            Start();
            Sample("A", 0, 0, 0, DateTime.UtcNow.AddSeconds(-10));
            Sample("A", 10, 0, 0, DateTime.UtcNow.AddSeconds(-9));
            TrackedTag tag = Tracker.GetTag("A");
            tag.SmoothedPosition = Vector3.Zero;
            Tracker._Process(0.05);
            Tracker._Process(0.05);
            // Both samples are long past, so the target is 10. Each 0.05 s step keeps e^−0.5 of
            // the gap, and two steps leave 10·(1 − e^−1) ≈ 6.32, as one 0.1 s step would.
            Assert.Equal(10 * (1 - MathF.Exp(-1)), tag.SmoothedPosition.X, 4);
        }

        [Fact]
        public void DownAxesAreNegatedThenScaledAndOffsetBySourceComponent()
        {
            Start();
            Do("select XAxisOptionBtn 3", "select YAxisOptionBtn 5", "select ZAxisOptionBtn 1");
            Do("spin XScaleBox 2", "spin YScaleBox 3", "spin ZScaleBox 4", "spin XOffsetBox 1", "spin YOffsetBox 2", "spin ZOffsetBox 3");
            Sample("A", 1, 2, 3);
            // Option 3 reads Y negated, option 5 reads Z negated and option 1 reads X negated,
            // each scaled and offset by its source axis: X = −2·3 + 2 = −4, Y = −3·4 + 3 = −9, Z =
            // −1·2 + 1 = −1.
            Near(new Vector3(-2 * 3 + 2, -3 * 4 + 3, -1 * 2 + 1), Manager.GetTrackerData("A").trackerNode.Position);
        }

        [Fact]
        public void TrailKeepsAtMostMaxTrailSegments()
        {
            Start();
            for (int i = 0; i < 15; i++)
                Sample("A", i, 0, 0, DateTime.UtcNow.AddSeconds(i - 20));
            Assert.Equal(10, Manager.GetTrackerData("A").trailMeshes.Count);
            Assert.Equal(10, Manager.GetChildren().Count(n => n is markerTrailSegement));
            // 15 samples make 14 segments. The 4 oldest leave both the list and the manager, and
            // the newest, last in the list, starts at 13.
            Assert.Equal(new Vector3(13, 0, 0), ((markerTrailSegement)Manager.GetTrackerData("A").trailMeshes.Last()).From);
        }

        [Fact]
        public void AnotherAxisTakesItsRememberedDirectionAndTheSameAxisFlips()
        {
            Start();
            Do("press TwoDViewBtn", "press Change2DViewFront");
            Assert.Equal("X+Cam", Camera);
            Do("press Change2DViewFront");
            Assert.Equal("X-Cam", Camera);
            Do("press Change2DViewLeft");
            Assert.Equal("Z+Cam", Camera);
            Do("press Change2DViewFront");
            // Pressing Front on another axis returns to X's remembered direction, minus after the
            // earlier flip, rather than to plus.
            Assert.Equal(("X-Cam", "Aktuell: Back"), (Camera, Text("CurrentViewDisplay")));
            Assert.Equal((AxisEnum.Axis.XDown, AxisEnum.Axis.XDown), (Saved.selected2DAxis, Saved.selectedXAxis));
        }

        [Fact]
        public void ValidateKeepsOneActiveCamAndFixesSizes()
        {
            SaveData data = SaveData.CreateDefault();
            data.AllCams.ForEach(c => c.Active = true);
            data.AllCams[2].Size = 0;
            data.AllCams[3].Size = -1;
            data.Validate();
            Assert.Equal(new[] { "3DCam" }, data.AllCams.Where(c => c.Active).Select(c => c.CamName));
            // Sizes of 0 or below become 5, the untouched AllCams[4] keeps 15, and of all the
            // active cams only 3DCam stays active.
            Assert.Equal((5f, 5f, 15f), (data.AllCams[2].Size, data.AllCams[3].Size, data.AllCams[4].Size));

            data.AllCams.ForEach(c => c.Active = false);
            data.Validate();
            // With no cam active, the first cam is switched on.
            Assert.True(data.AllCams[0].Active);
        }

        [Fact]
        public void AnUnparsableConfigLeavesTheDefaults()
        {
            System.IO.File.WriteAllText(ConfigPath, "{ \"AllCams\": [ broken");
            Start();
            // Broken JSON leaves the loaded data equal to the defaults, compared as serialized
            // text.
            Assert.Equal(System.Text.Json.JsonSerializer.Serialize(SaveData.CreateDefault()), System.Text.Json.JsonSerializer.Serialize(SaveManager.Instance.loadedSaveData));
        }

        [Fact]
        public void TimestampTextCountsWholeSecondsMinutesHoursAndDays()
        {
            Start();
            DateTime now = DateTime.UtcNow;
            Sample("S", 0, 0, 0, now.AddSeconds(-5));
            Sample("M", 0, 0, 0, now.AddSeconds(-90));
            Sample("H", 0, 0, 0, now.AddHours(-3));
            Sample("D", 0, 0, 0, now.AddDays(-2));
            Do("press TrackerManagerBtn");
            // 90 s reads vor 1min: each unit counts whole units only, dropping the remainder.
            Assert.Equal(new[] { "vor 5s", "vor 1min", "vor 3h", "vor 2d" }, Enumerable.Range(1, 4).Select(k => Text("Timestamp:" + k)));
        }
    }
}
