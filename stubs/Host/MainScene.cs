// Stands in for the main scene file and the engine's scene loading: builds the node tree in code,
// sets the exports, connects the signals, then adds it to the tree so _Ready runs as in Godot.
using Godot;
using MQTTnet.Samples.Client;

namespace Host
{
    public static class MainScene
    {
        public static readonly string[] HiddenGroups = { "X+ViewHidden", "X-ViewHidden", "Y+ViewHidden", "Y-ViewHidden", "Z+ViewHidden", "Z-ViewHidden" };

        // Node, signal and handler of each connection the scene file would hold.
        private static readonly string[] Connections =
        {
            "MqttBtn pressed _on_mqttBtn_pressed",
            "TrackerManagerBtn pressed _on_tracker_manager_btn_pressed",
            "ThreeDViewBtn pressed _on_threed_view_button_pressed",
            "TwoDViewBtn pressed _on_twod_view_button_pressed",
            "LockView pressed _on_lock_view_pressed",
            "Change2DViewFront pressed _on_change_2d_view_front_pressed",
            "Change2DViewTop pressed _on_change_2d_view_top_pressed",
            "Change2DViewLeft pressed _on_change_2d_view_left_pressed",
            "MqttProtocolDropdown item_selected _on_mqtt_protocol_dropdown_item_selected",
            "ConnectBtn pressed _on_mqttConnectBtn_pressed",
            "trackerRefreshBtn pressed _on_trackerRefresh_button_pressed",
            "trackerClearBtn pressed _on_tracker_clear_btn_pressed",
            "trackerSettingsButton pressed _on_tracker_settings_button_pressed",
            "XAxisOptionBtn item_selected _on_x_axis_option_btn_item_selected",
            "YAxisOptionBtn item_selected _on_y_axis_option_btn_item_selected",
            "ZAxisOptionBtn item_selected _on_z_axis_option_btn_item_selected",
            "XOffsetBox value_changed _on_x_offset_box_value_changed",
            "YOffsetBox value_changed _on_y_offset_box_value_changed",
            "ZOffsetBox value_changed _on_z_offset_box_value_changed",
            "XScaleBox value_changed _on_x_scale_box_value_changed",
            "YScaleBox value_changed _on_y_scale_box_value_changed",
            "ZScaleBox value_changed _on_z_scale_box_value_changed",
        };

        /// <summary>A new tree with the SaveManager autoload first, then the main scene.</summary>
        public static SceneTree Build()
        {
            SceneTree tree = new SceneTree();
            tree.Root.AddChild(new SaveManager { Name = "SaveManager" });

            Node3D main = new Node3D { Name = "Main" };
            mqttTracker tracker = Add(main, new mqttTracker(), "MqttTracker");
            mqttTrackerManager manager = Add(main, new mqttTrackerManager(), "TrackerManager");
            manager.Set("_tracker", tracker);
            manager.Set("markerScene", new PackedScene(Marker));
            manager.Set("trailScene", new PackedScene(Trail));

            MainUi ui = new MainUi { Name = "MainUi" };
            ui.Set("MQTT_Client", tracker);
            ui.Set("MQTT_TrackerManager", manager);
            ui.Set("_trackerEntryScene", new PackedScene(TrackerRow));
            ui.Set("_TexLock", new Texture2D { ResourceName = "lock" });
            ui.Set("_TexUnlock", new Texture2D { ResourceName = "unlock" });
            ui.Set("_3dCamera", Camera(main, new PlayerView(), "3DCam", Vector3.Zero));
            // Each side camera looks at the origin from its side: X+ from -X, X- from +X, and so on.
            float quarter = Mathf.Pi / 2;
            ui.Set("_2dCameraXUp", Camera(main, new PlayerSideView(), "X+Cam", new Vector3(0, -quarter, 0)));
            ui.Set("_2dCameraXDown", Camera(main, new PlayerSideView(), "X-Cam", new Vector3(0, quarter, 0)));
            ui.Set("_2dCameraYUp", Camera(main, new PlayerSideView(), "Y+Cam", new Vector3(quarter, 0, 0)));
            ui.Set("_2dCameraYDown", Camera(main, new PlayerSideView(), "Y-Cam", new Vector3(-quarter, 0, 0)));
            ui.Set("_2dCameraZUp", Camera(main, new PlayerSideView(), "Z+Cam", new Vector3(0, Mathf.Pi, 0)));
            ui.Set("_2dCameraZDown", Camera(main, new PlayerSideView(), "Z-Cam", Vector3.Zero));
            foreach (string group in HiddenGroups)
            {
                Node3D placeholder = Add(main, new Node3D(), group);
                placeholder.AddToGroup(group);
            }

            foreach (string name in new[] { "MqttBtn", "TrackerManagerBtn", "ThreeDViewBtn", "TwoDViewBtn", "LockView" })
                Add(ui, new Button { Text = name }, name);
            Add(ui, new TextureRect(), "LockImage");
            Add(ui, new Label { Text = "Nicht verbunden" }, "MQTTWarningLabel");
            HBoxContainer changer = Add(ui, new HBoxContainer(), "2DViewChanger");
            foreach (string name in new[] { "Change2DViewFront", "Change2DViewTop", "Change2DViewLeft" })
                Add(changer, new Button(), name);
            Add(changer, new Label(), "CurrentViewDisplay");

            Control settings = Add(ui, new Control { Visible = false }, "MqttSettingsPanel");
            foreach (string name in new[] { "MqttBrokerLineEdit", "MqttTopicLineEdit", "MqttPortField" })
                Add(settings, new LineEdit(), name);
            Options(Add(settings, new OptionButton(), "MqttProtocolDropdown"), "TCP", "TLS", "WebSocket", "WebSocket TLS");
            Add(settings, new Button { Text = "Verbinden" }, "ConnectBtn");
            Add(settings, new Label(), "ConnectionStateLabel");

            Control trackers = Add(ui, new Control { Visible = false }, "TrackerPanel");
            foreach (string name in new[] { "trackerRefreshBtn", "trackerClearBtn", "trackerSettingsButton" })
                Add(trackers, new Button { Text = name, Disabled = true }, name);
            Add(trackers, new VBoxContainer(), "TrackerListBox");

            Control calibration = Add(ui, new Control { Visible = false }, "TrackerSettingsPanel");
            foreach (string axis in new[] { "X", "Y", "Z" })
                Options(Add(calibration, new OptionButton(), axis + "AxisOptionBtn"), "X+", "X-", "Y+", "Y-", "Z+", "Z-");
            foreach (string axis in new[] { "X", "Y", "Z" })
                Add(calibration, new SpinBox(), axis + "OffsetBox");
            foreach (string axis in new[] { "X", "Y", "Z" })
                Add(calibration, new SpinBox { Value = 1 }, axis + "ScaleBox");

            ui.Set("MQTT_SettingsPanel", settings);
            ui.Set("MQTT_TrackerPanel", trackers);
            ui.Set("MQTT_TrackerSettingsPanel", calibration);
            foreach (string connection in Connections)
            {
                string[] parts = connection.Split(' ');
                // Connect accepts any signal name here, while Godot reports an error for a signal
                // the emitter lacks; a typo in Connections therefore surfaces only when the signal
                // fires, as a MissingMethodException printed by Guard for a bad handler, or never
                // for a bad signal. The % lookup takes the first node of that name in ui's
                // subtree, depth first, whereas Godot's % finds only nodes marked as unique names.
                ui.GetNode<Node>("%" + parts[0]).Connect(parts[1], new Callable(ui, parts[2]));
            }
            main.AddChild(ui);

            tree.Root.AddChild(main);
            return tree;
        }

        private static T Add<T>(Node parent, T node, string name) where T : Node
        {
            node.Name = name;
            parent.AddChild(node);
            return node;
        }

        private static void Options(OptionButton button, params string[] items)
        {
            foreach (string item in items)
                button.AddItem(item);
        }

        private static Node3D Camera(Node3D main, Node3D view, string name, Vector3 rotation)
        {
            view.Rotation = rotation;
            Camera3D camera = Add(view, new Camera3D(), "Camera3D");
            camera.Projection = view is PlayerView ? Camera3D.ProjectionType.Perspective : Camera3D.ProjectionType.Orthogonal;
            view.Set("_camera", camera);
            view.Set("_name", name);
            return Add(main, view, name);
        }

        private static MeshInstance3D Mesh(Node parent, string name)
        {
            // Each call builds a new Mesh and StandardMaterial3D, so every instantiated marker or
            // trail has its own; in Godot, instances of one packed scene share its built-in mesh
            // and material resources unless they are local to scene, so a material change shows on
            // all of them.
            Mesh mesh = new Mesh();
            mesh.SurfaceSetMaterial(0, new StandardMaterial3D());
            return Add(parent, new MeshInstance3D { Mesh = mesh }, name);
        }

        private static Node Marker()
        {
            MqttMarker marker = new MqttMarker { Name = "MqttMarker" };
            Mesh(marker, "MeshInstance3D");
            marker.Set("label", Add(marker, new Label3D(), "Label3D"));
            return marker;
        }

        private static Node Trail()
        {
            markerTrailSegement trail = new markerTrailSegement { Name = "markerTrailSegement" };
            trail.Tube = Mesh(trail, "Tube");
            trail.StartMesh = Mesh(trail, "StartMesh");
            return trail;
        }

        private static Node TrackerRow()
        {
            MarkerDisplay row = new MarkerDisplay { Name = "MarkerDisplay" };
            row.Set("_trackerName", Add(row, new LineEdit(), "TrackerEditName"));
            foreach (string name in new[] { "PosX", "PosY", "PosZ", "Timestamp" })
                row.Set("_tracker" + name, Add(row, new Label(), name));
            row.Set("_trackerColor", Add(row, new ColorPickerButton(), "ColorPickerButton"));
            row.GetNode<Node>("%TrackerEditName").Connect("text_changed", new Callable(row, "_on_tracker_edit_name_text_changed"));
            row.GetNode<Node>("%ColorPickerButton").Connect("color_changed", new Callable(row, "_on_color_picker_button_color_changed"));
            return row;
        }
    }
}
