using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Options
{
	/// <summary>
	/// Filter on specific key usages
	/// </summary>
	[Flags]
	public enum CertificateKeyUsageFilter
	{
		/// <summary>
		/// Filter on certificates with the client authentication as a key usage
		/// </summary>
		ClientAuthentication = 0x02,
		/// <summary>
		/// Filter on certificates with the non repudiation as a key usage
		/// </summary>
		NonRepudiation = 0x04
	}
}
