namespace Nl.Lanmero.Cid.Client.Sdk.Options
{
	/// <summary>
	/// Specifies how revocation validation for certificates should be done
	/// </summary>
	public enum RevocationValidationType
	{
		/// <summary>
		/// Online revocation validation
		/// </summary>
		Online = 1,

		/// <summary>
		/// Offline revocation validation with revocation file
		/// </summary>
		OfflineFile = 3,

		/// <summary>
		/// Revocation validation disabled
		/// </summary>
		Disabled = 4
	}
}
