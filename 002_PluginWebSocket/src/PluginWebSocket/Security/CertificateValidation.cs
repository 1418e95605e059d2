using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace PluginWebSocket.Security
{
	public static class CertificateValidation
	{
		public static bool FullRemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
			sslPolicyErrors == SslPolicyErrors.None;
	}
}
