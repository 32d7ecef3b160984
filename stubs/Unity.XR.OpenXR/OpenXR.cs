// Stand-in for Unity's OpenXR plugin: its settings, the loader that creates the display and input subsystems, and analytics.
using System.Runtime.CompilerServices;
using UnityEngine.XR.Management;
using UnityEngine.XR.OpenXR.Features;

namespace UnityEngine.XR.OpenXR
{
    public class OpenXRSettings : ScriptableObject
    {
        public enum RenderMode
        {
            MultiPass,
            SinglePassInstanced
        }

        internal static OpenXRSettings s_RuntimeInstance;

        static OpenXRSettings()
        {
            Engine.Resetting += () => s_RuntimeInstance = null;
        }

        public RenderMode renderMode = RenderMode.SinglePassInstanced;

        public OpenXRFeature[] features = new OpenXRFeature[0];

        /// <summary>The runtime settings; a blank one is made when none was set.</summary>
        public static OpenXRSettings Instance
        {
            get
            {
                if (s_RuntimeInstance == null)
                    s_RuntimeInstance = CreateInstance<OpenXRSettings>();
                return s_RuntimeInstance;
            }
        }
    }

    internal static class OpenXRAnalytics
    {
        /// <summary>How many times the initialize event was actually sent (a Harmony prefix may skip it).</summary>
        internal static int InitializeEventsSent;

        static OpenXRAnalytics()
        {
            Engine.Resetting += () => InitializeEventsSent = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendInitializeEvent(bool success)
        {
            InitializeEventsSent++;
        }
    }

    public class OpenXRLoader : XRLoader
    {
        public const string DisplayId = "OpenXR Display";

        private OpenXRSettings m_Settings;

        static OpenXRLoader()
        {
            Engine.Resetting += ResetHost;
        }

        /// <summary>Stand-in only: false makes Initialize fail, as with no OpenXR runtime installed.</summary>
        public static bool RuntimeAvailable { get; set; } = true;

        /// <summary>Stand-in only: false leaves the display subsystem not running after Start (headset asleep).</summary>
        public static bool DisplayStarts { get; set; } = true;

        /// <summary>Stand-in only: calls across all loaders since the last Engine.Reset.</summary>
        public static int InitializeCount { get; private set; }
        public static int StartCount { get; private set; }
        public static int StopCount { get; private set; }
        public static int DeinitializeCount { get; private set; }

        /// <summary>Stand-in only: how many initialize analytics events really ran (0 when the mod's prefix skips them).</summary>
        public static int AnalyticsEventsSent => OpenXRAnalytics.InitializeEventsSent;

        /// <summary>Stand-in only: the loader that last initialized successfully.</summary>
        public static OpenXRLoader Current { get; private set; }

        /// <summary>Stand-in only: the settings assigned to m_Settings when Initialize ran.</summary>
        public OpenXRSettings AssignedSettings { get; private set; }

        /// <summary>Stand-in only: OpenXRSettings.Instance when Initialize ran (what a runtime would read).</summary>
        public OpenXRSettings SettingsUsed { get; private set; }

        public XRDisplaySubsystem DisplaySubsystem { get; private set; }
        public XRInputSubsystem InputSubsystem { get; private set; }

        public override bool Initialize()
        {
            InitializeCount++;
            AssignedSettings = m_Settings;
            SettingsUsed = OpenXRSettings.Instance;
            OpenXRAnalytics.SendInitializeEvent(RuntimeAvailable);
            if (!RuntimeAvailable)
                return false;
            DisplaySubsystem = new XRDisplaySubsystem(new XRDisplaySubsystemDescriptor(DisplayId));
            InputSubsystem = new XRInputSubsystem(new XRInputSubsystemDescriptor());
            SubsystemManager.AddInstance(DisplaySubsystem);
            SubsystemManager.AddInstance(InputSubsystem);
            Current = this;
            return true;
        }

        public override bool Start()
        {
            StartCount++;
            if (DisplaySubsystem == null)
                return false;
            if (DisplayStarts)
                DisplaySubsystem.Start();
            InputSubsystem.Start();
            return true;
        }

        public override bool Stop()
        {
            StopCount++;
            DisplaySubsystem?.Stop();
            InputSubsystem?.Stop();
            return true;
        }

        public override bool Deinitialize()
        {
            DeinitializeCount++;
            DisplaySubsystem?.Destroy();
            InputSubsystem?.Destroy();
            DisplaySubsystem = null;
            InputSubsystem = null;
            if (Current == this)
                Current = null;
            return true;
        }

        private static void ResetHost()
        {
            RuntimeAvailable = true;
            DisplayStarts = true;
            InitializeCount = StartCount = StopCount = DeinitializeCount = 0;
            Current = null;
        }
    }
}

namespace UnityEngine.XR.OpenXR.Features
{
    public abstract class OpenXRFeature : ScriptableObject
    {
        public bool enabled { get; set; }
    }
}

namespace UnityEngine.XR.OpenXR.Features.Interactions
{
    public class OculusTouchControllerProfile : OpenXRFeature
    {
    }

    public class MetaQuestTouchPlusControllerProfile : OpenXRFeature
    {
    }

    public class MetaQuestTouchProControllerProfile : OpenXRFeature
    {
    }

    public class ValveIndexControllerProfile : OpenXRFeature
    {
        /// <summary>The Input System device an Index controller shows up as; a host adds one with InputSystem.AddDevice.</summary>
        public class ValveIndexController : UnityEngine.InputSystem.InputDevice
        {
        }
    }

    public class HTCViveControllerProfile : OpenXRFeature
    {
    }

    public class MicrosoftMotionControllerProfile : OpenXRFeature
    {
    }

    public class HPReverbG2ControllerProfile : OpenXRFeature
    {
    }

    public class KHRSimpleControllerProfile : OpenXRFeature
    {
    }
}
