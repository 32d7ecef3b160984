// The host's part, as the game with BepInEx plays it: a game folder, the plugin manager object,
// scene loads, the engine's frame loop with the XR runtime present, and the quit.
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.XR;

namespace Host
{
    public class GameHost
    {
        public const string ProcessName = "White Knuckle";

        /// <summary>A fresh BepInEx install writes the manager object as visible.</summary>
        private const string DefaultBepInExConfig =
            "[Chainloader]\n\n## If enabled, hides BepInEx Manager GameObject from Unity.\n# Default value: false\nHideManagerGameObject = false\n";

        public string GameRoot { get; }

        private GameHost(string gameRoot)
        {
            GameRoot = gameRoot;
        }

        /// <summary>
        /// Starts a new process's worth of engine state rooted at a fresh game folder, with the
        /// plugin release (the plugin and its redistributables) dropped into BepInEx/plugins.
        /// </summary>
        public static GameHost Create(string gameRoot, string releaseFolder)
        {
            Engine.Reset();
            Directory.CreateDirectory(Path.Combine(gameRoot, "BepInEx", "config"));
            Directory.CreateDirectory(Path.Combine(gameRoot, "BepInEx", "plugins"));
            Directory.CreateDirectory(Path.Combine(gameRoot, ProcessName + "_Data", "Managed"));
            Paths.SetGameRoot(gameRoot, ProcessName);
            string config = Path.Combine(Paths.ConfigPath, "BepInEx.cfg");
            if (!File.Exists(config))
            {
                File.WriteAllText(config, DefaultBepInExConfig);
            }
            CopyRelease(releaseFolder, Paths.PluginPath);
            GameScenes.ConfigureInput();
            GameScenes.Register();
            return new GameHost(gameRoot);
        }

        /// <summary>The plugin, its XR assemblies under Managed/ and its native plugins under x86_64/.</summary>
        private static void CopyRelease(string source, string destination)
        {
            foreach (string pattern in new[] { "WhiteKnuckleVRMod.dll", "Managed/*.dll", "x86_64/*.dll" })
            {
                string folder = Path.Combine(source, Path.GetDirectoryName(pattern));
                foreach (string file in Directory.GetFiles(folder, Path.GetFileName(pattern)))
                {
                    string target = Path.Combine(destination, Path.GetRelativePath(source, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
            }
        }

        /// <summary>The headset and both controllers, tracked at rest in front of a standing player.</summary>
        public XRDeviceState Head { get; private set; }
        public XRDeviceState LeftHand { get; private set; }
        public XRDeviceState RightHand { get; private set; }

        public void ConnectXR()
        {
            Head = InputDevices.Connect(XRNode.Head);
            Head.Set(CommonUsages.devicePosition, new Vector3(0f, 1.7f, 0f));
            Head.Set(CommonUsages.deviceRotation, Quaternion.identity);
            LeftHand = ConnectHand(XRNode.LeftHand, new Vector3(-0.2f, 1.2f, 0.3f));
            RightHand = ConnectHand(XRNode.RightHand, new Vector3(0.2f, 1.2f, 0.3f));
        }

        private static XRDeviceState ConnectHand(XRNode node, Vector3 position)
        {
            XRDeviceState hand = InputDevices.Connect(node);
            hand.Set(CommonUsages.devicePosition, position);
            hand.Set(CommonUsages.deviceRotation, Quaternion.identity);
            hand.Set(CommonUsages.grip, 0f);
            hand.Set(CommonUsages.trigger, 0f);
            hand.Set(CommonUsages.primary2DAxis, Vector2.zero);
            return hand;
        }

        /// <summary>BepInEx's chainloader: a manager object carrying the plugin component.</summary>
        public BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return (BaseUnityPlugin)manager.AddComponent(pluginType);
        }

        public void LoadScene(string name) => SceneManager.LoadScene(name);

        public void Run(float seconds) => Engine.Run(seconds);

        public void Quit() => Engine.Quit();
    }
}
