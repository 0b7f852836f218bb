// Stand-in for the Unity engine (UnityEngine.CoreModule): Application, the log (Debug), scenes, input and the attributes the game's fields carry.
using System;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    /// <summary>The running player: versions and paths (set by the host) and the log events.</summary>
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceivedThreaded;

        public static string version { get; set; } = "1.0";

        public static string unityVersion { get; set; } = "2019.4.40f1";

        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "persistent");

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
    }

    /// <summary>The engine log: each call raises the Application log events and prints nothing.</summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            Application.RaiseLog(Text(message), "", LogType.Log);
        }

        public static void LogWarning(object message)
        {
            Application.RaiseLog(Text(message), "", LogType.Warning);
        }

        public static void LogError(object message)
        {
            Application.RaiseLog(Text(message), Environment.StackTrace, LogType.Error);
        }

        public static void LogException(Exception exception)
        {
            Application.RaiseLog(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }

        private static string Text(object message)
        {
            return message == null ? "Null" : message.ToString();
        }
    }

    /// <summary>The screen's size in pixels.</summary>
    public static class Screen
    {
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }

    /// <summary>Input: no device is attached, so nothing is ever pressed.</summary>
    public static class Input
    {
        public static bool GetMouseButton(int button)
        {
            return false;
        }
    }

    /// <summary>Stored preferences, kept for the session.</summary>
    public static class PlayerPrefs
    {
        private static readonly System.Collections.Generic.Dictionary<string, object> s_values =
            new System.Collections.Generic.Dictionary<string, object>();

        public static void SetInt(string key, int value)
        {
            lock (s_values)
            {
                s_values[key] = value;
            }
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (s_values)
            {
                return s_values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeReference : Attribute
    {
    }

    /// <summary>Limits a numeric field to [min, max] in the inspector.</summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min;
        public readonly float max;

        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    /// <summary>A loaded scene, known by name.</summary>
    public struct Scene
    {
        private readonly string m_name;

        internal Scene(string name)
        {
            m_name = name;
        }

        public string name => m_name;

        public bool IsValid()
        {
            return m_name != null;
        }
    }

    /// <summary>
    /// The active scene and the sceneLoaded event. LoadScene switches the active scene and raises
    /// sceneLoaded; it destroys no object.
    /// </summary>
    public static class SceneManager
    {
        private static Scene s_active = new Scene("");

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene()
        {
            return s_active;
        }

        public static void LoadScene(string sceneName)
        {
            LoadScene(sceneName, LoadSceneMode.Single);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var scene = new Scene(sceneName);
            if (mode == LoadSceneMode.Single)
            {
                s_active = scene;
            }
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
