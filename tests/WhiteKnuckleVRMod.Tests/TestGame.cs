using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Host;
using UnityEngine;
using WhiteKnuckleVRMod;

namespace WhiteKnuckleVRMod.Tests
{
    /// <summary>
    /// A fresh game folder and engine, started as the example host starts the game: the plugin
    /// component is added to BepInEx's manager object, so Awake runs as it would in the game.
    /// </summary>
    internal sealed class TestGame : IDisposable
    {
        public readonly GameHost Host;
        public readonly string Root;

        /// <summary>
        /// The plugin's static fields as a new process has them. The tests share one process, so
        /// each game puts them back; the Harmony patches stay, as they are applied once.
        /// </summary>
        private static Dictionary<FieldInfo, object> initialStatics;

        public TestGame()
        {
            IEnumerable<FieldInfo> statics = typeof(VRRenderingPipeline).Assembly.GetTypes()
                .Where(type => !type.ContainsGenericParameters)
                .SelectMany(type => type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(field => !field.IsLiteral && !field.IsInitOnly && field.FieldType != typeof(Harmony));
            initialStatics ??= statics.ToDictionary(field => field, field => field.GetValue(null));
            foreach (KeyValuePair<FieldInfo, object> field in initialStatics)
            {
                field.Key.SetValue(null, field.Value);
            }
            Root = Path.Combine(Path.GetTempPath(), "wkvr-test-" + Guid.NewGuid().ToString("N"));
            Host = GameHost.Create(Root, AppContext.BaseDirectory);
        }

        public string DataFolder => Path.Combine(Root, GameHost.ProcessName + "_Data");

        public string ConfigFile(string name) => Path.Combine(Paths.ConfigPath, name);

        public void WriteConfig(string name, string text) => File.WriteAllText(ConfigFile(name), text);

        public void Start(bool connectXR = true)
        {
            if (connectXR)
            {
                Host.ConnectXR();
            }
            Host.LoadPlugin(typeof(VRRenderingPipeline));
        }

        /// <summary>Starts the plugin, lets the XR start coroutine finish and loads the level.</summary>
        public void StartInLevel()
        {
            Start();
            Host.Run(0.1f);
            Host.LoadScene("Game-Main");
        }

        /// <summary>A new game started in the level, a couple of frames in.</summary>
        public static TestGame InLevel()
        {
            var game = new TestGame();
            game.StartInLevel();
            game.Frames(2);
            return game;
        }

        /// <summary>Runs whole frames at 90 Hz.</summary>
        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.Step(1f / 90f);
            }
        }

        public void Seconds(float seconds) => Frames(Mathf.RoundToInt(seconds * 90f));

        public bool Logged(string fragment) => BepInEx.Logging.Logger.Lines.Any(line => line.Contains(fragment));

        public int CountLogged(string fragment) => BepInEx.Logging.Logger.Lines.Count(line => line.Contains(fragment));

        public void Dispose()
        {
            Host.Quit();
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
