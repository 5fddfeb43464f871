// Stand-in for the support framework's security helpers (IXVEVO.SupportFramework.Common.Security).
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace IXVEVO.SupportFramework.Common.Security
{
    public static class WinTrust
    {
        /// <summary>
        /// No signature can be verified here, so nothing unverified is ever loaded.
        /// </summary>
        public static bool VerifyHPSignature(string path)
        {
            return false;
        }
    }

    public class ServerCertificateValidationScope
    {
        /// <summary>
        /// Accepts only a certificate with no policy errors.
        /// </summary>
        public bool ValidateSSLCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
