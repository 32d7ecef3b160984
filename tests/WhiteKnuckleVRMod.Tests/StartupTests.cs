/*
 * Drives the plugin's startup through TestGame in a throwaway game folder, then checks what it
 * leaves behind: config files, staged XR files, log lines and the fake OpenXR loader's counters.
 * Each test builds a new TestGame, which restores the plugin's static fields and, on dispose,
 * quits the host and deletes the folder. Start connects XR and loads the plugin component.
 * Host.Run then gives the XR start coroutine time to finish. Several tests call Start twice on one
 * game to see what a second launch reads back from disk, and the last test runs the example host
 * as a separate dotnet process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using UnityEngine.XR;
using UnityEngine.XR.OpenXR;
using UnityEngine.XR.OpenXR.Features;
using Xunit;

namespace WhiteKnuckleVRMod.Tests
{
    public class StartupTests
    {
        /// <summary>
        /// Parses the file anew on each call, so the asserts see what is on disk now rather than
        /// what the plugin holds in memory.
        /// </summary>
        private static JsonElement ReadJson(TestGame game, string name) =>
            JsonDocument.Parse(File.ReadAllText(game.ConfigFile(name))).RootElement;

        [Fact]
        public void FirstStartWritesDefaultsAndLaterStartReadsFilesBackClamped()
        {
            using (var game = new TestGame())
            {
                // With no config files present, the first start must create all three files with
                // defaults.
                game.Start();
                Assert.True(ReadJson(game, "VRToggle.json").GetProperty("activateVR").GetBoolean());
                Assert.Equal("smooth", ReadJson(game, "WhiteKnuckleVRSettings.json").GetProperty("turnStyle").GetString());
                Assert.Equal(6f, ReadJson(game, "ModParameters.json").GetProperty("reachMultiplier").GetSingle());
                // The settings are split between files: the turn style belongs to the VR settings
                // file, not to ModParameters.
                Assert.False(ReadJson(game, "ModParameters.json").TryGetProperty("turnStyle", out _));

                // Below its 0.1 floor; the default, 1, would not show the clamp.
                game.WriteConfig("WhiteKnuckleVRSettings.json", "{ \"turnStyle\": \"snap\", \"renderScale\": 0.05 }");
                // A second start on the same folder reads the edited file back instead of writing
                // defaults over it.
                game.Start();
                Assert.Equal("snap", VRRenderingPipeline.Settings.turnStyle);
                Assert.Equal(0.1f, VRRenderingPipeline.Settings.renderScale);
                // The clamped value is also written back, so the file on disk matches the 0.1 held
                // in memory.
                Assert.Equal(0.1f, ReadJson(game, "WhiteKnuckleVRSettings.json").GetProperty("renderScale").GetSingle());
            }
        }

        [Fact]
        public void UnreadableSettingsFileIsLoggedAndKeepsDefaults()
        {
            using var game = new TestGame();
            // The JSON is cut off after a property name, so parsing fails even though
            // reachMultiplier 3 comes first.
            game.WriteConfig("ModParameters.json", "{ \"reachMultiplier\": 3, \"gripScheme\": ");
            game.Start();
            Assert.True(game.Logged("Failed to read"));
            // None of the partly readable file is applied: the default 6 stays rather than the 3.
            Assert.Equal(6f, VRRenderingPipeline.Settings.reachMultiplier);
            // The file is left for the user to mend, not saved over with defaults.
            Assert.Equal("{ \"reachMultiplier\": 3, \"gripScheme\": ", File.ReadAllText(game.ConfigFile("ModParameters.json")));
        }

        [Fact]
        public void LegacySettingsFileMigratesOnce()
        {
            using var game = new TestGame();
            // The legacy file mixes both kinds of setting, and migration splits them:
            // snapTurnAngle goes to the VR settings file and reachMultiplier to ModParameters.
            game.WriteConfig("WhiteKnuckleVRMod.settings.json", "{ \"snapTurnAngle\": 45, \"reachMultiplier\": 4 }");
            game.Start();
            Assert.Equal(45f, ReadJson(game, "WhiteKnuckleVRSettings.json").GetProperty("snapTurnAngle").GetSingle());
            Assert.Equal(4f, ReadJson(game, "ModParameters.json").GetProperty("reachMultiplier").GetSingle());

            // The new files now exist, so the legacy file is not read again.
            game.WriteConfig("WhiteKnuckleVRMod.settings.json", "{ \"snapTurnAngle\": 90 }");
            game.Start();
            Assert.Equal(45f, VRRenderingPipeline.Settings.snapTurnAngle);
            // Across two starts the migration is logged only once, which matches the 45 surviving
            // the legacy file's new 90.
            Assert.Equal(1, game.CountLogged("Migrated VR settings"));
        }

        [Fact]
        public void BepInExConfigIsRewrittenToHideTheManagerObject()
        {
            using var game = new TestGame();
            game.Start();
            // After the first start, the BepInEx config holds the setting as an exact whole line.
            Assert.Contains("HideManagerGameObject = true", File.ReadAllLines(game.ConfigFile("BepInEx.cfg")));

            // A config with the section header but without the key only produces a warning on the
            // next start.
            game.WriteConfig("BepInEx.cfg", "[Chainloader]\n");
            game.Start();
            Assert.True(game.Logged("HideManagerGameObject not present"));

            // With the config deleted, the start logs that it cannot check the setting and does
            // not create the file.
            File.Delete(game.ConfigFile("BepInEx.cfg"));
            game.Start();
            Assert.True(game.Logged("cannot verify HideManagerGameObject"));
            Assert.False(File.Exists(game.ConfigFile("BepInEx.cfg")));
        }

        [Fact]
        public void ActivateVRFalseStopsAfterLoadingSettings()
        {
            using var game = new TestGame();
            // With VR turned off, the start loads settings and stops before any XR work.
            game.WriteConfig("VRToggle.json", "{ \"activateVR\": false }");
            game.Start();
            // Frames are run so that a start coroutine, if one had been begun, would have had time
            // to initialize the loader.
            game.Host.Run(0.1f);
            Assert.True(File.Exists(game.ConfigFile("ModParameters.json")));
            Assert.False(Directory.Exists(Path.Combine(game.DataFolder, "Plugins")));
            // The asserts show settings were still written, but no native plugin folder was staged
            // and the loader was never initialized.
            Assert.Equal(0, OpenXRLoader.InitializeCount);
            Assert.False(VRRenderingPipeline.vrInitialized);
        }

        [Fact]
        public void RedistributablesAreStagedWhenMissingAndNeverOverwritten()
        {
            using var game = new TestGame();
            game.Start();
            // Paths are relative to the game's data folder, and index 4 is the subsystem manifest.
            string[] staged =
            {
                "Managed/Unity.XR.Management.dll",
                "Managed/Unity.XR.OpenXR.dll",
                "Plugins/x86_64/UnityOpenXR.dll",
                "Plugins/x86_64/openxr_loader.dll",
                "UnitySubsystems/UnityOpenXR/UnitySubsystemsManifest.json",
            };
            foreach (string file in staged)
            {
                Assert.True(File.Exists(Path.Combine(game.DataFolder, file)), file);
            }
            // The staged manifest must name the UnityOpenXR native library.
            Assert.Contains("\"libraryName\": \"UnityOpenXR\"", File.ReadAllText(Path.Combine(game.DataFolder, staged[4])));

            // Files already there are the game's own: neither the manifest nor a DLL is replaced.
            string manifest = Path.Combine(game.DataFolder, staged[4]);
            string loader = Path.Combine(game.DataFolder, staged[3]);
            // Placeholder contents make any overwrite on the next start visible.
            File.WriteAllText(manifest, "{}");
            File.WriteAllText(loader, "own");
            game.Start();
            Assert.Equal("{}", File.ReadAllText(manifest));
            Assert.Equal("own", File.ReadAllText(loader));
        }

        [Fact]
        public void InjectionSkipsLoadedAssembliesAndWarnsForMissingNativePlugins()
        {
            // Both XR assemblies are already loaded in this process, as the game's own would be.
            Assert.NotNull(typeof(OpenXRLoader).Assembly);
            // Referencing both types ensures their assemblies are loaded before the plugin starts,
            // so injection finds them already present.
            Assert.NotNull(typeof(UnityEngine.XR.Management.XRGeneralSettings).Assembly);
            using var game = new TestGame();
            // A folder in the native plugin's place: the copy fails and the load finds no file.
            Directory.CreateDirectory(Path.Combine(game.DataFolder, "Plugins", "x86_64", "openxr_loader.dll"));
            game.Start();
            // The already-loaded managed assembly is reported and skipped rather than loaded a
            // second time.
            Assert.True(game.Logged("Managed assembly Unity.XR.OpenXR.dll already loaded."));
            Assert.True(game.Logged("Native plugin openxr_loader.dll not found"));
            // A separate log line reports the P/Invoke load attempt for UnityOpenXR.dll.
            Assert.True(game.Logged("P/Invoke load of UnityOpenXR.dll"));
        }

        [Fact]
        public void XRStartsThroughManagementAndStopsOnceAtQuit()
        {
            using var game = new TestGame();
            // A render scale of 0.7 should arrive unchanged as the eye texture resolution scale.
            game.WriteConfig("WhiteKnuckleVRSettings.json", "{ \"renderScale\": 0.7 }");
            game.Start();
            game.Host.Run(0.1f);

            Assert.True(VRRenderingPipeline.vrInitialized);
            Assert.Equal(0.7f, XRSettings.eyeTextureResolutionScale);
            OpenXRLoader loader = OpenXRLoader.Current;
            XRDisplaySubsystem display = loader.DisplaySubsystem;
            Assert.True(display.running);
            // Without a shader bundle beside the plugin, multi-pass rendering is chosen; the
            // shader bundle test below expects single-pass instanced once a bundle is present.
            Assert.Equal(OpenXRSettings.RenderMode.MultiPass, loader.AssignedSettings.renderMode);
            // The plugin builds the OpenXR settings itself, with exactly eight features enabled
            // and no analytics events sent.
            Assert.Equal(8, loader.AssignedSettings.features.Count(feature => feature.enabled));
            Assert.Equal(0, OpenXRLoader.AnalyticsEventsSent);
            Assert.True(game.Logged("Manually creating settings objects"));

            // Deinitializing alone also stops the display, so the stop is counted on its own.
            game.Host.Quit();
            // The second Quit must not stop or deinitialize again, so both counters and the log
            // count stay at 1.
            game.Host.Quit();
            Assert.Equal(1, OpenXRLoader.StopCount);
            Assert.Equal(1, OpenXRLoader.DeinitializeCount);
            Assert.Equal(1, game.CountLogged("XR subsystems stopped and loader deinitialized"));
            Assert.False(display.running);
        }

        [Fact]
        public void NoDisplayRunningLeavesVRUninitialized()
        {
            using var game = new TestGame();
            // Set before Start so the fake display never reports running during the XR start.
            OpenXRLoader.DisplayStarts = false;
            game.Start();
            game.Host.Run(0.1f);
            Assert.False(VRRenderingPipeline.vrInitialized);
            Assert.True(game.Logged("device is not active/running"));
        }

        [Fact]
        public void ShaderBundleBesideThePluginSelectsSinglePassInstancedAndLoadsOnce()
        {
            // Without the bundle file, the start only logs that it is missing.
            using (var game = new TestGame())
            {
                game.Start();
                Assert.True(game.Logged("Patched shader bundle not found"));
            }

            using (var game = new TestGame())
            {
                // An empty file under the plugin folder is enough here for the plugin to find the
                // bundle.
                File.WriteAllText(Path.Combine(Paths.PluginPath, "wkvr_patched_shaders"), "");
                game.Start();
                game.Host.Run(0.1f);
                Assert.Equal(OpenXRSettings.RenderMode.SinglePassInstanced, OpenXRLoader.Current.AssignedSettings.renderMode);
                // Loading the plugin a second time must not load the bundle again, so the log line
                // is counted exactly once.
                game.Host.LoadPlugin(typeof(VRRenderingPipeline));
                Assert.Equal(1, game.CountLogged("Loaded 6 patched shaders"));
            }
        }

        [Fact]
        public void ShaderBundleMissingAShaderIsDropped()
        {
            using var game = new TestGame();
            // The file names only two shaders, so a check for the required shaders rejects the
            // bundle and it is not kept.
            File.WriteAllText(Path.Combine(Paths.PluginPath, "wkvr_patched_shaders"), "SHDR_Base\nSHDR_Outline\n");
            game.Start();
            Assert.True(game.Logged("missing 'SHDR_Base_FixedTransparency'"));
            Assert.False(ShaderPatcher.BundleLoaded);
        }

        /// <summary>Runs the example start in a process of its own on the given game folder.</summary>
        private static string RunExample(string root)
        {
            // If the test binaries sit in bin/Debug/net10.0, the parent folder's name gives
            // "Debug", and the same configuration of the example host is run, found five levels up
            // under examples/Host/bin.
            string binFolder = AppContext.BaseDirectory;
            string configuration = new DirectoryInfo(binFolder).Parent.Name;
            string host = Path.GetFullPath(Path.Combine(binFolder, "../../../../../examples/Host/bin", configuration, "net10.0", "Host.dll"));
            var start = new ProcessStartInfo("dotnet", $"\"{host}\" \"{root}\"") { RedirectStandardOutput = true, RedirectStandardError = true };
            using Process process = Process.Start(start);
            // Standard output is read to the end before waiting, so the child cannot block on a
            // full pipe while the test waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // The exit code is checked before the folder is deleted, so a failed run leaves its
            // game folder in place.
            Assert.Equal(0, process.ExitCode);
            Directory.Delete(root, true);
            return output;
        }

        [Fact]
        public void ExampleStartLoadsThePluginFromItsFolderAndRunsVR()
        {
            // Each run gets a new temporary root, so the example host starts from an empty game
            // folder.
            string output = RunExample(Path.Combine(Path.GetTempPath(), "wkvr-example-" + Guid.NewGuid().ToString("N")));
            // A fresh process has not loaded the XR assemblies, so they come from the data folder.
            Assert.Contains("Force-loaded managed assembly Unity.XR.Management.dll.", output);
            Assert.Contains("VR fully initialized and active via XR Manager", output);
            Assert.Contains("XR subsystems stopped and loader deinitialized", output);

            // With a folder where the management assembly would be staged, it is missing: a warning.
            string blocked = Path.Combine(Path.GetTempPath(), "wkvr-example-" + Guid.NewGuid().ToString("N"));
            // A directory placed at the DLL's path stops the management assembly from being
            // staged, so the run must report it missing.
            Directory.CreateDirectory(Path.Combine(blocked, "White Knuckle_Data", "Managed", "Unity.XR.Management.dll"));
            Assert.Contains("Managed assembly Unity.XR.Management.dll not found", RunExample(blocked));
        }
    }
}
