namespace MIBEVIA.Security
{
	/// <summary>
	/// Which signature rules a block check applies. Validator: the validator and minter signatures
	/// of a transfer are not yet there; MinterCoin: without a block, the validator signatures count.
	/// </summary>
	[Flags]
	public enum BlockValidationMode
	{
		AccountBook = 0,
		Validator = 0x01,
		MinterCoin = 0x02,
		/// <summary>
		/// An earlier block of a validation request: every rule applies.
		/// </summary>
		VALIDATION = 0x10,
		/// <summary>
		/// The block a validator is asked to sign: the validator and minter signatures are still to come.
		/// </summary>
		LAST = 0x20 | Validator,
	}
}
