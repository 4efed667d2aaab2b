using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;

namespace Horizon.Recording.xAgent.Common.Helpers
{
    /// <summary>
    /// The HTTP handler every RestConnector sends through, and its server certificate check: a
    /// certificate the machine does not trust is accepted when its thumbprint is the trusted one,
    /// and otherwise refused and its thumbprint remembered.
    /// </summary>
    public static class HTTPHelpers
    {
        public static HttpClientHandler Handler { get; } = new HttpClientHandler();

        public static string TrustedThumbPrint { get; set; }

        public static List<string> UnTrustedThumbPrints { get; } = new List<string>();

        public static void InvalidCertificateHandler()
        {
            Handler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
            {
                if (errors == SslPolicyErrors.None || string.Equals(certificate?.Thumbprint, TrustedThumbPrint, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                NLog.LogManager.GetCurrentClassLogger().Warn("Refused server certificate {0}: {1}", certificate?.Thumbprint, errors);
                lock (UnTrustedThumbPrints)
                {
                    if (certificate != null && !UnTrustedThumbPrints.Contains(certificate.Thumbprint))
                    {
                        UnTrustedThumbPrints.Add(certificate.Thumbprint);
                    }
                }
                return false;
            };
        }
    }
}
