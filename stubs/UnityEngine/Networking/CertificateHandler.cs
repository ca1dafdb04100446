// Stands in for Unity's CertificateHandler.
namespace UnityEngine.Networking
{
    /// <summary>
    /// The base of custom certificate checks; the default accepts nothing on its own.
    /// </summary>
    public class CertificateHandler
    {
        protected virtual bool ValidateCertificate(byte[] certificateData)
        {
            return false;
        }
    }
}
