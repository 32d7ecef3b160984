// Stand-in for Unity's XR Plug-in Management: general settings, the manager that initializes a loader, and loaders.
using System.Collections.Generic;

namespace UnityEngine.XR.Management
{
    public abstract class XRLoader : ScriptableObject
    {
        public virtual bool Initialize() => true;

        public virtual bool Start() => true;

        public virtual bool Stop() => true;

        public virtual bool Deinitialize() => true;
    }

    public class XRGeneralSettings : ScriptableObject
    {
        static XRGeneralSettings()
        {
            Engine.Resetting += () => Instance = null;
        }

        /// <summary>Null until a settings object is created (its Awake sets it, as a shipped asset's load would).</summary>
        public static XRGeneralSettings Instance { get; private set; }

        public XRManagerSettings Manager { get; set; }

        private void Awake()
        {
            if (Instance == null)
                Instance = this;
        }
    }

    public class XRManagerSettings : ScriptableObject
    {
        public List<XRLoader> loaders { get; } = new List<XRLoader>();
        public bool isInitializationComplete { get; private set; }
        public XRLoader activeLoader { get; private set; }

        /// <summary>Tries each loader's Initialize in order and keeps the first that succeeds.</summary>
        public void InitializeLoaderSync()
        {
            if (activeLoader != null)
                return;
            foreach (XRLoader loader in loaders)
            {
                if (loader != null && loader.Initialize())
                {
                    activeLoader = loader;
                    isInitializationComplete = true;
                    return;
                }
            }
        }

        public void StartSubsystems()
        {
            if (activeLoader != null)
                activeLoader.Start();
        }

        public void StopSubsystems()
        {
            if (activeLoader != null)
                activeLoader.Stop();
        }

        public void DeinitializeLoader()
        {
            if (activeLoader != null)
                activeLoader.Deinitialize();
            activeLoader = null;
            isInitializationComplete = false;
        }
    }
}
