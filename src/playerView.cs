/*
 * A free-flying 3D camera rig that loads its position, rotation and active flag from a named save
 * entry when ready, and writes them back after each grab ends. It only responds while it is
 * unlocked and its camera is current. Holding GrabCamera captures the mouse. Mouse motion in
 * _Input turns the view, and _Process moves the rig. When the grab is released, a flag makes the
 * next ungrabbed frame save once. While locked, the cursor is kept visible.
 */
using Godot;
using System.Linq;

public partial class PlayerView: Node3D
{
    [Export] private Camera3D _camera;
    [Export] private string _name;
    private bool _grabbedCam = false;
    /// <summary>
    /// Set on every grabbed frame and cleared after saving, so the first ungrabbed frame after a
    /// grab calls WriteToSaveData once.
    /// </summary>
    private bool _justReleasedCam;
    /// <summary>
    /// Multiplies speed and stays between 0.05 and 1; at 0.5 the rig moves 5 units per second.
    /// </summary>
    private float speedFactor = 0.5f;
    private float speed = 10;

    public float MouseSensitivity = 0.003f;
    /// <summary>
    /// Yaw and pitch are kept in radians and the rotation is rebuilt from them on each move, so
    /// roll stays zero.
    /// </summary>
    private float yaw = 0f;
    private float pitch = 0f;
    private bool _locked = true;

    public override void _Ready()
    {
        var data = SaveManager.Instance.loadedSaveData.GetCamData(_name);
        GD.Print($"3DCam _name is: '{_name}'");
        GD.Print("Cams in save: " + string.Join(", ", SaveManager.Instance.loadedSaveData.AllCams.Select(c => $"'{c.CamName}'")));
        if (data != null)
        {
            Position = data.Position;
            Rotation = data.Rotation;
            // Starting yaw and pitch from the saved rotation stops the first mouse move from
            // snapping the view back to zero.
            yaw = data.Rotation.Y;
            pitch = data.Rotation.X;
            if (data.Active) setActive();
        }
    }

    public override void _Input(InputEvent @event)
    {
        if (!_camera.Current) return;
        if (_locked) return;

        

        if (_grabbedCam)
        {
            if (@event is InputEventMouseMotion mouse)
        {
            // Left/right
            yaw -= mouse.Relative.X * MouseSensitivity;

            // Up/down
            pitch -= mouse.Relative.Y * MouseSensitivity;
            // Clamping to plus or minus pi/2 stops the view from flipping past straight up or
            // straight down.
            pitch = Mathf.Clamp(pitch, -Mathf.Pi / 2, Mathf.Pi / 2);

            Rotation = new Vector3(pitch, yaw, 0f);
        }
        }

        

        
    }
    public override void _Process(double delta)
    {
        if (_locked)
        {
            Input.MouseMode = Input.MouseModeEnum.Visible;
            return;
        }
        

        if (_camera.Current)
        {
            if (_grabbedCam)
            {
                _justReleasedCam = true;
                Input.MouseMode = Input.MouseModeEnum.Captured;
                Vector3 input = Vector3.Zero;
                // Forward and right come from the rig's own basis, so movement follows the view;
                // up is world up whatever the pitch.
                var forward = -GlobalTransform.Basis.Z;
                var right = GlobalTransform.Basis.X;
                var up = Vector3.Up;

            

                if (Input.IsActionPressed("Forward"))
                    input += forward;

                if (Input.IsActionPressed("Backward"))
                    input -= forward;

                if (Input.IsActionPressed("Left"))
                    input -= right;

                if (Input.IsActionPressed("Right"))
                    input += right;

                if (Input.IsActionPressed("Up"))
                    input += up;

                if (Input.IsActionPressed("Down"))
                    input -= up;

                if (Input.IsActionJustPressed("ZoomIn"))
                {
                    // Each press changes the factor by 5*delta, so it depends on frame rate; at 60
                    // fps one press adds about 0.083.
                    speedFactor += 5*(float)delta;
                    speedFactor = float.Clamp(speedFactor, 0.05f, 1f);
                    GD.Print(speedFactor);
                }
                if (Input.IsActionJustPressed("ZoomOut"))
                {
                    speedFactor -= 5*(float)delta;
                    speedFactor = float.Clamp(speedFactor, 0.05f, 1f);
                    GD.Print(speedFactor);
                }

                

                // Normalizing keeps diagonal movement as fast as straight movement, and the zero
                // check avoids normalizing a zero vector.
                if (input != Vector3.Zero)
                
                
                    GlobalPosition += input.Normalized() * speed * speedFactor * (float)delta;
                


                if (Input.IsActionJustReleased("GrabCamera"))
                {
                    _grabbedCam = false;
                }
            }
            else
            {
                if (_justReleasedCam)
                {
                    WriteToSaveData();
                    _justReleasedCam = false;
                }
                Input.MouseMode = Input.MouseModeEnum.Visible;
                if (Input.IsActionPressed("GrabCamera"))
                { 
                    _grabbedCam = true;
                }
            }

        }
        else
        {
            // Clearing the grab when another camera is current means coming back to this one does
            // not resume movement.
            _grabbedCam = false;
        }
        
    }

    public void WriteToSaveData()
    {
        // Entries are matched by name; if none matches, an error is logged and nothing is saved.
        var entry = SaveManager.Instance.loadedSaveData.AllCams.Find(c => c.CamName == _name);
        if (entry != null)
        {
            entry.Position = new(Position.X, Position.Y, Position.Z);
            entry.Rotation = new(Rotation.X, Rotation.Y, Rotation.Z);
            entry.Active = _camera.Current;

            // Other saved cameras are made inactive, so at most one stays active.
            if (entry.Active)
            {
                foreach (var cam in SaveManager.Instance.loadedSaveData.AllCams)
                    if (cam.CamName != _name) cam.Active = false;

                SaveManager.Instance.loadedSaveData.is3DCam = true;
            }

            SaveManager.Instance.SaveConfig();
        }
        else
        {
            GD.PushError("CamNotFoundInSaveData");
        }
    }
    public void setActive()
    {
        _camera.Current = true;

    }
    public void setLocked(bool newLocked)
    {
        _locked = newLocked;
    }
}
