namespace WhiteKnuckleVRMod;

using System.Collections.Generic;

/// <summary>
/// Union of the layer bits held by every active VR world-space UI overlay.
/// Reference-counted per layer bit, so one overlay leaving does not drop a
/// layer that another overlay still uses.
/// </summary>
internal static class VROverlayLayerTracker
{
    public static int OverlayMask { get; private set; }

    private static readonly Dictionary<int, int> layerRefCounts = new Dictionary<int, int>();

    public static void Register(int layer)
    {
        // A missing layer reads as count 0.
        layerRefCounts.TryGetValue(layer, out int count);
        layerRefCounts[layer] = count + 1;
        Recompute();
    }

    public static void Unregister(int layer)
    {
        // Unregistering a layer that was never registered does nothing, so counts never go
        // negative.
        if (!layerRefCounts.TryGetValue(layer, out int count))
        {
            return;
        }
        count--;
        if (count <= 0)
        {
            layerRefCounts.Remove(layer);
        }
        else
        {
            layerRefCounts[layer] = count;
        }
        Recompute();
    }

    public static void Clear()
    {
        layerRefCounts.Clear();
        OverlayMask = 0;
    }

    private static void Recompute()
    {
        int newMask = 0;
        foreach (int layer in layerRefCounts.Keys)
        {
            // Layers are assumed to be in Unity's 0 to 31 range, so each fits one bit of the mask.
            newMask |= 1 << layer;
        }
        OverlayMask = newMask;
    }
}
