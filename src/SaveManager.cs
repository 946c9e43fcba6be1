using Godot;
using System.Text.Json;

public partial class SaveManager : Node
{
    public SaveData loadedSaveData = new SaveData();

    const string SavePath = "user://config.json";

    public static SaveManager Instance { get; private set; }

    public override void _Ready()
    {
        Instance = this;
        // The defaults come first, so a missing, unreadable or unparsable file still leaves a full
        // config in memory.
        loadedSaveData = SaveData.CreateDefault();
        LoadConfig();
    }

    public void ResetConfig()
    {
        loadedSaveData = SaveData.CreateDefault();
        SaveConfig();
    }

    public void SaveConfig()
    {
        string jsonData = JsonSerializer.Serialize(loadedSaveData, new JsonSerializerOptions { WriteIndented = true });
        // Write mode creates the file, or truncates an existing one, before the string is stored.
        using var file = FileAccess.Open(SavePath, FileAccess.ModeFlags.Write);

        if (file == null)
        {
            GD.PrintErr("Failed to open save file: ", FileAccess.GetOpenError());
            return;
        }

        file.StoreString(jsonData);
        GD.Print("Game saved to: ", ProjectSettings.GlobalizePath(SavePath));
    }

    void LoadConfig()
    {
        if (!FileAccess.FileExists(SavePath))
        {
            GD.Print("No save file found.");
            return;
        }

        using var file = FileAccess.Open(SavePath, FileAccess.ModeFlags.Read);

        if (file == null)
        {
            GD.PrintErr("Failed to read save file: ", FileAccess.GetOpenError());
            return;
        }

        string jsonContent = file.GetAsText();

        try
        {
            // The serializer builds a fresh SaveData, so a property missing from the file keeps
            // its class initializer rather than its CreateDefault value; for example, mqttSetting
            // stays null.
            loadedSaveData = JsonSerializer.Deserialize<SaveData>(jsonContent);
            loadedSaveData.Validate();
        }
        catch (JsonException e)
        {
            // The earlier assignment never ran, so the defaults from _Ready remain.
            GD.PrintErr("Failed to parse save file: ", e.Message);
        }
    }
}
