using System.Security.Cryptography.X509Certificates;
using UnityEngine.Networking;

/// <summary>
/// Validates the server certificate against the system's trusted roots.
/// </summary>
public class CertHandler : CertificateHandler
{
    /// <summary>
    /// Accepts the certificate only if X509Chain can build a chain to a trusted root; any parsing
    /// or chain exception counts as rejection.
    /// </summary>
    protected override bool ValidateCertificate(byte[] certificateData)
    {
        try
        {
            var certificate = new X509Certificate2(certificateData);
            var chain = new X509Chain();
            return chain.Build(certificate);
        }
        catch
        {
            return false;
        }
    }
}
