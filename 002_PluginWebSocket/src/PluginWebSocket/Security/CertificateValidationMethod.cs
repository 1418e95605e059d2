/*
 * Named certificate validation modes, with None as the zero default.
 */
namespace PluginWebSocket.Security
{
	public enum CertificateValidationMethod
	{
		None = 0,
		AlwaysTrust,
		Basic,
		Conditional,
		Default,
		Extended,
		Full,
		NeverTrust
	}
}
