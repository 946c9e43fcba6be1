// Stands in for the engine's host part: builds the main scene, then reads typed commands from
// standard input, one a line, and runs one frame after each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Godot;

namespace Host
{
    public static class Program
    {
        public const double FrameSeconds = 1.0 / 60;

        public static void Main()
        {
            SceneTree tree = MainScene.Build();
            tree.Frame(FrameSeconds);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Run(tree, line);
                }
                catch (Exception e) when (e is InvalidOperationException or FormatException or IndexOutOfRangeException)
                {
                    Console.WriteLine("? " + e.Message);
                }
                tree.Frame(FrameSeconds);
            }
            // Quitting takes the scene out of the tree, so _ExitTree closes the MQTT client.
            foreach (Node node in tree.Root.GetChildren())
                tree.Root.RemoveChild(node);
        }

        /// <summary>Carries out one typed command; the caller runs the frame after it.</summary>
        public static void Run(SceneTree tree, string line)
        {
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0)
                return;
            switch (a[0])
            {
                case "press":
                    Button button = Find<Button>(tree, a[1]);
                    // Godot ignores clicks on a disabled button and typing into a read-only
                    // LineEdit without any error. This host throws instead, for option buttons
                    // too, and Main prints the message after a question mark.
                    if (button.Disabled)
                        throw new InvalidOperationException(a[1] + " is disabled");
                    button.EmitSignal("pressed");
                    break;
                case "type":
                    LineEdit edit = Find<LineEdit>(tree, a[1]);
                    if (!edit.Editable)
                        throw new InvalidOperationException(a[1] + " is not editable");
                    // The rest of the line becomes the text at once, with a single text_changed,
                    // whereas typing in Godot emits that signal after each edit.
                    edit.Text = string.Join(' ', a.Skip(2));
                    edit.EmitSignal("text_changed", edit.Text);
                    break;
                case "select":
                    OptionButton options = Find<OptionButton>(tree, a[1]);
                    if (options.Disabled)
                        throw new InvalidOperationException(a[1] + " is disabled");
                    options.Selected = int.Parse(a[2]);
                    options.EmitSignal("item_selected", (long)options.Selected);
                    break;
                case "spin":
                    Find<SpinBox>(tree, a[1]).Value = Number(a[2]);
                    break;
                case "color":
                    ColorPickerButton picker = Find<ColorPickerButton>(tree, a[1]);
                    picker.Color = new Color(Number(a[2]), Number(a[3]), Number(a[4]));
                    picker.EmitSignal("color_changed", picker.Color);
                    break;
                case "key":
                    if (a[2] == "down")
                        Input.ActionPress(a[1]);
                    else
                        Input.ActionRelease(a[1]);
                    break;
                case "motion":
                    Input.ParseInputEvent(new InputEventMouseMotion { Relative = new Vector2(Number(a[1]), Number(a[2])) });
                    break;
                case "wheel":
                    // The wheel is bound to ZoomIn and ZoomOut in project.godot's input map.
                    bool up = a[1] == "up";
                    Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = up ? MouseButton.WheelUp : MouseButton.WheelDown, Pressed = true });
                    // Godot's Input.ParseInputEvent would also press actions bound to the event in
                    // the input map; here the host presses and releases them itself, within one
                    // command.
                    Input.ActionPress(up ? "ZoomIn" : "ZoomOut");
                    Input.ActionRelease(up ? "ZoomIn" : "ZoomOut");
                    break;
                case "touch":
                    Input.ParseInputEvent(new InputEventScreenTouch { Index = int.Parse(a[1]), Position = new Vector2(Number(a[2]), Number(a[3])), Pressed = a[4] == "down" });
                    break;
                case "drag":
                    Input.ParseInputEvent(new InputEventScreenDrag { Index = int.Parse(a[1]), Position = new Vector2(Number(a[2]), Number(a[3])), Relative = new Vector2(Number(a[4]), Number(a[5])) });
                    break;
                case "hover":
                    tree.Root.HoveredControl = a[1] == "none" ? null : Find<Control>(tree, a[1]);
                    break;
                case "wait":
                    for (int i = (int)(Number(a[1]) / FrameSeconds); i > 0; i--)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(FrameSeconds));
                        tree.Frame(FrameSeconds);
                    }
                    break;
                case "show":
                    Console.Write(Screen.Show(tree));
                    break;
                default:
                    throw new InvalidOperationException("unknown command " + a[0]);
            }
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>NAME is the first node of that name in tree order; NAME:K the K-th.</summary>
        public static T Find<T>(SceneTree tree, string name) where T : class
        {
            string[] parts = name.Split(':');
            int k = parts.Length > 1 ? int.Parse(parts[1]) : 1;
            return Screen.All(tree.Root).Where(n => n.Name == parts[0]).Skip(k - 1).FirstOrDefault() as T
                ?? throw new InvalidOperationException($"no {typeof(T).Name} {name}");
        }
    }
}
