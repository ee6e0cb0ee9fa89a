// Stand-in for the game engine: Application, Debug (console and logMessageReceived), LogType, RuntimePlatform.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static string persistentPath;

        public static event LogCallback logMessageReceived;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string unityVersion => "6000.0.0f1";
        /// <summary>
        /// The executable's base directory here, whereas Unity's dataPath points to the game's own
        /// data folder.
        /// </summary>
        public static string dataPath => AppContext.BaseDirectory;

        /// <summary>
        /// Only the three desktop players are ever reported, never an editor, mobile or web
        /// platform.
        /// </summary>
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>The run's data folder: $ENGINE_PERSISTENT_DATA_PATH, or a folder per process under the temp folder. Created on first use.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (persistentPath == null)
                {
                    string configured = Environment.GetEnvironmentVariable("ENGINE_PERSISTENT_DATA_PATH");
                    persistentPath = !string.IsNullOrEmpty(configured) ? Path.GetFullPath(configured)
                        : Path.Combine(Path.GetTempPath(), "SchoolMinecraft", "run-" + Environment.ProcessId);
                    Directory.CreateDirectory(persistentPath);
                }
                return persistentPath;
            }
        }

        /// <summary>Asks the host to end the run with this exit code after the current frame.</summary>
        public static void Quit(int exitCode = 0)
        {
            EngineHost.QuitRequested = true;
            EngineHost.ExitCode = exitCode;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var handlers = logMessageReceived;
            if (handlers == null) return;
            foreach (LogCallback handler in handlers.GetInvocationList())
            {
                try { handler(condition, stackTrace, type); }
                catch (Exception e) { Console.Error.WriteLine("Exception in logMessageReceived handler: " + e); }
            }
        }

        internal static void ResetState()
        {
            logMessageReceived = null;
            runInBackground = false;
            targetFrameRate = -1;
            Cursor.ResetState();
            Screen.ResetState();
        }
    }

    /// <summary>Writes to the console (errors to standard error) and raises Application.logMessageReceived.</summary>
    public static class Debug
    {
        /// <summary>
        /// Log and LogWarning pass an empty stack trace to logMessageReceived, where Unity by
        /// default passes the script's stack trace. The context argument is ignored.
        /// </summary>
        public static void Log(object message) => Write(message, LogType.Log, "");
        public static void Log(object message, Object context) => Write(message, LogType.Log, "");
        public static void LogFormat(string format, params object[] args) => Write(string.Format(format, args), LogType.Log, "");
        public static void LogWarning(object message) => Write(message, LogType.Warning, "");
        public static void LogWarning(object message, Object context) => Write(message, LogType.Warning, "");
        public static void LogError(object message) => Write(message, LogType.Error, Environment.StackTrace);
        public static void LogError(object message, Object context) => Write(message, LogType.Error, Environment.StackTrace);
        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            Write(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace ?? "");
        }

        static void Write(object message, LogType type, string stackTrace)
        {
            string text = message == null ? "Null" : message.ToString();
            if (type == LogType.Log) Console.Out.WriteLine(text);
            else Console.Error.WriteLine(type == LogType.Exception ? text + "\n" + stackTrace : type + ": " + text);
            Application.RaiseLog(text, stackTrace, type);
        }
    }
}
