namespace MIBEVIA.Security
{
	/// <summary>
	/// What a consensus key of an account is for; the value is the key's first hashed byte.
	/// </summary>
	public enum ConsensusKeyUsage : byte
	{
		Registration = 1,
	}
}
