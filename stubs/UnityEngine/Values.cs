// Engine stand-in: values and services (Color, Vector2, Mathf, Time, Input, Screen, Display,
// Application, Debug, PlayerPrefs). Outputs with no device here print what they were asked.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    [Serializable]
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1, 1); } }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }

    [Serializable]
    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    [Serializable]
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 up { get { return new Vector2(0, 1); } }
        public static Vector2 operator *(Vector2 v, float d) { return new Vector2(v.x * d, v.y * d); }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static float last;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }

        internal static void NextFrame()
        {
            float now = realtimeSinceStartup;
            deltaTime = Math.Min(now - last, 1f / 3f);
            last = now;
            time += deltaTime;
        }
    }

    public enum KeyCode { None = 0, Escape = 27, UpArrow = 273, DownArrow = 274 }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static void Press(KeyCode key) { down.Add(key); }
        internal static void EndFrame() { down.Clear(); }
        /// <summary>
        /// True only in the frame the key was sent, exactly like GetKeyDown; Unity's GetKey stays
        /// true every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) { return down.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

        static string joystickNames = Environment.GetEnvironmentVariable("PLAYER_JOYSTICKS");

        /// <summary>The typed command `joysticks NAME,...` sets them; none for an empty list.</summary>
        internal static void SetJoystickNames(string names) { joystickNames = names; }

        /// <summary>From the PLAYER_JOYSTICKS setting (names separated by commas) at start; none by default.</summary>
        public static string[] GetJoystickNames()
        {
            return string.IsNullOrEmpty(joystickNames) ? new string[0] : joystickNames.Split(',');
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 800;
        /// <summary>
        /// Width and height change at once here; Unity applies a new resolution only after the
        /// current frame has finished.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            Console.WriteLine("Screen: resolution " + width + "x" + height + (fullscreen ? " fullscreen" : " windowed"));
        }
    }

    public class Display
    {
        /// <summary>
        /// Always one display in this stub; Unity lists each connected display.
        /// </summary>
        public static Display[] displays = { new Display() };
        public void Activate() { Console.WriteLine("Display: activated"); }
    }

    public static class Application
    {
        /// <summary>PLAYER_DATA_PATH moves it; the default is under the user's data folder.</summary>
        public static string persistentDataPath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("PLAYER_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Catalogue");
                Directory.CreateDirectory(path);
                return Path.GetFullPath(path);
            }
        }

        public static string streamingAssetsPath { get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); } }

        public static string version
        {
            get { return (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0)).ToString(3); }
        }

        public static void OpenURL(string url) { Console.WriteLine("OpenURL: " + url); }
        public static void Quit() { Player.RequestQuit(); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogException(Exception e)
        {
            var stack = (e.StackTrace ?? string.Empty).Split('\n').Take(3).Select(l => l.Trim());
            Console.WriteLine(e.GetType().Name + ": " + e.Message + " | " + string.Join(" | ", stack));
        }
    }

    /// <summary>Kept in PlayerPrefs.json under Application.persistentDataPath, written on each change.</summary>
    public static class PlayerPrefs
    {
        static string loadedFrom;
        static Dictionary<string, JsonElement> prefs;

        static Dictionary<string, JsonElement> Prefs
        {
            get
            {
                var path = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
                if (prefs == null || loadedFrom != path)
                {
                    loadedFrom = path;
                    try { prefs = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)); }
                    catch { prefs = new Dictionary<string, JsonElement>(); }
                }
                return prefs;
            }
        }

        static void Set(string key, object value)
        {
            Prefs[key] = JsonSerializer.SerializeToElement(value);
            Save();
        }

        static void Save() { File.WriteAllText(loadedFrom ?? Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"), JsonSerializer.Serialize(Prefs)); }
        public static bool HasKey(string key) { return Prefs.ContainsKey(key); }
        public static void DeleteKey(string key) { if (Prefs.Remove(key)) Save(); }
        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value); }
        public static int GetInt(string key, int defaultValue = 0) { return Prefs.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : defaultValue; }
        public static float GetFloat(string key, float defaultValue = 0f) { return Prefs.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? (float)v.GetDouble() : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { return Prefs.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue; }
    }
}
