/*
 * Turns screen-space UI canvases into world-space panels placed in front of the VR player.
 * ConvertCanvasHierarchyToWorldSpace converts the root through CanvasToWorldSpace, then switches
 * every nested canvas to WorldSpace in place. The root is reparented under the player root, has
 * its CanvasScaler disabled and is sized to a 16:9 plane of screen height. It is then placed at a
 * fixed local distance and uniform scale. Each converted canvas gets the VR camera as worldCamera
 * and VRCanvasOverlaySentinel.Attach, and canvases already in WorldSpace are skipped.
 */
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using WhiteKnuckleVRMod;

public static class CanvasManager
{
    /// <summary>
    /// Uniform localScale for root canvases, turning canvas units into world metres: 1000 units
    /// span 1.3 m.
    /// </summary>
    private const float WORLD_SPACE_SCALE = 0.0013f;
    /// <summary>
    /// Used both as the root canvas's local Z offset under the player root and as its
    /// planeDistance.
    /// </summary>
    public const float DEFAULT_UI_DISTANCE = 1.8f;
    private const float UI_X_OFFSET = 0f;

    private const float UI_Y_OFFSET = 0f;

    /// <summary>
    /// Width-to-height ratio of the plane built in SizeCanvasForVrAspect, so width = Screen.height
    /// * 16/9.
    /// </summary>
    private const float VR_CANVAS_ASPECT = 16f / 9f;

    private static void DisableCanvasScaler(Canvas canvas, ManualLogSource logger)
    {
        CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
        // Only an enabled scaler is turned off, so the verbose message appears once per canvas
        // even if conversion runs again.
        if (scaler != null && scaler.enabled)
        {
            scaler.enabled = false;
            if (VRLog.VerboseEnabled) logger.LogInfo($"Disabled CanvasScaler on '{canvas.name}' so it stops overwriting localScale.");
        }
    }

    //Convert a Canvas to WorldSpace and Parent it to the given Transform
    public static void CanvasToWorldSpace(Canvas canvas,
                                          Transform playerRoot,
                                          Camera vrCamera,
                                          ManualLogSource logger,
                                          float scale = WORLD_SPACE_SCALE,
                                          float distance = DEFAULT_UI_DISTANCE)
    {
        if (canvas == null)
        {
            logger.LogError("Attempted to convert a null Canvas.");
            return;
        }

        if (canvas.renderMode == RenderMode.WorldSpace)
        {
            logger.LogWarning($"Canvas '{canvas.name}' is already in WorldSpace. Skipping conversion.");
            return;
        }

        if (VRLog.VerboseEnabled) logger.LogInfo($"Converting Canvas: {canvas.name} to WorldSpace.");
        // The scaler is disabled before sizing, but SizeCanvasForVrAspect still reads its
        // settings, because GetComponent also returns disabled components.
        DisableCanvasScaler(canvas, logger);

        // 1. Parent to player root
        canvas.transform.SetParent(playerRoot, false);

        // 2. Change render mode
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = vrCamera;
        // The CanvasScaler is disabled so it cannot drive localScale during screen-size
        // events (popup spawn/despawn); we own scale + pivot directly instead.
        VRCanvasOverlaySentinel.Attach(canvas.gameObject);
        SizeCanvasForVrAspect(canvas);

        // 3. Position + scale
        canvas.transform.localRotation = Quaternion.identity;
        // Because SetParent kept local values, these are relative to playerRoot: the canvas sits
        // distance metres along its forward axis and faces the same way.
        canvas.transform.localPosition = new Vector3(UI_X_OFFSET, UI_Y_OFFSET, distance);
        canvas.transform.localScale    = new Vector3(scale, scale, scale);

        // 4. Plane distance
        canvas.planeDistance = distance;

        if (VRLog.VerboseEnabled) logger.LogInfo($"Canvas '{canvas.name}' converted. Positioned {distance}m in front of player.");
    }

    //Nested canvases are converted in place. Only the hierarchy root may be reparented, nested canvases must keep their place
    private static void ConvertNestedCanvasInPlace(Canvas canvas, Camera vrCamera, ManualLogSource logger)
    {
        // Unlike the root, an already converted nested canvas is skipped without a warning.
        if (canvas.renderMode == RenderMode.WorldSpace) return;

        DisableCanvasScaler(canvas, logger);
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = vrCamera;
        VRCanvasOverlaySentinel.Attach(canvas.gameObject);
        if (VRLog.VerboseEnabled) logger.LogInfo($"Converted nested Canvas '{canvas.name}' to WorldSpace in place (no reparent).");
    }

    //Convert a root canvas and every sub-canvas in its hierarchy to WorldSpace
    public static void ConvertCanvasHierarchyToWorldSpace(Canvas rootCanvas,
                                                          Transform playerRoot,
                                                          Camera vrCamera,
                                                          ManualLogSource logger,
                                                          float scale = WORLD_SPACE_SCALE,
                                                          float distance = DEFAULT_UI_DISTANCE)
    {
        if (rootCanvas == null)
        {
            logger.LogError("Attempted to convert a null root Canvas hierarchy.");
            return;
        }

        CanvasToWorldSpace(rootCanvas, playerRoot, vrCamera, logger, scale, distance);
        // includeInactive is true so disabled sub-canvases are converted too; the result also
        // contains the root itself, which is why it is skipped below.
        Canvas[] childCanvases = rootCanvas.GetComponentsInChildren<Canvas>(true);
        foreach (Canvas childCanvas in childCanvases)
        {
            if (childCanvas == rootCanvas) continue;
            ConvertNestedCanvasInPlace(childCanvas, vrCamera, logger);
        }
    }

    //Size a root WorldSpace canvas to a 16:9 plane of screen height. sizeDelta = plane / scale factor
    private static void SizeCanvasForVrAspect(Canvas canvas)
    {
        // The plane depends only on screen height, e.g. Screen.height 1080 gives 1920x1080
        // whatever the actual screen width.
        Vector2 plane = new Vector2(Screen.height * VR_CANVAS_ASPECT, Screen.height);
        CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
        // The scale factor is computed against the virtual plane, not the real screen; without a
        // scaler the canvas's own scaleFactor is used.
        float scaleFactor = scaler != null
            ? ScaleFactorOnScreen(scaler, plane)
            : canvas.scaleFactor;

        RectTransform rect = (RectTransform)canvas.transform;
        // A centred pivot makes localPosition place the middle of the canvas at the offset.
        rect.pivot = new Vector2(0.5f, 0.5f);
        // e.g. reference 1920x1080 with ScaleWithScreenSize on a 1440-high screen: plane
        // 2560x1440, factor 1.333, sizeDelta 1920x1080, so the layout keeps its reference size.
        rect.sizeDelta = plane / scaleFactor;
    }

    private static float ScaleFactorOnScreen(CanvasScaler scaler, Vector2 screen)
    {
        // For every mode other than ScaleWithScreenSize, the scaler's scaleFactor field is
        // returned as it is.
        if (scaler.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize)
        {
            return scaler.scaleFactor;
        }

        Vector2 reference = scaler.referenceResolution;
        float byWidth = screen.x / reference.x;
        float byHeight = screen.y / reference.y;
        switch (scaler.screenMatchMode)
        {
            case CanvasScaler.ScreenMatchMode.Expand:
                return Mathf.Min(byWidth, byHeight);
            case CanvasScaler.ScreenMatchMode.Shrink:
                return Mathf.Max(byWidth, byHeight);
            default:
                // Expand takes the smaller ratio and Shrink the larger; other modes interpolate in
                // log2 space, e.g. byWidth 2, byHeight 0.5, match 0.5 gives logs 1 and -1, lerp 0,
                // factor 1.
                return Mathf.Pow(2f, Mathf.Lerp(
                    Mathf.Log(byWidth, 2f), Mathf.Log(byHeight, 2f), scaler.matchWidthOrHeight));
        }
    }
}
