/*
 * Connects a Godot control panel to an MQTT client and a tracker manager, and switches between a
 * 3D camera and six 2D side-view cameras. `_Ready` restores everything from `SaveManager`'s loaded
 * save data into both the widgets and the manager. It then applies the saved camera mode and lock
 * state. While `init` is true, camera save-data writes and calibration saves are skipped. After
 * that, the signal handlers change manager or camera state and write it back with `SaveConfig`.
 * `_Process` pushes fresh tracker data every frame into each row that `refreshTrackerList` put in
 * the tracker list.
 */
using Godot;
using MQTTnet.Samples.Client;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class MainUi : Control
{
	/// <summary>
	/// Maps each of the six axis values to its side-view camera; filled in `_Ready` and looked up
	/// with `_selected2DViewAxis` to activate the shown view.
	/// </summary>
	Dictionary<AxisEnum.Axis, PlayerSideView> _player2DViews = new Dictionary<AxisEnum.Axis, PlayerSideView>();

	[Export]
	private Control MQTT_SettingsPanel;
	[Export]
    private Control MQTT_TrackerPanel;
	[Export]
	private Control MQTT_TrackerSettingsPanel;
	[Export]
    private mqttTracker MQTT_Client;
    [Export]
    public mqttTrackerManager MQTT_TrackerManager;

	[Export]
    private PackedScene _trackerEntryScene;

    [Export]
    private PlayerView _3dCamera;
    [Export]
    private PlayerSideView _2dCameraXUp;
    [Export]
    private PlayerSideView _2dCameraXDown;
    [Export]
    private PlayerSideView _2dCameraYUp;
    [Export]
    private PlayerSideView _2dCameraYDown;
    [Export]
    private PlayerSideView _2dCameraZUp;
    [Export]
    private PlayerSideView _2dCameraZDown;

	[Export]
	Texture2D _TexLock;
	[Export]
	Texture2D _TexUnlock;

	/// <summary>
	/// The axis whose 2D view is shown. Its integer value indexes the six-entry arrays below, so
	/// the code relies on it staying within 0..5 in the order X+, X-, Y+, Y-, Z+, Z-.
	/// </summary>
	private AxisEnum.Axis _selected2DViewAxis = AxisEnum.Axis.XUp;

    /// <summary>
    /// The direction last chosen for each axis pair. Each one only ever holds the Up or Down value
    /// of its own pair, and it is what a pair button jumps to when another pair is currently shown.
    /// </summary>
    private AxisEnum.Axis _selectedXAxis = AxisEnum.Axis.XUp;
    private AxisEnum.Axis _selectedYAxis = AxisEnum.Axis.YUp;
    private AxisEnum.Axis _selectedZAxis = AxisEnum.Axis.ZUp;

	/// <summary>
	/// Stays true until the end of `_Ready`, so handlers called while restoring state don't write
	/// camera or calibration data back.
	/// </summary>
	private bool init = true;

	/// <summary>
	/// Node group names indexed by axis value; `_switchVisiblity` shows or hides the 3D nodes in
	/// each group.
	/// </summary>
	private string[] _hiddenGroupArray = { "X+ViewHidden", "X-ViewHidden", "Y+ViewHidden" , "Y-ViewHidden", "Z+ViewHidden", "Z-ViewHidden" };
    /// <summary>
    /// Side names indexed by axis value, used for the pair buttons and the current-view label.
    /// </summary>
    private string[] _DisplayAxis = { "Front", "Back", "Top", "Bottom", "Right", "Left" };
	/// <summary>
	/// For each axis index, the name of the opposite side, shown on the button of the pair
	/// currently on screen. For example, with XUp (0) shown, the front button reads "Back", the
	/// side a press would switch to.
	/// </summary>
	private string[] _DisplayAxisSwitched = { "Back", "Front", "Bottom", "Top", "Left", "Right" };
	private string[] _DisplayAxisReset = { "Front", "Front", "Top", "Top", "Right", "Right" };
    /// <summary>
    /// Both directions of a pair map to the same button, so a lookup by the shown axis finds that
    /// pair's button.
    /// </summary>
    private Dictionary<AxisEnum.Axis, Button> _AxisToButtonArr = new Dictionary<AxisEnum.Axis, Button>();

    /// <summary>
    /// Rows of the tracker list keyed by tracker id. `refreshTrackerList` rebuilds this,
    /// `clearTrackerList` replaces it, and `_Process` reads it every frame.
    /// </summary>
    private Dictionary<string, MarkerDisplay> _trackerEntries = new Dictionary<string, MarkerDisplay>();

    /// <summary>
    /// Default ports indexed by the protocol dropdown's item index, so the dropdown must offer no
    /// more than four items.
    /// </summary>
    private string[] MqttProtocolPorts = { "1883", "8883", "8083", "8084" };

    private bool viewLocked = true;

    public override void _Ready()
    {
        // Register the exported side-view cameras before anything looks them up by axis.
        _player2DViews.Add(AxisEnum.Axis.XUp, _2dCameraXUp);
        _player2DViews.Add(AxisEnum.Axis.XDown, _2dCameraXDown);
        _player2DViews.Add(AxisEnum.Axis.YUp, _2dCameraYUp);
        _player2DViews.Add(AxisEnum.Axis.YDown, _2dCameraYDown);
        _player2DViews.Add(AxisEnum.Axis.ZUp, _2dCameraZUp);
        _player2DViews.Add(AxisEnum.Axis.ZDown, _2dCameraZDown);


        // Up and Down of a pair share one button, which `_UpdateLabel2DViewLabel` relabels for
        // whichever direction is shown.
        _AxisToButtonArr.Add(AxisEnum.Axis.XUp, GetNode<Button>("%Change2DViewFront"));
        _AxisToButtonArr.Add(AxisEnum.Axis.XDown, GetNode<Button>("%Change2DViewFront"));
        _AxisToButtonArr.Add(AxisEnum.Axis.YUp, GetNode<Button>("%Change2DViewTop"));
        _AxisToButtonArr.Add(AxisEnum.Axis.YDown, GetNode<Button>("%Change2DViewTop"));
        _AxisToButtonArr.Add(AxisEnum.Axis.ZUp, GetNode<Button>("%Change2DViewLeft"));
        _AxisToButtonArr.Add(AxisEnum.Axis.ZDown, GetNode<Button>("%Change2DViewLeft"));

        // Rebuild the tracker list whenever the manager spawns a new marker.
        if (MQTT_TrackerManager != null)
        {
            MQTT_TrackerManager.OnNewMarkerSpawned += refreshTrackerList;
        }
        MQTTData MqttSaveData = SaveManager.Instance.loadedSaveData.mqttSetting;
        // With saved MQTT settings, fill the inputs first, because the connect handler reads its
        // values from these fields.
        if (MqttSaveData != null)
        {
            GetNode<LineEdit>("%MqttBrokerLineEdit").Text = MqttSaveData.mqttBroker;
            GetNode<LineEdit>("%MqttTopicLineEdit").Text = MqttSaveData.subscribeTopic;
            GetNode<OptionButton>("%MqttProtocolDropdown").Selected = (int)MqttSaveData.protocolType;
            GetNode<LineEdit>("%MqttPortField").Text = MqttSaveData.serverPort.ToString();

            if (MqttSaveData.isConnected)
            {
				// Not awaited: the async handler returns to `_Ready` at its first await and
				// finishes the connection later, also saving the settings again.
				_on_mqttConnectBtn_pressed();
            }

        }
		calibrationData calibrationSaveData = SaveManager.Instance.loadedSaveData.calibrationData;

        // Push the saved calibration into both the manager and the widgets, so the two agree
        // before any handler runs.
        if (calibrationSaveData != null)
        {
            MQTT_TrackerManager.XAxis = calibrationSaveData.XAxis;
            MQTT_TrackerManager.YAxis = calibrationSaveData.YAxis;
            MQTT_TrackerManager.ZAxis = calibrationSaveData.ZAxis;

            GetNode<OptionButton>("%XAxisOptionBtn").Selected = (int)calibrationSaveData.XAxis;
            GetNode<OptionButton>("%YAxisOptionBtn").Selected = (int)calibrationSaveData.YAxis;
            GetNode<OptionButton>("%ZAxisOptionBtn").Selected = (int)calibrationSaveData.ZAxis;


            MQTT_TrackerManager.setOffset(calibrationSaveData.DataOffset);

            GetNode<SpinBox>("%XOffsetBox").Value = calibrationSaveData.DataOffset.X;
            GetNode<SpinBox>("%YOffsetBox").Value = calibrationSaveData.DataOffset.Y;
            GetNode<SpinBox>("%ZOffsetBox").Value = calibrationSaveData.DataOffset.Z;

            MQTT_TrackerManager.DataScale = calibrationSaveData.DataScale;

            GetNode<SpinBox>("%XScaleBox").Value = calibrationSaveData.DataScale.X;
            GetNode<SpinBox>("%YScaleBox").Value = calibrationSaveData.DataScale.Y;
            GetNode<SpinBox>("%ZScaleBox").Value = calibrationSaveData.DataScale.Z;
        }

        // Restore which 2D view is shown and which direction each pair last used, before the
        // labels and visibility are computed from them.
        _selected2DViewAxis = SaveManager.Instance.loadedSaveData.selected2DAxis;
        _selectedXAxis = SaveManager.Instance.loadedSaveData.selectedXAxis;
        _selectedYAxis = SaveManager.Instance.loadedSaveData.selectedYAxis;
        _selectedZAxis = SaveManager.Instance.loadedSaveData.selectedZAxis;

        _UpdateLabel2DViewLabel();


        // Visibility is applied first and then the camera is activated. Because `init` is still
        // true, neither view handler calls `WriteToSaveData` here.
        _switchVisiblity(SaveManager.Instance.loadedSaveData.is3DCam);
        if (SaveManager.Instance.loadedSaveData.is3DCam)
        {
            _on_threed_view_button_pressed();
        }
		else
        {
			_on_twod_view_button_pressed();
        }

		// `_toggleView` also stores the lock state and saves the config.
		viewLocked = SaveManager.Instance.loadedSaveData.camLocked;
        _toggleView(viewLocked);
        _switchLockImage(viewLocked);

        // From here on, handlers persist changes.
        init = false;
    }


	public override void _Process(double delta)
	{
		// Each frame, every listed row gets the manager's current data for its tracker id.
		foreach(KeyValuePair<string, MarkerDisplay> kvp in _trackerEntries)
		{
            kvp.Value.updateValues(MQTT_TrackerManager.GetTrackerData(kvp.Key));
        }
	}


    private void _on_mqttBtn_pressed()
    {
        // Opening or closing the MQTT settings hides the tracker panels, so the two panels don't
        // show at once.
        if (MQTT_TrackerPanel.Visible)
        {
            MQTT_TrackerPanel.Visible = false;
            MQTT_TrackerSettingsPanel.Visible = false;
        }
        MQTT_SettingsPanel.Visible = !MQTT_SettingsPanel.Visible;
    }

    /// <summary>
    /// Fill in the default port for the chosen protocol; for example, index 1 puts "8883" in the
    /// port field.
    /// </summary>
    private void _on_mqtt_protocol_dropdown_item_selected(int selected)
    {
        GetNode<LineEdit>("%MqttPortField").Text = MqttProtocolPorts[selected];
    }

    /// <summary>
    /// Acts as a toggle. When connected it disconnects; otherwise it locks the inputs, copies them
    /// into the client and awaits `TryConnect`, showing its returned text. The final connection
    /// state then drives the buttons, and the settings are saved.
    /// </summary>
    private async void _on_mqttConnectBtn_pressed()
    {
        LineEdit _MqttBrokerUrl = GetNode<LineEdit>("%MqttBrokerLineEdit");
		LineEdit _MqttTopic = GetNode<LineEdit>("%MqttTopicLineEdit");
		OptionButton _MqttProtocol = GetNode<OptionButton>("%MqttProtocolDropdown");
		LineEdit _MqttPort = GetNode<LineEdit>("%MqttPortField");
		Button _ConnectBtn = GetNode<Button>("%ConnectBtn");
		Label _MQTTWarningLabel = GetNode<Label>("%MQTTWarningLabel");

        if (MQTT_Client._ClientConnected)
        {
            GetNode<Label>("%ConnectionStateLabel").Text = "";
            MQTT_Client.Disconnect();
        }
        else 
        {
            if (MQTT_Client != null)
            {
                // Inputs and the connect button are locked for the duration of the attempt, so the
                // values can't change mid-connection; the button is re-enabled once a result
                // arrives.
                _MqttBrokerUrl.Editable = false;
				_MqttTopic.Editable = false;
				_MqttProtocol.Disabled = true;
				_MqttPort.Editable = false;
				_ConnectBtn.Disabled = true;
                

                MQTT_Client.mqttBrokerAddress = _MqttBrokerUrl.Text;
                MQTT_Client.mqttTopic = _MqttTopic.Text;
                MQTT_Client.mqttProtocol = (mqttTracker.MqttProtocol)_MqttProtocol.Selected;
                MQTT_Client.mqttBrokerPort = _MqttPort.Text.ToInt();
                
                // Control returns to the caller here, and the rest of the method runs after
                // `TryConnect` completes.
                String result = await MQTT_Client.TryConnect();

                GetNode<Label>("%ConnectionStateLabel").Text = result;

				_ConnectBtn.Disabled = false;
            }
        }   

		// The tracker buttons and the warning follow whatever state resulted. On a disconnect or a
		// failed attempt, the manager's tags and the list are cleared as well.
		if (MQTT_Client._ClientConnected)
		{
            _MQTTWarningLabel.Visible = false;
            GetNode<Button>("%trackerRefreshBtn").Disabled = false;
			GetNode<Button>("%trackerClearBtn").Disabled = false;
			GetNode<Button>("%trackerSettingsButton").Disabled = false;
			_ConnectBtn.Text = "Verbindung trennen";
		}
        else
        {
			_MQTTWarningLabel.Visible = true;
			GetNode<Button>("%trackerRefreshBtn").Disabled = true;
			GetNode<Button>("%trackerClearBtn").Disabled = true;
			GetNode<Button>("%trackerSettingsButton").Disabled = true;
			_ConnectBtn.Text = "Verbinden";
            MQTT_TrackerManager.clearTags();
            clearTrackerList();
        }

		// Connection fields stay editable only while disconnected.
		_MqttBrokerUrl.Editable = !MQTT_Client._ClientConnected;
		_MqttTopic.Editable = !MQTT_Client._ClientConnected;
		_MqttProtocol.Disabled = MQTT_Client._ClientConnected;
        _MqttPort.Editable = !MQTT_Client._ClientConnected;

        //save MQTT-settings
        MQTTData initMQTTData = SaveManager.Instance.loadedSaveData.mqttSetting;
        // `isConnected` is stored so the next start reconnects automatically in `_Ready`.
        if (initMQTTData != null)
        {
            initMQTTData.mqttBroker = _MqttBrokerUrl.Text;
            initMQTTData.subscribeTopic = _MqttTopic.Text;
            initMQTTData.protocolType = (mqttTracker.MqttProtocol)_MqttProtocol.Selected;
            initMQTTData.serverPort = _MqttPort.Text.ToInt();
            initMQTTData.isConnected = MQTT_Client._ClientConnected;


            SaveManager.Instance.SaveConfig();
        }
    }

    private void _on_tracker_manager_btn_pressed()
    {
        // Hides the other panels, toggles the tracker panel, and rebuilds the list even when the
        // panel is being hidden.
        if (MQTT_SettingsPanel.Visible == true)
        {
            MQTT_SettingsPanel.Visible = false;
        }

        if (MQTT_TrackerSettingsPanel.Visible == true)
        {
            MQTT_TrackerSettingsPanel.Visible = false;
        }

        MQTT_TrackerPanel.Visible = !MQTT_TrackerPanel.Visible;

        if (MQTT_TrackerManager != null)
        {
            refreshTrackerList();
        }
    }

    /// <summary>
    /// A new dictionary is assigned, so `_Process` stops updating the old rows at once. `QueueFree`
    /// deletes the row nodes at the end of the frame rather than immediately.
    /// </summary>
    private void clearTrackerList()
    {
        _trackerEntries = new Dictionary<string, MarkerDisplay>();
        VBoxContainer trackerBox = GetNode<VBoxContainer>("%TrackerListBox");
        Node[] children = trackerBox.GetChildren().ToArray();

        foreach (Node child in children)
        {
            child.QueueFree();
        }
    }

    private void refreshTrackerList()
    {
        // Rebuilds from scratch: one row plus a separator for each tracker the manager currently
        // holds.
        clearTrackerList();
        VBoxContainer trackerBox = GetNode<VBoxContainer>("%TrackerListBox");

        if (MQTT_Client != null)
        {
            if (_trackerEntryScene != null)
            {
                foreach (KeyValuePair<string, TrackerData> kvp in MQTT_TrackerManager.GetAllTrackerData())
                {
                    // The entry scene's root must be a `MarkerDisplay`; otherwise the `as` cast
                    // yields null and `InitValues` fails.
                    HBoxContainer trackerEntry = _trackerEntryScene.Instantiate<HBoxContainer>();
                    MarkerDisplay trackerDisplay = trackerEntry as MarkerDisplay;

                    trackerDisplay.InitValues(kvp.Value);

                    trackerBox.AddChild(trackerEntry);
                    trackerBox.AddChild(new HSeparator());

                    // Keys come from the manager's dictionary, so `Add` sees each id once per
                    // rebuild.
                    _trackerEntries.Add(kvp.Key, trackerDisplay);
                }
            }
        }

    }

    private void _on_trackerRefresh_button_pressed()
    {
        refreshTrackerList();
    }

    private void _on_tracker_clear_btn_pressed()
    {
        // Drops the manager's tags as well as the rows, so the trackers stay gone until new data
        // arrives or a refresh happens.
        MQTT_TrackerManager.clearTags();
        clearTrackerList();
    }

    private void _on_tracker_settings_button_pressed()
    {
        MQTT_TrackerSettingsPanel.Visible = !MQTT_TrackerSettingsPanel.Visible;

    }

    private void _on_x_axis_option_btn_item_selected(int selection)
    {
        // The dropdown item index is cast straight to an axis value, so the items must follow the
        // enum order.
        MQTT_TrackerManager.XAxis = (AxisEnum.Axis)selection;
        SaveCalibrationOptions();
    }

    private void _on_y_axis_option_btn_item_selected(int selection)
    {
        MQTT_TrackerManager.YAxis = (AxisEnum.Axis)selection;
        SaveCalibrationOptions();
    }

    private void _on_z_axis_option_btn_item_selected(int selection)
    {
        MQTT_TrackerManager.ZAxis = (AxisEnum.Axis)selection;
		SaveCalibrationOptions();
    }

    private void _on_x_scale_box_value_changed(float newValue) {
        // Only one component changes; the whole calibration, read from the widgets, is then saved.
        MQTT_TrackerManager.DataScale.X = newValue;
		SaveCalibrationOptions();
    }
    private void _on_y_scale_box_value_changed(float newValue)
    {
        MQTT_TrackerManager.DataScale.Y = newValue;
		SaveCalibrationOptions();
    }
    private void _on_z_scale_box_value_changed(float newValue)
    {
        MQTT_TrackerManager.DataScale.Z = newValue;
		SaveCalibrationOptions();
    }

    private void _on_threed_view_button_pressed()
    {
		// Hides the 2D side chooser and activates the 3D camera. `WriteToSaveData` is skipped
		// during `_Ready` so restoring doesn't overwrite saved data, and all view groups are
		// shown.
		GetNode<HBoxContainer>("%2DViewChanger").Visible = false;
		_3dCamera.setActive();

        if (!init)
        {
            _3dCamera.WriteToSaveData();
        }

        _switchVisiblity(true);
	}

    private void _on_twod_view_button_pressed()
    {
		// Shows the side chooser and activates the camera for the shown axis, writing it to save
		// data only after `init`. Only that axis's group stays visible.
		GetNode<HBoxContainer>("%2DViewChanger").Visible = true;
        PlayerSideView playerSideView;
        if (_player2DViews.TryGetValue(_selected2DViewAxis, out playerSideView))
        {
			playerSideView.setActive();

            if (!init)
            {
                playerSideView.WriteToSaveData();
            }
        }

        _UpdateLabel2DViewLabel();

		_switchVisiblity(false);
	}

    private void _on_change_2d_view_front_pressed()
    {
        // Each button passes its pair's Up value; `_switchSelectedAxis` works out whether to flip
        // direction or jump to the pair.
        _switchSelectedAxis(AxisEnum.Axis.XUp);
		
	}

	private void _on_change_2d_view_top_pressed()
	{
        _switchSelectedAxis(AxisEnum.Axis.YUp);
    }

    private void _on_change_2d_view_left_pressed()
    {
		_switchSelectedAxis(AxisEnum.Axis.ZUp);
	}

    /// <summary>
    /// Group index i follows `_hiddenGroupArray`. The group at the shown axis's index is always
    /// visible, and the others take `showAll`. For example, with YUp (2) shown and `showAll` false,
    /// only nodes in "Y+ViewHidden" stay visible. Every member of these groups must be a `Node3D`,
    /// or the foreach cast throws.
    /// </summary>
    private void _switchVisiblity(bool showAll)
    {
        int i = 0;
		foreach (string group in _hiddenGroupArray)
        {
            if (i == (int)_selected2DViewAxis)
            {
				foreach (Node3D model in GetTree().GetNodesInGroup(group))
				{
					model.Visible = true;
				}
			}
			else
            {
				foreach (Node3D model in GetTree().GetNodesInGroup(group))
				{
					model.Visible = showAll;
				}
			}

            i++;
		}
	}

    private void _UpdateLabel2DViewLabel()
    {
		// Each button first shows its pair's remembered direction; then the shown pair's button is
		// overwritten with the opposite side. For example, with XUp shown the front button reads
		// "Back" and the label reads "Aktuell: Front".
		GetNode<Button>("%Change2DViewFront").Text = _DisplayAxis[(int)_selectedXAxis];
		GetNode<Button>("%Change2DViewTop").Text = _DisplayAxis[(int)_selectedYAxis];
		GetNode<Button>("%Change2DViewLeft").Text = _DisplayAxis[(int)_selectedZAxis];

        Button Display2DAxis;
        if (_AxisToButtonArr.TryGetValue(_selected2DViewAxis, out Display2DAxis))
        {
			Display2DAxis.Text = _DisplayAxisSwitched[(int)_selected2DViewAxis];
		}

        string SelectedAxisDisplay = _DisplayAxis[(int)_selected2DViewAxis];
        GetNode<Label>("%CurrentViewDisplay").Text = "Aktuell: " + SelectedAxisDisplay;
	}

	private void _switchSelectedAxis(AxisEnum.Axis option)
    {
        // Updates the pressed pair's remembered direction through `AxisSwitch`, which also moves
        // `_selected2DViewAxis`, and stores it in the save data.
        switch (option)
        {
            case AxisEnum.Axis.XUp:
                _selectedXAxis = AxisSwitch(AxisEnum.Axis.XUp, AxisEnum.Axis.XDown);
                SaveManager.Instance.loadedSaveData.selectedXAxis = _selectedXAxis;
                break;
            case AxisEnum.Axis.YUp:
                _selectedYAxis = AxisSwitch(AxisEnum.Axis.YUp, AxisEnum.Axis.YDown);
                SaveManager.Instance.loadedSaveData.selectedYAxis = _selectedYAxis;
                break;
            case AxisEnum.Axis.ZUp:
                _selectedZAxis = AxisSwitch(AxisEnum.Axis.ZUp, AxisEnum.Axis.ZDown);
                SaveManager.Instance.loadedSaveData.selectedZAxis = _selectedZAxis;
                break;
        }

        PlayerSideView playerSideView;
        // Only activates the new camera; unlike the 2D view button, no `WriteToSaveData` happens
        // here.
        if (_player2DViews.TryGetValue(_selected2DViewAxis, out playerSideView))
        {
            playerSideView.setActive();
        }

        _UpdateLabel2DViewLabel();

        _switchVisiblity(false);

        // Persist the shown axis along with the pair direction set above.
        SaveManager.Instance.loadedSaveData.selected2DAxis = _selected2DViewAxis;
        SaveManager.Instance.SaveConfig();
     
    }

    /// <summary>
    /// Returns the direction the pair should remember and sets the shown axis as a side effect. If
    /// another pair is on screen, it jumps to this pair's remembered direction without flipping. If
    /// this pair is on screen, it flips. For example, with XUp shown and `_selectedYAxis` YDown,
    /// pressing Top shows YDown; pressing Top again finds option2 shown and switches to YUp.
    /// </summary>
    private AxisEnum.Axis AxisSwitch(AxisEnum.Axis option1, AxisEnum.Axis option2)
    {
		if (_selected2DViewAxis != option1 && _selected2DViewAxis != option2)
		{
            switch(option1)
            {
                case AxisEnum.Axis.XUp:
					_selected2DViewAxis = _selectedXAxis; 
                    break;
                case AxisEnum.Axis.XDown:
					_selected2DViewAxis = _selectedXAxis;
					break;
                case AxisEnum.Axis.YUp:
					_selected2DViewAxis = _selectedYAxis;
					break;
                case AxisEnum.Axis.YDown:
					_selected2DViewAxis = _selectedYAxis;
					break;
                case AxisEnum.Axis.ZUp:
					_selected2DViewAxis = _selectedZAxis;
					break;
                case AxisEnum.Axis.ZDown:
					_selected2DViewAxis = _selectedZAxis;
					break;

			}
			return _selected2DViewAxis;
		}
		else if (_selected2DViewAxis == option1)
        {
			_selected2DViewAxis = option2;
			return option2;
		}
		else
        {
			_selected2DViewAxis = option1;
			return option1;
		}
	}

    private void _on_x_offset_box_value_changed(float newValue)
    {
		// `Vector3` is a struct, so the returned copy is edited and passed back through
		// `setOffset`.
		Vector3 newOffset = MQTT_TrackerManager.getOffset();
        newOffset.X = newValue;
        MQTT_TrackerManager.setOffset(newOffset);
        SaveCalibrationOptions();
    }

	private void _on_y_offset_box_value_changed(float newValue)
	{
        Vector3 newOffset = MQTT_TrackerManager.getOffset();
        newOffset.Y = newValue;
        MQTT_TrackerManager.setOffset(newOffset);
        SaveCalibrationOptions();
    }

	private void _on_z_offset_box_value_changed(float newValue)
	{
        Vector3 newOffset = MQTT_TrackerManager.getOffset();
        newOffset.Z = newValue;
        MQTT_TrackerManager.setOffset(newOffset);
        SaveCalibrationOptions();
    }

    private void SaveCalibrationOptions()
    {
        // Skipped while `_Ready` restores values, so filling the boxes there can't trigger a save.
        if(init)
            return;

		// Every value is read from the widgets rather than from the single changed one, so the
		// saved calibration always mirrors the whole panel. Nothing is saved when the save data
		// has no calibration entry.
		calibrationData saveCalibrationData = SaveManager.Instance.loadedSaveData.calibrationData;
		if (saveCalibrationData != null)
		{
			saveCalibrationData.XAxis = (AxisEnum.Axis)GetNode<OptionButton>("%XAxisOptionBtn").Selected;
			MQTT_TrackerManager.XAxis = saveCalibrationData.XAxis;
			saveCalibrationData.YAxis = (AxisEnum.Axis)GetNode<OptionButton>("%YAxisOptionBtn").Selected;
			MQTT_TrackerManager.YAxis = saveCalibrationData.YAxis;
			saveCalibrationData.ZAxis = (AxisEnum.Axis)GetNode<OptionButton>("%ZAxisOptionBtn").Selected;

			saveCalibrationData.DataOffset = new Vector3Surrogate((float)GetNode<SpinBox>("%XOffsetBox").Value, (float)GetNode<SpinBox>("%YOffsetBox").Value, (float)GetNode<SpinBox>("%ZOffsetBox").Value);
			saveCalibrationData.DataScale = new Vector3Surrogate((float)GetNode<SpinBox>("%XScaleBox").Value, (float)GetNode<SpinBox>("%YScaleBox").Value, (float)GetNode<SpinBox>("%ZScaleBox").Value);

			SaveManager.Instance.SaveConfig();
		}
	}

	private void _on_lock_view_pressed()
	{
        // Flips the lock, applies it to all cameras, and swaps the icon.
        viewLocked = !viewLocked;

		_toggleView(viewLocked);
        _switchLockImage(viewLocked); 
    }

    /// <summary>
    /// Applies the same lock to the 3D camera and all six side cameras, then stores the state and
    /// saves the config.
    /// </summary>
    private void _toggleView(bool lockedStatus)
    {
		SaveManager.Instance.loadedSaveData.camLocked = lockedStatus;

		_3dCamera.setLocked(lockedStatus);
		_2dCameraXUp.setLocked(lockedStatus);
		_2dCameraXDown.setLocked(lockedStatus);
		_2dCameraYUp.setLocked(lockedStatus);
		_2dCameraYDown.setLocked(lockedStatus);
		_2dCameraZUp.setLocked(lockedStatus);
		_2dCameraZDown.setLocked(lockedStatus);

		SaveManager.Instance.SaveConfig();
	}

    private void _switchLockImage(bool lockedStatus)
    {
		// Shows the lock or unlock texture to match the state.
		if (lockedStatus)
		{
			GetNode<TextureRect>("%LockImage").Texture = _TexLock;
		}
		else
		{
			GetNode<TextureRect>("%LockImage").Texture = _TexUnlock;
		}
	}
}
