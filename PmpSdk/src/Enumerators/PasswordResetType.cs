namespace PmpSdk.Enumerators
{
	/// <summary>
	/// PasswordResetType is an Enumerator which lists the various password reset types available for "View Password" API.
	/// These values usually signify the different kind of operations that can be performed on a account of a resource.
	/// </summary>
	/*
		Local - Represents that the APIs that the API is used to ADD or Modify a PasswordReset that makes the action on local server
		Remote - Represents that the API is used to Modify an existing PasswordReset that makes the changes on remote server
	*/
	public enum PasswordResetType
	{
		/// <summary>
		///  This value represents the eraccount password will be reset in our local database and not be changed on other machines.
		/// </summary>
		Local = 1,
		/// <summary>
		///  This value represents the account password will be reset on the remote machine.
		/// </summary>
		Remote = 2
	}
}
