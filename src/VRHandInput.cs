using UnityEngine;
using UnityEngine.XR;

namespace WhiteKnuckleVRMod
{
    /// <summary>
    /// Edge state for one button; Down and Up are each true for exactly one Advance call after a
    /// change.
    /// </summary>
    public struct VRButton
    {
        public bool Pressed;
        public bool Down;
        public bool Up;

        public void Advance(bool pressed)
        {
            // Compares with the previous Pressed, so Pressed has to be assigned last.
            Down = pressed && !Pressed;
            Up = !pressed && Pressed;
            Pressed = pressed;
        }
    }

    public class VRHand
    {
        public const int LeftId = 0;
        public const int RightId = 1;

        // Capacity of the world + playspace pose sample ring buffer.
        private const int PoseHistoryCapacity = 48;

        // Analog trigger/grip values at or above this count as "pressed" when the
        // device does not expose the matching button feature (OpenXR profiles vary).
        private const float AnalogPressThreshold = 0.65f;

        public readonly int Id;

        // Rotation from playspace into world space; set by RefreshWorldPose.
        public Quaternion RigRotation = Quaternion.identity;

        // Rotation applied to physical (playspace) velocities and displacements.
        public Quaternion PhysicalFrameRotation = Quaternion.identity;

        // Playspace pose as reported by the device. Good for relative motion, but it is
        // an origin pose, not where the player is standing.
        public bool IsTracked;
        public Vector3 PlayspacePosition;
        public Quaternion PlayspaceRotation;

        // Pose in Unity world space, composed from the head world position, the rig
        // rotation and the playspace pose.
        public Vector3 WorldPosition;
        public Quaternion WorldRotation;

        // Buttons (OpenXR interaction profiles: Meta Touch, Vive/WMR motion controllers).
        public VRButton Grip;
        public VRButton Trigger;
        public VRButton Primary;    // A (right) / X (left)
        public VRButton Secondary;  // B (right) / Y (left)
        public VRButton StickClick;
        public VRButton Menu;       // View / Options

        // Analog value of the grip (0..1).
        public float GripAmount;

        // Analog value of the trigger (0..1).
        public float TriggerAmount;

        // 2D stick axis (-1..1 per axis).
        public Vector2 Stick;

        // World + playspace pose ring buffer. Newest sample is historyHead; older samples go backwards.
        // Times use Time.unscaledTime.
        private readonly Vector3[] historyPosition = new Vector3[PoseHistoryCapacity];
        private readonly Vector3[] historyPlayspacePosition = new Vector3[PoseHistoryCapacity];
        private readonly float[] historyTime = new float[PoseHistoryCapacity];
        private int historyCount;
        private int historyHead;

        public VRHand(int id)
        {
            Id = id;
        }

        public Vector3 Forward => WorldRotation * Vector3.forward;
        public Vector3 Up => WorldRotation * Vector3.up;
        public Vector3 Right => WorldRotation * Vector3.right;

        private static XRNode NodeFor(int id) => id == LeftId ? XRNode.LeftHand : XRNode.RightHand;

        public void Advance()
        {
            InputDevice device = InputDevices.GetDeviceAtXRNode(NodeFor(Id));

            // World pose: an invalid/untracked device keeps the last valid pose instead of zeroing out.
            bool hasPos = device.TryGetFeatureValue(CommonUsages.devicePosition, out Vector3 pos);
            bool hasRot = device.TryGetFeatureValue(CommonUsages.deviceRotation, out Quaternion rot);
            // A pose counts only if the device is valid and reports both position and rotation;
            // otherwise the previous playspace pose is kept.
            IsTracked = device.isValid && hasPos && hasRot;
            if (IsTracked)
            {
                PlayspacePosition = pos;
                PlayspaceRotation = rot;
            }

            // Analog values first, so the digital fallbacks below can use them.
            bool hasGripValue = device.TryGetFeatureValue(CommonUsages.grip, out float gripValue);
            GripAmount = hasGripValue ? gripValue : 0f;
            TriggerAmount = ReadAnalog(device, CommonUsages.trigger);

            // A missing stick axis reads as centred, so no input produces no movement.
            Stick = device.TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 axis)
                ? axis
                : Vector2.zero;

            if (hasGripValue)
            {
                // With an analog grip value, press and release use separate thresholds.
                Grip.Advance(CrossesGripThreshold(GripAmount, Grip.Pressed));
            }
            else
            {
                // Without an analog grip value, GripAmount is 0 here, so the fallback can only
                // press through a real grip button.
                Grip.Advance(ReadButton(device, CommonUsages.gripButton, GripAmount));
            }
            Trigger.Advance(ReadButton(device, CommonUsages.triggerButton, TriggerAmount));
            // Buttons with no analog counterpart pass 0, so a device without the feature never
            // reports them as pressed.
            Primary.Advance(ReadButton(device, CommonUsages.primaryButton, 0f));
            Secondary.Advance(ReadButton(device, CommonUsages.secondaryButton, 0f));
            StickClick.Advance(ReadButton(device, CommonUsages.primary2DAxisClick, 0f));
            Menu.Advance(ReadButton(device, CommonUsages.menuButton, 0f));
        }

        /// <summary>
        /// Composes the world pose from the head's world and playspace positions and the
        /// rig rotation, and records a pose sample. Untracked hands keep their last pose.
        /// </summary>
        public void RefreshWorldPose(Vector3 headWorldPosition, Vector3 headPlayspacePosition, Quaternion rigRotation, Quaternion physicalFrameRotation)
        {
            // Untracked frames push no sample, so the history can span gaps and velocities are
            // measured across them.
            if (!IsTracked)
                return;

            RigRotation = rigRotation;
            PhysicalFrameRotation = physicalFrameRotation;
            // Only the offset of the hand from the head is rotated into world space, so the hand
            // follows the head's world position. For example, with a hand 0.3 m in front of the
            // head in playspace and a rig rotated 90 degrees, the hand lands 0.3 m to the side in
            // world space.
            WorldPosition = headWorldPosition + rigRotation * (PlayspacePosition - headPlayspacePosition);
            WorldRotation = rigRotation * PlayspaceRotation;
            PushPoseSample(WorldPosition, PlayspacePosition);
        }

        // Schmitt trigger on the grip value: the release threshold sits below the press
        // threshold so a finger hovering near the press point cannot chatter.
        private static bool CrossesGripThreshold(float value, bool wasPressed)
        {
            VRSettings settings = VRRenderingPipeline.Settings;
            // Release uses gripReleaseThreshold while held, which gives hysteresis only if that
            // setting is below gripPressThreshold.
            float threshold = wasPressed ? settings.gripReleaseThreshold : settings.gripPressThreshold;
            return value >= threshold;
        }

        private static float ReadAnalog(InputDevice device, InputFeatureUsage<float> usage) =>
            device.TryGetFeatureValue(usage, out float value) ? value : 0f;

        private static bool ReadButton(InputDevice device, InputFeatureUsage<bool> usage, float analogFallback)
        {
            if (device.TryGetFeatureValue(usage, out bool pressed))
                return pressed;
            return analogFallback >= AnalogPressThreshold;
        }

        private void PushPoseSample(Vector3 worldPosition, Vector3 playspacePosition)
        {
            // The head advances before writing, so after a clear the first sample goes into slot
            // 1; historyCount saturates at 48.
            historyHead = (historyHead + 1) % PoseHistoryCapacity;
            historyPosition[historyHead] = worldPosition;
            historyPlayspacePosition[historyHead] = playspacePosition;
            historyTime[historyHead] = Time.unscaledTime;
            if (historyCount < PoseHistoryCapacity)
                historyCount++;
        }

        public void ClearPoseHistory()
        {
            // Only resets the counters; old slots are ignored because reads are bounded by
            // historyCount.
            historyCount = 0;
            historyHead = 0;
        }

        /// <summary>
        /// World-space velocity over the given window.
        /// </summary>
        public Vector3 GetSmoothedVelocity(float windowSeconds)
        {
            int oldestIndex = FindOldestWithin(windowSeconds);
            if (oldestIndex < 0)
                return Vector3.zero;

            float elapsed = historyTime[historyHead] - historyTime[oldestIndex];
            // FindOldestWithin returns -1 unless elapsed is at least 0.0001 s, so this division
            // cannot be by zero.
            return (historyPosition[historyHead] - historyPosition[oldestIndex]) / elapsed;
        }

        /// <summary>
        /// Real motion over the given window, from playspace samples, so artificial
        /// locomotion is excluded.
        /// </summary>
        public Vector3 GetPhysicalVelocity(float windowSeconds)
        {
            int oldestIndex = FindOldestWithin(windowSeconds);
            if (oldestIndex < 0)
                return Vector3.zero;

            float elapsed = historyTime[historyHead] - historyTime[oldestIndex];
            Vector3 playspaceVelocity =
                (historyPlayspacePosition[historyHead] - historyPlayspacePosition[oldestIndex]) / elapsed;
            // Uses the PhysicalFrameRotation stored at the last tracked refresh, not the current
            // one.
            return PhysicalFrameRotation * playspaceVelocity;
        }

        /// <summary>
        /// Largest real displacement between any two samples within the window.
        /// </summary>
        public bool GetPhysicalTravel(float windowSeconds, out Vector3 displacement, out float elapsed)
        {
            displacement = Vector3.zero;
            elapsed = 0f;
            if (historyCount < 2)
                return false;

            float now = historyTime[historyHead];
            int includedSamples = 1;
            // Counts consecutive samples back from the newest that fall within windowSeconds of
            // it; the newest always counts.
            while (includedSamples < historyCount)
            {
                int index = (historyHead - includedSamples + PoseHistoryCapacity) % PoseHistoryCapacity;
                if (now - historyTime[index] > windowSeconds)
                    break;
                includedSamples++;
            }

            if (includedSamples < 2)
                return false;

            float bestSquared = 0f;
            // Checks every pair in the window, at most 48*47/2 comparisons, keeping the largest
            // displacement. Elapsed is the time of that same pair.
            for (int olderOffset = includedSamples - 1; olderOffset >= 1; olderOffset--)
            {
                int older = (historyHead - olderOffset + PoseHistoryCapacity) % PoseHistoryCapacity;
                for (int newerOffset = olderOffset - 1; newerOffset >= 0; newerOffset--)
                {
                    int newer = (historyHead - newerOffset + PoseHistoryCapacity) % PoseHistoryCapacity;
                    Vector3 candidate = historyPlayspacePosition[newer] - historyPlayspacePosition[older];
                    float candidateSquared = candidate.sqrMagnitude;
                    // Using <= keeps the first pair found on ties; older pairs are tried first.
                    if (candidateSquared <= bestSquared)
                        continue;

                    bestSquared = candidateSquared;
                    displacement = candidate;
                    elapsed = historyTime[newer] - historyTime[older];
                }
            }

            // Rejects no motion at all, and pairs sharing (almost) the same timestamp, which would
            // give a useless rate.
            if (bestSquared <= 0f || elapsed <= 0.0001f)
                return false;

            displacement = PhysicalFrameRotation * displacement;
            return true;
        }

        private int FindOldestWithin(float windowSeconds)
        {
            if (historyCount < 2)
                return -1;

            float now = historyTime[historyHead];
            int oldestIndex = historyHead;
            for (int offset = 1; offset < historyCount; offset++)
            {
                int index = (historyHead - offset + PoseHistoryCapacity) % PoseHistoryCapacity;
                if (now - historyTime[index] > windowSeconds)
                    break;

                oldestIndex = index;
            }

            // -1 when the window holds only samples with the newest timestamp, so callers never
            // divide by near zero.
            return now - historyTime[oldestIndex] < 0.0001f ? -1 : oldestIndex;
        }
    }

    public static class VRHandInput
    {
        public static readonly VRHand[] Hands = new VRHand[] { new VRHand(VRHand.LeftId), new VRHand(VRHand.RightId) };

        public static VRHand Left => Hands[VRHand.LeftId];
        public static VRHand Right => Hands[VRHand.RightId];

        public static bool AnyTracked => Left.IsTracked || Right.IsTracked;

        // Move/turn follow "Swap Move/Turn Sticks"; sprint/crouch follow
        // "Swap L/R Stick Buttons" independently.
        private static bool SticksSwapped => VRRenderingPipeline.Settings.swapTurnAndMoveSticks;
        private static bool StickButtonsSwapped => VRRenderingPipeline.Settings.swapStickButtons;

        public static VRHand MoveHand => SticksSwapped ? Right : Left;
        public static VRHand TurnHand => SticksSwapped ? Left : Right;
        public static VRHand SprintHand => StickButtonsSwapped ? Right : Left;
        public static VRHand CrouchHand => StickButtonsSwapped ? Left : Right;
        private static int lastAdvanceFrame = -1;

        /// <summary>
        /// Polls every tracked node exactly once per rendered frame. Several actions
        /// consume the same hand state, so sharing one advance keeps their button
        /// edges identical instead of depending on which action reads first.
        /// </summary>
        public static void Advance()
        {
            int frame = Time.frameCount;
            // Time.frameCount guard: a second call in the same frame would clear every Down/Up
            // edge set by the first.
            if (lastAdvanceFrame == frame)
                return;

            lastAdvanceFrame = frame;
            for (int i = 0; i < Hands.Length; i++)
                Hands[i].Advance();
        }

        public static void RefreshWorldPoses(Vector3 headWorldPosition, Vector3 headPlayspacePosition, Quaternion rigRotation, Quaternion physicalFrameRotation)
        {
            for (int i = 0; i < Hands.Length; i++)
                Hands[i].RefreshWorldPose(headWorldPosition, headPlayspacePosition, rigRotation, physicalFrameRotation);
        }

        public static void ClearPoseHistory()
        {
            for (int i = 0; i < Hands.Length; i++)
                Hands[i].ClearPoseHistory();
        }

        /// <summary>
        /// Any id other than LeftId maps to the right hand.
        /// </summary>
        public static VRHand ForHandId(int handId) => handId == VRHand.LeftId ? Left : Right;
    }
}
