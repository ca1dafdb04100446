// Stands in for Unity's XR Management package (XRGeneralSettings, XRManagerSettings, XRLoader).
using System.Collections;

namespace UnityEngine.XR.Management
{
    public class XRGeneralSettings
    {
        private static readonly XRGeneralSettings instance = new XRGeneralSettings();

        public static XRGeneralSettings Instance
        {
            get { return instance; }
        }

        public XRManagerSettings Manager { get; } = new XRManagerSettings();
    }

    /// <summary>
    /// No headset here: the loaders are tried and none starts, so activeLoader stays null.
    /// </summary>
    public sealed class XRManagerSettings
    {
        public XRLoader activeLoader { get; private set; }

        public IEnumerator InitializeLoader()
        {
            activeLoader = null;
            yield return null;
        }

        public void StartSubsystems()
        {
        }

        public void StopSubsystems()
        {
        }

        public void DeinitializeLoader()
        {
            activeLoader = null;
        }
    }

    public abstract class XRLoader
    {
    }
}
