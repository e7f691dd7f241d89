// A stand-in for the Unity engine: components, the application, logging, time, screen and input,
// as the launcher's scripts call them. StandInPlayer runs the loop.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, LinuxPlayer, LinuxEditor }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public enum KeyCode { None, Return, LeftAlt, RightAlt }

    public class MonoBehaviour
    {
        public void StartCoroutine(IEnumerator routine)
        {
            StandInPlayer.StartRoutine(routine);
        }

        public static implicit operator bool(MonoBehaviour component)
        {
            // In this stub this is true for any non-null reference; in Unity it is also false once
            // the component has been destroyed.
            return (object)component != null;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static RuntimePlatform platform = ReadPlatform();
        public static bool isEditor;
        public static bool isWebPlayer;
        public static bool runInBackground;

        static RuntimePlatform ReadPlatform()
        {
            RuntimePlatform named;
            // Taken from the UNITY_PLATFORM environment variable, or LinuxPlayer if that is unset
            // or names no member, while Unity reports the platform the player really runs on.
            return Enum.TryParse(Environment.GetEnvironmentVariable("UNITY_PLATFORM"), out named) ? named : RuntimePlatform.LinuxPlayer;
        }

        public static string persistentDataPath
        {
            get
            {
                string path = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".config/unity3d/Launcher");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static void Quit()
        {
            StandInPlayer.QuitRequested = true;
        }

        public static void OpenURL(string url)
        {
            // Prints the URL to standard output instead of opening it in a browser as Unity does.
            Console.Out.Write("Opening URL: " + url + "\n");
            Console.Out.Flush();
        }

        internal static void Received(string condition, string stackTrace, LogType type)
        {
            LogCallback handlers = logMessageReceived;
            if (handlers != null && Thread.CurrentThread == StandInPlayer.MainThread) handlers(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Write(LogType.Log, message.ToString(), string.Empty);
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message.ToString(), string.Empty);
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, message.ToString(), string.Empty);
        }

        internal static void Write(LogType type, string message, string stackTrace)
        {
            Console.Error.WriteLine(type + ": " + message);
            Application.Received(message, stackTrace, type);
        }
    }

    public static class Time
    {
        static readonly Stopwatch sinceStart = Stopwatch.StartNew();

        public static float realtimeSinceStartup
        {
            get { return (float)sinceStart.Elapsed.TotalSeconds; }
        }
    }

    public static class Screen
    {
        public static int width = 800;
        public static int height = 600;
        public static bool fullScreen;
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key)
        {
            return key != KeyCode.None && StandInPlayer.Key == key;
        }
    }

    public class Event
    {
        public static readonly Event current = new Event();

        public bool isKey;
        public KeyCode keyCode;
    }
}
