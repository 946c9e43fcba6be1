// Plain stand-in for the Godot engine: input, printing, time and user:// files.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Godot
{
    public class InputEvent : Resource { }

    public class InputEventMouseMotion : InputEvent
    {
        public Vector2 Relative { get; set; }
    }

    public enum MouseButton { None, Left, Right, Middle, WheelUp, WheelDown }

    public class InputEventMouseButton : InputEvent
    {
        public MouseButton ButtonIndex { get; set; }
        public bool Pressed { get; set; }
    }

    public class InputEventScreenTouch : InputEvent
    {
        public int Index { get; set; }
        public Vector2 Position { get; set; }
        public bool Pressed { get; set; }
    }

    public class InputEventScreenDrag : InputEvent
    {
        public int Index { get; set; }
        public Vector2 Position { get; set; }
        public Vector2 Relative { get; set; }
    }

    /// <summary>Action states; "just" pressed or released holds for the frame after the change.</summary>
    public static class Input
    {
        public enum MouseModeEnum { Visible, Hidden, Captured, Confined, ConfinedHidden }

        private static readonly HashSet<string> Pressed = new(), JustPressed = new(), JustReleased = new();
        /// <summary>
        /// Events only reach _Input; unlike Godot, a parsed event never updates the state of an
        /// InputMap action it matches.
        /// </summary>
        private static readonly List<InputEvent> Events = new();

        public static MouseModeEnum MouseMode { get; set; }

        public static bool IsActionPressed(string action) => Pressed.Contains(action);
        public static bool IsActionJustPressed(string action) => JustPressed.Contains(action);
        public static bool IsActionJustReleased(string action) => JustReleased.Contains(action);

        public static void ActionPress(string action)
        {
            if (Pressed.Add(action))
                JustPressed.Add(action);
        }

        public static void ActionRelease(string action)
        {
            if (Pressed.Remove(action))
                JustReleased.Add(action);
        }

        /// <summary>Queues the event for the next frame's _Input calls.</summary>
        public static void ParseInputEvent(InputEvent @event) => Events.Add(@event);

        internal static InputEvent[] TakeEvents()
        {
            InputEvent[] events = Events.ToArray();
            Events.Clear();
            return events;
        }

        internal static void EndFrame()
        {
            JustPressed.Clear();
            JustReleased.Clear();
        }

        internal static void Reset()
        {
            Pressed.Clear();
            Events.Clear();
            EndFrame();
            MouseMode = MouseModeEnum.Visible;
        }
    }

    public static class GD
    {
        public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
        public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what));
        public static void PushError(params object[] what) => Console.Error.WriteLine("ERROR: " + string.Concat(what));
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
    }

    /// <summary>
    /// Same names as Godot's Error enum, other numbers: Godot has FileNotFound 7, FileNoPermission
    /// 10 and FileCantOpen 12, so compare by name, not as ints.
    /// </summary>
    public enum Error { Ok, Failed, FileNotFound, FileNoPermission, FileCantOpen }

    public static class ProjectSettings
    {
        /// <summary>Where user:// points: Godot's per-project place unless set.</summary>
        public static string UserDataDir { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "godot", "app_userdata", "EmbeddedHardwareRobotics");

        public static string GlobalizePath(string path)
        {
            if (!path.StartsWith("user://"))
                return path;
            Directory.CreateDirectory(UserDataDir);
            return Path.Combine(UserDataDir, path["user://".Length..]);
        }
    }

    public class FileAccess : GodotObject
    {
        public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

        private static Error _openError;
        private readonly string _path;

        private FileAccess(string path) => _path = path;

        /// <summary>Returns null on failure; GetOpenError tells why. Write mode empties the file.</summary>
        public static FileAccess Open(string path, ModeFlags flags)
        {
            string file = ProjectSettings.GlobalizePath(path);
            try
            {
                using (new FileStream(file, (flags & ModeFlags.Write) != 0 && flags != ModeFlags.ReadWrite ? FileMode.Create : FileMode.Open))
                    _openError = Error.Ok;
                return new FileAccess(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _openError = e is FileNotFoundException or DirectoryNotFoundException ? Error.FileNotFound
                    : e is UnauthorizedAccessException ? Error.FileNoPermission : Error.FileCantOpen;
                return null;
            }
        }

        public static Error GetOpenError() => _openError;
        public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

        /// <summary>
        /// Appends to the file's end in every mode with no open handle kept; Godot writes at the
        /// cursor, and a write to a file opened for reading fails there.
        /// </summary>
        public void StoreString(string value) => File.AppendAllText(_path, value);
        public string GetAsText() => File.ReadAllText(_path);
    }
}
