// Stand-in for UnityEngine's Time, Application, Debug, PlayerPrefs, Resources, TextAsset and ScreenCapture:
// a fixed-step clock, paths under GAME_DATA_DIR, logging to standard output, prefs in a JSON file,
// resources registered by the game's start code, and a blank PNG for a screenshot.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using UnityEngine.Host;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime => Engine.Dt;
        public static float time => (float)Engine.time;
        /// <summary>
        /// Unity's unscaledTime and realtimeSinceStartup ignore Time.timeScale and follow real
        /// time; in this stub they, like time, all return the engine's game clock.
        /// </summary>
        public static float unscaledTime => (float)Engine.time;
        public static int frameCount => Engine.frame;
        public static float realtimeSinceStartup => (float)Engine.time;
        public static double realtimeSinceStartupAsDouble => Engine.time;
    }

    /// <summary>
    /// Only three of Unity's platform values are defined in this stub, and platform below always
    /// gives LinuxPlayer.
    /// </summary>
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, LinuxPlayer = 13 }

    public static class Application
    {
        static string Root => Environment.GetEnvironmentVariable("GAME_DATA_DIR") is { Length: > 0 } d
            ? d : Path.Combine(Directory.GetCurrentDirectory(), "gamedata");

        public static void Quit() => Engine.quit = true;
        public static bool isBatchMode => Engine.BatchModeOverride ?? Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
        /// <summary>
        /// Fixed values in this stub; in Unity isEditor is true when running in the editor, and
        /// version comes from the project's player settings.
        /// </summary>
        public static bool isEditor => false;
        public static string version => "1.0";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string persistentDataPath => Directory.CreateDirectory(Path.Combine(Root, "persistent")).FullName;
        public static string dataPath => Directory.CreateDirectory(Path.Combine(Root, "data")).FullName;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message ?? "Null");
        /// <summary>
        /// Writes to standard output exactly as Log does, with no warning level, unlike Unity,
        /// which tags the entry as a warning.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine(message ?? "Null");
        /// <summary>Type, message and the game's frames (the engine's reflection frames cut off).</summary>
        public static void LogException(Exception exception)
        {
            string trace = exception.StackTrace ?? "";
            int cut = trace.IndexOf("   at InvokeStub_", StringComparison.Ordinal);
            if (cut < 0) cut = trace.IndexOf("   at System.Reflection.", StringComparison.Ordinal);
            Console.WriteLine(exception.GetType().Name + ": " + exception.Message + "\n" + (cut > 0 ? trace[..cut] : trace + "\n"));
        }
    }

    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> Ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> Floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
        }

        static Store store;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Store S => store ??= File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) : new Store();

        internal static void Reload() => store = null;

        public static int GetInt(string key, int defaultValue = 0) => S.Ints.TryGetValue(key, out int v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => S.Floats.TryGetValue(key, out float v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => S.Strings.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetInt(string key, int value) { Clear(key); S.Ints[key] = value; }
        public static void SetFloat(string key, float value) { Clear(key); S.Floats[key] = value; }
        public static void SetString(string key, string value) { Clear(key); S.Strings[key] = value; }

        public static void DeleteKey(string key) => Clear(key);

        static void Clear(string key) { S.Ints.Remove(key); S.Floats.Remove(key); S.Strings.Remove(key); }

        /// <summary>Writes the prefs file (nothing when no pref was touched since the last load).</summary>
        public static void Save()
        {
            if (store != null) File.WriteAllText(FilePath, JsonSerializer.Serialize(store));
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public static class Resources
    {
        /// <summary>A registered resource (a prefab may be asked for by one of its component types), or a
        /// TextAsset from a file under Resources/ next to the player; otherwise null.</summary>
        public static T Load<T>(string path) where T : Object
        {
            foreach (var (p, obj) in Engine.resources)
                if (p == path && Match<T>(obj) is T t) return t;
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
            if (typeof(T).IsAssignableFrom(typeof(TextAsset)) && Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir, Path.GetFileName(path) + ".*"))
                    return new TextAsset(File.ReadAllText(f)) { name = Path.GetFileName(path) } as T;
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var all = new List<T>();
            string prefix = path.TrimEnd('/') + "/";
            foreach (var (p, obj) in Engine.resources)
                if ((p == path || p.StartsWith(prefix, StringComparison.Ordinal)) && Match<T>(obj) is T t) all.Add(t);
            return all.ToArray();
        }

        /// <summary>Every live object of the type: scene objects (inactive too) and registered resources.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var all = new List<T>(Engine.Find<T>(true, true));
            foreach (var (_, obj) in Engine.resources)
                if (obj is T t && obj is not GameObject && obj is not Component && obj && !all.Contains(t)) all.Add(t);
            return all.ToArray();
        }

        static Object Match<T>(Object obj) => obj is T ? obj : obj is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)) ? go.GetComponent(typeof(T)) : null;
    }

    public static class ScreenCapture
    {
        /// <summary>Writes an opaque black PNG of the 1920x1080 screen (nothing is rendered).</summary>
        public static void CaptureScreenshot(string filename)
        {
            const int w = 1920, h = 1080;
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal)) zs.Write(new byte[(w * 3 + 1) * h]);
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, w);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), h);
            header[8] = 8; header[9] = 2;
            using var f = File.Create(filename);
            f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(f, "IHDR", header);
            Chunk(f, "IDAT", z.ToArray());
            Chunk(f, "IEND", Array.Empty<byte>());
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var buf = new byte[data.Length + 12];
            BinaryPrimitives.WriteInt32BigEndian(buf, data.Length);
            for (int i = 0; i < 4; i++) buf[4 + i] = (byte)type[i];
            data.CopyTo(buf, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < buf.Length - 4; i++)
            {
                crc ^= buf[i];
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
            }
            BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(buf.Length - 4), ~crc);
            s.Write(buf);
        }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; } = RuntimeInitializeLoadType.AfterSceneLoad;
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    /// <summary>AddComponent adds the required component first when the object lacks it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Only the one-type constructor exists in this stub; Unity's attribute can also name two
        /// or three required types.
        /// </summary>
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
