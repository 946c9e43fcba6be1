/*
 * Runs the host's main scene without a window against an in-process MQTT broker. SceneTest points
 * Godot's user data folder at a fresh temp directory, builds the scene tree, and advances it frame
 * by frame while it issues host commands, edits fields and polls with a timeout. The Broker is
 * created only on first use. Connect fills the MQTT panel with the loopback address and port.
 * Sample queues a tracker sample directly, without the network.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Host;
using MQTTnet;
using MQTTnet.Samples.Client;
using MQTTnet.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>An in-process MQTT broker on 127.0.0.1 at a free port.</summary>
    public sealed class Broker : IDisposable
    {
        private readonly MqttServer _server;

        /// <summary>
        /// Chosen once per instance; the constructor's options bind to this value.
        /// </summary>
        public int Port { get; } = FreePort();

        public Broker()
        {
            MqttServerOptions options = new MqttServerOptionsBuilder().WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(Port).Build();
            _server = new MqttServerFactory().CreateMqttServer(options);
            // Blocks until the server has started, so a test can connect at once.
            Task.Run(() => _server.StartAsync()).Wait();
        }

        public void Publish(string payload, string timestamp = null)
        {
            MqttApplicationMessageBuilder message = new MqttApplicationMessageBuilder().WithTopic(SceneTest.Topic).WithPayload(payload);
            if (timestamp != null)
                message.WithUserProperty("timestamp", timestamp);
            // Injected as if from a client with id "tracker"; the wait returns once the broker has
            // taken the message.
            Task.Run(() => _server.InjectApplicationMessage(new InjectedMqttApplicationMessage(message.Build()) { SenderClientId = "tracker" })).Wait();
        }

        /// <summary>
        /// Binding port 0 lets the OS pick an unused port; the listener is stopped so the broker
        /// can bind that number.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Task.Run(() => _server.StopAsync()).Wait();
            _server.Dispose();
        }
    }

    /// <summary>Builds the host's main scene in a temp user folder and drives it as the host does.</summary>
    public abstract class SceneTest : IDisposable
    {
        public const string Topic = "tags";
        private readonly string _userDir = Directory.CreateTempSubdirectory("ehr-").FullName;
        private Broker _broker;
        protected SceneTree Tree;

        /// <summary>
        /// Set before Start builds the scene, so config.json and other user files land in the temp
        /// folder.
        /// </summary>
        protected SceneTest() => ProjectSettings.UserDataDir = _userDir;

        /// <summary>
        /// A broker exists only after first access, which is why Dispose checks for null.
        /// </summary>
        protected Broker Broker => _broker ??= new Broker();
        protected string ConfigPath => Path.Combine(_userDir, "config.json");
        /// <summary>
        /// Reads and parses the file on every access, so it reflects the latest save.
        /// </summary>
        protected SaveData Saved => JsonSerializer.Deserialize<SaveData>(File.ReadAllText(ConfigPath));
        protected mqttTracker Tracker => Get<mqttTracker>("MqttTracker");
        protected mqttTrackerManager Manager => Get<mqttTrackerManager>("TrackerManager");
        protected string Camera => Tree.Root.GetCamera3D().GetParent().Name;

        protected void Start()
        {
            Tree = MainScene.Build();
            Frame();
        }

        protected void Frame(int count = 1)
        {
            // A count of zero or less advances nothing.
            for (; count > 0; count--)
                Tree.Frame(Program.FrameSeconds);
        }

        /// <summary>Typed host commands, each followed by a frame.</summary>
        protected void Do(params string[] commands)
        {
            foreach (string command in commands)
            {
                Program.Run(Tree, command);
                Frame();
            }
        }

        protected T Get<T>(string name) where T : class => Program.Find<T>(Tree, name);
        /// <summary>
        /// A node that is not a Button is read as a Label.
        /// </summary>
        protected string Text(string name) => Get<Node>(name) is Button b ? b.Text : Get<Label>(name).Text;
        protected bool Visible(string name) => Get<Node>(name) is Node3D n ? n.Visible : Get<Control>(name).Visible;
        protected string Show() => Screen.Show(Tree);

        /// <summary>
        /// Reads an instance field by name through reflection, public or not, looked up on the
        /// target's runtime type.
        /// </summary>
        protected static object Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

        protected void Until(Func<bool> done)
        {
            // Ten-second budget; each pass sleeps 10 ms and runs a frame so background work can
            // finish and be picked up.
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(10);
                Frame();
            }
        }

        protected void Connect(int? port = null)
        {
            Do("press MqttBtn");
            Get<LineEdit>("MqttBrokerLineEdit").Text = "127.0.0.1";
            Get<LineEdit>("MqttTopicLineEdit").Text = Topic;
            Get<LineEdit>("MqttPortField").Text = (port ?? Broker.Port).ToString();
            Do("press ConnectBtn");
            // Waits until ConnectBtn is enabled again after the press.
            Until(() => !Get<Button>("ConnectBtn").Disabled);
        }

        /// <summary>A sample as the message handler hands it to the main loop, then the frame that draws it.</summary>
        protected void Sample(string tag, float x, float y, float z, DateTime? time = null)
        {
            // The default timestamp is one second in the past, passed as ticks.
            Tracker.CallDeferred("ApplySample", tag, new Vector3(x, y, z), (time ?? DateTime.UtcNow.AddSeconds(-1)).Ticks);
            // Two frames: one in which the deferred call runs, and one more after it.
            Frame(2);
        }

        /// <summary>
        /// A distance under 1e-4 counts as equal, absorbing float rounding.
        /// </summary>
        protected static void Near(Vector3 expected, Vector3 actual) => Assert.True(expected.DistanceTo(actual) < 1e-4, $"{expected} != {actual}");

        public void Dispose()
        {
            _broker?.Dispose();
            // The recursive delete removes config.json and anything else written there.
            Directory.Delete(_userDir, true);
        }
    }
}
