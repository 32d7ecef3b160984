/*
 * Reads and writes a VRSettings instance as three JSON files in the BepInEx config folder, split
 * by field name: two toggle fields, a fixed set of user-facing fields, and every other public
 * instance field. Load overlays the files onto a fresh default instance, using a single legacy
 * file instead when neither of the two newer main files exists. It then clamps and, if every read
 * succeeded, saves straight back. Save walks the fields by reflection and routes each through
 * FileForField, so every field lands in exactly one file and a newly added field appears in
 * ModParameters.json on the next save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace WhiteKnuckleVRMod
{
    internal static class VRSettingsManager
    {
        /// <summary>
        /// Names must match VRSettings field names exactly. A name listed here wins over
        /// UserFacingFields because FileForField checks this set first.
        /// </summary>
        private static readonly HashSet<string> ToggleFields = new HashSet<string>
        {
            "activateVR",
            "useMotionControls",
        };

        /// <summary>
        /// Any public field not named here or in ToggleFields is stored in ModParameters.json.
        /// </summary>
        private static readonly HashSet<string> UserFacingFields = new HashSet<string>
        {
            "renderScale",
            "turnStyle",
            "swapTurnAndMoveSticks",
            "swapStickButtons",
            "toggleCrouch",
            "toggleInventory",
            "smoothTurnSpeed",
            "snapTurnAngle",
            "lookUpStyle",
            "smoothLookUpSpeed",
            "snapLookUpAngle",
            "lookUpSnapBack",
            "headPitchMultiplier",
            "movementRelative",
            "followPlatformRotation",
            "climbMode",
            "bagTimeDilation",
        };

        /// <summary>
        /// Recomputed from Paths.ConfigPath on every access. WriteGroup compares these strings for
        /// equality, so both sides must come from these same properties.
        /// </summary>
        private static string SettingsFilePath
        {
            get { return Path.Combine(Paths.ConfigPath, "WhiteKnuckleVRSettings.json"); }
        }

        private static string ParametersFilePath
        {
            get { return Path.Combine(Paths.ConfigPath, "ModParameters.json"); }
        }

        private static string TogglesFilePath
        {
            get { return Path.Combine(Paths.ConfigPath, "VRToggle.json"); }
        }

        private static string LegacyFilePath
        {
            get { return Path.Combine(Paths.ConfigPath, "WhiteKnuckleVRMod.settings.json"); }
        }

        /// <summary>
        /// Builds defaults, overlays the files, clamps the result, then saves immediately. The save
        /// rewrites every file in the current layout with clamped values and any newly added
        /// fields. It is skipped when a file could not be read, so the user's values in it are
        /// not overwritten with defaults.
        /// </summary>
        public static VRSettings Load(ManualLogSource logger)
        {
            VRSettings settings = new VRSettings();
            bool allRead;

            // The legacy file is used only when both newer main files are absent; if either
            // exists, the legacy file is ignored.
            if (!File.Exists(SettingsFilePath) && !File.Exists(ParametersFilePath) && File.Exists(LegacyFilePath))
            {
                allRead = Overlay(settings, LegacyFilePath, logger);
                logger.LogInfo("Migrated VR settings from " + LegacyFilePath +
                    " into WhiteKnuckleVRSettings.json + ModParameters.json");
            }
            else
            {
                allRead = Overlay(settings, SettingsFilePath, logger);
                // &= does not short-circuit, so the second file is still read after the first
                // fails.
                allRead &= Overlay(settings, ParametersFilePath, logger);
            }

            // The toggles file is read after both branches, so it is never replaced by the legacy
            // file.
            allRead &= Overlay(settings, TogglesFilePath, logger);

            settings.Clamp();
            if (allRead)
            {
                // After a migration this writes WhiteKnuckleVRSettings.json, so the next Load no
                // longer picks the legacy branch.
                Save(settings, logger);
            }
            return settings;
        }

        /// <summary>
        /// Overwrites only the fields whose keys appear in the file. A missing file changes
        /// nothing. An unreadable file is logged, leaves the values from earlier overlays
        /// untouched and returns false.
        /// </summary>
        private static bool Overlay(VRSettings target, string path, ManualLogSource logger)
        {
            if (!File.Exists(path))
            {
                return true;
            }

            try
            {
                // Keys with no matching field are ignored. The catch covers both read errors and
                // malformed JSON.
                JsonUtility.FromJsonOverwrite(File.ReadAllText(path), target);
                logger.LogInfo("Loaded " + Path.GetFileName(path));
                return true;
            }
            catch (Exception exception)
            {
                logger.LogError(string.Format("Failed to read {0}, keeping defaults for " +
                    "its fields: {1}", path, exception));
                return false;
            }
        }

        public static void Save(VRSettings settings, ManualLogSource logger)
        {
            // Clamps the caller's own instance, so the caller sees the clamped values after Save
            // returns.
            settings.Clamp();

            try
            {
                if (!Directory.Exists(Paths.ConfigPath))
                {
                    Directory.CreateDirectory(Paths.ConfigPath);
                }

                // All three writes share one try block, so if one throws, the files after it are
                // not written.
                WriteGroup(TogglesFilePath, settings);
                WriteGroup(SettingsFilePath, settings);
                WriteGroup(ParametersFilePath, settings);
            }
            catch (Exception exception)
            {
                logger.LogError(string.Format("Failed to save VR settings: {0}", exception));
            }
        }

        private static string FileForField(string fieldName)
        {
            if (ToggleFields.Contains(fieldName))
            {
                return TogglesFilePath;
            }

            return UserFacingFields.Contains(fieldName) ? SettingsFilePath : ParametersFilePath;
        }

        private static void WriteGroup(string path, VRSettings settings)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("{\n");

            bool first = true;
            foreach (FieldInfo field in typeof(VRSettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // Consts are static and are not returned by this GetFields call, so only instance
                // fields are written.
                if (FileForField(field.Name) != path)
                {
                    continue;
                }

                if (!first)
                {
                    builder.Append(",\n");
                }

                first = false;
                builder.Append("    \"").Append(field.Name).Append("\": ").Append(Literal(field.GetValue(settings)));
            }

            // If no field maps to path, the output is an empty object, which still parses.
            builder.Append("\n}\n");
            File.WriteAllText(path, builder.ToString());
        }

        private static string Literal(object value)
        {
            if (value is bool boolValue)
            {
                return boolValue ? "true" : "false";
            }

            if (value is float floatValue)
            {
                // "R" writes the float so it reads back to the same value. The invariant culture
                // keeps '.' as the decimal separator, so a locale using ',' still produces valid
                // JSON.
                return floatValue.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            }

            if (value is int intValue)
            {
                return intValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // Backslashes are escaped before quotes; the reverse order would double the backslash
            // added for each quote. For example, a"b is written as a\"b, and null becomes an empty
            // string.
            return "\"" + (value ?? string.Empty).ToString().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
