/*
 * Defines the settings tree that is written to and read from JSON. SaveData holds the camera
 * presets, view flags, chosen axes, MQTT connection settings and calibration values. CreateDefault
 * builds a starting tree of seven cameras, and Validate repairs a loaded one. Vector3Surrogate
 * mirrors Godot's Vector3 as three plain float properties and converts implicitly in both
 * directions, so the other classes can store vectors in a form the serializer can handle.
 */
using Godot;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Sockets;
using static MQTTnet.Samples.Client.mqttTracker;
using System.Collections.Generic;
using System.Linq;

public class SaveData
{
    /// <summary>
    /// GetCamData calls Find on this list without a null check, while ValidateCams tolerates null
    /// or empty.
    /// </summary>
    public List<CamData> AllCams { get; set; } = new();

    public bool is3DCam { get; set; } = false;
    public bool camLocked { get; set; } = true;

    public AxisEnum.Axis selected2DAxis { get; set; } = AxisEnum.Axis.YUp;
    public AxisEnum.Axis selectedXAxis { get; set; } = AxisEnum.Axis.XUp;
    public AxisEnum.Axis selectedYAxis { get; set; } = AxisEnum.Axis.YUp;
    public AxisEnum.Axis selectedZAxis { get; set; } = AxisEnum.Axis.ZUp;

    public MQTTData mqttSetting { get; set; }
    public calibrationData calibrationData { get; set; }

    public void Validate()
    {
        ValidateCams();
    }

    private void ValidateCams()
    {
        // The guard also keeps the AllCams[0] access below in range, so an empty list is left with
        // no active camera.
        if (AllCams == null || AllCams.Count == 0)
            return;

        // clamp all cam sizes to a safe minimum
        foreach (var cam in AllCams)
            if (cam.Size <= 0.0f)
                cam.Size = 5f;

        // validate active
        var activeCams = AllCams.Where(c => c.Active).ToList();
        // Where keeps list order, so the earliest active camera wins; if cameras at indexes 2 and
        // 5 are both active, index 2 stays active and index 5 is cleared.
        if (activeCams.Count > 1)
        {
            GD.PrintErr($"Multiple active cams found ({activeCams.Count}), keeping first: {activeCams[0].CamName}");
            for (int i = 1; i < activeCams.Count; i++) activeCams[i].Active = false;
        }
        else if (activeCams.Count == 0)
        {
            GD.PrintErr($"No active cam found, defaulting to first.");
            // After this branch, or the one above, a non-empty list has exactly one active camera.
            AllCams[0].Active = true;
        }
    }

    /// <summary>
    /// Y-Cam is the only camera set active here. Every other camera keeps its default zero
    /// Rotation, and 3DCam keeps the default Size of 1. The offset is zero and the scale is one on
    /// each axis.
    /// </summary>
    public static SaveData CreateDefault()
    {
        return new SaveData
        {
            AllCams = new List<CamData>()
            {
                new CamData { CamName = "3DCam", Position = new Vector3Surrogate(0, 2, 0), Rotation = new Vector3Surrogate(0, 0, 0), Active = false },
                new CamData { CamName = "X+Cam", Position = new Vector3Surrogate(-20, 0, 0), Size = 15.0f, Active = false },
                new CamData { CamName = "X-Cam", Position = new Vector3Surrogate(20, 0, 0), Size = 15.0f, Active = false },
                new CamData { CamName = "Y+Cam", Position = new Vector3Surrogate(0, -20, 0), Size = 15.0f, Active = false },
                new CamData { CamName = "Y-Cam", Position = new Vector3Surrogate(0, 20, 0), Size = 15.0f, Active = true },
                new CamData { CamName = "Z+Cam", Position = new Vector3Surrogate(0, 0, -20), Size = 15.0f, Active = false },
                new CamData { CamName = "Z-Cam", Position = new Vector3Surrogate(0, 0, 20), Size = 15.0f, Active = false }
            },
            mqttSetting = new MQTTData
            {
                mqttBroker = "",
                subscribeTopic = "",
                protocolType = MqttProtocol.Tcp,
                serverPort = 1883
            },
            calibrationData = new calibrationData
            {
                XAxis = AxisEnum.Axis.XUp,
                YAxis = AxisEnum.Axis.YUp,
                ZAxis = AxisEnum.Axis.ZUp,
                DataOffset = new Vector3Surrogate(0, 0, 0),
                DataScale = new Vector3Surrogate(1, 1, 1)
            }
        };
    }

    /// <summary>
    /// Returns the first camera whose name matches exactly, with case counted, or null when none
    /// matches.
    /// </summary>
    public CamData? GetCamData(string camName)
    {
        return AllCams.Find(cam => cam.CamName == camName);
    }
}

public class CamData
{
    public string CamName { get; set; } = "";
    public Vector3Surrogate Position { get; set; } = new();
    public Vector3Surrogate Rotation { get; set; } = new();
    /// <summary>
    /// ValidateCams replaces any value at or below zero with 5.
    /// </summary>
    public float Size { get; set; } = 1.0f;

    public bool Active { get; set; } = false;
}

public class MQTTData
{
    public string mqttBroker { get; set; }
    public string subscribeTopic { get; set; }
    public MqttProtocol protocolType {get; set;}
    public int serverPort { get; set; }

    /// <summary>
    /// This has a public getter and setter, so it is serialized along with the connection settings.
    /// </summary>
    public bool isConnected { get; set; }
}

public class calibrationData
{
    public AxisEnum.Axis XAxis { get; set; }
    public AxisEnum.Axis YAxis { get; set; }
    public AxisEnum.Axis ZAxis { get; set; }
    
    /// <summary>
    /// DataOffset and DataScale have no initializers and stay null unless they are assigned, as
    /// CreateDefault does.
    /// </summary>
    public Vector3Surrogate DataOffset { get; set; }
    public Vector3Surrogate DataScale { get; set; }
}

public class Vector3Surrogate
{
    // <-- this is what System.Text.Json can actually talk to
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }

    public Vector3Surrogate() { }  // parameterless ctor required

    public Vector3Surrogate(float x, float y, float z)
    {
        X = x; Y = y; Z = z;
    }

    // "to Vector3 / from Vector3" — bumper lanes that let the
    // rest of your code keep treating these as real Godot Vector3s
    public static implicit operator Vector3Surrogate(Vector3 v) => new(v.X, v.Y, v.Z);
    public static implicit operator Vector3(Vector3Surrogate s) => new(s.X, s.Y, s.Z);
}
