using System;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace PluginWebSocket.Servers.Protocols.Tcp.Communication.Security
{
    using Internals.Synchronization.Properties;
    using PluginWebSocket.Security;

    public sealed class SslConfiguration
    {
        public static SslConfiguration Default => new SslConfiguration(CertificateValidation.FullRemoteCertificateValidationCallback, null, EncryptionPolicy.RequireEncryption, null, false, SslProtocols.None, false);

        public RemoteCertificateValidationCallback UserCertificateValidationCallback { get; }
        public LocalCertificateSelectionCallback UserCertificateSelectionCallback { get; }
        public EncryptionPolicy EncryptionPolicy { get; }
        public X509Certificate ServerCertificate { get; }
        public Boolean ClientCertificateRequired { get; }
        public SslProtocols EnabledSslProtocols { get; }
        public Boolean CheckCertificateRevocation { get; }

        public SslConfiguration(
            RemoteCertificateValidationCallback userCertificateValidationCallback = null,
            LocalCertificateSelectionCallback userCertificateSelectionCallback = null,
            EncryptionPolicy encryptionPolicy = EncryptionPolicy.RequireEncryption,
            X509Certificate serverCertificate = null,
            Boolean clientCertificateRequired = false,
            SslProtocols enabledSslProtocols = SslProtocols.None,
            Boolean checkCertificateRevocation = false)
        {
            UserCertificateValidationCallback = new ThreadSafeProperty<RemoteCertificateValidationCallback>(userCertificateValidationCallback);
            UserCertificateSelectionCallback = new ThreadSafeProperty<LocalCertificateSelectionCallback>(userCertificateSelectionCallback);
            EncryptionPolicy = new ThreadSafeProperty<EncryptionPolicy>(encryptionPolicy);
            ServerCertificate = new ThreadSafeProperty<X509Certificate>(serverCertificate);
            ClientCertificateRequired = new ThreadSafeProperty<Boolean>(clientCertificateRequired);
            EnabledSslProtocols = new ThreadSafeProperty<SslProtocols>(enabledSslProtocols);
            CheckCertificateRevocation = new ThreadSafeProperty<Boolean>(checkCertificateRevocation);
        }
    }
}
