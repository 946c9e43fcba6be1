/*
 * Keeps a marker at a constant on-screen size. Each frame it reads the viewport's camera, works
 * out how many pixels one world unit spans at the marker, and scales the mesh and label by the
 * inverse.
 */
using Godot;

public partial class MqttMarker : Node3D
{
	[Export] private Label3D label;
	private MeshInstance3D _meshInstance;

	private StandardMaterial3D material;
	[Export] public float DesiredScreenSize = 32f;
	[Export] public float DesiredLabelSize = 200f;

	// 缓存相机引用
	private Camera3D _camera;

	public override void _Ready()
	{
		_meshInstance = GetNode<MeshInstance3D>("%MeshInstance3D");
	}

	public void setDisplayName(string displayName)
	{
		if (label != null)
		{
			label.Text = displayName;
		}
	}
	public void setDisplayColor(Color newColor)
	{
		if (material == null)
		{
			if (_meshInstance != null)
			{
				// Copy the material deeply on first use, so a color change affects only this
				// marker and not other meshes sharing the resource.
				material = _meshInstance.GetActiveMaterial(0).Duplicate(true) as StandardMaterial3D;
				_meshInstance.SetSurfaceOverrideMaterial(0, material);
			}
		}
		material.AlbedoColor = newColor;
		material.StencilColor = newColor;
	}
	
	public override void _Process(double delta)
	{
		_camera = GetViewport().GetCamera3D();
		if(_camera == null) return;
		
		float pixelsPerUnit = GetPixelsPerUnit();
		// E.g. 32 px wanted at 320 px per unit gives a scale of 0.1.
		float scaleParam = DesiredScreenSize / pixelsPerUnit;

		_meshInstance.Scale = Vector3.One * scaleParam;
		label.Scale = Vector3.One * DesiredLabelSize * scaleParam;
	}
	
	// 计算每单位对应的像素数
	private float GetPixelsPerUnit()
	{
		float viewportHeight = GetViewport().GetVisibleRect().Size.Y;

		if (_camera.Projection == Camera3D.ProjectionType.Orthogonal)
		{
			return viewportHeight / _camera.Size;
		}
		else
		{
			float distance = GlobalPosition.DistanceTo(_camera.GlobalPosition);
			float fovRad = Mathf.DegToRad(_camera.Fov);
			// E.g. a 1080 px high view, 10 units away, 90° FOV: 1080 / (2·10·tan 45°) = 54 px per
			// unit.
			return viewportHeight / (2 * distance * Mathf.Tan(fovRad / 2));
		}
	}
}
