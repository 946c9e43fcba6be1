/*
 * Shows one tracker's name, color, position and the age of its last update in a row of controls.
 * InitValues fills the name and color fields from the tracker data. updateValues then writes the
 * node position into the labels and sends the edited name and color to the marker node. It also
 * copies them back into the data and formats how long ago the latest update came in.
 */
using Godot;
using MQTTnet.Samples.Client;
using System;

public partial class MarkerDisplay : HBoxContainer
{
	[Export] private LineEdit _trackerName;
	[Export] private Label _trackerPosX;
	[Export] private Label _trackerPosY;
	[Export] private Label _trackerPosZ;
	[Export] private Label _trackerTimestamp;
	[Export] private ColorPickerButton _trackerColor;
	private string orginalName;


	// Called when the node enters the scene tree for the first time.
	public override void _Ready()
	{
	}

	// Called every frame. 'delta' is the elapsed time since the previous frame.
	public override void _Process(double delta)
	{
	}
	public void InitValues(TrackerData data){
		_trackerName.Text=data.trackerDisplayName;
		_trackerColor.Color=data.trackerColor;
		orginalName=data.trackerNode.Name;

	}
	public void updateValues(TrackerData data){
	// "F2" keeps two decimal places, so 1.234 shows as 1.23.
	_trackerPosX.Text=data.trackerNode.Position.X.ToString("F2");
	_trackerPosY.Text=data.trackerNode.Position.Y.ToString("F2");
	_trackerPosZ.Text=data.trackerNode.Position.Z.ToString("F2");
MqttMarker marker=data.trackerNode as MqttMarker;
marker.setDisplayName(_trackerName.Text);
marker.setDisplayColor(_trackerColor.Color);
	// The % paths look up scene-unique nodes, so the edited name and color are stored back into
	// the data.
	data.trackerDisplayName=GetNode<LineEdit>("%TrackerEditName").Text;
	data.trackerColor=GetNode<ColorPickerButton>("%ColorPickerButton").Color;

    // The stored time is turned into local time before it is taken from DateTime.Now.
    var elapsed = DateTime.Now - data.latestUpdateTime.ToLocalTime();
    string timestamp;
    // Picks the largest unit that fits and cuts off the fraction: 90 seconds gives TotalMinutes
    // 1.5, so the label reads "vor 1min".
    if (elapsed.TotalSeconds < 60)
        timestamp = $"vor {(int)elapsed.TotalSeconds}s";
    else if (elapsed.TotalMinutes < 60)
        timestamp = $"vor {(int)elapsed.TotalMinutes}min";
    else if (elapsed.TotalHours < 24)
        timestamp = $"vor {(int)elapsed.TotalHours}h";
    else
        timestamp = $"vor {(int)elapsed.TotalDays}d";
			_trackerTimestamp.Text =timestamp;
			// The tooltip gives the exact local time behind the rounded label.
			_trackerTimestamp.TooltipText=data.latestUpdateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
	}
	private void _on_tracker_edit_name_text_changed(string newName)
	{
	}

	private void _on_color_picker_button_color_changed(Color newColor)
	{

	}
}
