// Plain stand-in for the Godot engine: 3D nodes, controls and resources with their state only.
using System;
using System.Collections.Generic;

namespace Godot
{
    /// <summary>Keeps position, rotation (YXZ Euler) and scale; the transforms are built from them.</summary>
    public class Node3D : Node
    {
        public Vector3 Position { get; set; }
        public Vector3 Rotation { get; set; }
        public Vector3 Scale { get; set; } = Vector3.One;
        public bool Visible { get; set; } = true;

        public Transform3D Transform
        {
            get
            {
                Basis rotation = Basis.FromEuler(Rotation);
                return new Transform3D(new Basis(rotation.X * Scale.X, rotation.Y * Scale.Y, rotation.Z * Scale.Z), Position);
            }
            set
            {
                Basis b = value.Basis;
                Scale = new Vector3(b.X.Length(), b.Y.Length(), b.Z.Length());
                Rotation = new Basis(b.X / Scale.X, b.Y / Scale.Y, b.Z / Scale.Z).GetEuler();
                Position = value.Origin;
            }
        }

        public Transform3D GlobalTransform => GetParent() is Node3D parent ? parent.GlobalTransform * Transform : Transform;

        public Vector3 GlobalPosition
        {
            get => GlobalTransform.Origin;
            set => Position = GetParent() is Node3D parent ? parent.GlobalTransform.Basis.Inverse() * (value - parent.GlobalPosition) : value;
        }

        public Vector3 ToGlobal(Vector3 localPoint) => GlobalTransform * localPoint;
    }

    public class Camera3D : Node3D
    {
        public enum ProjectionType { Perspective, Orthogonal, Frustum }

        public ProjectionType Projection { get; set; }
        public float Size { get; set; } = 1f;
        public float Fov { get; set; } = 75f;

        /// <summary>Making a camera current replaces the viewport's camera.</summary>
        public bool Current
        {
            get => GetViewport()?.Camera == this;
            // Unlike Godot, the first camera entering a viewport never becomes current by itself,
            // and setting true on a camera with no Viewport above it throws instead of waiting for
            // the tree.
            set
            {
                Viewport viewport = GetViewport();
                if (value)
                    viewport.Camera = this;
                else if (viewport?.Camera == this)
                    viewport.Camera = null;
            }
        }
    }

    public class MeshInstance3D : Node3D
    {
        private readonly Dictionary<int, Material> _overrides = new();

        public Mesh Mesh { get; set; }

        public void SetSurfaceOverrideMaterial(int surface, Material material) => _overrides[surface] = material;

        public Material GetActiveMaterial(int surface) =>
            _overrides.TryGetValue(surface, out Material material) && material != null ? material : Mesh?.SurfaceGetMaterial(surface);
    }

    public class Label3D : Node3D
    {
        public string Text { get; set; } = "";
    }

    public class Resource : GodotObject
    {
        public string ResourceName { get; set; } = "";

        /// <summary>
        /// Ignores subresources and copies member by member, so a duplicated Mesh shares the
        /// original's material table and SurfaceSetMaterial on either changes both, unlike Godot.
        /// </summary>
        public Resource Duplicate(bool subresources = false) => (Resource)Copy();
    }

    /// <summary>A mesh with one material per surface; nothing is drawn.</summary>
    public class Mesh : Resource
    {
        private readonly Dictionary<int, Material> _materials = new();

        public Material SurfaceGetMaterial(int surface) => _materials.GetValueOrDefault(surface);
        public void SurfaceSetMaterial(int surface, Material material) => _materials[surface] = material;
    }

    public class Material : Resource { }

    public class StandardMaterial3D : Material
    {
        public Color AlbedoColor { get; set; } = new(1, 1, 1);
        public Color StencilColor { get; set; } = new(0, 0, 0);
    }

    /// <summary>A blank placeholder texture.</summary>
    public class Texture2D : Resource { }

    /// <summary>Instantiates the scene from a factory that the host hands it.</summary>
    public class PackedScene : Resource
    {
        private readonly Func<Node> _factory;

        public PackedScene(Func<Node> factory) => _factory = factory;

        public T Instantiate<T>() where T : class => (T)(object)_factory();
    }

    public class Control : Node
    {
        public bool Visible { get; set; } = true;
        public string TooltipText { get; set; } = "";
    }

    public class HBoxContainer : Control { }

    public class VBoxContainer : Control { }

    public class HSeparator : Control { }

    public class Label : Control
    {
        public string Text { get; set; } = "";
    }

    public class TextureRect : Control
    {
        public Texture2D Texture { get; set; }
    }

    public class Button : Control
    {
        public string Text { get; set; } = "";
        public bool Disabled { get; set; }
    }

    public class LineEdit : Control
    {
        public string Text { get; set; } = "";
        public bool Editable { get; set; } = true;
    }

    public class OptionButton : Button
    {
        private readonly List<string> _items = new();

        /// <summary>The first item added is selected, as in Godot.</summary>
        public int Selected { get; set; } = -1;

        public void AddItem(string label)
        {
            _items.Add(label);
            if (Selected < 0)
                Selected = 0;
        }

        public string GetItemText(int index) => _items[index];
    }

    public class ColorPickerButton : Button
    {
        public Color Color { get; set; } = new(0, 0, 0);
    }

    public class SpinBox : Control
    {
        private double _value;

        /// <summary>Setting a different value emits value_changed.</summary>
        public double Value
        {
            get => _value;
            set
            {
                // Unlike Godot's Range, no clamping to MinValue..MaxValue (0 to 100 by default) or
                // snapping to Step (1 by default) happens, so -2.5 stays -2.5.
                if (_value == value)
                    return;
                _value = value;
                EmitSignal("value_changed", value);
            }
        }
    }
}
