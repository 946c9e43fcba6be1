using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class PlayerSideView : Node3D
{
    private float _speed = 5f;                     // Movement speed in units per second
    private float _zoomSpeed = 2f;                 // How fast the camera zooms in/out with scroll wheel
    public float _panSensitivity = 0.01f;          // How sensitive the camera is to mouse movement for panning
    [Export] private Camera3D _camera;             // Reference to the camera
    [Export] private string _name;
    private bool _locked = true;                   // Whether players can move around or must keep focused on one location
    private Dictionary<int, Vector2> _touchPoints = new Dictionary<int, Vector2>();     // Storing touch points for pinching inputs
    private Dictionary<int, double> _touchTimestamps = new Dictionary<int, double>();  // Track the last update time for each touch
    private float _lastPinchDistance = 0f;          // Last frame's pinch defined as the distance between two touch points
    private float _minZoom = 1f;                    // Minimum size (zoom in)
    private float _maxZoom = 20f;                   // Maximum size (zoom out)
    private bool _panning;
    private bool _justReleasedCam;
    private const double TouchTimeout = 0.3;    // Timeout in seconds to remove stale touch points

    public override void _Ready()
    {
        // With no saved entry for this name, the position and zoom set in the scene stay as they
        // are.
        CamData camData = SaveManager.Instance.loadedSaveData.GetCamData(_name);
        if (camData != null)
        {
            Position = camData.Position;
            _camera.Size = camData.Size;

            if(camData.Active)
            {
                setActive();
            }
        }
    }

    public override void _Input(InputEvent @event)
    {
        // Block inputs while operating other objects
        if (_locked) return;
        // Block inputs if this camera isn't active
        if (!_camera.Current) return;

        // Handle mouse motion panning
        if (_panning && @event is InputEventMouseMotion mouseMotion)
        {
                // Calculate the camera's local right (X) and up (Y) vectors
                Vector3 right = _camera.GlobalTransform.Basis.X;
                Vector3 up = _camera.GlobalTransform.Basis.Y;

                // Apply pan: right mouse motion → move in local right; up/down → move in local up
                // Pan sensitivity = How sensitive the camera is to movements of the mouse (units/pixel)
                // Speed = How fast the camera is capable of moving (absolute)
                Position += (-right * mouseMotion.Relative.X + up * mouseMotion.Relative.Y) * _panSensitivity * _speed;
        }

        // === TOUCH INPUT HANDLING ===
        // Track touch points to support pinch-to-zoom and drag panning on mobile devices
        if (@event is InputEventScreenTouch touch)
        {
            if (touch.Pressed)
            {
                // Pressing a finger records its start point and time, so the stale sweep in
                // _Process can drop it if no release event arrives.
                _touchPoints[touch.Index] = touch.Position;
                _touchTimestamps[touch.Index] = Time.GetTicksMsec() / 1000.0;
            }
            else
            {
                _touchPoints.Remove(touch.Index);
                _touchTimestamps.Remove(touch.Index);
                // Resetting to zero makes the next two-finger drag record a new baseline before
                // zooming, so the zoom does not jump from an old finger distance.
                _lastPinchDistance = 0f;
            }
        }
        else if (@event is InputEventScreenDrag drag)
        {
            _touchPoints[drag.Index] = drag.Position;
            // Each drag refreshes every finger's timestamp: a finger held still in a pinch sends no
            // drag events but is still down, so only fingers that all stop moving become stale.
            foreach (int index in _touchPoints.Keys)
                _touchTimestamps[index] = Time.GetTicksMsec() / 1000.0;

            // Pinch zoom
            if (_touchPoints.Count == 2)
            {
                List<Vector2> points = new List<Vector2>(_touchPoints.Values);
                // Distance does not depend on the order of the two points, so the order of the
                // dictionary values does not matter here.
                float currentDistance = points[0].DistanceTo(points[1]);

                // Zero means there is no baseline yet. The first pinch frame only stores the
                // distance, which also avoids dividing by zero.
                if (_lastPinchDistance > 0)
                {
                    // Fingers moving from 100 px to 200 px apart give a factor of 2, so a Size of
                    // 10 becomes 5, which zooms in.
                    float zoomFactor = currentDistance / _lastPinchDistance;

                    // Change orthographic camera Size to zoom in/out
                    _camera.Size = Mathf.Clamp(_camera.Size / zoomFactor, _minZoom, _maxZoom);
                }

                // Remember the current distance between the two fingers for the next drag
                _lastPinchDistance = currentDistance;
            }
            // Single-touch drag panning
            else if (_touchPoints.Count == 1)
            {
                // Calculate the camera's local right (X) and up (Y) vectors
                Vector3 right = _camera.GlobalTransform.Basis.X;
                Vector3 up = _camera.GlobalTransform.Basis.Y;

                // Apply pan: right motion → move in local right; up/down → move in local up
                // Pan sensitivity = How sensitive the camera is to movements of the mouse (units/pixel)
                // Speed = How fast the camera is capable of moving (absolute)
                Position += (-right * drag.Relative.X + up * drag.Relative.Y) * _panSensitivity * _speed;
            }
        }

        // Handle mouse scroll events to zoom in/out
        if (@event is InputEventMouseButton mouseButton && mouseButton.Pressed)
        {
            // Wheel zoom stops at 0.5 but has no upper bound, so it uses different limits from the
            // pinch clamp.
            if (mouseButton.ButtonIndex == MouseButton.WheelUp) _camera.Size = Mathf.Max(0.5f, _camera.Size - _zoomSpeed);
            else if (mouseButton.ButtonIndex == MouseButton.WheelDown) _camera.Size += _zoomSpeed;
        }
    }

    public override void _Process(double delta)
    {
        // Remove stale touch points (older than TouchTimeout)
        double now = Time.GetTicksMsec() / 1000.0;
        // The keys are collected into a list first because entries cannot be removed from the
        // dictionary while it is being enumerated.
        var toRemove = _touchTimestamps
            .Where(kvp => now - kvp.Value > TouchTimeout)
            .Select(kvp => kvp.Key)
            .ToList();

        // The sweep runs before the active and locked checks, so stale touches are cleared even
        // while this camera cannot move.
        if (toRemove.Count > 0)
        {
            foreach (var index in toRemove)
            {
                _touchPoints.Remove(index);
                _touchTimestamps.Remove(index);
            }
            // Losing a finger breaks the pinch pair, so the baseline is cleared in the same way as
            // on a release.
            _lastPinchDistance = 0f;
        }

        // Block inputs if this camera isn't active
        if (!_camera.Current) 
        {
            // Clearing the pan state here means that when this camera becomes active again it does
            // not start out grabbing the mouse.
            _panning = false;
            return;
        }

        // Do not allow camera movements while locking
        if (_locked)
        {
            Input.MouseMode = Input.MouseModeEnum.Visible;
            return;
        }

        if (Input.IsActionPressed("GrabCamera"))
        {
            // Dont grab the camera if they are over a menu
            if(!IsMouseOverUI())
            {
                _panning = true; // Grab the mouse only if they are clicking on the main game area
            }
            else
            {
                _panning = false;
            }
        }
        else
        {
            // Stop grabbing the camera if they stop pressing the action
            _panning = false;
        }

        if(!_panning)
        {
            Input.MouseMode = Input.MouseModeEnum.Visible;

            // This flag is set on every panning frame, so the save runs once, on the first frame
            // after a drag ends, and not on every idle frame.
            if(_justReleasedCam)
            {
                WriteToSaveData();
                _justReleasedCam = false;
            }

        }
        else
        {
            _justReleasedCam = true;
            Input.MouseMode = Input.MouseModeEnum.ConfinedHidden;
        }

        // Calculate the camera’s local axes to make movement relative to the camera's current facing direction
        Vector3 right = _camera.GlobalTransform.Basis.X;       // Local right axis (strafing)
        Vector3 up = _camera.GlobalTransform.Basis.Y;          // Local up axis (vertical movement)
        Vector3 forward = -_camera.GlobalTransform.Basis.Z;    // Forward axis is negated since Godot’s camera faces -Z

        Vector3 direction = Vector3.Zero;  // Initialize movement vector

        // Check input actions for movement and accumulate direction vector accordingly
        if (Input.IsActionPressed("Left"))     direction -= right;
        if (Input.IsActionPressed("Right"))    direction += right;
        if (Input.IsActionPressed("Forward")) direction += up;
        if (Input.IsActionPressed("Backward")) direction -= up;

        // Handle zooming in/out using keyboard arrows vs. typical controls (scroll wheel)
        if (Input.IsActionPressed("Up")) _camera.Size = Mathf.Max(0.5f, _camera.Size - _speed * (float)delta);
        if (Input.IsActionPressed("Down"))  _camera.Size += _speed * (float)delta;


        // Normalize the direction vector to ensure consistent movement speed in all directions
        // Multiply by speed and delta to make movement frame rate-independent
        if (direction != Vector3.Zero) { GlobalPosition += direction.Normalized() * _speed * (float)delta; }
    }

    public void WriteToSaveData()
    {
        // The entry is matched by _name, so each camera node needs a unique _name that has an
        // entry in AllCams.
        CamData save = SaveManager.Instance.loadedSaveData.AllCams.Find(c => c.CamName == _name);

        if(save != null)
        {
            save.Position = new Vector3Surrogate(Position.X, Position.Y, Position.Z);
            save.Active = _camera.Current;
            // Only one saved camera is left active. All others are cleared so the camera restored
            // on load is the one last used.
            if(save.Active)
            {
                foreach(CamData data in SaveManager.Instance.loadedSaveData.AllCams)
                {
                    if(data.CamName != _name)
                    {
                        data.Active = false;
                    }
                }

                SaveManager.Instance.loadedSaveData.is3DCam = false;

            }
            save.Size = _camera.Size;

            // The config is written on every save, which means once at the end of each drag.
            SaveManager.Instance.SaveConfig();
        }
        else
        {
            GD.PushError("CamNotFoundInSaveData");
        }
    }

    public void setActive()
    {
        // In Godot, making this camera current makes it the viewport's camera, replacing whichever
        // camera was current before.
        _camera.Current = true;
    }

    public void setLocked(bool newLocked)
    {
        _locked = newLocked;
    }

    private bool IsMouseOverUI()
    {
        return GetViewport().GuiGetHoveredControl() != null;
    }
}
