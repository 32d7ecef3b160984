/*
 * Draws a bag placement marker with two line renderers, created hidden under the given parent.
 * UpdateFrame fills a ring of the given radius in the plane of the rotation's right and up axes.
 * It also draws a stem, at half the colour's alpha, from a hand to the ring's centre, then shows
 * both. SetVisible hides or shows them together.
 */
using UnityEngine;

namespace WhiteKnuckleVRMod
{
    /// <summary>
    /// Two world-space LineRenderers: a ring traced around the bag's disc, and a stem tying
    /// the ring's centre to a hand.
    /// </summary>
    internal class VRBagPlacementMarker
    {
        private const int Segments = 28;

        private readonly LineRenderer ring;
        private readonly LineRenderer stem;

        public VRBagPlacementMarker(Transform parent, Color color)
        {
            // Segments + 1 points, so the last point repeats the first at angle 2π and the ring
            // closes.
            ring = CreateLine(parent, "VR Bag Placement Ring", color, Segments + 1);
            stem = CreateLine(parent, "VR Bag Placement Stem", new Color(color.r, color.g, color.b, color.a * 0.5f), 2);
        }

        private static LineRenderer CreateLine(Transform parent, string name, Color color, int positionCount)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);

            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = positionCount;
            // Lines are 0.004 world units wide.
            lr.widthMultiplier = 0.004f;
            lr.receiveShadows = false;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Falls back to Standard when Sprites/Default isn't found.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
            Material mat = new Material(shader);
            mat.color = color;
            lr.material = mat;
            lr.startColor = color;
            lr.endColor = color;

            lr.enabled = false;
            return lr;
        }

        public void SetVisible(bool visible)
        {
            ring.enabled = visible;
            stem.enabled = visible;
        }

        /// <param name="centre">World-space centre of the bag's disc.</param>
        /// <param name="planeRotation">The disc's orientation.</param>
        /// <param name="radius">World-space disc radius.</param>
        /// <param name="handPosition">World position the stem is drawn from.</param>
        public void UpdateFrame(Vector3 centre, Quaternion planeRotation, float radius, Vector3 handPosition)
        {
            Vector3 u = planeRotation * Vector3.right;
            Vector3 v = planeRotation * Vector3.up;

            for (int i = 0; i <= Segments; i++)
            {
                // Example: i 7 of 28 is a quarter turn, π/2, placing the point at centre +
                // v·radius.
                float a = (float)i / Segments * Mathf.PI * 2f;
                Vector3 offset = u * (Mathf.Cos(a) * radius) + v * (Mathf.Sin(a) * radius);
                ring.SetPosition(i, centre + offset);
            }

            stem.SetPosition(0, handPosition);
            stem.SetPosition(1, centre);

            ring.enabled = true;
            stem.enabled = true;
        }
    }
}
