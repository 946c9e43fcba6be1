// Stands in for the engine's renderer: prints what the screen would show as text.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;

namespace Host
{
    public static class Screen
    {
        public static IEnumerable<Node> All(Node node) => node.GetChildren().SelectMany(All).Prepend(node);

        public static string Show(SceneTree tree)
        {
            StringBuilder screen = new StringBuilder();
            Node main = tree.Root.GetNode<Node>("Main");
            Camera3D camera = tree.Root.GetCamera3D();
            if (camera?.GetParent() is Node3D view)
                screen.AppendLine($"camera {view.Name} position {view.Position} rotation {view.Rotation} size {camera.Size:0.##}");
            screen.AppendLine("visible groups: " + string.Join(' ', MainScene.HiddenGroups.Where(g => ((Node3D)main.GetNode<Node>(g)).Visible)));
            Controls(main.GetNode<Node>("MainUi"), "", screen);

            mqttTrackerManager manager = main.GetNode<mqttTrackerManager>("TrackerManager");
            foreach (KeyValuePair<string, TrackerData> marker in manager.GetAllTrackerData())
            {
                Node3D node = marker.Value.trackerNode;
                MeshInstance3D mesh = node.GetNode<MeshInstance3D>("MeshInstance3D");
                Color color = ((StandardMaterial3D)mesh.GetActiveMaterial(0)).AlbedoColor;
                screen.AppendLine($"marker {marker.Key} position {node.Position} label \"{node.GetNode<Label3D>("Label3D").Text}\" " +
                    $"color {color} scale {mesh.Scale.X:0.###} trail {marker.Value.trailMeshes.Count}");
            }
            screen.AppendLine($"trail segments drawn {manager.GetChildren().Count(n => n is markerTrailSegement)}");
            return screen.ToString();
        }

        /// <summary>One line a control, indented under its parent; a hidden control's children are left out.</summary>
        private static void Controls(Node node, string indent, StringBuilder screen)
        {
            foreach (Node child in node.GetChildren())
            {
                // Separators are skipped, and controls outside the kinds listed below print their
                // name alone, whereas Godot's renderer draws every visible control.
                if (child is not Control control || child is HSeparator)
                    continue;
                string state = control switch
                {
                    OptionButton o => $"\"{o.GetItemText(o.Selected)}\"" + (o.Disabled ? " disabled" : ""),
                    ColorPickerButton c => $"color {c.Color}",
                    Button b => $"\"{b.Text}\"" + (b.Disabled ? " disabled" : ""),
                    LineEdit e => $"\"{e.Text}\"" + (e.Editable ? "" : " locked"),
                    Label l => $"\"{l.Text}\"" + (l.TooltipText != "" ? $" tooltip \"{l.TooltipText}\"" : ""),
                    SpinBox s => s.Value.ToString("0.###"),
                    TextureRect t => t.Texture?.ResourceName ?? "",
                    _ => ""
                };
                screen.AppendLine($"{indent}{child.Name} {(control.Visible ? state : "hidden")}".TrimEnd());
                if (control.Visible)
                    Controls(child, indent + "  ", screen);
            }
        }
    }
}
