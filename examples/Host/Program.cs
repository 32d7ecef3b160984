// The example start: lays out a fresh game folder, loads the plugin from BepInEx/plugins as
// BepInEx does, loads the level, runs a few seconds of frames with the XR runtime present, quits.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string gameRoot = args.Length > 0
                ? args[0]
                : Path.Combine(Path.GetTempPath(), "wkvr-game-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            GameHost host = GameHost.Create(gameRoot, Path.Combine(AppContext.BaseDirectory, "release"));
            Console.WriteLine("Game folder: " + gameRoot);

            host.ConnectXR();
            Assembly plugin = Assembly.LoadFrom(Path.Combine(Paths.PluginPath, "WhiteKnuckleVRMod.dll"));
            host.LoadPlugin(plugin.GetExportedTypes().First(type => typeof(BaseUnityPlugin).IsAssignableFrom(type)));
            // The game's intro plays while the XR runtime starts.
            host.Run(0.5f);
            host.LoadScene("Game-Main");
            host.Run(3f);
            host.Quit();
            return 0;
        }
    }
}
