namespace PmpSdk.Enumerators
{
	/// <summary>
	/// SSH Key Types
	/// </summary>
	public enum SSHKeyType
	{
		/// <summary>
		/// ssh-rsa
		/// </summary>
		Ssh_rsa = 1,

		/// <summary>
		/// ssh-dsa
		/// </summary>
		Ssh_dsa	= 2,

		/// <summary>
		/// ecdsa-sha2-nistp256
		/// </summary>
		Ecdsa = 3,

		/// <summary>
		/// ssh-ed25519
		/// </summary>
		Ed25519 = 4
	}
}
