using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;

namespace WhiteKnuckleVRMod
{
    /// <summary>
    /// This copies the XR assemblies, native plugins and subsystem manifest into the game's data
    /// folder. XR management looks for them there at runtime.
    /// </summary>
    internal static class VRDataFolderGuard
    {
        private const string RedistributableSubfolder = "Managed";

        private const string ManifestContent = "{\n  \"name\": \"OpenXR XR Plugin\",\n  \"version\": \"1.2.8\",\n  \"libraryName\": \"UnityOpenXR\",\n  \"displays\": [\n    {\n      \"id\": \"OpenXR Display\"\n    }\n  ],\n  \"inputs\": [\n    {\n      \"id\": \"OpenXR Input\"\n    }\n  ]\n}\n";

        /// <summary>
        /// Ensures the Unity XR management and OpenXR plugin files are present in the game's
        /// data directory so XR management can initialize at runtime. If any are missing, copies
        /// them from the mod folder into the appropriate location or writes the default manifest.
        /// </summary>
        public static void EnsureRedistFilesPresent(ManualLogSource logger)
        {
            // Source files are looked up relative to the folder of this mod's own assembly.
            var modFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The data folder name is fixed. A game executable with a different name would get
            // files staged into a folder the player does not read.
            var gameDataDir = Path.Combine(Paths.GameRootPath, "White Knuckle_Data");
            var stagedAnything = false;

            // Managed assemblies go under Managed, and native plugins go under Plugins/x86_64,
            // matching a Unity player data folder.
            stagedAnything |= CopyIfMissing(logger,
                Path.Combine(modFolder, RedistributableSubfolder, "Unity.XR.Management.dll"),
                Path.Combine(gameDataDir, "Managed", "Unity.XR.Management.dll"));

            stagedAnything |= CopyIfMissing(logger,
                Path.Combine(modFolder, RedistributableSubfolder, "Unity.XR.OpenXR.dll"),
                Path.Combine(gameDataDir, "Managed", "Unity.XR.OpenXR.dll"));

            stagedAnything |= CopyIfMissing(logger,
                Path.Combine(modFolder, "x86_64", "UnityOpenXR.dll"),
                Path.Combine(gameDataDir, "Plugins", "x86_64", "UnityOpenXR.dll"));

            stagedAnything |= CopyIfMissing(logger,
                Path.Combine(modFolder, "x86_64", "openxr_loader.dll"),
                Path.Combine(gameDataDir, "Plugins", "x86_64", "openxr_loader.dll"));

            // The manifest is written from embedded text rather than copied. Its libraryName
            // matches the UnityOpenXR.dll native plugin staged above.
            stagedAnything |= WriteManifestIfMissing(logger,
                Path.Combine(gameDataDir, "UnitySubsystems", "UnityOpenXR", "UnitySubsystemsManifest.json"));

            // The player reads its data folder at launch, so files staged now may only load after
            // a restart.
            if (stagedAnything)
            {
                logger.LogWarning($"Staged the XR files into {gameDataDir}; if VR does not start, restart the game.");
            }
        }

        /// <summary>
        /// Copies the source file to the destination path if the destination does not exist.
        /// Logs an error and returns false if the source file is missing or the copy operation fails.
        /// </summary>
        private static bool CopyIfMissing(ManualLogSource logger, string source, string destination)
        {
            // An existing destination is never overwritten, so a file already in the game folder
            // always takes precedence over the mod's copy.
            if (File.Exists(destination))
                return false;

            try
            {
                if (!File.Exists(source))
                {
                    logger.LogError($"Cannot stage {destination} - {source} is missing from the mod's own folder.");
                    return false;
                }

                // CreateDirectory does nothing when the folder already exists. It is needed
                // because Plugins/x86_64 may not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                // File.Copy without overwrite throws if the destination appears after the check
                // above. The catch reports that failure as a false return.
                File.Copy(source, destination);
                return true;
            }
            catch (Exception e)
            {
                logger.LogError($"Failed to copy {source} to {destination}: {e}");
                return false;
            }
        }

        /// <summary>
        /// Writes a default OpenXR subsystem manifest to the specified path if the file does not exist.
        /// Returns false if the file already exists or if an error occurs during creation.
        /// </summary>
        private static bool WriteManifestIfMissing(ManualLogSource logger, string path)
        {
            if (File.Exists(path))
                return false;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, ManifestContent);
                return true;
            }
            catch (Exception e)
            {
                logger.LogError($"Failed to write OpenXR subsystem manifest at {path}: {e}");
                return false;
            }
        }
    }
}
