using Godot;
using MQTTnet.Samples.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.JavaScript;
using System.Security.Authentication.ExtendedProtection;

public partial class mqttTrackerManager : Node3D
{
	[Export]private mqttTracker _tracker;
	private Dictionary<string, TrackerData> _markers = new Dictionary<string, TrackerData>();

	[Export] private PackedScene markerScene, trailScene;

	/// <summary>
	/// The defaults send source Z to scene Y and negated source Y to scene Z.
	/// </summary>
	[Export] public AxisEnum.Axis XAxis = AxisEnum.Axis.XUp, YAxis = AxisEnum.Axis.ZUp, ZAxis = AxisEnum.Axis.YDown;
	[Export] public Vector3 DataScale = new Vector3(1,1,1); // Scale values down by this amount

	private Vector3 Offset = Vector3.Zero;// Offset the entire tracking area by this much
	private Vector3 InitialPosition;

	public bool _trailEnabled = true;
	public int _maxTrail = 10;

	public event Action OnNewMarkerSpawned;

    public override void _Ready()
    {
		InitialPosition = Position;
    }

    public override void _Process(double delta)
	{
		if(_tracker != null){
			// Spawn or Update any mars
			foreach (TrackedTag tag in _tracker.GetAllTags())
			{
				TrackerData data;

				// Spawn or assign data object
				if (!_markers.TryGetValue(tag.Name, out data))
				{
					// Create a new data object to track
					TrackerData newData = new TrackerData();

					// Spawn new marker
					newData.trackerNode = markerScene.Instantiate<Node3D>();
					newData.trackerNode.Name = tag.Name;

					newData.trackerDisplayName = tag.Name;
					// Seeding with the latest position means a new marker draws no trail segment
					// on its first frame.
					newData.lastPos = tag.Latest.Position;

					// Add child
					AddChild(newData.trackerNode);

					// Customize Marker
					MqttMarker mqttMarker = newData.trackerNode as MqttMarker;
					System.Random random = new System.Random();
					Color randColor = new Color((float)random.NextDouble(),(float)random.NextDouble(),(float)random.NextDouble());
					mqttMarker.setDisplayColor(randColor);
					mqttMarker.setDisplayName(tag.Name);
					newData.trackerColor = randColor;

					// Add to dictionary
					_markers[tag.Name] = newData;
					// Access this data outside of branching logic
					data = newData;

					OnNewMarkerSpawned?.Invoke(); // Call to tabManager
				}

				// Update data
				data.latestUpdateTime = tag.Latest.PublishTime;

				// Update Position
				data.trackerNode.Position = new Vector3(
					GetAxisValue(tag.SmoothedPosition, XAxis),
					GetAxisValue(tag.SmoothedPosition, YAxis),
					GetAxisValue(tag.SmoothedPosition, ZAxis)
				);


				// Generate trail segment
				if(data.lastPos != tag.Latest.Position){
					if(_trailEnabled){
						Node3D newTrail = trailScene.Instantiate<Node3D>();
						markerTrailSegement trailSeg = newTrail as markerTrailSegement;

						// Set position, spawns it in the right place
						Vector3 fromPos = new Vector3(
							GetAxisValue(tag.Previous.Position, XAxis),
							GetAxisValue(tag.Previous.Position, YAxis),
							GetAxisValue(tag.Previous.Position, ZAxis)
						);
						Vector3 toPos = new Vector3(
							GetAxisValue(tag.Latest.Position, XAxis),
							GetAxisValue(tag.Latest.Position, YAxis),
							GetAxisValue(tag.Latest.Position, ZAxis)
						);
						trailSeg.From = fromPos;
						trailSeg.To = toPos;
						
						AddChild(trailSeg);

						// Create new materials for the trails to prevent copies
						StandardMaterial3D newTubeMat = trailSeg.Tube.GetActiveMaterial(0).Duplicate(true) as StandardMaterial3D;
						StandardMaterial3D newTubeTopMat = trailSeg.StartMesh.GetActiveMaterial(0).Duplicate(true) as StandardMaterial3D;

						trailSeg.Align();
						// Assign the new materials
						trailSeg.Tube.SetSurfaceOverrideMaterial(0, newTubeMat);
						trailSeg.StartMesh.SetSurfaceOverrideMaterial(0, newTubeTopMat);

						Color col = data.trackerColor;
						// Customize trail
						newTubeMat.AlbedoColor = col;
						newTubeMat.StencilColor = col;
						newTubeTopMat.AlbedoColor = col;
						newTubeTopMat.StencilColor = col;

						data.trailMeshes.Enqueue(newTrail);
						// Only one segment is dropped per new segment, so lowering _maxTrail
						// shrinks an existing trail gradually.
						if(data.trailMeshes.Count() > _maxTrail){
							// Remove old trail
							data.trailMeshes.Dequeue().QueueFree();
						}	
					}
				}
				// This runs even when trails are off, so turning them on later won't draw a
				// segment across the gap.
				data.lastPos = tag.Latest.Position;
			}
		}
	}

	// Set Marker Offset

	public void setOffset(Vector3 newOffset){
		this.Offset = newOffset;
	}
	public Vector3 getOffset(){
		return this.Offset;
	}

	/// <summary>
	/// Each target axis reads one source component, negated for the Down variants, then scaled and
	/// offset by that source component's settings. For example, XDown with pos.X = 2, DataScale.X =
	/// 0.5 and Offset.X = 1 gives -2 * 0.5 + 1 = 0.
	/// </summary>
	private float GetAxisValue(Vector3 pos, AxisEnum.Axis axis){
		return axis switch {
			AxisEnum.Axis.XUp => pos.X * DataScale.X + Offset.X,
			AxisEnum.Axis.YUp => pos.Y * DataScale.Y + Offset.Y,
			AxisEnum.Axis.ZUp => pos.Z * DataScale.Z + Offset.Z,
			AxisEnum.Axis.XDown => -pos.X * DataScale.X + Offset.X,
			AxisEnum.Axis.YDown => -pos.Y * DataScale.Y + Offset.Y,
			AxisEnum.Axis.ZDown => -pos.Z * DataScale.Z + Offset.Z,
			_ => 0f
		};
    }

	// Export ================
	public Dictionary<string, TrackerData> GetAllTrackerData(){
		// This returns the live dictionary, so callers see spawns and clears as they happen.
		return this._markers;
	}

	public TrackerData GetTrackerData(string name){
		// This throws KeyNotFoundException for an unknown name, unlike the setters, which ignore
		// one.
		return this._markers[name];
	}

	public void clearTags(){
		foreach (TrackerData data in _markers.Values)
		{
			data.trackerNode.QueueFree();
			// Trail segments are children of this manager, not of the marker, so they are freed here.
			foreach (Node3D trail in data.trailMeshes)
				trail.QueueFree();
		}
		// The tracker is cleared too, otherwise the next frame would respawn every marker from its
		// tags.
		_tracker.clearTags();
		_markers.Clear();
	}

	public void setTrackerName(string name, string newDisplayName){
		TrackerData data;
		if(_markers.TryGetValue(name, out data)){
			// This stores the name only and does not relabel the marker node.
			data.trackerDisplayName = newDisplayName;
		}
	}

	public void setTrackerColor(string name, Color newColor){
		TrackerData data;
		if(_markers.TryGetValue(name, out data)){
			// This affects only trail segments spawned afterwards, not the marker or existing
			// segments.
			data.trackerColor = newColor;
		}
	}
}
