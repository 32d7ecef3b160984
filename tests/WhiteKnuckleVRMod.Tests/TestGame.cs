using System;
using System.IO;
using System.Linq;
using BepInEx;
using Host;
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

        public TestGame()
        {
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
