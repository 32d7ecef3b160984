/*
 * Loads XR assemblies and native libraries from the game's install directory. ForceLoadDLLs first
 * loads two managed assemblies from the managed folder, skipping any whose simple name is already
 * loaded. It then hands two native files in the game's 64-bit plugins folder to the Windows
 * LoadLibrary call. Each file is handled separately: a missing file logs a warning and a failure
 * logs an error, and the loop carries on with the next file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Logging;

namespace WhiteKnuckleVRMod
{
    internal static class XRLibraryInjector
    {
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the OS error code after a failed call.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        internal static void ForceLoadDLLs(ManualLogSource logger)
        {
            // Runs before any native library is loaded.
            ForceLoadManagedAssemblies(logger);
            logger.LogInfo("Force-loading native XR plugins");

            string baseGameDataPath = Path.Combine(Paths.GameRootPath, "White Knuckle_Data");
            string pluginsFolder = Path.Combine(baseGameDataPath, "Plugins", "x86_64");

            string[] dllsToLoad =
            {
                "UnityOpenXR.dll",
                "openxr_loader.dll"
            };

            foreach (string dll in dllsToLoad)
            {
                string dllPath = Path.Combine(pluginsFolder, dll);
                try
                {
                    if (File.Exists(dllPath))
                    {
                        // LoadLibrary returns zero on failure. A successful handle is not freed,
                        // so the library stays loaded for the process.
                        IntPtr loadedHandle = LoadLibrary(dllPath);

                        if (loadedHandle != IntPtr.Zero)
                        {
                            logger.LogInfo($"Successfully force-loaded native plugin {dll}. Handle: {loadedHandle}");
                        }
                        else
                        {
                            int errorCode = Marshal.GetLastWin32Error();
                            logger.LogError($"Failed to load native plugin {dll}. OS Error Code: {errorCode}");
                        }
                    }
                    else
                    {
                        logger.LogWarning($"Native plugin {dll} not found at {dllPath}.");
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError($"Critical failure during P/Invoke load of {dll}: {ex.Message}");
                }
            }
        }

        private static void ForceLoadManagedAssemblies(ManualLogSource logger)
        {
            string[] dllsToLoad =
            {
                "Unity.XR.Management.dll",
                "Unity.XR.OpenXR.dll"
            };

            foreach (string dll in dllsToLoad)
            {
                // Compares simple assembly names without case, so an assembly of that name at any
                // version or location counts as loaded.
                bool alreadyLoaded = AppDomain.CurrentDomain.GetAssemblies().Any(assembly =>
                    string.Equals(assembly.GetName().Name, Path.GetFileNameWithoutExtension(dll), StringComparison.OrdinalIgnoreCase));
                if (alreadyLoaded)
                {
                    logger.LogInfo($"Managed assembly {dll} already loaded.");
                    continue;
                }

                string dllPath = Path.Combine(Paths.ManagedPath, dll);
                try
                {
                    if (File.Exists(dllPath))
                    {
                        // The returned Assembly is not kept; loading it into the domain is the
                        // whole effect.
                        Assembly.LoadFrom(dllPath);
                        logger.LogInfo($"Force-loaded managed assembly {dll}.");
                    }
                    else
                    {
                        logger.LogWarning($"Managed assembly {dll} not found at {dllPath}.");
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError($"Critical failure loading managed assembly {dll}: {ex.Message}");
                }
            }
        }
    }
}
