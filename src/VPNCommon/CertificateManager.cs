using System;
using System.Security.Cryptography.X509Certificates;
using TunnelClient.Entity;

namespace VPNCommon
{
    /// <summary>
    /// Installs and removes the certificates the tunnel configuration names: gateway root
    /// certificates (Root store) and the client certificate (My store), both of the local machine.
    /// </summary>
    public static class CertificateManager
    {
        private static VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();

        /// <summary>
        /// Adds the entity's certificate (PEM or base64 DER) to the store it names.
        /// </summary>
        public static void InstallCertAtStoreLocation(CertificateEntity certificateEntity)
        {
            using (X509Certificate2 certificate = LoadCertificate(certificateEntity))
            {
                X509Store store = new X509Store(GetStoreName(certificateEntity), StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                store.Close();
                Log.DebugLog("InstallCertAtStoreLocation: {0} ({1}) added to {2}", certificate.Subject, certificate.Thumbprint, certificateEntity.CertificateStore);
            }
        }

        /// <summary>
        /// Removes the client certificate with the entity's thumbprint; no entity, nothing to remove.
        /// </summary>
        public static void RemoveClientCertificate(CertificateEntity certificateEntity)
        {
            if (string.IsNullOrEmpty(certificateEntity?.CertificateThumbprint))
            {
                Log.DebugLog("RemoveClientCertificate: no client certificate recorded");
                return;
            }
            RemoveCertificate(StoreName.My, certificateEntity.CertificateThumbprint);
        }

        /// <summary>
        /// Removes a gateway certificate from the Root store, found by its thumbprint, or by the
        /// certificate data when no thumbprint was recorded.
        /// </summary>
        public static void RemoveTunnelServerCertificate(CertificateEntity certificateEntity)
        {
            try
            {
                string thumbprint = certificateEntity.CertificateThumbprint;
                if (string.IsNullOrEmpty(thumbprint))
                {
                    using (X509Certificate2 certificate = LoadCertificate(certificateEntity))
                    {
                        thumbprint = certificate.Thumbprint;
                    }
                }
                RemoveCertificate(StoreName.Root, thumbprint);
            }
            catch (Exception e)
            {
                Log.LogException(e, "RemoveTunnelServerCertificate " + certificateEntity?.CertificateName);
            }
        }

        private static void RemoveCertificate(StoreName storeName, string thumbprint)
        {
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                foreach (X509Certificate2 certificate in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false))
                {
                    store.Remove(certificate);
                    Log.DebugLog("RemoveCertificate: {0} ({1}) removed from {2}", certificate.Subject, thumbprint, storeName);
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "RemoveCertificate " + thumbprint);
            }
            finally
            {
                store.Close();
            }
        }

        private static StoreName GetStoreName(CertificateEntity certificateEntity)
        {
            return certificateEntity.CertificateStore == CertificateStore.Root ? StoreName.Root : StoreName.My;
        }

        /// <summary>
        /// CertificateData is PEM text or base64 DER.
        /// </summary>
        private static X509Certificate2 LoadCertificate(CertificateEntity certificateEntity)
        {
            string data = certificateEntity.CertificateData.Trim();
            if (data.StartsWith("-----BEGIN"))
            {
                int start = data.IndexOf('\n');
                int end = data.IndexOf("-----END", StringComparison.Ordinal);
                data = data.Substring(start + 1, end - start - 1);
            }
            return new X509Certificate2(Convert.FromBase64String(data));
        }
    }
}
