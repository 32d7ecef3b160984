// Stand-in for BepInEx: the plugin attribute, BaseUnityPlugin with its logger, and Paths rooted at a
// game folder that the host chooses.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and Version are dropped in this stub; BepInEx keeps both as properties of the
        /// attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            // A class without the attribute gets a source named after its type here, where
            // BepInEx's constructor throws instead.
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ManagedPath { get; private set; }

        /// <summary>Stand-in only: roots the paths at a game folder, as BepInEx does from the game's executable.</summary>
        public static void SetGameRoot(string gameRootPath, string processName)
        {
            GameRootPath = gameRootPath;
            BepInExRootPath = Path.Combine(gameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ManagedPath = Path.Combine(gameRootPath, processName + "_Data", "Managed");
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to Logger in this stub; BepInEx instead raises LogEvent for its
        /// registered listeners.
        /// </summary>
        private void Log(string level, object data) => Logger.Write($"[{level,-7}:{SourceName,10}] {data}");
    }

    /// <summary>Where every source's lines go: the console, and a list the host can read.</summary>
    public static class Logger
    {
        private static readonly object gate = new object();

        public static readonly System.Collections.Generic.List<string> Lines = new System.Collections.Generic.List<string>();

        static Logger()
        {
            Engine.Resetting += () =>
            {
                lock (gate)
                    Lines.Clear();
            };
        }

        internal static void Write(string line)
        {
            lock (gate)
                Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
