/*
 * Drives the host scene with command strings in the host's syntax, one test for each job, and
 * checks the result in the controls and screen text, in the manager's and tracker's nodes and
 * data, and in the saved configuration. Every test begins with Start except the config test, which
 * first writes its JSON file so that the scene loads it; tests that connect call Connect right
 * after Start. Names such as TrackerEditName:2 pick the K-th node of that name in tree order, as
 * Program.Find does.
 */
using System;
using System.Linq;
using Godot;
using MQTTnet.Samples.Client;
using Xunit;

namespace Tests
{
    /// <summary>One test a job of the design notes, through the scene the host builds.</summary>
    public class JobTests : SceneTest
    {
        [Fact]
        public void MqttButtonTogglesSettingsAndClosesTrackerPanels()
        {
            Start();
            Do("press TrackerManagerBtn");
            // The panel is set visible directly instead of through its button, so the next press
            // meets both tracker panels open at once.
            Get<Control>("TrackerSettingsPanel").Visible = true;
            Do("press MqttBtn");
            Assert.True(Visible("MqttSettingsPanel"));
            Assert.False(Visible("TrackerPanel") || Visible("TrackerSettingsPanel"));
            Do("press MqttBtn");
            Assert.False(Visible("MqttSettingsPanel"));
        }

        [Fact]
        public void ProtocolFillsItsPort()
        {
            Start();
            string[] ports = { "1883", "8883", "8083", "8084" };
            // Counting down makes each selection differ from the one before it, index 0 included.
            // Every expected port therefore has to come from the selection handler, not from text
            // left in the field.
            for (int i = ports.Length - 1; i >= 0; i--)
            {
                Do($"select MqttProtocolDropdown {i}");
                Assert.Equal(ports[i], Get<LineEdit>("MqttPortField").Text);
            }
        }

        [Fact]
        public void ConnectLocksFieldsEnablesTrackersAndSaves()
        {
            Start();
            Connect();
            string screen = Show();
            // Expected lines follow Screen.Controls: the name and quoted text, then locked for a
            // LineEdit that is not editable, disabled for a disabled button or option, or the word
            // hidden alone for an invisible control.
            Assert.Contains("ConnectionStateLabel \"Verbunden!\"", screen);
            Assert.Contains("ConnectBtn \"Verbindung trennen\"", screen);
            Assert.Contains("MqttBrokerLineEdit \"127.0.0.1\" locked", screen);
            Assert.Contains("MqttProtocolDropdown \"TCP\" disabled", screen);
            Assert.Contains("MQTTWarningLabel hidden", screen);
            Assert.False(Get<Button>("trackerClearBtn").Disabled || Get<Button>("trackerSettingsButton").Disabled);
            // These saved fields are the ones the config test sets to make Start reconnect.
            MQTTData saved = Saved.mqttSetting;
            Assert.True(saved.isConnected);
            Assert.Equal((Topic, Broker.Port), (saved.subscribeTopic, saved.serverPort));
        }

        [Fact]
        public void DisconnectClearsTagsMarkersAndList()
        {
            Start();
            Connect();
            Sample("A", 1, 2, 3);
            Do("press TrackerManagerBtn", "press ConnectBtn");
            Assert.Equal("Verbinden", Text("ConnectBtn"));
            // Disconnecting empties every place the sample reached: the tags, the manager's data,
            // the MqttMarker children, the list rows and the saved connected flag.
            Assert.Empty(Tracker.GetAllTags());
            Assert.Empty(Manager.GetAllTrackerData());
            Assert.DoesNotContain(Manager.GetChildren(), n => n is MqttMarker);
            Assert.Empty(Get<Node>("TrackerListBox").GetChildren());
            Assert.False(Saved.mqttSetting.isConnected);
        }

        [Fact]
        public void ReceivedSampleReachesTheTagOnTheMainLoop()
        {
            Start();
            Connect();
            DateTime stamp = DateTime.UtcNow.AddSeconds(-30);
            // The line ends in its own timestamp, but PublishTime must match the 30-second-old
            // stamp passed beside it.
            Broker.Publish("tracker,tagName=A positionX=1,positionY=2.5,positionZ=-3 1700000000", stamp.ToString("o"));
            // No frame runs during the sleep, so the tag must still be missing even though the
            // broker has had time to deliver. It may appear only once frames run in Until.
            System.Threading.Thread.Sleep(300);
            Assert.Null(Tracker.GetTag("A"));
            Until(() => Tracker.GetTag("A") != null);
            TagSample latest = Tracker.GetTag("A").Latest;
            Assert.Equal(new Vector3(1, 2.5f, -3), latest.Position);
            Assert.Equal(stamp, latest.PublishTime);
        }

        [Fact]
        public void MarkersFollowTagsWithTrailsAndKeepTheirScreenSize()
        {
            Start();
            Sample("A", 1, 2, 3);
            Sample("B", -1, 0, 0);
            TrackerData a = Manager.GetTrackerData("A");
            MqttMarker marker = Assert.IsType<MqttMarker>(a.trackerNode);
            Assert.Same(Manager, marker.GetParent());
            Assert.Equal(new Vector3(1, 2, 3), marker.Position);
            Assert.Equal("A", marker.GetNode<Label3D>("Label3D").Text);
            MeshInstance3D mesh = marker.GetNode<MeshInstance3D>("MeshInstance3D");
            Assert.Equal(a.trackerColor, ((StandardMaterial3D)mesh.GetActiveMaterial(0)).AlbedoColor);
            // Each marker gets its own material, so colouring one tag, as the list test does for
            // B, cannot recolour another.
            Assert.NotSame(mesh.GetActiveMaterial(0), Manager.GetTrackerData("B").trackerNode.GetNode<MeshInstance3D>("MeshInstance3D").GetActiveMaterial(0));
            Assert.Empty(a.trailMeshes);

            Sample("A", 2, 2, 3, DateTime.UtcNow);
            // The second sample adds exactly one segment, from the old position to the new one, in
            // the tag's colour.
            markerTrailSegement trail = Assert.IsType<markerTrailSegement>(Assert.Single(a.trailMeshes));
            Assert.Equal((new Vector3(1, 2, 3), new Vector3(2, 2, 3)), (trail.From, trail.To));
            Assert.Equal(a.trackerColor, ((StandardMaterial3D)trail.Tube.GetActiveMaterial(0)).AlbedoColor);

            // The default view is orthogonal with size 15 over 648 pixels; doubling the size doubles the scale.
            Assert.Equal(32f * 15 / 648, mesh.Scale.X, 4);
            Tree.Root.GetCamera3D().Size = 30;
            // After one frame both follow the new size: 32·30/648 ≈ 1.481 for the marker and
            // 10·30/648 ≈ 0.463 for the trail tube.
            Frame();
            Assert.Equal(32f * 30 / 648, mesh.Scale.X, 4);
            Assert.Equal(10f * 30 / 648, trail.Tube.Scale.X, 4);
        }

        [Fact]
        public void TrackerListShowsRowsAndRowEditsReachTheMarker()
        {
            Start();
            Sample("A", 1, 2, 3, DateTime.UtcNow.AddSeconds(-5));
            Do("press TrackerManagerBtn");
            Assert.True(Visible("TrackerPanel"));
            // The sample is 5 s old, so the age cell reads vor 5s. Positions show two decimals,
            // and the age tooltip gives the update time in local time.
            DateTime local = Manager.GetTrackerData("A").latestUpdateTime.ToLocalTime();
            Assert.Equal(("A", "1.00", "2.00", "3.00", "vor 5s", local.ToString("yyyy-MM-dd HH:mm:ss")),
                (Get<LineEdit>("TrackerEditName").Text, Text("PosX"), Text("PosY"), Text("PosZ"), Text("Timestamp"), Get<Label>("Timestamp").TooltipText));

            Sample("B", 0, 0, 0);
            // The :2 suffix takes the second TrackerEditName in tree order, so B's row must come
            // after A's.
            Assert.Equal("B", Get<LineEdit>("TrackerEditName:2").Text);
            Do("type TrackerEditName:2 Beta", "color ColorPickerButton:2 1 0 0");
            Node3D b = Manager.GetTrackerData("B").trackerNode;
            Assert.Equal("Beta", b.GetNode<Label3D>("Label3D").Text);
            Assert.Equal(new Color(1, 0, 0), ((StandardMaterial3D)b.GetNode<MeshInstance3D>("MeshInstance3D").GetActiveMaterial(0)).AlbedoColor);

            Do("press TrackerManagerBtn");
            Assert.False(Visible("TrackerPanel"));
        }

        [Fact]
        public void ClearRemovesMarkersRowsAndTags()
        {
            Start();
            Connect();
            Sample("A", 1, 2, 3);
            Sample("A", 2, 2, 3);
            Do("press TrackerManagerBtn", "press trackerClearBtn");
            Assert.Empty(Tracker.GetAllTags());
            // Manager children include markers and trail segments, so an empty manager means both
            // kinds are gone right after the press.
            Assert.Empty(Manager.GetChildren());
            Assert.Empty(Get<Node>("TrackerListBox").GetChildren());
            // Manager data is checked only after a frame, so the test lets that dictionary empty
            // on the next frame rather than during the press.
            Frame();
            Assert.Empty(Manager.GetAllTrackerData());
        }

        [Fact]
        public void TrackerSettingsChangeTheManagerAndAreSaved()
        {
            Start();
            Connect();
            Do("press TrackerManagerBtn", "press trackerSettingsButton");
            Assert.True(Visible("TrackerSettingsPanel"));
            Do("select XAxisOptionBtn 5", "spin YOffsetBox 2", "spin ZScaleBox 3");
            // Index 5 of the axis list is ZDown; offsets left alone stay 0 and scales stay 1, as
            // the expected vectors show.
            Assert.Equal(AxisEnum.Axis.ZDown, Manager.XAxis);
            Assert.Equal(new Vector3(0, 2, 0), Manager.getOffset());
            Assert.Equal(new Vector3(1, 1, 3), Manager.DataScale);
            calibrationData saved = Saved.calibrationData;
            Assert.Equal(AxisEnum.Axis.ZDown, saved.XAxis);
            Assert.Equal((2f, 3f), (saved.DataOffset.Y, saved.DataScale.Z));
        }

        [Fact]
        public void ViewButtonsSwitchCameraLabelsAndHiddenGroups()
        {
            Start();
            Do("press ThreeDViewBtn");
            Assert.Equal("3DCam", Camera);
            Assert.False(Visible("2DViewChanger"));
            Assert.All(Host.MainScene.HiddenGroups, g => Assert.True(Visible(g)));

            Do("press TwoDViewBtn", "press Change2DViewTop");
            Assert.Equal("Y-Cam", Camera);
            Assert.True(Visible("2DViewChanger"));
            Assert.Equal(("Front", "Top", "Right", "Aktuell: Bottom"),
                (Text("Change2DViewFront"), Text("Change2DViewTop"), Text("Change2DViewLeft"), Text("CurrentViewDisplay")));
            // In the Y view only Y-ViewHidden of MainScene.HiddenGroups stays visible, whereas the
            // 3D view showed all of them.
            Assert.Equal(new[] { "Y-ViewHidden" }, Host.MainScene.HiddenGroups.Where(Visible));
        }

        [Fact]
        public void LockViewTogglesAllCamerasAndTheImage()
        {
            Start();
            Assert.Equal("lock", Get<TextureRect>("LockImage").Texture.ResourceName);
            // One press unlocks all seven camera rigs under Main, read by name from their private
            // _locked field, and saves camLocked false; the next press locks them again.
            Do("press LockView");
            Assert.Equal("unlock", Get<TextureRect>("LockImage").Texture.ResourceName);
            Node[] cameras = Get<Node>("Main").GetChildren().Where(n => n is PlayerView or PlayerSideView).ToArray();
            Assert.Equal(7, cameras.Length);
            Assert.All(cameras, c => Assert.False((bool)Field(c, "_locked")));
            Assert.False(Saved.camLocked);
            Do("press LockView");
            Assert.All(cameras, c => Assert.True((bool)Field(c, "_locked")));
        }

        [Fact]
        public void PlayerViewLooksAndMovesWhileGrabbedAndSavesOnRelease()
        {
            Start();
            // The cameras start locked, so LockView unlocks them here, and GrabCamera is held so
            // that mouse motion turns the view.
            Do("press ThreeDViewBtn", "key GrabCamera down", "press LockView");
            PlayerView view = Get<PlayerView>("3DCam");
            Vector3 start = view.Position;
            Do("motion 100 0", "wheel up", "key Forward down");
            // 100 px of rightward motion turns the view −0.3 rad about Y, which is 0.003 rad per
            // pixel, and grabbing captures the mouse.
            Assert.Equal(-0.3f, view.Rotation.Y, 4);
            Assert.Equal(Input.MouseModeEnum.Captured, Input.MouseMode);
            // Together with the frame after the key-down command, these make 60 frames of 1/60 s,
            // the one second the distance below assumes.
            Frame(59);
            Do("key Forward up", "key GrabCamera up");
            // One second forward at 10 units a second times the speed factor, 0.5 plus one ZoomIn step.
            Assert.Equal(10 * (0.5f + 5f / 60), view.Position.DistanceTo(start), 3);
            // Turned −0.3 rad, Godot's forward direction, −Z, leans toward +X, so X grows while Z
            // shrinks.
            Assert.True(view.Position.X > start.X && view.Position.Z < start.Z);
            Frame();
            CamData saved = Saved.GetCamData("3DCam");
            Assert.Equal(view.Position, (Vector3)saved.Position);
            Assert.Equal(-0.3f, saved.Rotation.Y, 4);
            Assert.True(Saved.is3DCam);
        }

        [Fact]
        public void SideViewPansAndZoomsAndSavesWhenTheDragEnds()
        {
            Start();
            Do("press LockView", "key GrabCamera down", "motion 10 0");
            PlayerSideView view = Get<PlayerSideView>("Y+Cam");
            Camera3D camera = view.GetNode<Camera3D>("Camera3D");
            // Y+Cam looks up along +Y, so its right is +X: dragging right moves it left.
            Near(new Vector3(-0.5f, -20, 0), view.Position);
            // With the pointer over a control, here MqttBtn, the same drag leaves the camera where
            // it was.
            Do("hover MqttBtn", "motion 10 0");
            Assert.Equal(-0.5f, view.Position.X, 4);

            Do("wheel up");
            Assert.Equal(13f, camera.Size);
            // The pinch counts from the fingers' 200 px spread at the first drag, not the 100 px
            // at touch-down. At 300 px apart the size is 13·200/300 ≈ 8.667.
            Do("touch 0 100 100 down", "touch 1 200 100 down", "drag 1 300 100 100 0", "wait 0.2", "drag 1 350 100 50 0", "wait 0.2", "drag 1 400 100 50 0");
            Assert.Equal(13f * 200 / 300, camera.Size, 4);

            Do("hover none", "key GrabCamera up");
            CamData saved = Saved.GetCamData("Y+Cam");
            Assert.Equal(view.Position, (Vector3)saved.Position);
            Assert.Equal(camera.Size, saved.Size);
            Assert.True(saved.Active);
        }

        [Fact]
        public void ConfigIsRestoredAtStartAndResetWritesDefaults()
        {
            SaveData data = SaveData.CreateDefault();
            data.mqttSetting = new MQTTData { mqttBroker = "127.0.0.1", subscribeTopic = Topic, protocolType = mqttTracker.MqttProtocol.Tcp, serverPort = Broker.Port, isConnected = true };
            data.calibrationData.XAxis = AxisEnum.Axis.YDown;
            data.calibrationData.DataOffset = new Vector3(1, 2, 3);
            data.calibrationData.DataScale = new Vector3(4, 5, 6);
            data.selected2DAxis = AxisEnum.Axis.ZDown;
            data.selectedZAxis = AxisEnum.Axis.ZDown;
            data.camLocked = false;
            data.GetCamData("Z-Cam").Position = new Vector3(1, 1, 30);
            data.GetCamData("Z-Cam").Size = 7;
            // The file is written before Start so the scene loads it while being built. With
            // isConnected true, the scene connects on its own, which Until waits for.
            System.IO.File.WriteAllText(ConfigPath, System.Text.Json.JsonSerializer.Serialize(data));

            Start();
            Until(() => Text("ConnectionStateLabel") == "Verbunden!");
            Assert.Equal((Topic, Broker.Port.ToString()), (Get<LineEdit>("MqttTopicLineEdit").Text, Get<LineEdit>("MqttPortField").Text));
            Assert.Equal(AxisEnum.Axis.YDown, Manager.XAxis);
            Assert.Equal((3d, 6d), (Get<SpinBox>("ZOffsetBox").Value, Get<SpinBox>("ZScaleBox").Value));
            Assert.Equal((new Vector3(1, 2, 3), new Vector3(4, 5, 6)), (Manager.getOffset(), Manager.DataScale));
            // ZDown as both the 2D axis and Z's remembered direction brings up Z-Cam, shown as
            // Left, with its saved position and size 7.
            Assert.Equal(("Z-Cam", "Aktuell: Left"), (Camera, Text("CurrentViewDisplay")));
            Assert.Equal((new Vector3(1, 1, 30), 7f), (Get<Node3D>("Z-Cam").Position, Tree.Root.GetCamera3D().Size));
            Assert.Equal("unlock", Get<TextureRect>("LockImage").Texture.ResourceName);

            SaveManager.Instance.ResetConfig();
            Assert.Equal(System.Text.Json.JsonSerializer.Serialize(SaveData.CreateDefault()), System.Text.Json.JsonSerializer.Serialize(Saved));
        }
    }
}
