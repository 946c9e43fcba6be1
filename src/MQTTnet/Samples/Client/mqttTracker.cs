/*
 * Connects to an MQTT broker over TCP, TLS, WebSocket or secure WebSocket, subscribes to one
 * topic, and turns each text payload into a tag name and 3D position kept in one TrackedTag per
 * name. Messages are parsed on the client's callback thread, then handed to ApplySample through
 * CallDeferred, so the tag dictionary is changed on the main thread between frames. Each frame,
 * _Process asks every tag for its delayed spline position and eases SmoothedPosition toward it.
 * Reconnecting or disconnecting disposes the old client and starts from an empty tag dictionary.
 */
using Godot;

namespace MQTTnet.Samples.Client
{
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Text;
using System.Linq;
using System.Text.Json;

using MQTTnet;
using MQTTnet.Packets;


    public partial class mqttTracker : Node3D
    {
        public enum MqttProtocol { Tcp, Tls, WebSocket, WebSocketTls }
     
        [Export] public string mqttBrokerAddress = "";
        [Export] public int mqttBrokerPort = 1883;
        [Export] public MqttProtocol mqttProtocol = MqttProtocol.Tcp;
        [Export] public string mqttTopic = "";

        /// <summary>
        /// Rate constant of the per-frame exponential easing in _Process; higher values follow the
        /// spline more tightly.
        /// </summary>
        [Export] private float smoothingSpeed = 10f;

        private IMqttClient? _mqttClient;
        private Dictionary<string, TrackedTag> _tags = new();

        /// <summary>
        /// Set true only once both connect and subscribe in InitClient have succeeded, and reset by
        /// Disconnect.
        /// </summary>
        public bool _ClientConnected = false;

        public override void _Ready()
        {
        }

        /// <summary>
        /// Reports the outcome as text instead of throwing: the exception message on failure, or
        /// the fixed success text otherwise.
        /// </summary>
        async public Task<string> TryConnect()
        {
            try
            {
                await InitClient();
            }
            catch (Exception e)
            {
                return e.Message ?? "";
            }
                       
            return "Verbunden!";
        }
        public void Disconnect()
        {
            if(_mqttClient != null) {
                // Blocks the calling thread until the broker disconnect completes.
                _mqttClient?.DisconnectAsync().GetAwaiter().GetResult();
                _mqttClient?.Dispose();
                _mqttClient = null;
                _ClientConnected = false;
                // A new dictionary replaces the old one, so enumerables obtained earlier from
                // GetAllTags still see the old tags.
                _tags = new Dictionary<string, TrackedTag>();
            }

        }

        public override void _Process(double delta)
        {
            DateTime nowUtc = DateTime.UtcNow;

            foreach (TrackedTag tag in _tags.Values)
            {
                Vector3 target = tag.GetInterpolatedPosition(nowUtc);

                // The blend factor does not depend on frame rate. For example, delta 1/60 with
                // speed 10 gives 1 - e^(-0.167) ≈ 0.15, closing about 15% of the gap per frame.
                tag.SmoothedPosition = tag.SmoothedPosition.Lerp(target, 1 - Mathf.Exp(-(float)delta * smoothingSpeed));

            }
        }

        public IEnumerable<TrackedTag> GetAllTags() => _tags.Values;

        /// <summary>
        /// Lookup uses the dictionary's default comparer, so names are case-sensitive; an unknown
        /// name yields null.
        /// </summary>
        public TrackedTag? GetTag(string name) => _tags.TryGetValue(name, out TrackedTag tag) ? tag : null;

        // ---------- MQTT ----------

        private async Task InitClient()
        {

            // Tears down any earlier client first, so repeated connects do not leave a second
            // client delivering messages.
            if(_mqttClient != null) {
                _mqttClient?.DisconnectAsync().GetAwaiter().GetResult();
                _mqttClient?.Dispose();
                _mqttClient = null;
                _ClientConnected = false;
                _tags = new Dictionary<string, TrackedTag>();
            }

            var factory = new MqttClientFactory();
            _mqttClient = factory.CreateMqttClient();
            // The handler is attached before connecting and subscribing, so messages arriving
            // right after the subscription are handled.
            _mqttClient.ApplicationMessageReceivedAsync += OnMessageReceived;

            var optionsBuilder = new MqttClientOptionsBuilder();


            switch (mqttProtocol)
            {
                case MqttProtocol.Tcp:
                    optionsBuilder.WithTcpServer(mqttBrokerAddress, mqttBrokerPort);
                    break;

                case MqttProtocol.Tls:
                    optionsBuilder.WithTcpServer(mqttBrokerAddress, mqttBrokerPort).WithTlsOptions(o => o.UseTls(true));
                    break;

                case MqttProtocol.WebSocket:
                    optionsBuilder.WithWebSocketServer(o => o.WithUri($"ws://{mqttBrokerAddress}:{mqttBrokerPort}/mqtt"));
                    break;

                case MqttProtocol.WebSocketTls:
                    optionsBuilder.WithWebSocketServer(o => o.WithUri($"wss://{mqttBrokerAddress}:{mqttBrokerPort}/mqtt")).WithTlsOptions(o => o.UseTls(true));
                    break;
            }

            var options = optionsBuilder.Build();

            // A failed connect throws here and leaves _ClientConnected false; TryConnect turns the
            // exception into its return text.
            await _mqttClient.ConnectAsync(options);

            var subscribeOptions = new MqttClientSubscribeOptionsBuilder()
                .WithTopicFilter(f => f.WithTopic(mqttTopic))
                .Build();
            await _mqttClient.SubscribeAsync(subscribeOptions);           

            GD.Print($"[mqttTracker] Connected to {mqttBrokerAddress}, topic: {mqttTopic}");
            _ClientConnected = true;
        }

        private Task OnMessageReceived(MqttApplicationMessageReceivedEventArgs e)
        {
            // Decodes the whole payload sequence; an empty payload decodes as an empty string.
            string raw = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);
            // Uses a parseable "timestamp" user property when present, otherwise the local receive
            // time.
            DateTime timestamp = e.ApplicationMessage?.UserProperties is { } props
                ? TryParseTimestampProperty(props) ?? DateTime.UtcNow
                : DateTime.UtcNow;

            if (TryParsePayload(raw, out string tagName, out Vector3 position))
            {
                // Time is passed as raw ticks, because DateTime cannot be a CallDeferred argument;
                // ApplySample rebuilds it as UTC.
                CallDeferred(nameof(ApplySample), tagName, position, timestamp.Ticks);
            }
            else
            {
                GD.PrintErr($"[mqttTracker] Could not parse payload: {raw}");
            }

            return Task.CompletedTask;
        }

        private void ApplySample(string tagName, Vector3 position, long ticksUtc)
        {
            // The first sample for an unseen name creates the tag.
            if (!_tags.TryGetValue(tagName, out TrackedTag? tag))
            {
                tag = new TrackedTag(tagName);
                _tags[tagName] = tag;

                GD.Print($"[mqttTracker] New tag discovered: {tagName}");
            }

            tag.AddSample(position, new DateTime(ticksUtc, DateTimeKind.Utc));
        }

        /// <summary>
        /// Expects "prefix,tagName=A positionX=1.5,positionY=2,positionZ=-3 ...", which here yields
        /// tag "A" and position (1.5, 2, -3). It fails only when there is no space or no tagName;
        /// missing coordinates become 0.
        /// </summary>
        private static bool TryParsePayload(string raw, out string tagName, out Vector3 position)
        {
            tagName = string.Empty;
            position = Vector3.Zero;

            if (string.IsNullOrWhiteSpace(raw))
                return false;


            var trimmed = raw.Trim();
            int firstSpace = trimmed.IndexOf(' ');
            if (firstSpace < 0)
                return false;

            string tagSection = trimmed.Substring(0, firstSpace);
            string afterTag = trimmed[(firstSpace + 1)..];
            int secondSpace = afterTag.IndexOf(' ');
            // Text after a second space is ignored.
            string positionSection = secondSpace >= 0 ? afterTag[..secondSpace] : afterTag;

            tagName = ExtractTagValue(tagSection, "tagName");
            if (string.IsNullOrEmpty(tagName))
                return false;



            var posFields = ParseKeyValues(positionSection);
            float x = ParseFloat(posFields, "positionX");
            float y = ParseFloat(posFields, "positionY");
            float z = ParseFloat(posFields, "positionZ");

            position = new Vector3(x, y, z);
            return true;
        }

        private static string ExtractTagValue(string tagSection, string key)
        {
            // Everything before the first comma is skipped, so a tag section without a comma
            // yields no name.
            int comma = tagSection.IndexOf(',');
            if (comma < 0)
                return string.Empty;

            string valuePart = tagSection[(comma + 1)..];
            var fields = ParseKeyValues(valuePart);
            return fields.TryGetValue(key, out string? val) ? val : string.Empty;
        }

        private static Dictionary<string, string> ParseKeyValues(string csv)
        {
            // Keys match case-insensitively, and a repeated key keeps its last value. Parts
            // without '=' or starting with '=' are dropped.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in csv.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                if (eq > 0)
                    dict[part[..eq].Trim()] = part[(eq + 1)..].Trim();
            }
            return dict;
        }

        private static float ParseFloat(Dictionary<string, string> fields, string key) =>
            fields.TryGetValue(key, out string? val) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float result) ? result : 0f;

        private static DateTime? TryParseTimestampProperty(List<MQTTnet.Packets.MqttUserProperty> props)
        {
            foreach (var prop in props)
            {
                // The first parseable timestamp wins. RoundtripKind keeps a Z or offset marker,
                // while a value with no zone is treated as local time by ToUniversalTime.
                if (prop.Name.Equals("timestamp", StringComparison.OrdinalIgnoreCase) && DateTime.TryParse(prop.Value, null, DateTimeStyles.RoundtripKind, out DateTime ts))
                    return ts.ToUniversalTime();
            }
            return null;
        }

        /// <summary>
        /// Empties the current dictionary in place, unlike Disconnect, which swaps in a new one.
        /// </summary>
        public void clearTags() {
            _tags.Clear();
        }

        public override void _ExitTree()
        {
            // Blocks until disconnected; the field is not cleared here.
            _mqttClient?.DisconnectAsync().GetAwaiter().GetResult();
            _mqttClient?.Dispose();
        }
    }
}
