/*
 * Immutable bundle of TLS options for the TCP server: certificate validation and selection
 * callbacks, encryption policy, server certificate, client-certificate requirement, allowed
 * protocol versions and revocation checking. Every value is fixed by the constructor, whose
 * defaults match Default except for the validation callback.
 */
using System;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace PluginWebSocket.Servers.Protocols.Tcp.Communication.Security
{
    using PluginWebSocket.Security;

    public sealed class SslConfiguration
    {
        /// <summary>
        /// Returns a new instance on each access, with full remote-certificate validation, no
        /// server certificate and SslProtocols.None, which SslStream treats as leaving the protocol
        /// choice to the operating system.
        /// </summary>
        public static SslConfiguration Default => new SslConfiguration(CertificateValidation.FullRemoteCertificateValidationCallback, null, EncryptionPolicy.RequireEncryption, null, false, SslProtocols.None, false);

        public RemoteCertificateValidationCallback UserCertificateValidationCallback { get; }
        public LocalCertificateSelectionCallback UserCertificateSelectionCallback { get; }
        public EncryptionPolicy EncryptionPolicy { get; }
        public X509Certificate ServerCertificate { get; }
        public Boolean ClientCertificateRequired { get; }
        public SslProtocols EnabledSslProtocols { get; }
        public Boolean CheckCertificateRevocation { get; }

        /// <summary>
        /// Passing no validation callback leaves UserCertificateValidationCallback null, unlike
        /// Default.
        /// </summary>
        public SslConfiguration(
            RemoteCertificateValidationCallback userCertificateValidationCallback = null,
            LocalCertificateSelectionCallback userCertificateSelectionCallback = null,
            EncryptionPolicy encryptionPolicy = EncryptionPolicy.RequireEncryption,
            X509Certificate serverCertificate = null,
            Boolean clientCertificateRequired = false,
            SslProtocols enabledSslProtocols = SslProtocols.None,
            Boolean checkCertificateRevocation = false)
        {
            UserCertificateValidationCallback = userCertificateValidationCallback;
            UserCertificateSelectionCallback = userCertificateSelectionCallback;
            EncryptionPolicy = encryptionPolicy;
            ServerCertificate = serverCertificate;
            ClientCertificateRequired = clientCertificateRequired;
            EnabledSslProtocols = enabledSslProtocols;
            CheckCertificateRevocation = checkCertificateRevocation;
        }
    }
}
