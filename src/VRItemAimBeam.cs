using UnityEngine;

namespace WhiteKnuckleVRMod
{
    /// <summary>
    /// A line drawn from the hand along its aim direction. It stops at the first hit
    /// within MaxLength, otherwise runs FallbackLength, and fades to transparent at
    /// its end.
    /// </summary>
    internal class VRItemAimBeam
    {
        private const float MaxLength = 8f;
        private const float FallbackLength = 3f;
        private readonly LineRenderer line;

        public VRItemAimBeam(Transform parent, Color color)
        {
            GameObject beamObject = new GameObject("VR Item Aim Beam");
            // Parenting only ties the beam's lifetime to the parent; positions are given in world
            // space.
            beamObject.transform.SetParent(parent, false);

            line = beamObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.widthMultiplier = 0.003f;
            line.receiveShadows = false;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Flat-colour shader, with Standard as the fallback.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
            // A new material is made per beam and never shared, so each beam keeps its own colour.
            Material material = new Material(shader);
            material.color = color;
            line.material = material;

            line.startColor = color;
            // Fade the end colour to transparent.
            line.endColor = new Color(color.r, color.g, color.b, 0f);

            line.enabled = false;
        }

        public void SetVisible(bool visible)
        {
            line.enabled = visible;
        }

        public void UpdateFrame(Vector3 origin, Vector3 direction)
        {
            // Drawing a frame also shows the line, so callers hide it with SetVisible(false) on
            // frames they skip.
            line.enabled = true;

            // The raycast uses the default layer mask and trigger setting. A hit up to 8 m
            // shortens the line to the hit; with no hit the line is only 3 m, shorter than the
            // range it searched.
            float length = Physics.Raycast(origin, direction, out RaycastHit hit, MaxLength)
                ? hit.distance
                : FallbackLength;

            line.SetPosition(0, origin);
            line.SetPosition(1, origin + direction * length);
        }
    }
}
