/*
 * Checks that the BepInEx.cfg file in the BepInEx config directory has HideManagerGameObject set
 * to true, and rewrites that one line to "HideManagerGameObject = true" if it holds any other
 * value. EnsureManagerObjectHidden reads all lines, uses FindSettingLine to locate the setting and
 * ReadsTrue to parse its value, and writes the file back only when a change is needed. A missing
 * file or a missing setting only logs a warning, and exceptions thrown inside the try are logged
 * as errors instead of being passed to the caller.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace WhiteKnuckleVRMod
{
    //Makes sure BepInEx.cfg keeps HideManagerGameObject set to true
    internal static class BepInExConfigGuard
    {
        private const string SettingKey = "HideManagerGameObject";

        public static void EnsureManagerObjectHidden(ManualLogSource logger)
        {
            string configPath = Path.Combine(Paths.ConfigPath, "BepInEx.cfg");
            try
            {
                if (!File.Exists(configPath))
                {
                    logger.LogWarning($"{configPath} not found, cannot verify HideManagerGameObject.");
                    return;
                }

                string[] lines = File.ReadAllLines(configPath);
                int settingIndex = FindSettingLine(lines);
                if (settingIndex < 0)
                {
                    logger.LogWarning("HideManagerGameObject not present in BepInEx.cfg.");
                    return;
                }

                if (ReadsTrue(lines[settingIndex]))
                {
                    return;
                }

                // The whole line is replaced, so its original spacing and casing of the key are
                // not kept; all other lines are written back unchanged.
                lines[settingIndex] = SettingKey + " = true";
                File.WriteAllLines(configPath, lines);
            }
            catch (Exception ex)
            {
                logger.LogError($"Failed to verify {SettingKey} in {configPath}: {ex}");
            }
        }

        //Index of the uncommented "HideManagerGameObject = ..." line, or -1
        private static int FindSettingLine(string[] lines)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                string trimmed = lines[i].TrimStart();
                // Leading whitespace is ignored and lines starting with # are comments; the prefix
                // test alone would also accept longer keys, which the exact check below rejects.
                if (trimmed.StartsWith("#") || !trimmed.StartsWith(SettingKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int equalsIndex = trimmed.IndexOf('=');
                // e.g. "HideManagerGameObjectFoo = true" passes the prefix test, but its text
                // before '=' trims to "HideManagerGameObjectFoo", so the loop moves on.
                if (equalsIndex >= 0 && trimmed.Substring(0, equalsIndex).Trim().Equals(SettingKey, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        private static bool ReadsTrue(string line)
        {
            int equalsIndex = line.IndexOf('=');
            // e.g. "HideManagerGameObject =  TRUE " gives "TRUE" after Trim, which matches
            // case-insensitively; a line with no '=' reads as false.
            return equalsIndex >= 0 && line.Substring(equalsIndex + 1).Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
