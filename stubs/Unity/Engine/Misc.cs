// Stand-in for UnityEngine (engine core): Debug, Application, Screen, Input, Camera, renderers, PlayerPrefs, QualitySettings, AsyncOperation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Exception] " + exception);
    }

    public static class Application
    {
        /// <summary>
        /// This is always "1.0.0" here, unlike Unity, which reports the version set in the player
        /// settings.
        /// </summary>
        public static string version => "1.0.0";
        public static bool isEditor => false;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// This only prints the URL to the console, whereas Unity opens it.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    // A portrait phone.
    public static class Screen
    {
        public static Rect safeArea => new Rect(0, 0, 1080, 1920);
    }

    public static class Input
    {
        public static Vector3 mousePosition { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class Camera : Behaviour
    {
        // The active camera tagged MainCamera.
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.gameObject.tag == "MainCamera");
        /// <summary>
        /// The point is returned unchanged here, whereas Unity maps screen coordinates to the world
        /// through the camera's projection.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 position) => position;
    }

    // Kept in a JSON file (PLAYERPREFS_PATH, default PlayerPrefs.json in the working folder).
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values = new Dictionary<string, object>();
        static string FilePath => Environment.GetEnvironmentVariable("PLAYERPREFS_PATH") is string p && p != "" ? p : "PlayerPrefs.json";

        internal static void Load()
        {
            values = File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, object>()
                : new Dictionary<string, object>();
        }

        public static bool HasKey(string key) => values.ContainsKey(key);
        public static void SetString(string key, string value) => values[key] = value;
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => values[key] = (long)value;
        public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out var v) && v is long l ? (int)l : defaultValue;
        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(values, Formatting.Indented));
    }

    // Awaitable; done in the frame loop.
    public class AsyncOperation
    {
        readonly Task task;
        internal AsyncOperation(Task task) { this.task = task; }
        public bool isDone => task.IsCompleted;
        public TaskAwaiter GetAwaiter() => task.GetAwaiter();
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public string name => data?.name;
        public GameObject[] GetRootGameObjects() => data?.roots.Where(g => g != null).ToArray() ?? new GameObject[0];
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene(SceneData.Active);
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace UnityEngine.Profiling
{
    // Present so the namespace exists; nothing in it is called.
    public static class Profiler { }
}
