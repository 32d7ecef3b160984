namespace WhiteKnuckleVRMod;

// Frame-loop and hardware-state logging, gated by the verbose logging setting.
internal static class VRLog
{
    /// <summary>
    /// Read on each call, so a change to the setting takes effect immediately.
    /// </summary>
    public static bool VerboseEnabled => VRRenderingPipeline.Settings.verboseLogging;

    public static void Verbose(string message)
    {
        if (!VerboseEnabled)
        {
            return;
        }
        // Messages are dropped while the logger is null.
        VRRenderingPipeline.StaticLogger?.LogInfo(message);
    }
}
