/*
 * Compile-time constants: a snap-turn dead zone, a menu player height and a mouse sensitivity,
 * plus the plugin's identifier, display name and version string.
 */
namespace WhiteKnuckleVRMod
{
    internal static class VRPluginConstants
    {
        public const float SNAP_TURN_DEADZONE = 0.5f;
        public const float MENU_PLAYER_HEIGHT = 0.45f;
        public const float MOUSE_SENSITIVITY = 0.05f;
    }

    internal static class VRPluginInfo
    {
        public const string PLUGIN_GUID = "com.whiteknucklevr.vrmod";
        public const string PLUGIN_NAME = "White Knuckle VR Mod";
        public const string PLUGIN_VERSION = "1.2.1";
    }
}
