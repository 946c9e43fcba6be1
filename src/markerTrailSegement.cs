using Godot;

[Tool]
public partial class markerTrailSegement : Node3D
{

    [Export] public MeshInstance3D Tube { get; set; }
    [Export] public MeshInstance3D StartMesh { get; set; }
    [Export] public Vector3 From { get; set; }
    [Export] public Vector3 To { get; set; }
    [Export] public float Width { get; set; } = 1.0f;

    public float DesiredScreenSize = 10f;
    Camera3D _camera;

    public override void _Ready()
    {
        Align();
    }

    public override void _Process(double delta)
    {
        _camera = GetViewport().GetCamera3D();
        if (_camera == null || Tube == null) return;

        //So Width = pixels (same as old ImmediateMesh Width in screen pixels)
        float pixelsPerUnit = GetPixelsPerUnit();
        // Dividing the pixel target by pixels per unit gives world units. For example, 10 px at 50
        // px per unit is 0.2 units.
        float size = DesiredScreenSize / pixelsPerUnit;
        float length = (To - From).Length();
        // Only X and Z follow screen size; Y is the world length, so the ends stay at From and To.
        Tube.Scale = new Vector3(size * Width, length, size * Width);
        if (StartMesh != null)
            StartMesh.Scale = Vector3.One * size;
    }

    public void Align()
    {
        if (Tube == null) return;

        Vector3 delta = To - From;
        float length = delta.Length();
        // A near-zero segment has no direction to normalize, so the previous transform is kept.
        if (length < 0.0001f) return;

        Basis basis = BuildBasisAlignedToY(delta.Normalized());
        Tube.Transform = new Transform3D(basis, (From + To) * 0.5f);

        if (StartMesh != null)
            StartMesh.Transform = new Transform3D(Basis.Identity, From);
    }

    static Basis BuildBasisAlignedToY(Vector3 yAxis)
    {
        // for when b is y+ or y-
        Vector3 arbitrary = Mathf.Abs(yAxis.Dot(Vector3.Right)) < 0.99f
            ? Vector3.Right
            : Vector3.Forward;
        // they are rectricted to cardnatl axis so this should work

        Vector3 xAxis = yAxis.Cross(arbitrary).Normalized();
        Vector3 zAxis = xAxis.Cross(yAxis).Normalized();
        // make it perpendicular
        return new Basis(zAxis, yAxis, -xAxis);
    }

    float GetPixelsPerUnit()
    {
        float viewportHeight = GetViewport().GetVisibleRect().Size.Y;
        // The midpoint is local to this node, so it is converted with ToGlobal before measuring
        // the distance.
        Vector3 midpoint = (From + To) * 0.5f; //this has to be the point of focus, becasue the camera points toward it. 

        if (_camera.Projection == Camera3D.ProjectionType.Orthogonal)
        {
            // ortho: _camera.Size is the height of the view in world units,
            // same for every distance, so this is constant.
            return viewportHeight / _camera.Size;
        }
        else
        {
            // distance from camera to the midpoint of the segment
            float distance = ToGlobal(midpoint).DistanceTo(_camera.GlobalPosition);
            // Godot's Fov is vertical by default, which matches dividing by the viewport height.
            float halfFovRadians = Mathf.DegToRad(_camera.Fov) / 2f;
            // world height visible at that distance = 2 * distance * tan(fov/2)
            // screen pixels per world unit = viewport height / that
            return viewportHeight / (2f * distance * Mathf.Tan(halfFovRadians));
        }
    }
}
