// Stand-in for Unity's subsystem registry and XR display/input subsystems, started by the XR loader stand-in.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public interface ISubsystem
    {
    }

    public abstract class IntegratedSubsystem : ISubsystem
    {
        public bool running { get; private set; }

        /// <summary>
        /// Start and Stop only set the running flag here; in Unity they start and stop the native
        /// provider behind the subsystem.
        /// </summary>
        public virtual void Start() => running = true;

        public virtual void Stop() => running = false;

        /// <summary>Stops the subsystem and removes it from SubsystemManager.</summary>
        public void Destroy()
        {
            Stop();
            SubsystemManager.RemoveInstance(this);
        }
    }

    public abstract class IntegratedSubsystem<TDescriptor> : IntegratedSubsystem
    {
        protected IntegratedSubsystem(TDescriptor descriptor)
        {
            SubsystemDescriptor = descriptor;
        }

        public TDescriptor SubsystemDescriptor { get; }
    }

    public static class SubsystemManager
    {
        private static readonly List<ISubsystem> instances = new List<ISubsystem>();

        static SubsystemManager()
        {
            // A reset empties the registry without stopping the subsystems in it, so their running
            // flags stay as they were.
            Engine.Resetting += instances.Clear;
        }

        public static void GetInstances<T>(List<T> subsystems) where T : ISubsystem
        {
            subsystems.Clear();
            foreach (ISubsystem s in instances)
            {
                if (s is T t)
                    subsystems.Add(t);
            }
        }

        /// <summary>Stand-in only: registers a created subsystem (the XR loader calls it).</summary>
        public static void AddInstance(ISubsystem subsystem)
        {
            if (!instances.Contains(subsystem))
                instances.Add(subsystem);
        }

        /// <summary>Stand-in only: unregisters a subsystem.</summary>
        public static void RemoveInstance(ISubsystem subsystem) => instances.Remove(subsystem);
    }
}

namespace UnityEngine.XR
{
    public class XRDisplaySubsystemDescriptor
    {
        public XRDisplaySubsystemDescriptor(string id)
        {
            this.id = id;
        }

        public string id { get; }
    }

    public class XRInputSubsystemDescriptor
    {
    }

    public class XRDisplaySubsystem : IntegratedSubsystem<XRDisplaySubsystemDescriptor>
    {
        public XRDisplaySubsystem(XRDisplaySubsystemDescriptor descriptor) : base(descriptor)
        {
        }
    }

    public class XRInputSubsystem : IntegratedSubsystem<XRInputSubsystemDescriptor>
    {
        public XRInputSubsystem(XRInputSubsystemDescriptor descriptor) : base(descriptor)
        {
        }

        public event Action<XRInputSubsystem> trackingOriginUpdated;

        /// <summary>Stand-in only: the runtime's recenter, raising trackingOriginUpdated.</summary>
        public void RaiseTrackingOriginUpdated() => trackingOriginUpdated?.Invoke(this);
    }

    public static class XRSettings
    {
        static XRSettings()
        {
            Engine.Resetting += () => eyeTextureResolutionScale = 1f;
        }

        public static float eyeTextureResolutionScale { get; set; } = 1f;
    }
}
